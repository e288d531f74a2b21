/*
 * Builds a square inventory icon for a wish crystal out of its skill icon sprite. Create finds the
 * opaque bounds of that sprite's texture and rescales the content to fit centred in the square. It
 * then adds a dark shadow hugging the shape and a wider glow in the item tier's colour, layering
 * them with Over into a new mipmapped texture wrapped in a sprite.
 */
using RoR2;
using UnityEngine;

namespace GALVARO.Plasma
{
    internal static class WishCrystalIcons
    {
        internal const int Size = 128;
        /// <summary>
        /// Leaves an 8-pixel margin on each side of the 128 square, room for the glow that reaches
        /// up to 3 pixels past the shape.
        /// </summary>
        internal const int ContentSize = 112;

        internal static Sprite Create(string crystal, ItemTierDef tier)
        {
            Sprite source = PlasmaSkillIcons.Get("Wish" + crystal);
            Texture2D sourceTexture = source.texture;
            Color colour = ColorCatalog.GetColor(tier.colorIndex);
            colour.a = 1f;

            Color32[] pixels = sourceTexture.GetPixels32();
            // The bounds start inverted, so each pixel with alpha of at least 8 widens them; with
            // no such pixel the max values stay below the mins.
            int minX = sourceTexture.width, maxX = -1, minY = sourceTexture.height, maxY = -1;
            for (int y = 0; y < sourceTexture.height; y++)
                for (int x = 0; x < sourceTexture.width; x++)
                    if (pixels[y * sourceTexture.width + x].a >= 8)
                    {
                        minX = Mathf.Min(minX, x);
                        maxX = Mathf.Max(maxX, x);
                        minY = Mathf.Min(minY, y);
                        maxY = Mathf.Max(maxY, y);
                    }
            // A source with no visible pixels is returned as the unchanged skill icon.
            if (maxX < minX || maxY < minY) return PlasmaSkillIcons.Get("Wish" + crystal);

            // One scale for both axes, set by the longer side; e.g. content 56×28 gives scale 2, a
            // 112×56 image, left 8 and bottom 36.
            float scale = (float)ContentSize / Mathf.Max(maxX - minX + 1, maxY - minY + 1);
            float contentWidth = (maxX - minX + 1) * scale;
            float contentHeight = (maxY - minY + 1) * scale;
            float left = (Size - contentWidth) * 0.5f;
            float bottom = (Size - contentHeight) * 0.5f;
            Color[] crystalPixels = new Color[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    // Maps each destination pixel centre back into source pixels; points outside
                    // the bounds stay at the default fully transparent colour.
                    float sourceX = (x + 0.5f - left) / scale + minX;
                    float sourceY = (y + 0.5f - bottom) / scale + minY;
                    if (sourceX < minX || sourceX > maxX + 1 || sourceY < minY || sourceY > maxY + 1)
                        continue;
                    // GetPixelBilinear takes normalised coordinates, hence the division by the
                    // texture size.
                    crystalPixels[y * Size + x] = sourceTexture.GetPixelBilinear(sourceX / sourceTexture.width, sourceY / sourceTexture.height);
                }
            }

            Color[] frame = new Color[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    float outer = 0f, inner = 0f;
                    // Samples a 7×7 neighbourhood; the glow fades to zero at distance 3, the
                    // shadow at 1.4, so the shadow rims the edge inside a wider glow.
                    for (int offsetY = -3; offsetY <= 3; offsetY++)
                        for (int offsetX = -3; offsetX <= 3; offsetX++)
                        {
                            int sampleX = x + offsetX, sampleY = y + offsetY;
                            if (sampleX < 0 || sampleX >= Size || sampleY < 0 || sampleY >= Size) continue;
                            float distance = Mathf.Sqrt(offsetX * offsetX + offsetY * offsetY);
                            float alpha = crystalPixels[sampleY * Size + sampleX].a;
                            outer = Mathf.Max(outer, alpha * Mathf.Clamp01(3f - distance));
                            inner = Mathf.Max(inner, alpha * Mathf.Clamp01(1.4f - distance));
                        }
                    Color original = crystalPixels[y * Size + x];
                    Color glow = colour;
                    glow.a = outer * 0.95f;
                    Color shadow = new Color(0.1f, 0.08f, 0.09f, inner * 0.85f);
                    frame[y * Size + x] = Over(original, Over(shadow, glow));
                    // Empty pixels keep the tier colour at zero alpha, so filtering at edges
                    // blends toward the glow rather than black.
                    if (frame[y * Size + x].a < 0.001f) frame[y * Size + x] = new Color(colour.r, colour.g, colour.b, 0f);
                }
            }

            Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, true) { name = "Wish" + crystal + "InventoryIcon", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
            texture.SetPixels(frame);
            // Builds mipmaps, then marks the texture no longer readable.
            texture.Apply(true, true);
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
            sprite.name = texture.name;
            return sprite;
        }

        internal static Color Over(Color front, Color back)
        {
            // Alpha compositing of non-premultiplied colours; near-zero total alpha returns clear
            // so the division cannot blow up.
            float alpha = front.a + back.a * (1f - front.a);
            if (alpha < 0.0001f) return Color.clear;
            Color colour = (front * front.a + back * (back.a * (1f - front.a))) / alpha;
            colour.a = alpha;
            return colour;
        }
    }
}
