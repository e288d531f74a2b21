using System.Collections.Generic;
using UnityEngine;

namespace GALVARO.Plasma
{
    /// <summary>
    /// Builds the pickup crystals: a bipyramid surface (submesh 0) around a smaller inset
    /// bipyramid core (submesh 1) that the emissive material lights.
    /// </summary>
    internal static class WishCrystalMeshes
    {
        // Per index (Creation, Destruction, Order): ring sides, top height, bottom depth, radius.
        private static readonly float[,] shapes = { { 6, .55f, .35f, .22f }, { 4, .7f, .25f, .2f }, { 8, .45f, .45f, .25f } };

        internal static Mesh Create(int index)
        {
            var vertices = new List<Vector3>();
            var uv = new List<Vector2>();
            var surface = new List<int>();
            var core = new List<int>();
            // Each crystal reads its own palette column: the lower row for the surface, the upper
            // row for the core.
            float u = (index + .5f) / 3f;
            AddBipyramid(index, 1f, new Vector2(u, .25f), vertices, uv, surface);
            AddBipyramid(index, .45f, new Vector2(u, .75f), vertices, uv, core);
            var mesh = new Mesh { name = "WishCrystal" + index, vertices = vertices.ToArray(), uv = uv.ToArray(), subMeshCount = 2 };
            mesh.SetTriangles(surface.ToArray(), 0);
            mesh.SetTriangles(core.ToArray(), 1);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Every face gets its own three vertices, so the recalculated normals stay flat and the
        /// facets read sharply.
        /// </summary>
        private static void AddBipyramid(int index, float size, Vector2 texel, List<Vector3> vertices, List<Vector2> uv, List<int> triangles)
        {
            int sides = (int)shapes[index, 0];
            Vector3 top = new Vector3(0, shapes[index, 1] * size, 0), bottom = new Vector3(0, -shapes[index, 2] * size, 0);
            for (int side = 0; side < sides; side++)
            {
                Vector3 a = Ring(side, sides, shapes[index, 3] * size), b = Ring(side + 1, sides, shapes[index, 3] * size);
                // Clockwise seen from outside, which is Unity's front face.
                foreach (Vector3 corner in new[] { top, b, a, bottom, a, b })
                {
                    triangles.Add(vertices.Count);
                    vertices.Add(corner);
                    uv.Add(texel);
                }
            }
        }

        private static Vector3 Ring(int side, int sides, float radius)
        {
            float angle = side * 2f * Mathf.PI / sides;
            return new Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius);
        }
    }
}
