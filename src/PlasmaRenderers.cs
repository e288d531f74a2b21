/*
 * Replaces each skinned mesh renderer under a visual with one renderer per material slot, each
 * drawing only that slot's submesh, and then switches the source off. Split asks PlasmaGeometry
 * which vertices to hide and hands that mask to Copy. Copy builds the part's mesh with every
 * source vertex but only the triangles clear of hidden vertices. Each part reuses the source's
 * bones, root bone and blend-shape weights, so it deforms as the source did.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GALVARO.Plasma
{
    /// <summary>
    /// Gives every material slot of the authored visual its own renderer, so the character
    /// model can list, outline and swap each part on its own.
    /// </summary>
    internal static class PlasmaRenderers
    {
        internal static SkinnedMeshRenderer[] Split(Transform visual)
        {
            var result = new List<SkinnedMeshRenderer>();
            foreach (var source in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var mesh = source.sharedMesh;
                // A renderer without a mesh is skipped and stays enabled.
                if (!mesh) continue;
                bool[] hidden = PlasmaGeometry.HiddenVertices(source);
                var materials = source.sharedMaterials;
                // Material slot i draws submesh i; slots beyond the submeshes have nothing to draw.
                for (int slot = 0; slot < materials.Length && slot < mesh.subMeshCount; slot++)
                {
                    var material = materials[slot];
                    // An empty slot gets no part, so its submesh is drawn by nothing once the
                    // source is off.
                    if (!material) continue;
                    var part = new GameObject(source.name + "_" + material.name) { layer = source.gameObject.layer };
                    // Made a sibling of the source with its local position, rotation and scale, so
                    // the shared bind poses place the part where the source was.
                    part.transform.SetParent(source.transform.parent, false);
                    part.transform.localPosition = source.transform.localPosition;
                    part.transform.localRotation = source.transform.localRotation;
                    part.transform.localScale = source.transform.localScale;
                    var renderer = part.AddComponent<SkinnedMeshRenderer>();
                    renderer.sharedMesh = Copy(mesh, slot, hidden, part.name);
                    renderer.bones = source.bones;
                    renderer.rootBone = source.rootBone;
                    renderer.sharedMaterial = material;
                    // Weights are set by index, which matches because Copy adds the blend shapes
                    // in the source's order.
                    for (int shape = 0; shape < mesh.blendShapeCount; shape++) renderer.SetBlendShapeWeight(shape, source.GetBlendShapeWeight(shape));
                    result.Add(renderer);
                }
                // Both flags are set because PlasmaPose.Configure keeps only renderers that are
                // enabled and not forced off.
                source.enabled = false;
                source.forceRenderingOff = true;
            }
            return result.ToArray();
        }

        /// <summary>
        /// Keeps every vertex, so bone weights and blend shapes line up with the source, and drops
        /// each triangle with a corner on a hidden vertex.
        /// </summary>
        private static Mesh Copy(Mesh source, int submesh, bool[] hidden, string name)
        {
            // Only positions, the first UV channel, normals, bone weights and bind poses are
            // copied; tangents are not.
            var mesh = new Mesh
            {
                name = name,
                vertices = source.vertices,
                uv = source.uv,
                normals = source.normals,
                boneWeights = source.boneWeights,
                bindposes = source.bindposes,
                subMeshCount = 1
            };
            int[] triangles = source.GetTriangles(submesh);
            var kept = new List<int>(triangles.Length);
            // Steps one whole triangle at a time: 9 indices give triangles at 0, 3 and 6, and a
            // trailing partial triangle is ignored.
            for (int index = 0; index + 2 < triangles.Length; index += 3)
            {
                // The hidden mask is indexed by vertex, so a single hidden corner drops the whole
                // triangle.
                if (hidden[triangles[index]] || hidden[triangles[index + 1]] || hidden[triangles[index + 2]]) continue;
                kept.Add(triangles[index]);
                kept.Add(triangles[index + 1]);
                kept.Add(triangles[index + 2]);
            }
            mesh.SetTriangles(kept.ToArray(), 0);
            int count = source.vertexCount;
            for (int shape = 0; shape < source.blendShapeCount; shape++)
            {
                string shapeName = source.GetBlendShapeName(shape);
                for (int frame = 0; frame < source.GetBlendShapeFrameCount(shape); frame++)
                {
                    Vector3[] vertices = new Vector3[count], normals = new Vector3[count], tangents = new Vector3[count];
                    source.GetBlendShapeFrameVertices(shape, frame, vertices, normals, tangents);
                    mesh.AddBlendShapeFrame(shapeName, source.GetBlendShapeFrameWeight(shape, frame), vertices, normals, tangents);
                }
            }
            // Bounds cover every vertex, including vertices used only by dropped triangles.
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
