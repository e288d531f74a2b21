// Stand-in for Unity's AssetBundle (UnityEngine): Unity's bundle format cannot be had here, so it
// reads the project's placeholder bundle (src/Assets/plasma.bundle), a plain text format of our
// own described at the top of that file: one prefab built from bones, materials and skinned
// renderers with bone weights, submeshes and blend shapes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Reads the stream as text records: each non-blank line that does not start with '#' is split
    /// on whitespace, and the bundle takes its name from the path of the first "prefab" record.
    /// LoadAsset builds one prefab on first request, walking the records in order: bones, then per
    /// renderer its vertices with a single bone weight, triangles per material, and blend shapes
    /// with their deltas.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        string path;
        string[][] records;
        GameObject prefab;

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var text = new StreamReader(stream).ReadToEnd();
            var records = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#"))
                .Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).ToArray();
            // A stream with no "prefab" record throws here in this stub, whereas Unity's
            // LoadFromStream returns null for data it cannot load.
            var bundle = new AssetBundle { records = records, path = records.First(r => r[0] == "prefab")[1] };
            bundle.name = Path.GetFileNameWithoutExtension(bundle.path);
            return bundle;
        }

        /// <summary>Unknown paths and other types give null; the prefab is built once, on the
        /// first request, under the inactive prefab holder so it never wakes.</summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            if (!string.Equals(name, path, StringComparison.OrdinalIgnoreCase)) return null;
            if (!prefab) prefab = Build();
            return prefab as T;
        }

        GameObject Build()
        {
            var root = new GameObject(this.name);
            root.transform.SetParent(StandIn.Engine.Prefabs, false);
            var bones = new List<Transform>();
            var byName = new Dictionary<string, Transform> { ["-"] = root.transform };
            var materials = new Dictionary<string, Material>();
            Part part = null;
            foreach (var r in records)
                switch (r[0])
                {
                    case "bone":
                        var bone = new GameObject(r[1]).transform;
                        bone.SetParent(byName[r[2]], false);
                        bone.localPosition = Vector(r, 3);
                        bones.Add(byName[r[1]] = bone);
                        break;
                    case "renderer":
                        part?.Finish(bones);
                        var owner = new GameObject(r[1]);
                        owner.transform.SetParent(root.transform, false);
                        part = new Part(owner, r.Skip(2).Select(m => materials.TryGetValue(m, out var found) ? found
                            : materials[m] = new Material(new Shader { name = "Standard" }) { name = m }).ToArray());
                        break;
                    case "v":
                        part.vertices.Add(Vector(r, 1));
                        part.weights.Add(new BoneWeight { boneIndex0 = bones.IndexOf(byName[r[4]]), weight0 = 1f });
                        break;
                    case "tris":
                        part.triangles[Array.FindIndex(part.materials, m => m.name == r[1])].AddRange(r.Skip(2).Select(int.Parse));
                        break;
                    case "shape":
                        part.shapes.Add((r[1], Float(r[2]), new Dictionary<int, Vector3>()));
                        break;
                    case "d":
                        part.shapes[part.shapes.Count - 1].deltas[int.Parse(r[1])] = Vector(r, 2);
                        break;
                }
            part?.Finish(bones);
            return root;
        }

        static float Float(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static Vector3 Vector(string[] r, int at) => new Vector3(Float(r[at]), Float(r[at + 1]), Float(r[at + 2]));

        sealed class Part
        {
            internal readonly SkinnedMeshRenderer renderer;
            internal readonly Material[] materials;
            internal readonly List<Vector3> vertices = new List<Vector3>();
            internal readonly List<BoneWeight> weights = new List<BoneWeight>();
            internal readonly List<int>[] triangles;
            internal readonly List<(string name, float weight, Dictionary<int, Vector3> deltas)> shapes = new List<(string, float, Dictionary<int, Vector3>)>();

            internal Part(GameObject owner, Material[] materials)
            {
                renderer = owner.AddComponent<SkinnedMeshRenderer>();
                this.materials = materials;
                triangles = materials.Select(_ => new List<int>()).ToArray();
            }

            internal void Finish(List<Transform> bones)
            {
                var mesh = new Mesh { name = renderer.name, vertices = vertices.ToArray(), boneWeights = weights.ToArray(), subMeshCount = triangles.Length };
                for (int i = 0; i < triangles.Length; i++) mesh.SetTriangles(triangles[i].ToArray(), i);
                // Bind poses map the renderer's space into each bone's, as the rig stands when built.
                mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * renderer.transform.localToWorldMatrix).ToArray();
                foreach (var shape in shapes)
                {
                    var deltas = new Vector3[vertices.Count];
                    foreach (var delta in shape.deltas) deltas[delta.Key] = delta.Value;
                    mesh.AddBlendShapeFrame(shape.name, shape.weight, deltas, null, null);
                }
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                renderer.sharedMesh = mesh;
                renderer.bones = bones.ToArray();
                renderer.rootBone = bones[0];
                renderer.sharedMaterials = materials;
            }
        }
    }
}
