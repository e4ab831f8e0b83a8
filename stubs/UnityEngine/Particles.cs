// Stand-in for the Unity engine: ParticleSystem with its module structs (they write through to the system),
// MinMaxCurve, MinMaxGradient, ParticleSystemRenderer and the ParticleSystem* enums.
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Cone = 4,
        Mesh = 6,
        MeshRenderer = 13,
        SkinnedMeshRenderer = 14
    }

    public enum ParticleSystemCullingMode
    {
        Automatic = 0,
        AlwaysSimulate = 3
    }

    public enum ParticleSystemSimulationSpace
    {
        Local,
        World
    }

    public enum ParticleSystemRenderMode
    {
        Billboard,
        Stretch
    }

    public enum ParticleSystemScalingMode
    {
        Hierarchy,
        Local
    }

    public class ParticleSystem : Component
    {
        internal bool isPlaying;
        internal bool loop = true, prewarm, playOnAwake = true;
        internal MinMaxGradient startColor = new MinMaxGradient(Color.white);
        internal ParticleSystemCullingMode cullingMode;
        internal float duration = 5;
        internal MinMaxCurve startLifetime = new MinMaxCurve(5), startSpeed = new MinMaxCurve(5), startSize = new MinMaxCurve(1), startRotation, gravityModifier;
        internal ParticleSystemSimulationSpace simulationSpace;
        internal int maxParticles = 1000;
        internal ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        internal bool emissionEnabled = true;
        internal MinMaxCurve rateOverTime = new MinMaxCurve(10);
        internal bool shapeEnabled = true;
        internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        internal SkinnedMeshRenderer shapeSkinnedMeshRenderer;
        internal float shapeRadius = 1;
        internal bool colorEnabled, sizeEnabled, rotationEnabled, noiseEnabled;
        internal MinMaxGradient colorGradient = new MinMaxGradient(Color.white);
        internal MinMaxCurve sizeCurve = new MinMaxCurve(1), rotationZ, noiseStrength = new MinMaxCurve(1), noiseScrollSpeed;
        internal float noiseFrequency = 0.5f;

        public MainModule main => new MainModule { s = this };
        public EmissionModule emission => new EmissionModule { s = this };
        public ShapeModule shape => new ShapeModule { s = this };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { s = this };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { s = this };
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule { s = this };
        public NoiseModule noise => new NoiseModule { s = this };

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        /// <summary>
        /// The stop behavior is ignored: both values only clear isPlaying on this system, or on it
        /// and its children. In Unity, StopEmittingAndClear also removes the live particles, while
        /// StopEmitting lets them finish.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => SetPlaying(withChildren, false);
        /// <summary>
        /// Playing only sets the isPlaying flag here. No particles are emitted or simulated.
        /// </summary>
        public void Play(bool withChildren) => SetPlaying(withChildren, true);

        private void SetPlaying(bool withChildren, bool playing)
        {
            foreach (ParticleSystem ps in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
            {
                ps.isPlaying = playing;
            }
        }

        public struct MainModule
        {
            internal ParticleSystem s;
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool prewarm { get => s.prewarm; set => s.prewarm = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public ParticleSystemCullingMode cullingMode { get => s.cullingMode; set => s.cullingMode = value; }
            public float duration
            {
                get => s.duration;
                set
                {
                    if (s.isPlaying)
                    {
                        Debug.LogWarning("ParticleSystem: duration is kept while the system plays; stop and clear it first.");
                        return;
                    }
                    s.duration = value;
                }
            }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxCurve startRotation { get => s.startRotation; set => s.startRotation = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
        }

        public struct EmissionModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        }

        public struct ShapeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => s.shapeSkinnedMeshRenderer; set => s.shapeSkinnedMeshRenderer = value; }
            /// <summary>
            /// This stub always returns null for meshRenderer and mesh and has no setters for them.
            /// Unity lets both be assigned and then returns what was set.
            /// </summary>
            public MeshRenderer meshRenderer => null;
            public Mesh mesh => null;
            public float radius { get => s.shapeRadius; set => s.shapeRadius = value; }
        }

        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
            public MinMaxGradient color { get => s.colorGradient; set => s.colorGradient = value; }
        }

        public struct SizeOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.sizeEnabled; set => s.sizeEnabled = value; }
            public MinMaxCurve size { get => s.sizeCurve; set => s.sizeCurve = value; }
        }

        public struct RotationOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.rotationEnabled; set => s.rotationEnabled = value; }
            public MinMaxCurve z { get => s.rotationZ; set => s.rotationZ = value; }
        }

        public struct NoiseModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.noiseEnabled; set => s.noiseEnabled = value; }
            public MinMaxCurve strength { get => s.noiseStrength; set => s.noiseStrength = value; }
            public float frequency { get => s.noiseFrequency; set => s.noiseFrequency = value; }
            public MinMaxCurve scrollSpeed { get => s.noiseScrollSpeed; set => s.noiseScrollSpeed = value; }
        }

        public struct MinMaxCurve
        {
            internal float min, max, multiplier;
            internal AnimationCurve curve;

            public MinMaxCurve(float constant) : this(constant, constant) { }

            public MinMaxCurve(float min, float max)
            {
                this.min = min;
                this.max = max;
                multiplier = 1;
                curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                min = max = 0;
                this.multiplier = multiplier;
                this.curve = curve;
            }
        }

        public struct MinMaxGradient
        {
            internal Color colorMin, colorMax;
            internal Gradient gradient;

            public MinMaxGradient(Color color) : this(color, color) { }

            public MinMaxGradient(Color min, Color max)
            {
                colorMin = min;
                colorMax = max;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                colorMin = colorMax = Color.white;
                this.gradient = gradient;
            }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public bool allowRoll { get; set; } = true;
        public float sortingFudge { get; set; }
        public float lengthScale { get; set; } = 2;
        public float velocityScale { get; set; }
    }
}
