// Stand-in for Unity's effect types (UnityEngine): LineRenderer, ParticleSystem with its modules,
// ParticleSystemRenderer and Gradient. Unity cannot be had here; settings are stored and read back,
// Gradient.Evaluate is real, and no particles are simulated or drawn.
using System;

namespace UnityEngine
{
    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10 }

    public sealed class LineRenderer : Renderer
    {
        [SerializeField] Vector3[] positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= positions.Length) Debug.LogError("LineRenderer.SetPosition index out of bounds!");
            else positions[index] = position;
        }
        [field: SerializeField] public bool useWorldSpace { get; set; } = true;
        [field: SerializeField] public LineAlignment alignment { get; set; }
        [field: SerializeField] public float widthMultiplier { get; set; } = 1f;
        [field: SerializeField] public int numCapVertices { get; set; }
        [field: SerializeField] public int numCornerVertices { get; set; }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        [SerializeField] GradientColorKey[] colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [SerializeField] GradientAlphaKey[] alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys { get => (GradientColorKey[])colors.Clone(); set => colors = Sorted(value, k => k.time); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])alphas.Clone(); set => alphas = Sorted(value, k => k.time); }

        static T[] Sorted<T>(T[] keys, Func<T, float> time)
        {
            var r = keys == null ? new T[0] : (T[])keys.Clone();
            Array.Sort(r, (a, b) => time(a).CompareTo(time(b)));
            return r;
        }
        // Blend mode: linear between the neighbouring keys, held flat beyond the first and last.
        static T Sample<T>(T[] keys, float t, Func<T, float> time, Func<T, T, float, T> lerp, T none)
        {
            if (keys.Length == 0) return none;
            if (t <= time(keys[0])) return keys[0];
            for (int i = 1; i < keys.Length; i++)
                if (t <= time(keys[i])) return lerp(keys[i - 1], keys[i], (t - time(keys[i - 1])) / Mathf.Max(time(keys[i]) - time(keys[i - 1]), 1e-6f));
            return keys[keys.Length - 1];
        }
        public Color Evaluate(float time)
        {
            time = Mathf.Clamp01(time);
            var c = Sample(colors, time, k => k.time, (a, b, f) => new GradientColorKey(Color.Lerp(a.color, b.color, f), 0f), new GradientColorKey(Color.white, 0f)).color;
            c.a = Sample(alphas, time, k => k.time, (a, b, f) => new GradientAlphaKey(Mathf.Lerp(a.alpha, b.alpha, f), 0f), new GradientAlphaKey(1f, 0f)).alpha;
            return c;
        }
    }

    public sealed class ParticleSystemRenderer : Renderer { }

    // The modules are structs that hold their system and write straight through to it, as Unity's do.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        [SerializeField] MinMaxCurve lifetime = 5f, size = 1f, speed = 5f, gravity = 0f, rate = 10f;
        [SerializeField] int maxParticles = 1000;
        [SerializeField] ParticleSystemSimulationSpace space;
        [SerializeField] ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        [SerializeField] float shapeAngle = 25f, shapeRadius = 1f;
        [SerializeField] Vector3 shapeRotation;
        [SerializeField] bool colorEnabled;
        [SerializeField] MinMaxGradient colorOverTime = new Gradient();
        bool playing;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public void Play(bool withChildren = true) => Each(withChildren, true);
        public void Stop(bool withChildren = true) => Each(withChildren, false);
        void Each(bool withChildren, bool play)
        {
            foreach (var system in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this }) system.playing = play;
        }

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) => this.constant = constant;
            public float constant { get; set; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Gradient gradient) => this.gradient = gradient;
            public Gradient gradient { get; set; }
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) => s = system;
            public MinMaxCurve startLifetime { get => s.lifetime; set => s.lifetime = value; }
            public MinMaxCurve startSize { get => s.size; set => s.size = value; }
            public MinMaxCurve startSpeed { get => s.speed; set => s.speed = value; }
            public MinMaxCurve gravityModifier { get => s.gravity; set => s.gravity = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.space; set => s.space = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) => s = system;
            public MinMaxCurve rateOverTime { get => s.rate; set => s.rate = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) => s = system;
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float angle { get => s.shapeAngle; set => s.shapeAngle = value; }
            public float radius { get => s.shapeRadius; set => s.shapeRadius = value; }
            public Vector3 rotation { get => s.shapeRotation; set => s.shapeRotation = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
            public MinMaxGradient color { get => s.colorOverTime; set => s.colorOverTime = value; }
        }
    }
}
