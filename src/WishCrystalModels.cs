/*
 * Builds the in-game models for the Wish crystal pickups. Initialize runs once and sets up two
 * shared materials plus a hidden holder object, and Create then builds one template per crystal
 * under that holder. Create depends on that shared state, so Initialize must run before any Create
 * call. Each template combines a crystal mesh, a display component for item rendering, and camera
 * settings for model panels.
 */
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace GALVARO.Plasma
{
    internal static class WishCrystalModels
    {
        /// <summary>
        /// Parent of every template; it doubles as the flag that Initialize has already run.
        /// </summary>
        private static Transform templates;
        private static Material surface;
        private static Material emission;

        internal static void Initialize()
        {
            // Repeat calls return early, so the materials and holder are built only once.
            if (templates)
            {
                return;
            }

            var shader = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
            if (!shader)
            {
                throw new System.InvalidOperationException("Crystal material shader could not load.");
            }

            var texture = PlasmaSkillIcons.Get("WishCrystalPalette").texture;
            // Point filtering keeps the palette colours sharp instead of blending neighbouring
            // texels.
            texture.filterMode = FilterMode.Point;
            surface = new Material(shader)
            {
                name = "WishCrystalSurface",
                mainTexture = texture
            };
            surface.SetColor("_Color", Color.white);
            surface.SetFloat("_Smoothness", 0.45f);
            surface.SetFloat("_SpecularStrength", 0.25f);
            surface.SetFloat("_SpecularExponent", 6f);
            // The same palette texture drives emission, so glowing areas keep their surface
            // colours; _EmPower then scales the glow.
            surface.SetTexture("_EmTex", texture);
            surface.SetColor("_EmColor", Color.white);
            surface.SetFloat("_EmPower", 0.12f);
            // The emission material is a copy of the finished surface material and differs only in
            // glow strength (2.3 versus 0.12).
            emission = new Material(surface)
            {
                name = "WishCrystalEmission"
            };
            emission.SetFloat("_EmPower", 2.3f);

            var holder = new GameObject("HRWishCrystalTemplates");
            Object.DontDestroyOnLoad(holder);
            // Deactivating the holder keeps every template under it inactive in the hierarchy, so
            // templates never render or update themselves.
            holder.SetActive(false);
            templates = holder.transform;
        }

        /// <summary>
        /// Requires Initialize first; otherwise the template has no hidden parent and the materials
        /// are null.
        /// </summary>
        internal static GameObject Create(string crystal, int index)
        {
            var template = new GameObject("PickupWish" + crystal);
            template.transform.SetParent(templates, false);

            var meshObject = new GameObject("Crystal");
            meshObject.transform.SetParent(template.transform, false);
            meshObject.transform.localScale = Vector3.one * 0.65f;
            meshObject.AddComponent<MeshFilter>().sharedMesh = WishCrystalMeshes.Create(index);
            var renderer = meshObject.AddComponent<MeshRenderer>();
            // Each material slot applies to the mesh submesh at the same position, so the order of
            // surface and emission matters.
            renderer.sharedMaterials = new[] { surface, emission };

            var display = template.AddComponent<ItemDisplay>();
            display.canBeEliteRecolored = false;
            // Only the base surface material is listed as the default for the display renderer.
            display.rendererInfos = new[]
            {
                new CharacterModel.RendererInfo
                {
                    renderer = renderer,
                    defaultMaterial = surface,
                    defaultShadowCastingMode = ShadowCastingMode.On,
                    ignoreOverlays = false
                }
            };

            var parameters = template.AddComponent<ModelPanelParameters>();
            var focus = new GameObject("Focus").transform;
            focus.SetParent(template.transform, false);
            var camera = new GameObject("CameraPosition").transform;
            camera.SetParent(template.transform, false);
            // The camera sits up, to the side and in front of the focus point, which stays at the
            // template origin.
            camera.localPosition = new Vector3(1.1f, 0.6f, -2.5f);
            parameters.focusPointTransform = focus;
            parameters.cameraPositionTransform = camera;
            parameters.minDistance = 1.4f;
            parameters.maxDistance = 4f;
            parameters.modelRotation = Quaternion.identity;
            return template;
        }
    }
}
