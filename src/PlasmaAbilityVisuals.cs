/*
 * Builds the client-side effects for the plasma abilities: a charge orb held at the hand, a brief
 * piercing beam flash, and a dash wake trail with afterimages. The static helper class lazily
 * creates one procedural sphere mesh and two materials derived from the shared surface material,
 * keeps them in static fields, and reuses them for every effect. It also supplies line renderers
 * and a fade routine that writes alpha through a MaterialPropertyBlock. Each effect component sits
 * on its own new GameObject, advances an age value every frame, animates from it, and destroys its
 * GameObject when its time runs out or its body is gone. Beam, PlasmaChargeOrb.Spawn and
 * PlasmaDashWake.Spawn do nothing unless a network client is active.
 */
using RoR2;
using UnityEngine;

namespace GALVARO.Plasma
{
    static class PlasmaAbilityVisuals
    {
        /// <summary>
        /// Built on the first Orb call and shared by every orb through sharedMesh, so no effect
        /// destroys it.
        /// </summary>
        static Mesh sphere;
        static Material core;
        static Material particles;

        /// <summary>
        /// Read on every access; Core and the spark material are copied from whatever it returns
        /// the first time they are needed.
        /// </summary>
        internal static Material Material => PrismaticSweep.SurfaceMaterial();

        internal static Material Core
        {
            get
            {
                // Unity's bool conversion treats a destroyed material as false, so a destroyed
                // core is rebuilt on the next access.
                if (core)
                    return core;

                // A white texture lets the tint colour alone set the look of the white beam core
                // and wake lines.
                core = new(Material)
                {
                    name = "PlasmaEnergyCore",
                    mainTexture = Texture2D.whiteTexture
                };
                core.SetColor("_TintColor", new(0.85f, 0.96f, 1f, 1f));
                return core;
            }
        }

        /// <summary>
        /// Walks body, ModelLocator, model transform, ChildLocator and then the "PlasmaMuzzle"
        /// child, returning null at the first missing link.
        /// </summary>
        internal static Transform Muzzle(CharacterBody body)
        {
            var model = body ? body.GetComponent<ModelLocator>() : null;
            var locator = model && model.modelTransform ? model.modelTransform.GetComponent<ChildLocator>() : null;
            return locator ? locator.FindChild("PlasmaMuzzle") : null;
        }

        /// <summary>
        /// The child GameObject carries the renderer. Positions are world-space, so the parent's
        /// own movement does not shift points the caller has set. View alignment keeps the strip
        /// facing the camera. Passing white selects Core instead of the surface material.
        /// </summary>
        internal static LineRenderer Line(Transform parent, string name, float width, bool white = false)
        {
            var host = new GameObject(name);
            host.transform.SetParent(parent, false);
            var line = host.AddComponent<LineRenderer>();
            line.sharedMaterial = white ? Core : Material;
            line.useWorldSpace = true;
            line.alignment = LineAlignment.View;
            line.widthMultiplier = width;
            line.numCapVertices = 3;
            line.numCornerVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        /// <summary>
        /// The same alpha goes into three properties so that whichever one the material's shader
        /// reads takes effect. The block is overwritten before each SetPropertyBlock, so callers
        /// can share one block across several renderers.
        /// </summary>
        internal static void Fade(Renderer renderer, float alpha, MaterialPropertyBlock block)
        {
            block.SetFloat("_ExternalAlpha", alpha);
            block.SetFloat("_Fade", alpha);
            block.SetColor("_TintColor", new(1f, 1f, 1f, alpha));
            renderer.SetPropertyBlock(block);
        }

        internal static Transform Orb(Transform parent, string name)
        {
            // With 12 rings and 24 segments the grid has 13 × 25 = 325 vertices. The seam column
            // and the pole rows are duplicated so UVs run cleanly from 0 to 1. This gives 12 × 24
            // × 6 = 1728 triangle indices.
            if (!sphere)
            {
                const int rings = 12;
                const int segments = 24;
                var vertices = new Vector3[(rings + 1) * (segments + 1)];
                var uvs = new Vector2[vertices.Length];
                var triangles = new int[rings * segments * 6];
                var n = 0;
                for (var ring = 0; ring <= rings; ring++)
                {
                    for (var segment = 0; segment <= segments; segment++)
                    {
                        var u = segment / (float)segments;
                        var v = ring / (float)rings;
                        var phi = u * Mathf.PI * 2f;
                        var theta = v * Mathf.PI;
                        var index = ring * (segments + 1) + segment;
                        // Unit radius with y = cos(theta), so ring 0 is the top pole (0, 1, 0) and
                        // ring 12 is the bottom pole.
                        vertices[index] = new(Mathf.Sin(theta) * Mathf.Cos(phi), Mathf.Cos(theta), Mathf.Sin(theta) * Mathf.Sin(phi));
                        uvs[index] = new(u, v);
                        // The last row and column only supply vertices. Every other vertex starts
                        // a quad with its neighbour in the next ring (index + 25) and the next
                        // segment. For example, index 0 gives triangles (0, 25, 26) and (0, 26,
                        // 1).
                        if (ring == rings || segment == segments)
                            continue;
                        var right = index + segments + 1;
                        triangles[n++] = index;
                        triangles[n++] = right;
                        triangles[n++] = right + 1;
                        triangles[n++] = index;
                        triangles[n++] = right + 1;
                        triangles[n++] = index + 1;
                    }
                }
                sphere = new()
                {
                    name = "PlasmaEnergySphere",
                    vertices = vertices,
                    uv = uvs,
                    triangles = triangles
                };
                sphere.RecalculateNormals();
                sphere.RecalculateBounds();
            }

            // The mesh has radius 1, so callers set the size through the returned transform's
            // localScale.
            var host = new GameObject(name);
            host.transform.SetParent(parent, false);
            host.AddComponent<MeshFilter>().sharedMesh = sphere;
            var renderer = host.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = Material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return host.transform;
        }

        /// <summary>
        /// The spark material is made once with vertex alpha enabled, so the particles'
        /// colour-over-lifetime alpha is used. Each call adds another emitter under the parent, and
        /// nothing here stops or removes it; it goes away with its parent.
        /// </summary>
        internal static void Sparks(Transform parent, float rate)
        {
            if (!particles)
            {
                particles = new(Material) { name = "PlasmaRisingSparks" };
                particles.SetFloat("_VertexAlphaOn", 1f);
                particles.EnableKeyword("VERTEXALPHA");
            }

            var host = new GameObject("Rising prismatic sparks");
            host.transform.SetParent(parent, false);
            var sparks = host.AddComponent<ParticleSystem>();
            var main = sparks.main;
            main.startLifetime = 0.65f;
            main.startSize = 0.055f;
            main.startSpeed = 1.6f;
            main.maxParticles = 40;
            // World simulation leaves sparks behind when the parent moves instead of dragging them
            // along.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // A negative gravity modifier makes the sparks drift upward.
            main.gravityModifier = -0.08f;
            var emission = sparks.emission;
            emission.rateOverTime = rate;
            var shape = sparks.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 8f;
            shape.radius = 0.55f;
            // Rotating -90° about X turns the cone's local +Z axis to +Y, so sparks are emitted
            // upward.
            shape.rotation = new(-90f, 0f, 0f);
            var colour = sparks.colorOverLifetime;
            colour.enabled = true;
            // Alpha rises from 0 to 0.8 over the first 15% of each spark's life, then falls to 0
            // at the end.
            colour.color = new Gradient
            {
                colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                alphaKeys = new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.8f, 0.15f), new GradientAlphaKey(0f, 1f) }
            };
            var renderer = host.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = particles;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            sparks.Play();
        }

        /// <summary>
        /// The beam stops at the first world-layer hit within PlasmaBeamAim.Range, ignoring
        /// triggers, or else runs to full range. Width is 0.45 + 0.2 × power; for example, power 1
        /// gives 0.65.
        /// </summary>
        internal static void Beam(CharacterBody body, Ray aim)
        {
            if (!body || !UnityEngine.Networking.NetworkClient.active)
                return;

            var end = aim.GetPoint(PlasmaBeamAim.Range);
            if (Physics.Raycast(aim, out var hit, PlasmaBeamAim.Range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                end = hit.point;
            new GameObject("Plasma piercing beam")
                .AddComponent<PlasmaBeamFlash>()
                .Initialize(aim.origin, end, 0.45f + 0.2f * OutputController.Power(body));
        }
    }

    /// <summary>
    /// Grows at the muzzle for its duration, stays at full size for another 0.5 s, then destroys
    /// itself. It is also destroyed at once if the body is gone.
    /// </summary>
    public sealed class PlasmaChargeOrb : MonoBehaviour
    {
        CharacterBody body;
        Transform anchor;
        Transform orb;
        float age;
        float duration;

        public static PlasmaChargeOrb Spawn(CharacterBody body, float duration)
        {
            if (!body || !UnityEngine.Networking.NetworkClient.active)
                return null;

            var host = new GameObject("Plasma palm charge");
            var charge = host.AddComponent<PlasmaChargeOrb>();
            charge.body = body;
            // The 0.04 floor keeps age / duration finite when the given duration is zero or
            // negative.
            charge.duration = Mathf.Max(0.04f, duration);
            charge.anchor = PlasmaAbilityVisuals.Muzzle(body);
            charge.orb = PlasmaAbilityVisuals.Orb(host.transform, "Pearl charge");
            return charge;
        }

        void LateUpdate()
        {
            if (!body)
            {
                Destroy(gameObject);
                return;
            }

            age += Time.deltaTime;
            if (age > duration + 0.5f)
            {
                Destroy(gameObject);
                return;
            }

            var aimDirection = body.inputBank ? body.inputBank.aimDirection : body.transform.forward;
            // Running in LateUpdate reads the muzzle after animation has moved it. The core
            // position is the fallback when no muzzle was found. The 0.12 offset along the aim
            // pushes the orb in front of the hand.
            transform.position = (anchor ? anchor.position : body.corePosition) + aimDirection * 0.12f;
            // For example, at age = duration / 2 SmoothStep gives 0.5 and scale 0.0875. Past the
            // duration SmoothStep clamps at 1, so the orb holds at 0.15.
            var scale = Mathf.Lerp(0.025f, 0.15f, Mathf.SmoothStep(0f, 1f, age / duration));
            orb.localScale = Vector3.one * scale;
            orb.Rotate(0f, Time.deltaTime * 100f, Time.deltaTime * 40f);
        }
    }

    /// <summary>
    /// Initialize must run straight after AddComponent, because Update uses the lines and tip it
    /// creates. The flash lasts 0.26 s in total.
    /// </summary>
    public sealed class PlasmaBeamFlash : MonoBehaviour
    {
        LineRenderer outer;
        LineRenderer core;
        Transform tip;
        float age;
        float width;
        readonly MaterialPropertyBlock block = new();

        internal void Initialize(Vector3 start, Vector3 end, float size)
        {
            width = size;
            outer = PlasmaAbilityVisuals.Line(transform, "Prismatic beam", width);
            core = PlasmaAbilityVisuals.Line(transform, "White core", width * 0.22f, true);
            foreach (var line in new[] { outer, core })
            {
                line.positionCount = 2;
                line.SetPosition(0, start);
                line.SetPosition(1, end);
            }
            tip = PlasmaAbilityVisuals.Orb(transform, "Impact flash");
            tip.position = end;
            tip.localScale = Vector3.one * 0.18f;
        }

        void Update()
        {
            age += Time.deltaTime;
            // Life is normalised over 0.26 s. For example, at age 0.13 life is 0.5: fade is 0.5,
            // outer width is 0.6 × width, and the tip scale is 0.11.
            var life = age / 0.26f;
            if (life >= 1f)
            {
                Destroy(gameObject);
                return;
            }
            var fade = 1f - Mathf.SmoothStep(0f, 1f, life);
            outer.widthMultiplier = width * Mathf.Lerp(1f, 0.2f, life);
            // The core stays at 22% of the outer line's width as both shrink.
            core.widthMultiplier = outer.widthMultiplier * 0.22f;
            PlasmaAbilityVisuals.Fade(outer, fade, block);
            PlasmaAbilityVisuals.Fade(core, fade, block);
            tip.localScale = Vector3.one * Mathf.Lerp(0.18f, 0.04f, life);
            PlasmaAbilityVisuals.Fade(tip.GetComponent<Renderer>(), fade, block);
        }
    }

    /// <summary>
    /// Lives 0.46 s. For the first 0.27 s it records the body position every 0.025 s into a
    /// ten-slot history, newest at index 0. It draws two lines offset to either side of that path
    /// and spawns at most two afterimages in the first 0.24 s.
    /// </summary>
    public sealed class PlasmaDashWake : MonoBehaviour
    {
        CharacterBody body;
        LineRenderer left;
        LineRenderer right;
        readonly Vector3[] history = new Vector3[10];
        readonly MaterialPropertyBlock block = new();
        float age;
        float sample;
        float ghost;
        int ghosts;

        public static void Spawn(CharacterBody body)
        {
            if (!body || !UnityEngine.Networking.NetworkClient.active)
                return;
            var host = new GameObject("Plasma dash wake");
            var wake = host.AddComponent<PlasmaDashWake>();
            wake.body = body;
            wake.left = PlasmaAbilityVisuals.Line(host.transform, "Prism wake", 0.17f);
            wake.right = PlasmaAbilityVisuals.Line(host.transform, "Pearl wake", 0.11f, true);
            foreach (var line in new[] { wake.left, wake.right })
                line.positionCount = wake.history.Length;
            // Filling every slot with the start position collapses unsampled points onto the body.
            // Left at their default, they would stretch the lines to the world origin.
            for (var index = 0; index < wake.history.Length; index++)
                wake.history[index] = body.corePosition;
        }

        void LateUpdate()
        {
            if (!body)
            {
                Destroy(gameObject);
                return;
            }
            age += Time.deltaTime;
            if (age > 0.46f)
            {
                Destroy(gameObject);
                return;
            }

            sample -= Time.deltaTime;
            ghost -= Time.deltaTime;
            // Sample starts at 0, so the first frame records at once. Recording stops at 0.27 s,
            // so the trail holds still while it fades.
            if (age < 0.27f && sample <= 0f)
            {
                // Shifting toward the end drops the oldest point to make room for the new one at
                // index 0.
                for (var index = history.Length - 1; index > 0; index--)
                    history[index] = history[index - 1];
                history[0] = body.corePosition;
                sample = 0.025f;
            }
            // The first afterimage appears on the first frame and the second about 0.12 s later.
            // The ghosts counter caps them at two.
            if (age < 0.24f && ghosts < 2 && ghost <= 0f)
            {
                PlasmaDashGhost.Capture(body);
                ghosts++;
                ghost = 0.12f;
            }

            // The offset uses the body's current facing, so the whole trail swings when the body
            // turns.
            var side = body.transform.right * 0.25f;
            for (var index = 0; index < history.Length; index++)
            {
                left.SetPosition(index, history[index] + side);
                right.SetPosition(index, history[index] - side);
            }

            // Fade stays at 1 until 0.24 s, then falls linearly to 0 at 0.46 s. For example, at
            // 0.35 s it is 0.5.
            var fade = 1f - Mathf.Clamp01((age - 0.24f) / 0.22f);
            PlasmaAbilityVisuals.Fade(left, fade, block);
            PlasmaAbilityVisuals.Fade(right, fade, block);
        }
    }

    /// <summary>
    /// Freezes the current pose of up to three skinned meshes with the listed names into
    /// translucent copies. These fade over 0.24 s, and the component owns the baked meshes it
    /// creates.
    /// </summary>
    public sealed class PlasmaDashGhost : MonoBehaviour
    {
        readonly System.Collections.Generic.List<Mesh> meshes = new();
        readonly System.Collections.Generic.List<Renderer> renderers = new();
        readonly MaterialPropertyBlock block = new();
        float age;

        internal static void Capture(CharacterBody body)
        {
            var host = new GameObject("Plasma dash afterimage");
            var ghost = host.AddComponent<PlasmaDashGhost>();
            var copied = 0;
            foreach (var source in body.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (!source.enabled || !source.sharedMesh)
                    continue;
                if (source.name != "Model_Fur" && source.name != "Model_Armor" && source.name != "Body_Armor")
                    continue;
                var mesh = new Mesh();
                // BakeMesh snapshots the animated pose, so the silhouette stays where the body was
                // when captured.
                source.BakeMesh(mesh);
                ghost.meshes.Add(mesh);
                var silhouette = new GameObject("Ghost silhouette");
                silhouette.transform.SetParent(host.transform, false);
                silhouette.transform.position = source.transform.position;
                silhouette.transform.rotation = source.transform.rotation;
                // The host has no parent and sits at the origin with identity transform, so
                // lossyScale as local scale reproduces the source's world size.
                silhouette.transform.localScale = source.transform.lossyScale;
                silhouette.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = silhouette.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = PlasmaAbilityVisuals.Material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                ghost.renderers.Add(renderer);
                if (++copied >= 3)
                    break;
            }
            // When no renderer matched, the empty host is removed at once.
            if (copied == 0)
                Destroy(host);
        }

        void Update()
        {
            age += Time.deltaTime;
            if (age > 0.24f)
            {
                Destroy(gameObject);
                return;
            }
            foreach (var renderer in renderers)
                PlasmaAbilityVisuals.Fade(renderer, 0.4f * (1f - age / 0.24f), block);
        }

        void OnDestroy()
        {
            // Meshes made with new Mesh belong to no scene object, so they must be destroyed
            // explicitly or they remain in memory.
            foreach (var mesh in meshes)
            {
                if (mesh)
                    Destroy(mesh);
            }
        }
    }
}
