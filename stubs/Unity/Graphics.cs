// Stand-in for Unity's graphics types (UnityEngine): Mesh, Texture2D, ImageConversion, Sprite, Shader,
// Material, renderers, Animator and Camera. Unity cannot be had here; meshes, pixels, material
// properties and skinning (SkinnedMeshRenderer.BakeMesh) are real, nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }
    public enum MeshTopology { Triangles = 0, Lines = 3 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0 }
    public enum CameraType { Game = 1 }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    // Arrays are copied in and out like Unity's, and stored arrays are never changed in place
    // (every write replaces them), so Object.Instantiate's shallow copy of a Mesh stays separate.
    public sealed class Mesh : Object
    {
        sealed class Frame { internal float weight; internal Vector3[] vertices, normals, tangents; }
        sealed class Shape { internal string name; internal Frame[] frames; }

        Vector3[] vertices_ = new Vector3[0], normals_ = new Vector3[0];
        Vector2[] uv_ = new Vector2[0];
        BoneWeight[] boneWeights_ = new BoneWeight[0];
        Matrix4x4[] bindposes_ = new Matrix4x4[0];
        (int[] indices, MeshTopology topology)[] subMeshes = { (new int[0], MeshTopology.Triangles) };
        Shape[] shapes = new Shape[0];

        /// <summary>
        /// Always true in this stub; in Unity it follows the mesh's Read/Write import setting, so a
        /// mesh imported without it is not readable there.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => vertices_.Length;
        public Bounds bounds { get; set; }

        public Vector3[] vertices
        {
            get => (Vector3[])vertices_.Clone();
            set
            {
                value ??= new Vector3[0];
                if (subMeshes.Any(s => s.indices.Any(i => i >= value.Length)))
                {
                    Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                    return;
                }
                if (value.Length != vertices_.Length)
                {
                    normals_ = Resized(normals_, value.Length); uv_ = Resized(uv_, value.Length);
                    boneWeights_ = Resized(boneWeights_, value.Length);
                }
                vertices_ = (Vector3[])value.Clone();
            }
        }
        public Vector3[] normals { get => (Vector3[])normals_.Clone(); set => SetChannel(ref normals_, value, "normals"); }
        public Vector2[] uv { get => (Vector2[])uv_.Clone(); set => SetChannel(ref uv_, value, "uv"); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])boneWeights_.Clone(); set => SetChannel(ref boneWeights_, value, "boneWeights"); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])bindposes_.Clone(); set => bindposes_ = value == null ? new Matrix4x4[0] : (Matrix4x4[])value.Clone(); }

        static T[] Resized<T>(T[] a, int n) { if (a.Length == 0) return a; var r = new T[n]; Array.Copy(a, r, Math.Min(n, a.Length)); return r; }
        void SetChannel<T>(ref T[] field, T[] value, string what)
        {
            if (value != null && value.Length != 0 && value.Length != vertices_.Length)
                Debug.LogError($"Mesh.{what} is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            else field = value == null ? new T[0] : (T[])value.Clone();
        }

        public int subMeshCount
        {
            get => subMeshes.Length;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                var r = new (int[], MeshTopology)[value];
                for (int i = 0; i < value; i++) r[i] = i < subMeshes.Length ? subMeshes[i] : (new int[0], MeshTopology.Triangles);
                subMeshes = r;
            }
        }

        public int[] triangles
        {
            get => subMeshes.Where(s => s.topology == MeshTopology.Triangles).SelectMany(s => s.indices).ToArray();
            set
            {
                value ??= new int[0];
                if (!Valid(value, MeshTopology.Triangles, -1, "triangles")) return;
                subMeshes = new[] { ((int[])value.Clone(), MeshTopology.Triangles) };
                RecalculateBounds();
            }
        }
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true) => SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true)
        {
            indices ??= new int[0];
            if (!Valid(indices, topology, submesh, topology == MeshTopology.Triangles ? "triangles" : "indices")) return;
            var r = ((int[], MeshTopology)[])subMeshes.Clone();
            r[submesh] = ((int[])indices.Clone(), topology);
            subMeshes = r;
            if (calculateBounds) RecalculateBounds();
        }
        bool Valid(int[] indices, MeshTopology topology, int submesh, string what)
        {
            string error = null;
            if (submesh != -1 && (submesh < 0 || submesh >= subMeshes.Length)) error = "Submesh index is out of bounds.";
            else if (indices.Length % (topology == MeshTopology.Triangles ? 3 : topology == MeshTopology.Lines ? 2 : 1) != 0) error = "The number of supplied indices does not match the topology.";
            else if (indices.Any(i => i < 0 || i >= vertices_.Length)) error = $"Some indices are referencing out of bounds vertices. IndexCount: {indices.Length}, VertexCount: {vertices_.Length}";
            if (error != null) Debug.LogError($"Failed setting {what}. {error}");
            return error == null;
        }
        public int[] GetIndices(int submesh)
        {
            if (submesh >= 0 && submesh < subMeshes.Length) return (int[])subMeshes[submesh].indices.Clone();
            Debug.LogError("Failed getting indices. Submesh index is out of bounds.");
            return new int[0];
        }
        public int[] GetTriangles(int submesh)
        {
            if (submesh >= 0 && submesh < subMeshes.Length && subMeshes[submesh].topology != MeshTopology.Triangles)
            {
                Debug.LogError("Failed getting triangles. Submesh topology is lines or points.");
                return new int[0];
            }
            return GetIndices(submesh);
        }

        public int blendShapeCount => shapes.Length;
        public int GetBlendShapeIndex(string blendShapeName) => Array.FindIndex(shapes, s => s.name == blendShapeName);
        public string GetBlendShapeName(int shapeIndex) => ShapeAt(shapeIndex).name;
        public int GetBlendShapeFrameCount(int shapeIndex) => ShapeAt(shapeIndex).frames.Length;
        public float GetBlendShapeFrameWeight(int shapeIndex, int frameIndex) => FrameAt(shapeIndex, frameIndex).weight;
        Shape ShapeAt(int i) => i >= 0 && i < shapes.Length ? shapes[i] : throw new ArgumentOutOfRangeException("shapeIndex", "Blend shape index out of range.");
        Frame FrameAt(int s, int f) { var shape = ShapeAt(s); return f >= 0 && f < shape.frames.Length ? shape.frames[f] : throw new ArgumentOutOfRangeException("frameIndex", "Blend shape frame index out of range."); }
        Vector3[] Deltas(Vector3[] a, string what, bool required)
        {
            if (a == null) return required ? throw new ArgumentNullException(what) : null;
            if (a.Length != vertices_.Length) throw new ArgumentException($"{what} must have the same size as the mesh vertex count ({vertices_.Length}).", what);
            return (Vector3[])a.Clone();
        }

        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            var frame = new Frame
            {
                weight = frameWeight, vertices = Deltas(deltaVertices, nameof(deltaVertices), true),
                normals = Deltas(deltaNormals, nameof(deltaNormals), false), tangents = Deltas(deltaTangents, nameof(deltaTangents), false)
            };
            int index = GetBlendShapeIndex(shapeName);
            if (index < 0) { shapes = shapes.Append(new Shape { name = shapeName, frames = new[] { frame } }).ToArray(); return; }
            if (index != shapes.Length - 1) throw new ArgumentException($"Cannot add a frame to blend shape '{shapeName}': only the last blend shape can get frames.");
            if (frameWeight <= shapes[index].frames.Last().weight) throw new ArgumentException($"Blend shape '{shapeName}' frame weights must increase.");
            var r = (Shape[])shapes.Clone();
            r[index] = new Shape { name = shapeName, frames = shapes[index].frames.Append(frame).ToArray() };
            shapes = r;
        }
        public void GetBlendShapeFrameVertices(int shapeIndex, int frameIndex, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            var frame = FrameAt(shapeIndex, frameIndex);
            void Out(Vector3[] target, Vector3[] source, string what)
            {
                if (target == null) return;
                if (target.Length != vertices_.Length) throw new ArgumentException($"{what} must have the same size as the mesh vertex count ({vertices_.Length}).", what);
                if (source != null) Array.Copy(source, target, target.Length); else Array.Clear(target, 0, target.Length);
            }
            Out(deltaVertices, frame.vertices, nameof(deltaVertices));
            Out(deltaNormals, frame.normals, nameof(deltaNormals));
            Out(deltaTangents, frame.tangents, nameof(deltaTangents));
        }

        // Each vertex gets the normalized average of the unit normals of the triangles using it
        // (by index, so split seams stay hard). Unity's triangles are clockwise when seen from the front.
        public void RecalculateNormals()
        {
            var sum = new Vector3[vertices_.Length];
            foreach (var (indices, topology) in subMeshes)
            {
                if (topology != MeshTopology.Triangles) continue;
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    int a = indices[i], b = indices[i + 1], c = indices[i + 2];
                    var n = Vector3.Cross(vertices_[b] - vertices_[a], vertices_[c] - vertices_[a]).normalized;
                    sum[a] += n; sum[b] += n; sum[c] += n;
                }
            }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            normals_ = sum;
        }
        public void RecalculateBounds()
        {
            if (vertices_.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertices_[0], Vector3.zero);
            foreach (var v in vertices_) b.Encapsulate(v);
            bounds = b;
        }
        public void Clear(bool keepVertexLayout = true)
        {
            // keepVertexLayout is ignored here; the stub has no vertex attribute layout for it to
            // keep or reset.
            vertices_ = normals_ = new Vector3[0]; uv_ = new Vector2[0]; boneWeights_ = new BoneWeight[0];
            subMeshes = new[] { (new int[0], MeshTopology.Triangles) }; shapes = new Shape[0]; bounds = new Bounds();
        }

        // Copies this mesh's triangle lists into another (for BakeMesh).
        internal void CopySubMeshesTo(Mesh target) => target.subMeshes = subMeshes;
        internal (Vector3[] vertices, Vector3[] normals) LastFrame(int shape)
        {
            var f = shapes[shape].frames[shapes[shape].frames.Length - 1];
            return (f.vertices, f.normals);
        }
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    // Pixels are RGBA bytes (as RGBA32 stores them); index 0 is the bottom-left pixel, rows go up.
    public sealed class Texture2D : Texture
    {
        static Texture2D white;
        Color32[] pixels;
        bool readable = true;
        public TextureFormat format { get; private set; }

        /// <summary>
        /// mipChain is ignored: only the full-size pixels are kept, and no lower levels are
        /// allocated as Unity would when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive.");
            this.width = width; this.height = height; format = textureFormat;
            pixels = new Color32[width * height];
            if (format == TextureFormat.RGB24) for (int i = 0; i < pixels.Length; i++) pixels[i].a = 255;
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = new Color32(255, 255, 255, 255);
                return white;
            }
        }

        Color32[] Pixels() => readable ? pixels : throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings.");
        Color32 Fit(Color32 c) { if (format == TextureFormat.RGB24) c.a = 255; return c; }
        int Wrap(int i, int n) => wrapMode == TextureWrapMode.Clamp ? Mathf.Clamp(i, 0, n - 1) : (i % n + n) % n;
        int Index(int x, int y) => Wrap(y, height) * width + Wrap(x, width);

        public void SetPixel(int x, int y, Color color) => Pixels()[Index(x, y)] = Fit(color);
        public Color32[] GetPixels32() => (Color32[])Pixels().Clone();
        public void SetPixels(Color[] colors) => Fill(colors, c => Fit(c));
        public void SetPixels32(Color32[] colors) => Fill(colors, Fit);
        void Fill<T>(T[] colors, Func<T, Color32> convert)
        {
            var p = Pixels();
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length < p.Length) throw new ArgumentException($"Array size must be at least width*height ({p.Length}).", nameof(colors));
            for (int i = 0; i < p.Length; i++) p[i] = convert(colors[i]);
        }
        // Texel centres sit at (i + 0.5) / size, as the GPU samples; edges clamp or repeat per wrapMode.
        public Color GetPixelBilinear(float u, float v)
        {
            var p = Pixels();
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            Color Texel(int i, int j) => p[Index(i, j)];
            return Color.Lerp(Color.Lerp(Texel(x0, y0), Texel(x0 + 1, y0), fx), Color.Lerp(Texel(x0, y0 + 1), Texel(x0 + 1, y0 + 1), fx), fy);
        }
        /// <summary>
        /// Nothing is uploaded to a GPU here and updateMipmaps is ignored; Apply only checks that
        /// the pixels are still readable (throwing like Unity if not), then may mark them
        /// unreadable.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            Pixels();
            if (makeNoLongerReadable) readable = false;
        }
        internal void Load(int w, int h, Color32[] p, bool markNonReadable)
        {
            width = w; height = h; pixels = p; format = TextureFormat.RGBA32; readable = !markNonReadable;
        }
    }

    public static class ImageConversion
    {
        // stb hands rows top first; Unity keeps the bottom row first, so rows are flipped.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex is null) throw new ArgumentNullException(nameof(tex));
            if (data == null) throw new ArgumentNullException(nameof(data));
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image == null || image.Width <= 0 || image.Height <= 0) return false;
            int w = image.Width, h = image.Height;
            var p = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int s = ((h - 1 - y) * w + x) * 4;
                    p[y * w + x] = new Color32(image.Data[s], image.Data[s + 1], image.Data[s + 2], image.Data[s + 3]);
                }
            // The texture always ends as RGBA32 here, while Unity loads PNG data as ARGB32 and JPG
            // data as RGB24; stb also decodes image formats that Unity's LoadImage does not
            // accept.
            tex.Load(w, h, p, markNonReadable);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        Sprite() { }
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight)
        {
            if (!texture) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height)
            {
                Debug.LogError("Could not create sprite: the rect is outside the texture.");
                return null;
            }
            // pivot, pixelsPerUnit, extrude and meshType are ignored and only the texture and rect
            // are kept, whereas Unity's sprite stores its pivot and pixels-per-unit and builds its
            // mesh from them.
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public sealed class Shader : Object { }

    // Properties live in one dictionary per material, replaced on each write, so a shallow
    // Object.Instantiate copy and its source never share later changes.
    public class Material : Object
    {
        Dictionary<string, object> values = new Dictionary<string, object>();
        HashSet<string> keywords = new HashSet<string>();
        int queue = -1;

        public Material(Shader shader) => this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
        public Material(Material source)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            shader = source.shader; name = source.name; values = source.values; keywords = source.keywords; queue = source.queue;
            mainTextureScale = source.mainTextureScale; mainTextureOffset = source.mainTextureOffset;
        }

        public Shader shader { get; set; }
        // -1 means the shader's own queue, taken here as Geometry (2000).
        public int renderQueue { get => queue >= 0 ? queue : 2000; set => queue = value; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public Vector2 mainTextureOffset { get; set; }

        void Set(string name, object value) => values = new Dictionary<string, object>(values) { [name] = value };
        T Get<T>(string name) => values.TryGetValue(name, out var v) && v is T t ? t : default;
        public void SetFloat(string name, float value) => Set(name, value);
        public void SetColor(string name, Color value) => Set(name, value);
        public void SetTexture(string name, Texture value) => Set(name, value);
        public Texture GetTexture(string name) => Get<Texture>(name);
        /// <summary>
        /// True only for properties that were set on this material; Unity answers from the shader's
        /// declared properties, so an unset shader property still counts there.
        /// </summary>
        public bool HasProperty(string name) => values.ContainsKey(name);

        public void EnableKeyword(string keyword) => keywords = new HashSet<string>(keywords) { keyword };
        public void DisableKeyword(string keyword) { var k = new HashSet<string>(keywords); k.Remove(keyword); keywords = k; }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public void Clear() => values.Clear();
    }

    public class Renderer : Component
    {
        [SerializeField] Material[] materials_ = new Material[0];
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        [field: SerializeField] public bool enabled { get; set; } = true;
        [field: SerializeField] public bool forceRenderingOff { get; set; }
        [field: SerializeField] public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        [field: SerializeField] public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => materials_.Length > 0 ? materials_[0] : null;
            set { if (materials_.Length == 0) materials_ = new Material[1]; materials_[0] = value; }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])materials_.Clone();
            set => materials_ = value == null ? new Material[0] : (Material[])value.Clone();
        }

        /// <summary>
        /// The block is only copied and nothing draws with it, unlike Unity, where it overrides the
        /// material's values when the renderer is drawn.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block.Clear();
            if (properties != null) foreach (var p in properties.values) block.values[p.Key] = p.Value;
        }
    }

    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        [SerializeField] Mesh mesh_;
        public Mesh sharedMesh { get => mesh_; set => mesh_ = value; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] Mesh mesh_;
        [SerializeField] Transform[] bones_ = new Transform[0];
        [SerializeField] float[] weights = new float[0];

        public Mesh sharedMesh { get => mesh_; set => mesh_ = value; }
        public Transform[] bones { get => (Transform[])bones_.Clone(); set => bones_ = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        [field: SerializeField] public Transform rootBone { get; set; }
        [field: SerializeField] public bool updateWhenOffscreen { get; set; }

        int ShapeCount => mesh_ ? mesh_.blendShapeCount : 0;
        public float GetBlendShapeWeight(int index) => index >= 0 && index < ShapeCount && index < weights.Length ? weights[index] : 0f;
        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0 || index >= ShapeCount) return;
            if (weights.Length < ShapeCount) Array.Resize(ref weights, ShapeCount);
            weights[index] = value;
        }

        // Blend shapes (last frame at weight/100), then linear blend skinning with
        // bone.localToWorldMatrix * bindpose, then into this renderer's space; without useScale
        // that space ignores the renderer's scale, as Unity's default BakeMesh does.
        public void BakeMesh(Mesh mesh, bool useScale = false)
        {
            if (mesh is null) throw new ArgumentNullException(nameof(mesh));
            var source = mesh_;
            mesh.Clear();
            if (!source) return;
            var vertices = source.vertices; var normals = source.normals;
            for (int s = 0; s < source.blendShapeCount; s++)
            {
                float w = GetBlendShapeWeight(s) / 100f;
                if (w == 0f) continue;
                // Only the last frame counts, scaled by the weight; Unity interpolates between a
                // shape's frames by their weights, so results differ for shapes with more than one
                // frame.
                var (dv, dn) = source.LastFrame(s);
                for (int i = 0; i < vertices.Length; i++) vertices[i] += dv[i] * w;
                if (dn != null && normals.Length == vertices.Length) for (int i = 0; i < normals.Length; i++) normals[i] += dn[i] * w;
            }
            var boneWeights = source.boneWeights; var poses = source.bindposes;
            if (bones_.Length > 0 && boneWeights.Length == vertices.Length)
            {
                var toLocal = useScale ? transform.worldToLocalMatrix : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
                var skin = new Matrix4x4[Math.Min(bones_.Length, poses.Length)];
                for (int b = 0; b < skin.Length; b++) skin[b] = toLocal * (bones_[b] ? bones_[b].localToWorldMatrix : Matrix4x4.identity) * poses[b];
                Matrix4x4 M(int b) => b >= 0 && b < skin.Length ? skin[b] : Matrix4x4.zero;
                for (int i = 0; i < vertices.Length; i++)
                {
                    var bw = boneWeights[i]; var v = vertices[i];
                    vertices[i] = M(bw.boneIndex0).MultiplyPoint3x4(v) * bw.weight0 + M(bw.boneIndex1).MultiplyPoint3x4(v) * bw.weight1
                        + M(bw.boneIndex2).MultiplyPoint3x4(v) * bw.weight2 + M(bw.boneIndex3).MultiplyPoint3x4(v) * bw.weight3;
                    if (normals.Length != vertices.Length) continue;
                    var n = normals[i];
                    normals[i] = (M(bw.boneIndex0).MultiplyVector(n) * bw.weight0 + M(bw.boneIndex1).MultiplyVector(n) * bw.weight1
                        + M(bw.boneIndex2).MultiplyVector(n) * bw.weight2 + M(bw.boneIndex3).MultiplyVector(n) * bw.weight3).normalized;
                }
            }
            else for (int i = 0; i < normals.Length; i++) normals[i] = normals[i].normalized;
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = source.uv;
            source.CopySubMeshesTo(mesh);
            mesh.RecalculateBounds();
        }
    }

    public struct AnimatorStateInfo
    {
        readonly string state;
        internal AnimatorStateInfo(string state, float normalizedTime, float length, float speed)
        { this.state = state; this.normalizedTime = normalizedTime; this.length = length; this.speed = speed; }
        public float normalizedTime { get; }
        public float length { get; }
        public float speed { get; }
    }

    // No controller: whoever drives the stand-in names the playing state with Play and its clip
    // length with currentLength; normalizedTime then advances after the scripts' Update, as Unity's
    // animation step does.
    [DefaultExecutionOrder(32000)]
    public class Animator : Behaviour
    {
        string state;
        float time;
        public float currentLength = 1f;
        public AnimatorCullingMode cullingMode { get; set; }
        public float speed { get; set; } = 1f;

        /// <summary>
        /// layer is ignored: the whole animator has one state here, while Unity tracks a state per
        /// layer.
        /// </summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            if (!float.IsNegativeInfinity(normalizedTime)) time = normalizedTime;
            else if (stateName != state) time = 0f;
            state = stateName;
        }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo(state, time, currentLength, speed);
        void Update() { if (currentLength > 0f) time += Time.deltaTime * speed / currentLength; }
    }

    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> live = new List<Camera>();
        /// <summary>
        /// Returns the first enabled camera whatever its tag; Unity's Camera.main returns the first
        /// enabled camera tagged MainCamera, or null if there is none.
        /// </summary>
        public static Camera main => live.FirstOrDefault();
        public static Camera[] allCameras => live.ToArray();

        public bool orthographic { get; set; }
        public CameraType cameraType { get; set; } = CameraType.Game;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }

        void OnEnable() => live.Add(this);
        void OnDisable() => live.RemoveAll(c => ReferenceEquals(c, this));
    }
}
