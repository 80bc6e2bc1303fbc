/*
 * Stand-in for Unity's ParticleSystem and the modules the mod sets. Nothing is simulated: the
 * settings are kept, Emit counts particles up to maxParticles and Stop clears them.
 */
namespace UnityEngine
{
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4 }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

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

    public class Gradient
    {
        /// <summary>
        /// A new Gradient here has no colour or alpha keys at all, whereas Unity's default gradient
        /// has two white colour keys and two alpha keys of 1, at times 0 and 1.
        /// </summary>
        public GradientColorKey[] colorKeys { get; private set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; private set; } = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            // The caller's arrays are kept as they are, so changing them later also changes this
            // gradient; Unity copies the keys when they are set and returns fresh arrays from
            // colorKeys and alphaKeys.
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public class ParticleSystemRenderer : Renderer { }

    public class ParticleSystem : Component
    {
        internal ParticleSystemStopAction stopAction;
        internal float startSpeedMultiplier = 1f;
        internal bool loop = true, playOnAwake = true, emissionEnabled = true, shapeEnabled = true, colorOverLifetimeEnabled;
        internal ParticleSystemSimulationSpace simulationSpace;
        internal float duration = 5f, gravityModifier, shapeAngle = 25f, shapeRadius = 1f;
        internal MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f;
        internal int maxParticles = 1000;
        internal MinMaxGradient startColor, colorOverLifetimeGradient;
        internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;

        public int particleCount { get; private set; }
        public bool isPlaying { get; private set; } = true;

        internal override void OnAdded()
        {
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public void Emit(int count) => particleCount = Mathf.Min(maxParticles, particleCount + count);
        public void Play() => isPlaying = true;

        /// <summary>
        /// withChildren is ignored because this stub has no child systems; in Unity, passing true
        /// also stops every child particle system.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
        }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Gradient gradient;
            public ParticleSystemGradientMode mode;
            public MinMaxGradient(Gradient gradient) { this.gradient = gradient; mode = ParticleSystemGradientMode.Gradient; }
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }
            public ParticleSystemStopAction stopAction { get => _ps.stopAction; set => _ps.stopAction = value; }
            public float startSpeedMultiplier { get => _ps.startSpeedMultiplier; set => _ps.startSpeedMultiplier = value; }
            public bool loop { get => _ps.loop; set => _ps.loop = value; }
            public bool playOnAwake { get => _ps.playOnAwake; set => _ps.playOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _ps.simulationSpace; set => _ps.simulationSpace = value; }

            public float duration
            {
                get => _ps.duration;
                set
                {
                    if (_ps.isPlaying) throw new System.InvalidOperationException("Setting the duration while system is still playing is not supported.");
                    _ps.duration = value;
                }
            }

            public MinMaxCurve startLifetime { get => _ps.startLifetime; set => _ps.startLifetime = value; }
            public MinMaxCurve startSpeed { get => _ps.startSpeed; set => _ps.startSpeed = value; }
            public MinMaxCurve startSize { get => _ps.startSize; set => _ps.startSize = value; }
            public float gravityModifier { get => _ps.gravityModifier; set => _ps.gravityModifier = value; }
            public int maxParticles { get => _ps.maxParticles; set => _ps.maxParticles = value; }
            public MinMaxGradient startColor { get => _ps.startColor; set => _ps.startColor = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps.emissionEnabled; set => _ps.emissionEnabled = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _ps;
            internal ShapeModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps.shapeEnabled; set => _ps.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => _ps.shapeType; set => _ps.shapeType = value; }
            public float angle { get => _ps.shapeAngle; set => _ps.shapeAngle = value; }
            public float radius { get => _ps.shapeRadius; set => _ps.shapeRadius = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps.colorOverLifetimeEnabled; set => _ps.colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => _ps.colorOverLifetimeGradient; set => _ps.colorOverLifetimeGradient = value; }
        }
    }
}
