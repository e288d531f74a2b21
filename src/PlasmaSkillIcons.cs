/*
 * Decodes skill icons from PNGs embedded in the assembly into sprites and caches them by name, so
 * each icon is decoded once while its sprite lives.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GALVARO.Plasma
{
    internal static class PlasmaSkillIcons
    {
        private static readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();

        internal static Sprite Get(string name)
        {
            // A destroyed sprite tests false, so it is decoded again rather than returned.
            if (sprites.TryGetValue(name, out Sprite cached) && cached) return cached;
            string resource = "GALVARO.Plasma.Icons." + name + ".png";
            using (System.IO.Stream stream = typeof(PlasmaSkillIcons).Assembly.GetManifestResourceStream(resource))
            {
                // A name with no embedded PNG throws, and nothing is cached for it.
                if (stream == null) throw new InvalidOperationException("Missing embedded icon " + resource + ".");
                byte[] data;
                using (System.IO.MemoryStream memory = new System.IO.MemoryStream())
                {
                    stream.CopyTo(memory);
                    data = memory.ToArray();
                }
                // The texture keeps its CPU copy, because WishCrystalIcons reads its pixels.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = name };
                // LoadImage resizes the 2×2 texture to the PNG's size; on failure this throws and
                // nothing is cached.
                if (!ImageConversion.LoadImage(texture, data)) throw new InvalidOperationException("Embedded icon " + resource + " is not a readable image.");
                // The sprite covers the whole texture with its pivot at the centre.
                Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f));
                sprite.name = name;
                sprites[name] = sprite;
                return sprite;
            }
        }
    }
}
