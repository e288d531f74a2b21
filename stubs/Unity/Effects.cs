// Stand-in for Unity's effect types (UnityEngine): LineRenderer, ParticleSystem with its modules,
// ParticleSystemRenderer and Gradient. Unity cannot be had here; settings are stored, and no particles
// are simulated or drawn.
using System;

namespace UnityEngine
{
    public enum LineAlignment { View = 0 }
    public enum ParticleSystemSimulationSpace { World = 1 }
    public enum ParticleSystemShapeType { Cone = 4 }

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
        void Each(bool withChildren, bool play)
        {
            foreach (var system in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this }) system.playing = play;
        }

        /// <summary>
        /// Holds only a constant, unlike Unity's MinMaxCurve, which can also hold curves or a range
        /// between two constants.
        /// </summary>
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) => this.constant = constant;
            public float constant { get; set; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>
        /// Holds only a gradient, unlike Unity's MinMaxGradient, which can also hold a single color
        /// or a range between two colors or two gradients.
        /// </summary>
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
