// Stand-in for Unity's ParticleSystem (its modules as data, playback state), ParticleSystemRenderer and ParticleSystemForceField.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
    public enum ParticleSystemEmitterVelocityMode { Transform = 0, Rigidbody = 1, Custom = 2 }
    public enum ParticleSystemGravitySource { Physics3D = 0, Physics2D = 1 }
    public enum ParticleSystemRingBufferMode { Disabled = 0, PauseUntilReplaced = 1, LoopUntilReplaced = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemShapeMultiModeValue { Random = 0, Loop = 1, PingPong = 2, BurstSpread = 3 }
    public enum ParticleSystemMeshShapeType { Vertex = 0, Edge = 1, Triangle = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemShapeTextureChannel { Red = 0, Green = 1, Blue = 2, Alpha = 3 }
    public enum ParticleSystemInheritVelocityMode { Initial = 0, Current = 1 }
    public enum ParticleSystemGameObjectFilter { LayerMask = 0, List = 1, LayerMaskAndList = 2 }
    public enum ParticleSystemNoiseQuality { Low = 0, Medium = 1, High = 2 }
    public enum ParticleSystemCollisionMode { Collision3D = 0, Collision2D = 1 }
    public enum ParticleSystemCollisionQuality { High = 0, Medium = 1, Low = 2 }
    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }
    public enum ParticleSystemColliderQueryMode { Disabled = 0, One = 1, All = 2 }
    public enum ParticleSystemOverlapAction { Ignore = 0, Kill = 1, Callback = 2 }
    public enum ParticleSystemAnimationType { WholeSheet = 0, SingleRow = 1 }
    public enum ParticleSystemAnimationMode { Grid = 0, Sprites = 1 }
    public enum ParticleSystemAnimationRowMode { Custom = 0, Random = 1, MeshIndex = 2 }
    public enum ParticleSystemAnimationTimeMode { Lifetime = 0, Speed = 1, FPS = 2 }
    [Flags] public enum UVChannelFlags { UV0 = 1, UV1 = 2, UV2 = 4, UV3 = 8 }
    public enum ParticleSystemTrailMode { PerParticle = 0, Ribbon = 1 }
    public enum ParticleSystemTrailTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3, Static = 4 }
    public enum ParticleSystemCustomData { Custom1 = 0, Custom2 = 1 }
    public enum ParticleSystemCustomDataMode { Disabled = 0, Vector = 1, Color = 2 }
    public enum ParticleSystemSubEmitterType { Birth = 0, Collision = 1, Death = 2, Trigger = 3, Manual = 4 }
    [Flags] public enum ParticleSystemSubEmitterProperties { InheritNothing = 0, InheritEverything = 31, InheritColor = 1, InheritSize = 2, InheritRotation = 4, InheritLifetime = 8, InheritDuration = 16 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3, Depth = 4 }
    public enum ParticleSystemMeshDistribution { UniformRandom = 0, NonUniformRandom = 1 }
    public enum ParticleSystemForceFieldShape { Sphere = 0, Hemisphere = 1, Cylinder = 2, Box = 3 }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            /// <summary>
            /// constant and constantMax are separate fields in this stub, kept equal only by the
            /// float constructor, so writing one later leaves the other unchanged; in Unity both
            /// name the same stored value, as do curve and curveMax.
            /// </summary>
            public float constant;
            public float constantMin;
            public float constantMax;
            public AnimationCurve curve;
            public AnimationCurve curveMin;
            public AnimationCurve curveMax;
            public float curveMultiplier;

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; this.constant = constant; constantMax = constant; curveMultiplier = 1f; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);


            // The value a module's "...Multiplier" property reads and writes.
            internal float Multiplier
            {
                get => mode switch { ParticleSystemCurveMode.Constant => constant, ParticleSystemCurveMode.TwoConstants => constantMax, _ => curveMultiplier };
                set
                {
                    switch (mode)
                    {
                        case ParticleSystemCurveMode.Constant: constant = value; break;
                        case ParticleSystemCurveMode.TwoConstants:
                            if (constantMax != 0f) constantMin *= value / constantMax;
                            constantMax = value;
                            break;
                        default: curveMultiplier = value; break;
                    }
                }
            }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            /// <summary>
            /// color and colorMax, like gradient and gradientMax, are separate fields here, set
            /// together only by the constructors; in Unity each pair shares one stored value.
            /// </summary>
            public Color color;
            public Color colorMin;
            public Color colorMax;
            public Gradient gradient;
            public Gradient gradientMin;
            public Gradient gradientMax;

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; colorMax = color; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; gradientMax = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);

        }

        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public short minCount { get => (short)count.constantMin; set { var c = count; c.constantMin = value; c.mode = ParticleSystemCurveMode.TwoConstants; count = c; } }
            public short maxCount { get => (short)count.constantMax; set { var c = count; c.constantMax = value; c.mode = ParticleSystemCurveMode.TwoConstants; count = c; } }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
            public float probability { get; set; }

            public Burst(float time, short count) : this(time, new MinMaxCurve(count)) { }
            public Burst(float time, MinMaxCurve count)
            {
                this.time = time;
                this.count = count;
                cycleCount = 1;
                repeatInterval = 0.01f;
                probability = 1f;
            }
        }

        internal struct SubEmitter
        {
            public ParticleSystem System;
            public ParticleSystemSubEmitterType Type;
            public ParticleSystemSubEmitterProperties Properties;
            public float Probability;
        }

        // Module settings by "module.property"; copied with the component on Instantiate.
        Dictionary<string, object> Settings = new Dictionary<string, object>(StringComparer.Ordinal);
        internal List<Burst> Bursts = new List<Burst>();
        internal List<ParticleSystemForceField> Influences = new List<ParticleSystemForceField>();
        internal List<Transform> Planes = new List<Transform>();
        internal List<Component> TriggerColliders = new List<Component>();
        internal List<SubEmitter> SubEmitters = new List<SubEmitter>();
        internal List<Sprite> Sprites = new List<Sprite>();

        internal T Get<T>(string key, T fallback) => Settings.TryGetValue(key, out var value) && value is T typed ? typed : fallback;
        internal void Set<T>(string key, T value) => Settings[key] = value;

        // Playback: untouched systems follow playOnAwake while their object is active.
        enum Playback { Untouched, Playing, Paused, Stopped }
        [NotCloned] Playback State;
        [NotCloned] bool Emitting;
        [NotCloned] int Count;

        public bool useAutoRandomSeed { get; set; } = true;
        public uint randomSeed { get; set; }
        /// <summary>
        /// time only changes when Play starts from a stopped or untouched state, which resets it to
        /// zero; nothing advances it, unlike Unity, where it follows playback.
        /// </summary>
        public float time { get; set; }
        public bool isPlaying => State == Playback.Playing || State == Playback.Untouched && main.playOnAwake && gameObject && gameObject.activeInHierarchy;
        public bool isEmitting => isPlaying && (State == Playback.Untouched || Emitting);
        public bool isStopped => !isPlaying && State != Playback.Paused;
        public bool isPaused => State == Playback.Paused;
        /// <summary>
        /// Count is only ever set to zero, so particleCount always reads 0 here, unlike Unity,
        /// which reports the particles alive.
        /// </summary>
        public int particleCount => Count;

        IEnumerable<ParticleSystem> Systems(bool withChildren) =>
            withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (var system in Systems(withChildren))
            {
                if (system.State != Playback.Playing && system.State != Playback.Paused) system.time = 0f;
                system.State = Playback.Playing;
                system.Emitting = true;
            }
        }
        public void Pause(bool withChildren)
        {
            foreach (var system in Systems(withChildren))
                if (system.isPlaying) system.State = Playback.Paused;
        }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var system in Systems(withChildren))
            {
                system.Emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) system.Count = 0;
                // With no particle left alive the system has stopped; live ones would fade out first.
                system.State = system.Count == 0 ? Playback.Stopped : system.State == Playback.Untouched ? Playback.Playing : system.State;
            }
        }
        public void Clear(bool withChildren)
        {
            foreach (var system in Systems(withChildren))
            {
                system.Count = 0;
                if (!system.Emitting && system.State == Playback.Playing) system.State = Playback.Stopped;
            }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public InheritVelocityModule inheritVelocity => new InheritVelocityModule(this);
        public LifetimeByEmitterSpeedModule lifetimeByEmitterSpeed => new LifetimeByEmitterSpeedModule(this);
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public SizeBySpeedModule sizeBySpeed => new SizeBySpeedModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public RotationBySpeedModule rotationBySpeed => new RotationBySpeedModule(this);
        public ExternalForcesModule externalForces => new ExternalForcesModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public TriggerModule trigger => new TriggerModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);
        public LightsModule lights => new LightsModule(this);
        public TrailModule trails => new TrailModule(this);
        public CustomDataModule customData => new CustomDataModule(this);

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) => s = system;
            public ParticleSystemCullingMode cullingMode { get => s.Get("main.cullingMode", ParticleSystemCullingMode.Automatic); set => s.Set("main.cullingMode", value); }
            public Transform customSimulationSpace { get => s.Get("main.customSimulationSpace", (Transform)null); set => s.Set("main.customSimulationSpace", value); }
            public float duration { get => s.Get("main.duration", 5f); set => s.Set("main.duration", value); }
            public Vector3 emitterVelocity { get => s.Get("main.emitterVelocity", Vector3.zero); set => s.Set("main.emitterVelocity", value); }
            public ParticleSystemEmitterVelocityMode emitterVelocityMode { get => s.Get("main.emitterVelocityMode", ParticleSystemEmitterVelocityMode.Rigidbody); set => s.Set("main.emitterVelocityMode", value); }
            public float flipRotation { get => s.Get("main.flipRotation", 0f); set => s.Set("main.flipRotation", value); }
            public MinMaxCurve gravityModifier { get => s.Get("main.gravityModifier", new MinMaxCurve(0f)); set => s.Set("main.gravityModifier", value); }
            public float gravityModifierMultiplier { get => s.Get("main.gravityModifier", new MinMaxCurve(0f)).Multiplier; set { var c = s.Get("main.gravityModifier", new MinMaxCurve(0f)); c.Multiplier = value; s.Set("main.gravityModifier", c); } }
            public ParticleSystemGravitySource gravitySource { get => s.Get("main.gravitySource", ParticleSystemGravitySource.Physics3D); set => s.Set("main.gravitySource", value); }
            public bool loop { get => s.Get("main.loop", true); set => s.Set("main.loop", value); }
            public int maxParticles { get => s.Get("main.maxParticles", 1000); set => s.Set("main.maxParticles", value); }
            public bool playOnAwake { get => s.Get("main.playOnAwake", true); set => s.Set("main.playOnAwake", value); }
            public bool prewarm { get => s.Get("main.prewarm", false); set => s.Set("main.prewarm", value); }
            public Vector2 ringBufferLoopRange { get => s.Get("main.ringBufferLoopRange", new Vector2(0f,1f)); set => s.Set("main.ringBufferLoopRange", value); }
            public ParticleSystemRingBufferMode ringBufferMode { get => s.Get("main.ringBufferMode", ParticleSystemRingBufferMode.Disabled); set => s.Set("main.ringBufferMode", value); }
            public ParticleSystemScalingMode scalingMode { get => s.Get("main.scalingMode", ParticleSystemScalingMode.Local); set => s.Set("main.scalingMode", value); }
            public ParticleSystemSimulationSpace simulationSpace { get => s.Get("main.simulationSpace", ParticleSystemSimulationSpace.Local); set => s.Set("main.simulationSpace", value); }
            public float simulationSpeed { get => s.Get("main.simulationSpeed", 1f); set => s.Set("main.simulationSpeed", value); }
            public MinMaxGradient startColor { get => s.Get("main.startColor", new MinMaxGradient(Color.white)); set => s.Set("main.startColor", value); }
            public MinMaxCurve startDelay { get => s.Get("main.startDelay", new MinMaxCurve(0f)); set => s.Set("main.startDelay", value); }
            public float startDelayMultiplier { get => s.Get("main.startDelay", new MinMaxCurve(0f)).Multiplier; set { var c = s.Get("main.startDelay", new MinMaxCurve(0f)); c.Multiplier = value; s.Set("main.startDelay", c); } }
            public MinMaxCurve startLifetime { get => s.Get("main.startLifetime", new MinMaxCurve(5f)); set => s.Set("main.startLifetime", value); }
            public float startLifetimeMultiplier { get => s.Get("main.startLifetime", new MinMaxCurve(5f)).Multiplier; set { var c = s.Get("main.startLifetime", new MinMaxCurve(5f)); c.Multiplier = value; s.Set("main.startLifetime", c); } }
            public MinMaxCurve startRotation { get => s.Get("main.startRotation", new MinMaxCurve(0f)); set => s.Set("main.startRotation", value); }
            public bool startRotation3D { get => s.Get("main.startRotation3D", false); set => s.Set("main.startRotation3D", value); }
            public float startRotationMultiplier { get => s.Get("main.startRotation", new MinMaxCurve(0f)).Multiplier; set { var c = s.Get("main.startRotation", new MinMaxCurve(0f)); c.Multiplier = value; s.Set("main.startRotation", c); } }
            public MinMaxCurve startRotationX { get => s.Get("main.startRotationX", new MinMaxCurve(0f)); set => s.Set("main.startRotationX", value); }
            public float startRotationXMultiplier { get => s.Get("main.startRotationX", new MinMaxCurve(0f)).Multiplier; set { var c = s.Get("main.startRotationX", new MinMaxCurve(0f)); c.Multiplier = value; s.Set("main.startRotationX", c); } }
            public MinMaxCurve startRotationY { get => s.Get("main.startRotationY", new MinMaxCurve(0f)); set => s.Set("main.startRotationY", value); }
            public float startRotationYMultiplier { get => s.Get("main.startRotationY", new MinMaxCurve(0f)).Multiplier; set { var c = s.Get("main.startRotationY", new MinMaxCurve(0f)); c.Multiplier = value; s.Set("main.startRotationY", c); } }
            public MinMaxCurve startRotationZ { get => s.Get("main.startRotationZ", new MinMaxCurve(0f)); set => s.Set("main.startRotationZ", value); }
            public float startRotationZMultiplier { get => s.Get("main.startRotationZ", new MinMaxCurve(0f)).Multiplier; set { var c = s.Get("main.startRotationZ", new MinMaxCurve(0f)); c.Multiplier = value; s.Set("main.startRotationZ", c); } }
            public MinMaxCurve startSize { get => s.Get("main.startSize", new MinMaxCurve(1f)); set => s.Set("main.startSize", value); }
            public bool startSize3D { get => s.Get("main.startSize3D", false); set => s.Set("main.startSize3D", value); }
            public float startSizeMultiplier { get => s.Get("main.startSize", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("main.startSize", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("main.startSize", c); } }
            public MinMaxCurve startSizeX { get => s.Get("main.startSizeX", new MinMaxCurve(1f)); set => s.Set("main.startSizeX", value); }
            public float startSizeXMultiplier { get => s.Get("main.startSizeX", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("main.startSizeX", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("main.startSizeX", c); } }
            public MinMaxCurve startSizeY { get => s.Get("main.startSizeY", new MinMaxCurve(1f)); set => s.Set("main.startSizeY", value); }
            public float startSizeYMultiplier { get => s.Get("main.startSizeY", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("main.startSizeY", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("main.startSizeY", c); } }
            public MinMaxCurve startSizeZ { get => s.Get("main.startSizeZ", new MinMaxCurve(1f)); set => s.Set("main.startSizeZ", value); }
            public float startSizeZMultiplier { get => s.Get("main.startSizeZ", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("main.startSizeZ", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("main.startSizeZ", c); } }
            public MinMaxCurve startSpeed { get => s.Get("main.startSpeed", new MinMaxCurve(5f)); set => s.Set("main.startSpeed", value); }
            public float startSpeedMultiplier { get => s.Get("main.startSpeed", new MinMaxCurve(5f)).Multiplier; set { var c = s.Get("main.startSpeed", new MinMaxCurve(5f)); c.Multiplier = value; s.Set("main.startSpeed", c); } }
            public ParticleSystemStopAction stopAction { get => s.Get("main.stopAction", ParticleSystemStopAction.None); set => s.Set("main.stopAction", value); }
            public bool useUnscaledTime { get => s.Get("main.useUnscaledTime", false); set => s.Set("main.useUnscaledTime", value); }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.Get("emission.enabled", true); set => s.Set("emission.enabled", value); }
            public MinMaxCurve rateOverDistance { get => s.Get("emission.rateOverDistance", new MinMaxCurve(0f)); set => s.Set("emission.rateOverDistance", value); }
            public float rateOverDistanceMultiplier { get => s.Get("emission.rateOverDistance", new MinMaxCurve(0f)).Multiplier; set { var c = s.Get("emission.rateOverDistance", new MinMaxCurve(0f)); c.Multiplier = value; s.Set("emission.rateOverDistance", c); } }
            public MinMaxCurve rateOverTime { get => s.Get("emission.rateOverTime", new MinMaxCurve(10f)); set => s.Set("emission.rateOverTime", value); }
            public float rateOverTimeMultiplier { get => s.Get("emission.rateOverTime", new MinMaxCurve(10f)).Multiplier; set { var c = s.Get("emission.rateOverTime", new MinMaxCurve(10f)); c.Multiplier = value; s.Set("emission.rateOverTime", c); } }

            public int burstCount { get => s.Bursts.Count; set { while (s.Bursts.Count > value) s.Bursts.RemoveAt(s.Bursts.Count - 1); while (s.Bursts.Count < value) s.Bursts.Add(new Burst(0f, 30)); } }
            public int GetBursts(Burst[] bursts)
            {
                int count = Math.Min(bursts.Length, s.Bursts.Count);
                s.Bursts.CopyTo(0, bursts, 0, count);
                return count;
            }
            public void SetBursts(Burst[] bursts) => SetBursts(bursts, bursts.Length);
            public void SetBursts(Burst[] bursts, int size)
            {
                s.Bursts.Clear();
                for (int index = 0; index < size; index++) s.Bursts.Add(bursts[index]);
            }

        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.Get("shape.enabled", true); set => s.Set("shape.enabled", value); }
            public bool alignToDirection { get => s.Get("shape.alignToDirection", false); set => s.Set("shape.alignToDirection", value); }
            public float angle { get => s.Get("shape.angle", 25f); set => s.Set("shape.angle", value); }
            public float arc { get => s.Get("shape.arc", 360f); set => s.Set("shape.arc", value); }
            public ParticleSystemShapeMultiModeValue arcMode { get => s.Get("shape.arcMode", ParticleSystemShapeMultiModeValue.Random); set => s.Set("shape.arcMode", value); }
            public MinMaxCurve arcSpeed { get => s.Get("shape.arcSpeed", new MinMaxCurve(1f)); set => s.Set("shape.arcSpeed", value); }
            public float arcSpeedMultiplier { get => s.Get("shape.arcSpeed", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("shape.arcSpeed", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("shape.arcSpeed", c); } }
            public float arcSpread { get => s.Get("shape.arcSpread", 0f); set => s.Set("shape.arcSpread", value); }
            public Vector3 boxThickness { get => s.Get("shape.boxThickness", Vector3.zero); set => s.Set("shape.boxThickness", value); }
            public float donutRadius { get => s.Get("shape.donutRadius", 0.2f); set => s.Set("shape.donutRadius", value); }
            public float length { get => s.Get("shape.length", 5f); set => s.Set("shape.length", value); }
            public Mesh mesh { get => s.Get("shape.mesh", (Mesh)null); set => s.Set("shape.mesh", value); }
            public int meshMaterialIndex { get => s.Get("shape.meshMaterialIndex", 0); set => s.Set("shape.meshMaterialIndex", value); }
            public MeshRenderer meshRenderer { get => s.Get("shape.meshRenderer", (MeshRenderer)null); set => s.Set("shape.meshRenderer", value); }
            public ParticleSystemMeshShapeType meshShapeType { get => s.Get("shape.meshShapeType", ParticleSystemMeshShapeType.Vertex); set => s.Set("shape.meshShapeType", value); }
            public ParticleSystemShapeMultiModeValue meshSpawnMode { get => s.Get("shape.meshSpawnMode", ParticleSystemShapeMultiModeValue.Random); set => s.Set("shape.meshSpawnMode", value); }
            public MinMaxCurve meshSpawnSpeed { get => s.Get("shape.meshSpawnSpeed", new MinMaxCurve(1f)); set => s.Set("shape.meshSpawnSpeed", value); }
            public float meshSpawnSpeedMultiplier { get => s.Get("shape.meshSpawnSpeed", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("shape.meshSpawnSpeed", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("shape.meshSpawnSpeed", c); } }
            public float meshSpawnSpread { get => s.Get("shape.meshSpawnSpread", 0f); set => s.Set("shape.meshSpawnSpread", value); }
            public float normalOffset { get => s.Get("shape.normalOffset", 0f); set => s.Set("shape.normalOffset", value); }
            public Vector3 position { get => s.Get("shape.position", Vector3.zero); set => s.Set("shape.position", value); }
            public float radius { get => s.Get("shape.radius", 1f); set => s.Set("shape.radius", value); }
            public ParticleSystemShapeMultiModeValue radiusMode { get => s.Get("shape.radiusMode", ParticleSystemShapeMultiModeValue.Random); set => s.Set("shape.radiusMode", value); }
            public MinMaxCurve radiusSpeed { get => s.Get("shape.radiusSpeed", new MinMaxCurve(1f)); set => s.Set("shape.radiusSpeed", value); }
            public float radiusSpeedMultiplier { get => s.Get("shape.radiusSpeed", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("shape.radiusSpeed", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("shape.radiusSpeed", c); } }
            public float radiusSpread { get => s.Get("shape.radiusSpread", 0f); set => s.Set("shape.radiusSpread", value); }
            public float radiusThickness { get => s.Get("shape.radiusThickness", 1f); set => s.Set("shape.radiusThickness", value); }
            public float randomDirectionAmount { get => s.Get("shape.randomDirectionAmount", 0f); set => s.Set("shape.randomDirectionAmount", value); }
            public float randomPositionAmount { get => s.Get("shape.randomPositionAmount", 0f); set => s.Set("shape.randomPositionAmount", value); }
            public Vector3 rotation { get => s.Get("shape.rotation", Vector3.zero); set => s.Set("shape.rotation", value); }
            public Vector3 scale { get => s.Get("shape.scale", Vector3.one); set => s.Set("shape.scale", value); }
            public ParticleSystemShapeType shapeType { get => s.Get("shape.shapeType", ParticleSystemShapeType.Cone); set => s.Set("shape.shapeType", value); }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => s.Get("shape.skinnedMeshRenderer", (SkinnedMeshRenderer)null); set => s.Set("shape.skinnedMeshRenderer", value); }
            public float sphericalDirectionAmount { get => s.Get("shape.sphericalDirectionAmount", 0f); set => s.Set("shape.sphericalDirectionAmount", value); }
            public Sprite sprite { get => s.Get("shape.sprite", (Sprite)null); set => s.Set("shape.sprite", value); }
            public SpriteRenderer spriteRenderer { get => s.Get("shape.spriteRenderer", (SpriteRenderer)null); set => s.Set("shape.spriteRenderer", value); }
            public Texture2D texture { get => s.Get("shape.texture", (Texture2D)null); set => s.Set("shape.texture", value); }
            public bool textureAlphaAffectsParticles { get => s.Get("shape.textureAlphaAffectsParticles", true); set => s.Set("shape.textureAlphaAffectsParticles", value); }
            public bool textureBilinearFiltering { get => s.Get("shape.textureBilinearFiltering", false); set => s.Set("shape.textureBilinearFiltering", value); }
            public ParticleSystemShapeTextureChannel textureClipChannel { get => s.Get("shape.textureClipChannel", ParticleSystemShapeTextureChannel.Alpha); set => s.Set("shape.textureClipChannel", value); }
            public float textureClipThreshold { get => s.Get("shape.textureClipThreshold", 0f); set => s.Set("shape.textureClipThreshold", value); }
            public bool textureColorAffectsParticles { get => s.Get("shape.textureColorAffectsParticles", true); set => s.Set("shape.textureColorAffectsParticles", value); }
            public int textureUVChannel { get => s.Get("shape.textureUVChannel", 0); set => s.Set("shape.textureUVChannel", value); }
            public bool useMeshColors { get => s.Get("shape.useMeshColors", true); set => s.Set("shape.useMeshColors", value); }
            public bool useMeshMaterialIndex { get => s.Get("shape.useMeshMaterialIndex", false); set => s.Set("shape.useMeshMaterialIndex", value); }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal VelocityOverLifetimeModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.Get("velocityOverLifetime.enabled", false); set => s.Set("velocityOverLifetime.enabled", value); }
            public MinMaxCurve orbitalOffsetX { get => s.Get("velocityOverLifetime.orbitalOffsetX", new MinMaxCurve(0f)); set => s.Set("velocityOverLifetime.orbitalOffsetX", value); }
            public float orbitalOffsetXMultiplier { get => s.Get("velocityOverLifetime.orbitalOffsetX", new MinMaxCurve(0f)).Multiplier; set { var c = s.Get("velocityOverLifetime.orbitalOffsetX", new MinMaxCurve(0f)); c.Multiplier = value; s.Set("velocityOverLifetime.orbitalOffsetX", c); } }
            public MinMaxCurve orbitalOffsetY { get => s.Get("velocityOverLifetime.orbitalOffsetY", new MinMaxCurve(0f)); set => s.Set("velocityOverLifetime.orbitalOffsetY", value); }
            public float orbitalOffsetYMultiplier { get => s.Get("velocityOverLifetime.orbitalOffsetY", new MinMaxCurve(0f)).Multiplier; set { var c = s.Get("velocityOverLifetime.orbitalOffsetY", new MinMaxCurve(0f)); c.Multiplier = value; s.Set("velocityOverLifetime.orbitalOffsetY", c); } }
            public MinMaxCurve orbitalOffsetZ { get => s.Get("velocityOverLifetime.orbitalOffsetZ", new MinMaxCurve(0f)); set => s.Set("velocityOverLifetime.orbitalOffsetZ", value); }
            public float orbitalOffsetZMultiplier { get => s.Get("velocityOverLifetime.orbitalOffsetZ", new MinMaxCurve(0f)).Multiplier; set { var c = s.Get("velocityOverLifetime.orbitalOffsetZ", new MinMaxCurve(0f)); c.Multiplier = value; s.Set("velocityOverLifetime.orbitalOffsetZ", c); } }
            public MinMaxCurve orbitalX { get => s.Get("velocityOverLifetime.orbitalX", new MinMaxCurve(0f)); set => s.Set("velocityOverLifetime.orbitalX", value); }
            public float orbitalXMultiplier { get => s.Get("velocityOverLifetime.orbitalX", new MinMaxCurve(0f)).Multiplier; set { var c = s.Get("velocityOverLifetime.orbitalX", new MinMaxCurve(0f)); c.Multiplier = value; s.Set("velocityOverLifetime.orbitalX", c); } }
            public MinMaxCurve orbitalY { get => s.Get("velocityOverLifetime.orbitalY", new MinMaxCurve(0f)); set => s.Set("velocityOverLifetime.orbitalY", value); }
            public float orbitalYMultiplier { get => s.Get("velocityOverLifetime.orbitalY", new MinMaxCurve(0f)).Multiplier; set { var c = s.Get("velocityOverLifetime.orbitalY", new MinMaxCurve(0f)); c.Multiplier = value; s.Set("velocityOverLifetime.orbitalY", c); } }
            public MinMaxCurve orbitalZ { get => s.Get("velocityOverLifetime.orbitalZ", new MinMaxCurve(0f)); set => s.Set("velocityOverLifetime.orbitalZ", value); }
            public float orbitalZMultiplier { get => s.Get("velocityOverLifetime.orbitalZ", new MinMaxCurve(0f)).Multiplier; set { var c = s.Get("velocityOverLifetime.orbitalZ", new MinMaxCurve(0f)); c.Multiplier = value; s.Set("velocityOverLifetime.orbitalZ", c); } }
            public MinMaxCurve radial { get => s.Get("velocityOverLifetime.radial", new MinMaxCurve(0f)); set => s.Set("velocityOverLifetime.radial", value); }
            public float radialMultiplier { get => s.Get("velocityOverLifetime.radial", new MinMaxCurve(0f)).Multiplier; set { var c = s.Get("velocityOverLifetime.radial", new MinMaxCurve(0f)); c.Multiplier = value; s.Set("velocityOverLifetime.radial", c); } }
            public ParticleSystemSimulationSpace space { get => s.Get("velocityOverLifetime.space", ParticleSystemSimulationSpace.Local); set => s.Set("velocityOverLifetime.space", value); }
            public MinMaxCurve speedModifier { get => s.Get("velocityOverLifetime.speedModifier", new MinMaxCurve(1f)); set => s.Set("velocityOverLifetime.speedModifier", value); }
            public float speedModifierMultiplier { get => s.Get("velocityOverLifetime.speedModifier", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("velocityOverLifetime.speedModifier", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("velocityOverLifetime.speedModifier", c); } }
            public MinMaxCurve x { get => s.Get("velocityOverLifetime.x", new MinMaxCurve(0f)); set => s.Set("velocityOverLifetime.x", value); }
            public float xMultiplier { get => s.Get("velocityOverLifetime.x", new MinMaxCurve(0f)).Multiplier; set { var c = s.Get("velocityOverLifetime.x", new MinMaxCurve(0f)); c.Multiplier = value; s.Set("velocityOverLifetime.x", c); } }
            public MinMaxCurve y { get => s.Get("velocityOverLifetime.y", new MinMaxCurve(0f)); set => s.Set("velocityOverLifetime.y", value); }
            public float yMultiplier { get => s.Get("velocityOverLifetime.y", new MinMaxCurve(0f)).Multiplier; set { var c = s.Get("velocityOverLifetime.y", new MinMaxCurve(0f)); c.Multiplier = value; s.Set("velocityOverLifetime.y", c); } }
            public MinMaxCurve z { get => s.Get("velocityOverLifetime.z", new MinMaxCurve(0f)); set => s.Set("velocityOverLifetime.z", value); }
            public float zMultiplier { get => s.Get("velocityOverLifetime.z", new MinMaxCurve(0f)).Multiplier; set { var c = s.Get("velocityOverLifetime.z", new MinMaxCurve(0f)); c.Multiplier = value; s.Set("velocityOverLifetime.z", c); } }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal LimitVelocityOverLifetimeModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.Get("limitVelocityOverLifetime.enabled", false); set => s.Set("limitVelocityOverLifetime.enabled", value); }
            public float dampen { get => s.Get("limitVelocityOverLifetime.dampen", 0f); set => s.Set("limitVelocityOverLifetime.dampen", value); }
            public MinMaxCurve drag { get => s.Get("limitVelocityOverLifetime.drag", new MinMaxCurve(0f)); set => s.Set("limitVelocityOverLifetime.drag", value); }
            public float dragMultiplier { get => s.Get("limitVelocityOverLifetime.drag", new MinMaxCurve(0f)).Multiplier; set { var c = s.Get("limitVelocityOverLifetime.drag", new MinMaxCurve(0f)); c.Multiplier = value; s.Set("limitVelocityOverLifetime.drag", c); } }
            public MinMaxCurve limit { get => s.Get("limitVelocityOverLifetime.limit", new MinMaxCurve(1f)); set => s.Set("limitVelocityOverLifetime.limit", value); }
            public float limitMultiplier { get => s.Get("limitVelocityOverLifetime.limit", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("limitVelocityOverLifetime.limit", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("limitVelocityOverLifetime.limit", c); } }
            public MinMaxCurve limitX { get => s.Get("limitVelocityOverLifetime.limitX", new MinMaxCurve(1f)); set => s.Set("limitVelocityOverLifetime.limitX", value); }
            public float limitXMultiplier { get => s.Get("limitVelocityOverLifetime.limitX", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("limitVelocityOverLifetime.limitX", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("limitVelocityOverLifetime.limitX", c); } }
            public MinMaxCurve limitY { get => s.Get("limitVelocityOverLifetime.limitY", new MinMaxCurve(1f)); set => s.Set("limitVelocityOverLifetime.limitY", value); }
            public float limitYMultiplier { get => s.Get("limitVelocityOverLifetime.limitY", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("limitVelocityOverLifetime.limitY", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("limitVelocityOverLifetime.limitY", c); } }
            public MinMaxCurve limitZ { get => s.Get("limitVelocityOverLifetime.limitZ", new MinMaxCurve(1f)); set => s.Set("limitVelocityOverLifetime.limitZ", value); }
            public float limitZMultiplier { get => s.Get("limitVelocityOverLifetime.limitZ", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("limitVelocityOverLifetime.limitZ", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("limitVelocityOverLifetime.limitZ", c); } }
            public bool multiplyDragByParticleSize { get => s.Get("limitVelocityOverLifetime.multiplyDragByParticleSize", true); set => s.Set("limitVelocityOverLifetime.multiplyDragByParticleSize", value); }
            public bool multiplyDragByParticleVelocity { get => s.Get("limitVelocityOverLifetime.multiplyDragByParticleVelocity", true); set => s.Set("limitVelocityOverLifetime.multiplyDragByParticleVelocity", value); }
            public bool separateAxes { get => s.Get("limitVelocityOverLifetime.separateAxes", false); set => s.Set("limitVelocityOverLifetime.separateAxes", value); }
            public ParticleSystemSimulationSpace space { get => s.Get("limitVelocityOverLifetime.space", ParticleSystemSimulationSpace.Local); set => s.Set("limitVelocityOverLifetime.space", value); }
        }

        public struct InheritVelocityModule
        {
            readonly ParticleSystem s;
            internal InheritVelocityModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.Get("inheritVelocity.enabled", false); set => s.Set("inheritVelocity.enabled", value); }
            public MinMaxCurve curve { get => s.Get("inheritVelocity.curve", new MinMaxCurve(0f)); set => s.Set("inheritVelocity.curve", value); }
            public float curveMultiplier { get => s.Get("inheritVelocity.curve", new MinMaxCurve(0f)).Multiplier; set { var c = s.Get("inheritVelocity.curve", new MinMaxCurve(0f)); c.Multiplier = value; s.Set("inheritVelocity.curve", c); } }
            public ParticleSystemInheritVelocityMode mode { get => s.Get("inheritVelocity.mode", ParticleSystemInheritVelocityMode.Initial); set => s.Set("inheritVelocity.mode", value); }
        }

        public struct LifetimeByEmitterSpeedModule
        {
            readonly ParticleSystem s;
            internal LifetimeByEmitterSpeedModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.Get("lifetimeByEmitterSpeed.enabled", false); set => s.Set("lifetimeByEmitterSpeed.enabled", value); }
            public MinMaxCurve curve { get => s.Get("lifetimeByEmitterSpeed.curve", new MinMaxCurve(1f)); set => s.Set("lifetimeByEmitterSpeed.curve", value); }
            public float curveMultiplier { get => s.Get("lifetimeByEmitterSpeed.curve", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("lifetimeByEmitterSpeed.curve", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("lifetimeByEmitterSpeed.curve", c); } }
            public Vector2 range { get => s.Get("lifetimeByEmitterSpeed.range", new Vector2(0f,1f)); set => s.Set("lifetimeByEmitterSpeed.range", value); }
        }

        public struct ForceOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ForceOverLifetimeModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.Get("forceOverLifetime.enabled", false); set => s.Set("forceOverLifetime.enabled", value); }
            public bool randomized { get => s.Get("forceOverLifetime.randomized", false); set => s.Set("forceOverLifetime.randomized", value); }
            public ParticleSystemSimulationSpace space { get => s.Get("forceOverLifetime.space", ParticleSystemSimulationSpace.Local); set => s.Set("forceOverLifetime.space", value); }
            public MinMaxCurve x { get => s.Get("forceOverLifetime.x", new MinMaxCurve(0f)); set => s.Set("forceOverLifetime.x", value); }
            public float xMultiplier { get => s.Get("forceOverLifetime.x", new MinMaxCurve(0f)).Multiplier; set { var c = s.Get("forceOverLifetime.x", new MinMaxCurve(0f)); c.Multiplier = value; s.Set("forceOverLifetime.x", c); } }
            public MinMaxCurve y { get => s.Get("forceOverLifetime.y", new MinMaxCurve(0f)); set => s.Set("forceOverLifetime.y", value); }
            public float yMultiplier { get => s.Get("forceOverLifetime.y", new MinMaxCurve(0f)).Multiplier; set { var c = s.Get("forceOverLifetime.y", new MinMaxCurve(0f)); c.Multiplier = value; s.Set("forceOverLifetime.y", c); } }
            public MinMaxCurve z { get => s.Get("forceOverLifetime.z", new MinMaxCurve(0f)); set => s.Set("forceOverLifetime.z", value); }
            public float zMultiplier { get => s.Get("forceOverLifetime.z", new MinMaxCurve(0f)).Multiplier; set { var c = s.Get("forceOverLifetime.z", new MinMaxCurve(0f)); c.Multiplier = value; s.Set("forceOverLifetime.z", c); } }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.Get("colorOverLifetime.enabled", false); set => s.Set("colorOverLifetime.enabled", value); }
            public MinMaxGradient color { get => s.Get("colorOverLifetime.color", new MinMaxGradient(Color.white)); set => s.Set("colorOverLifetime.color", value); }
        }

        public struct ColorBySpeedModule
        {
            readonly ParticleSystem s;
            internal ColorBySpeedModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.Get("colorBySpeed.enabled", false); set => s.Set("colorBySpeed.enabled", value); }
            public MinMaxGradient color { get => s.Get("colorBySpeed.color", new MinMaxGradient(Color.white)); set => s.Set("colorBySpeed.color", value); }
            public Vector2 range { get => s.Get("colorBySpeed.range", new Vector2(0f,1f)); set => s.Set("colorBySpeed.range", value); }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.Get("sizeOverLifetime.enabled", false); set => s.Set("sizeOverLifetime.enabled", value); }
            public bool separateAxes { get => s.Get("sizeOverLifetime.separateAxes", false); set => s.Set("sizeOverLifetime.separateAxes", value); }
            public MinMaxCurve size { get => s.Get("sizeOverLifetime.size", new MinMaxCurve(1f)); set => s.Set("sizeOverLifetime.size", value); }
            public float sizeMultiplier { get => s.Get("sizeOverLifetime.size", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("sizeOverLifetime.size", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("sizeOverLifetime.size", c); } }
            public MinMaxCurve x { get => s.Get("sizeOverLifetime.x", new MinMaxCurve(1f)); set => s.Set("sizeOverLifetime.x", value); }
            public float xMultiplier { get => s.Get("sizeOverLifetime.x", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("sizeOverLifetime.x", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("sizeOverLifetime.x", c); } }
            public MinMaxCurve y { get => s.Get("sizeOverLifetime.y", new MinMaxCurve(1f)); set => s.Set("sizeOverLifetime.y", value); }
            public float yMultiplier { get => s.Get("sizeOverLifetime.y", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("sizeOverLifetime.y", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("sizeOverLifetime.y", c); } }
            public MinMaxCurve z { get => s.Get("sizeOverLifetime.z", new MinMaxCurve(1f)); set => s.Set("sizeOverLifetime.z", value); }
            public float zMultiplier { get => s.Get("sizeOverLifetime.z", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("sizeOverLifetime.z", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("sizeOverLifetime.z", c); } }
        }

        public struct SizeBySpeedModule
        {
            readonly ParticleSystem s;
            internal SizeBySpeedModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.Get("sizeBySpeed.enabled", false); set => s.Set("sizeBySpeed.enabled", value); }
            public Vector2 range { get => s.Get("sizeBySpeed.range", new Vector2(0f,1f)); set => s.Set("sizeBySpeed.range", value); }
            public bool separateAxes { get => s.Get("sizeBySpeed.separateAxes", false); set => s.Set("sizeBySpeed.separateAxes", value); }
            public MinMaxCurve size { get => s.Get("sizeBySpeed.size", new MinMaxCurve(1f)); set => s.Set("sizeBySpeed.size", value); }
            public float sizeMultiplier { get => s.Get("sizeBySpeed.size", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("sizeBySpeed.size", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("sizeBySpeed.size", c); } }
            public MinMaxCurve x { get => s.Get("sizeBySpeed.x", new MinMaxCurve(1f)); set => s.Set("sizeBySpeed.x", value); }
            public float xMultiplier { get => s.Get("sizeBySpeed.x", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("sizeBySpeed.x", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("sizeBySpeed.x", c); } }
            public MinMaxCurve y { get => s.Get("sizeBySpeed.y", new MinMaxCurve(1f)); set => s.Set("sizeBySpeed.y", value); }
            public float yMultiplier { get => s.Get("sizeBySpeed.y", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("sizeBySpeed.y", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("sizeBySpeed.y", c); } }
            public MinMaxCurve z { get => s.Get("sizeBySpeed.z", new MinMaxCurve(1f)); set => s.Set("sizeBySpeed.z", value); }
            public float zMultiplier { get => s.Get("sizeBySpeed.z", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("sizeBySpeed.z", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("sizeBySpeed.z", c); } }
        }

        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal RotationOverLifetimeModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.Get("rotationOverLifetime.enabled", false); set => s.Set("rotationOverLifetime.enabled", value); }
            public bool separateAxes { get => s.Get("rotationOverLifetime.separateAxes", false); set => s.Set("rotationOverLifetime.separateAxes", value); }
            public MinMaxCurve x { get => s.Get("rotationOverLifetime.x", new MinMaxCurve(0f)); set => s.Set("rotationOverLifetime.x", value); }
            public float xMultiplier { get => s.Get("rotationOverLifetime.x", new MinMaxCurve(0f)).Multiplier; set { var c = s.Get("rotationOverLifetime.x", new MinMaxCurve(0f)); c.Multiplier = value; s.Set("rotationOverLifetime.x", c); } }
            public MinMaxCurve y { get => s.Get("rotationOverLifetime.y", new MinMaxCurve(0f)); set => s.Set("rotationOverLifetime.y", value); }
            public float yMultiplier { get => s.Get("rotationOverLifetime.y", new MinMaxCurve(0f)).Multiplier; set { var c = s.Get("rotationOverLifetime.y", new MinMaxCurve(0f)); c.Multiplier = value; s.Set("rotationOverLifetime.y", c); } }
            public MinMaxCurve z { get => s.Get("rotationOverLifetime.z", new MinMaxCurve(0.7853982f)); set => s.Set("rotationOverLifetime.z", value); }
            public float zMultiplier { get => s.Get("rotationOverLifetime.z", new MinMaxCurve(0.7853982f)).Multiplier; set { var c = s.Get("rotationOverLifetime.z", new MinMaxCurve(0.7853982f)); c.Multiplier = value; s.Set("rotationOverLifetime.z", c); } }
        }

        public struct RotationBySpeedModule
        {
            readonly ParticleSystem s;
            internal RotationBySpeedModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.Get("rotationBySpeed.enabled", false); set => s.Set("rotationBySpeed.enabled", value); }
            public Vector2 range { get => s.Get("rotationBySpeed.range", new Vector2(0f,1f)); set => s.Set("rotationBySpeed.range", value); }
            public bool separateAxes { get => s.Get("rotationBySpeed.separateAxes", false); set => s.Set("rotationBySpeed.separateAxes", value); }
            public MinMaxCurve x { get => s.Get("rotationBySpeed.x", new MinMaxCurve(0f)); set => s.Set("rotationBySpeed.x", value); }
            public float xMultiplier { get => s.Get("rotationBySpeed.x", new MinMaxCurve(0f)).Multiplier; set { var c = s.Get("rotationBySpeed.x", new MinMaxCurve(0f)); c.Multiplier = value; s.Set("rotationBySpeed.x", c); } }
            public MinMaxCurve y { get => s.Get("rotationBySpeed.y", new MinMaxCurve(0f)); set => s.Set("rotationBySpeed.y", value); }
            public float yMultiplier { get => s.Get("rotationBySpeed.y", new MinMaxCurve(0f)).Multiplier; set { var c = s.Get("rotationBySpeed.y", new MinMaxCurve(0f)); c.Multiplier = value; s.Set("rotationBySpeed.y", c); } }
            public MinMaxCurve z { get => s.Get("rotationBySpeed.z", new MinMaxCurve(0.7853982f)); set => s.Set("rotationBySpeed.z", value); }
            public float zMultiplier { get => s.Get("rotationBySpeed.z", new MinMaxCurve(0.7853982f)).Multiplier; set { var c = s.Get("rotationBySpeed.z", new MinMaxCurve(0.7853982f)); c.Multiplier = value; s.Set("rotationBySpeed.z", c); } }
        }

        public struct ExternalForcesModule
        {
            readonly ParticleSystem s;
            internal ExternalForcesModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.Get("externalForces.enabled", false); set => s.Set("externalForces.enabled", value); }
            public ParticleSystemGameObjectFilter influenceFilter { get => s.Get("externalForces.influenceFilter", ParticleSystemGameObjectFilter.LayerMask); set => s.Set("externalForces.influenceFilter", value); }
            public LayerMask influenceMask { get => s.Get("externalForces.influenceMask", (LayerMask)(-1)); set => s.Set("externalForces.influenceMask", value); }
            public float multiplier { get => s.Get("externalForces.multiplier", 1f); set => s.Set("externalForces.multiplier", value); }
            public MinMaxCurve multiplierCurve { get => s.Get("externalForces.multiplierCurve", new MinMaxCurve(1f)); set => s.Set("externalForces.multiplierCurve", value); }

            public int influenceCount => s.Influences.Count;
            public ParticleSystemForceField GetInfluence(int index) => s.Influences[index];
        }

        public struct NoiseModule
        {
            readonly ParticleSystem s;
            internal NoiseModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.Get("noise.enabled", false); set => s.Set("noise.enabled", value); }
            public bool damping { get => s.Get("noise.damping", true); set => s.Set("noise.damping", value); }
            public float frequency { get => s.Get("noise.frequency", 0.5f); set => s.Set("noise.frequency", value); }
            public int octaveCount { get => s.Get("noise.octaveCount", 1); set => s.Set("noise.octaveCount", value); }
            public float octaveMultiplier { get => s.Get("noise.octaveMultiplier", 0.5f); set => s.Set("noise.octaveMultiplier", value); }
            public float octaveScale { get => s.Get("noise.octaveScale", 2f); set => s.Set("noise.octaveScale", value); }
            public MinMaxCurve positionAmount { get => s.Get("noise.positionAmount", new MinMaxCurve(1f)); set => s.Set("noise.positionAmount", value); }
            public ParticleSystemNoiseQuality quality { get => s.Get("noise.quality", ParticleSystemNoiseQuality.High); set => s.Set("noise.quality", value); }
            public MinMaxCurve remap { get => s.Get("noise.remap", new MinMaxCurve(1f)); set => s.Set("noise.remap", value); }
            public bool remapEnabled { get => s.Get("noise.remapEnabled", false); set => s.Set("noise.remapEnabled", value); }
            public float remapMultiplier { get => s.Get("noise.remap", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("noise.remap", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("noise.remap", c); } }
            public MinMaxCurve remapX { get => s.Get("noise.remapX", new MinMaxCurve(1f)); set => s.Set("noise.remapX", value); }
            public float remapXMultiplier { get => s.Get("noise.remapX", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("noise.remapX", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("noise.remapX", c); } }
            public MinMaxCurve remapY { get => s.Get("noise.remapY", new MinMaxCurve(1f)); set => s.Set("noise.remapY", value); }
            public float remapYMultiplier { get => s.Get("noise.remapY", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("noise.remapY", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("noise.remapY", c); } }
            public MinMaxCurve remapZ { get => s.Get("noise.remapZ", new MinMaxCurve(1f)); set => s.Set("noise.remapZ", value); }
            public float remapZMultiplier { get => s.Get("noise.remapZ", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("noise.remapZ", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("noise.remapZ", c); } }
            public MinMaxCurve rotationAmount { get => s.Get("noise.rotationAmount", new MinMaxCurve(0f)); set => s.Set("noise.rotationAmount", value); }
            public MinMaxCurve scrollSpeed { get => s.Get("noise.scrollSpeed", new MinMaxCurve(0f)); set => s.Set("noise.scrollSpeed", value); }
            public float scrollSpeedMultiplier { get => s.Get("noise.scrollSpeed", new MinMaxCurve(0f)).Multiplier; set { var c = s.Get("noise.scrollSpeed", new MinMaxCurve(0f)); c.Multiplier = value; s.Set("noise.scrollSpeed", c); } }
            public bool separateAxes { get => s.Get("noise.separateAxes", false); set => s.Set("noise.separateAxes", value); }
            public MinMaxCurve sizeAmount { get => s.Get("noise.sizeAmount", new MinMaxCurve(0f)); set => s.Set("noise.sizeAmount", value); }
            public MinMaxCurve strength { get => s.Get("noise.strength", new MinMaxCurve(1f)); set => s.Set("noise.strength", value); }
            public float strengthMultiplier { get => s.Get("noise.strength", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("noise.strength", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("noise.strength", c); } }
            public MinMaxCurve strengthX { get => s.Get("noise.strengthX", new MinMaxCurve(1f)); set => s.Set("noise.strengthX", value); }
            public float strengthXMultiplier { get => s.Get("noise.strengthX", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("noise.strengthX", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("noise.strengthX", c); } }
            public MinMaxCurve strengthY { get => s.Get("noise.strengthY", new MinMaxCurve(1f)); set => s.Set("noise.strengthY", value); }
            public float strengthYMultiplier { get => s.Get("noise.strengthY", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("noise.strengthY", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("noise.strengthY", c); } }
            public MinMaxCurve strengthZ { get => s.Get("noise.strengthZ", new MinMaxCurve(1f)); set => s.Set("noise.strengthZ", value); }
            public float strengthZMultiplier { get => s.Get("noise.strengthZ", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("noise.strengthZ", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("noise.strengthZ", c); } }
        }

        public struct CollisionModule
        {
            readonly ParticleSystem s;
            internal CollisionModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.Get("collision.enabled", false); set => s.Set("collision.enabled", value); }
            public MinMaxCurve bounce { get => s.Get("collision.bounce", new MinMaxCurve(1f)); set => s.Set("collision.bounce", value); }
            public float bounceMultiplier { get => s.Get("collision.bounce", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("collision.bounce", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("collision.bounce", c); } }
            public float colliderForce { get => s.Get("collision.colliderForce", 0f); set => s.Set("collision.colliderForce", value); }
            public LayerMask collidesWith { get => s.Get("collision.collidesWith", (LayerMask)(-1)); set => s.Set("collision.collidesWith", value); }
            public MinMaxCurve dampen { get => s.Get("collision.dampen", new MinMaxCurve(0f)); set => s.Set("collision.dampen", value); }
            public float dampenMultiplier { get => s.Get("collision.dampen", new MinMaxCurve(0f)).Multiplier; set { var c = s.Get("collision.dampen", new MinMaxCurve(0f)); c.Multiplier = value; s.Set("collision.dampen", c); } }
            public bool enableDynamicColliders { get => s.Get("collision.enableDynamicColliders", true); set => s.Set("collision.enableDynamicColliders", value); }
            public MinMaxCurve lifetimeLoss { get => s.Get("collision.lifetimeLoss", new MinMaxCurve(0f)); set => s.Set("collision.lifetimeLoss", value); }
            public float lifetimeLossMultiplier { get => s.Get("collision.lifetimeLoss", new MinMaxCurve(0f)).Multiplier; set { var c = s.Get("collision.lifetimeLoss", new MinMaxCurve(0f)); c.Multiplier = value; s.Set("collision.lifetimeLoss", c); } }
            public int maxCollisionShapes { get => s.Get("collision.maxCollisionShapes", 256); set => s.Set("collision.maxCollisionShapes", value); }
            public float maxKillSpeed { get => s.Get("collision.maxKillSpeed", 10000f); set => s.Set("collision.maxKillSpeed", value); }
            public float minKillSpeed { get => s.Get("collision.minKillSpeed", 0f); set => s.Set("collision.minKillSpeed", value); }
            public ParticleSystemCollisionMode mode { get => s.Get("collision.mode", ParticleSystemCollisionMode.Collision3D); set => s.Set("collision.mode", value); }
            public bool multiplyColliderForceByCollisionAngle { get => s.Get("collision.multiplyColliderForceByCollisionAngle", true); set => s.Set("collision.multiplyColliderForceByCollisionAngle", value); }
            public bool multiplyColliderForceByParticleSize { get => s.Get("collision.multiplyColliderForceByParticleSize", false); set => s.Set("collision.multiplyColliderForceByParticleSize", value); }
            public bool multiplyColliderForceByParticleSpeed { get => s.Get("collision.multiplyColliderForceByParticleSpeed", false); set => s.Set("collision.multiplyColliderForceByParticleSpeed", value); }
            public ParticleSystemCollisionQuality quality { get => s.Get("collision.quality", ParticleSystemCollisionQuality.High); set => s.Set("collision.quality", value); }
            public float radiusScale { get => s.Get("collision.radiusScale", 1f); set => s.Set("collision.radiusScale", value); }
            public bool sendCollisionMessages { get => s.Get("collision.sendCollisionMessages", false); set => s.Set("collision.sendCollisionMessages", value); }
            public ParticleSystemCollisionType type { get => s.Get("collision.type", ParticleSystemCollisionType.Planes); set => s.Set("collision.type", value); }
            public float voxelSize { get => s.Get("collision.voxelSize", 0.5f); set => s.Set("collision.voxelSize", value); }

            public int planeCount => s.Planes.Count;
            public Transform GetPlane(int index) => s.Planes[index];
        }

        public struct TriggerModule
        {
            readonly ParticleSystem s;
            internal TriggerModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.Get("trigger.enabled", false); set => s.Set("trigger.enabled", value); }
            public ParticleSystemColliderQueryMode colliderQueryMode { get => s.Get("trigger.colliderQueryMode", ParticleSystemColliderQueryMode.Disabled); set => s.Set("trigger.colliderQueryMode", value); }
            public ParticleSystemOverlapAction enter { get => s.Get("trigger.enter", ParticleSystemOverlapAction.Ignore); set => s.Set("trigger.enter", value); }
            public ParticleSystemOverlapAction exit { get => s.Get("trigger.exit", ParticleSystemOverlapAction.Ignore); set => s.Set("trigger.exit", value); }
            public ParticleSystemOverlapAction inside { get => s.Get("trigger.inside", ParticleSystemOverlapAction.Ignore); set => s.Set("trigger.inside", value); }
            public ParticleSystemOverlapAction outside { get => s.Get("trigger.outside", ParticleSystemOverlapAction.Ignore); set => s.Set("trigger.outside", value); }
            public float radiusScale { get => s.Get("trigger.radiusScale", 1f); set => s.Set("trigger.radiusScale", value); }

            public int colliderCount => s.TriggerColliders.Count;
            public Component GetCollider(int index) => s.TriggerColliders[index];
        }

        public struct SubEmittersModule
        {
            readonly ParticleSystem s;
            internal SubEmittersModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.Get("subEmitters.enabled", false); set => s.Set("subEmitters.enabled", value); }

            public int subEmittersCount => s.SubEmitters.Count;
            public ParticleSystem GetSubEmitterSystem(int index) => s.SubEmitters[index].System;
            public ParticleSystemSubEmitterType GetSubEmitterType(int index) => s.SubEmitters[index].Type;
            public ParticleSystemSubEmitterProperties GetSubEmitterProperties(int index) => s.SubEmitters[index].Properties;
            public float GetSubEmitterEmitProbability(int index) => s.SubEmitters[index].Probability;
        }

        public struct TextureSheetAnimationModule
        {
            readonly ParticleSystem s;
            internal TextureSheetAnimationModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.Get("textureSheetAnimation.enabled", false); set => s.Set("textureSheetAnimation.enabled", value); }
            public ParticleSystemAnimationType animation { get => s.Get("textureSheetAnimation.animation", ParticleSystemAnimationType.WholeSheet); set => s.Set("textureSheetAnimation.animation", value); }
            public int cycleCount { get => s.Get("textureSheetAnimation.cycleCount", 1); set => s.Set("textureSheetAnimation.cycleCount", value); }
            public float fps { get => s.Get("textureSheetAnimation.fps", 30f); set => s.Set("textureSheetAnimation.fps", value); }
            public MinMaxCurve frameOverTime { get => s.Get("textureSheetAnimation.frameOverTime", new MinMaxCurve(1f)); set => s.Set("textureSheetAnimation.frameOverTime", value); }
            public float frameOverTimeMultiplier { get => s.Get("textureSheetAnimation.frameOverTime", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("textureSheetAnimation.frameOverTime", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("textureSheetAnimation.frameOverTime", c); } }
            public ParticleSystemAnimationMode mode { get => s.Get("textureSheetAnimation.mode", ParticleSystemAnimationMode.Grid); set => s.Set("textureSheetAnimation.mode", value); }
            public int numTilesX { get => s.Get("textureSheetAnimation.numTilesX", 1); set => s.Set("textureSheetAnimation.numTilesX", value); }
            public int numTilesY { get => s.Get("textureSheetAnimation.numTilesY", 1); set => s.Set("textureSheetAnimation.numTilesY", value); }
            public int rowIndex { get => s.Get("textureSheetAnimation.rowIndex", 0); set => s.Set("textureSheetAnimation.rowIndex", value); }
            public ParticleSystemAnimationRowMode rowMode { get => s.Get("textureSheetAnimation.rowMode", ParticleSystemAnimationRowMode.Custom); set => s.Set("textureSheetAnimation.rowMode", value); }
            public Vector2 speedRange { get => s.Get("textureSheetAnimation.speedRange", new Vector2(0f,1f)); set => s.Set("textureSheetAnimation.speedRange", value); }
            public MinMaxCurve startFrame { get => s.Get("textureSheetAnimation.startFrame", new MinMaxCurve(0f)); set => s.Set("textureSheetAnimation.startFrame", value); }
            public float startFrameMultiplier { get => s.Get("textureSheetAnimation.startFrame", new MinMaxCurve(0f)).Multiplier; set { var c = s.Get("textureSheetAnimation.startFrame", new MinMaxCurve(0f)); c.Multiplier = value; s.Set("textureSheetAnimation.startFrame", c); } }
            public ParticleSystemAnimationTimeMode timeMode { get => s.Get("textureSheetAnimation.timeMode", ParticleSystemAnimationTimeMode.Lifetime); set => s.Set("textureSheetAnimation.timeMode", value); }
            public UVChannelFlags uvChannelMask { get => s.Get("textureSheetAnimation.uvChannelMask", (UVChannelFlags)15); set => s.Set("textureSheetAnimation.uvChannelMask", value); }

            public int spriteCount => s.Sprites.Count;
            public Sprite GetSprite(int index) => s.Sprites[index];
        }

        public struct LightsModule
        {
            readonly ParticleSystem s;
            internal LightsModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.Get("lights.enabled", false); set => s.Set("lights.enabled", value); }
            public bool alphaAffectsIntensity { get => s.Get("lights.alphaAffectsIntensity", true); set => s.Set("lights.alphaAffectsIntensity", value); }
            public MinMaxCurve intensity { get => s.Get("lights.intensity", new MinMaxCurve(1f)); set => s.Set("lights.intensity", value); }
            public float intensityMultiplier { get => s.Get("lights.intensity", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("lights.intensity", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("lights.intensity", c); } }
            public Light light { get => s.Get("lights.light", (Light)null); set => s.Set("lights.light", value); }
            public int maxLights { get => s.Get("lights.maxLights", 20); set => s.Set("lights.maxLights", value); }
            public MinMaxCurve range { get => s.Get("lights.range", new MinMaxCurve(1f)); set => s.Set("lights.range", value); }
            public float rangeMultiplier { get => s.Get("lights.range", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("lights.range", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("lights.range", c); } }
            public float ratio { get => s.Get("lights.ratio", 0f); set => s.Set("lights.ratio", value); }
            public bool sizeAffectsRange { get => s.Get("lights.sizeAffectsRange", true); set => s.Set("lights.sizeAffectsRange", value); }
            public bool useParticleColor { get => s.Get("lights.useParticleColor", true); set => s.Set("lights.useParticleColor", value); }
            public bool useRandomDistribution { get => s.Get("lights.useRandomDistribution", true); set => s.Set("lights.useRandomDistribution", value); }
        }

        public struct TrailModule
        {
            readonly ParticleSystem s;
            internal TrailModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.Get("trails.enabled", false); set => s.Set("trails.enabled", value); }
            public bool attachRibbonsToTransform { get => s.Get("trails.attachRibbonsToTransform", false); set => s.Set("trails.attachRibbonsToTransform", value); }
            public MinMaxGradient colorOverLifetime { get => s.Get("trails.colorOverLifetime", new MinMaxGradient(Color.white)); set => s.Set("trails.colorOverLifetime", value); }
            public MinMaxGradient colorOverTrail { get => s.Get("trails.colorOverTrail", new MinMaxGradient(Color.white)); set => s.Set("trails.colorOverTrail", value); }
            public bool dieWithParticles { get => s.Get("trails.dieWithParticles", true); set => s.Set("trails.dieWithParticles", value); }
            public bool generateLightingData { get => s.Get("trails.generateLightingData", false); set => s.Set("trails.generateLightingData", value); }
            public bool inheritParticleColor { get => s.Get("trails.inheritParticleColor", true); set => s.Set("trails.inheritParticleColor", value); }
            public MinMaxCurve lifetime { get => s.Get("trails.lifetime", new MinMaxCurve(1f)); set => s.Set("trails.lifetime", value); }
            public float lifetimeMultiplier { get => s.Get("trails.lifetime", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("trails.lifetime", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("trails.lifetime", c); } }
            public float minVertexDistance { get => s.Get("trails.minVertexDistance", 0.2f); set => s.Set("trails.minVertexDistance", value); }
            public ParticleSystemTrailMode mode { get => s.Get("trails.mode", ParticleSystemTrailMode.PerParticle); set => s.Set("trails.mode", value); }
            public float ratio { get => s.Get("trails.ratio", 1f); set => s.Set("trails.ratio", value); }
            public int ribbonCount { get => s.Get("trails.ribbonCount", 1); set => s.Set("trails.ribbonCount", value); }
            public float shadowBias { get => s.Get("trails.shadowBias", 0.5f); set => s.Set("trails.shadowBias", value); }
            public bool sizeAffectsLifetime { get => s.Get("trails.sizeAffectsLifetime", false); set => s.Set("trails.sizeAffectsLifetime", value); }
            public bool sizeAffectsWidth { get => s.Get("trails.sizeAffectsWidth", true); set => s.Set("trails.sizeAffectsWidth", value); }
            public bool splitSubEmitterRibbons { get => s.Get("trails.splitSubEmitterRibbons", false); set => s.Set("trails.splitSubEmitterRibbons", value); }
            public ParticleSystemTrailTextureMode textureMode { get => s.Get("trails.textureMode", ParticleSystemTrailTextureMode.Stretch); set => s.Set("trails.textureMode", value); }
            public Vector2 textureScale { get => s.Get("trails.textureScale", Vector2.one); set => s.Set("trails.textureScale", value); }
            public MinMaxCurve widthOverTrail { get => s.Get("trails.widthOverTrail", new MinMaxCurve(1f)); set => s.Set("trails.widthOverTrail", value); }
            public float widthOverTrailMultiplier { get => s.Get("trails.widthOverTrail", new MinMaxCurve(1f)).Multiplier; set { var c = s.Get("trails.widthOverTrail", new MinMaxCurve(1f)); c.Multiplier = value; s.Set("trails.widthOverTrail", c); } }
            public bool worldSpace { get => s.Get("trails.worldSpace", false); set => s.Set("trails.worldSpace", value); }
        }

        public struct CustomDataModule
        {
            readonly ParticleSystem s;
            internal CustomDataModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.Get("customData.enabled", false); set => s.Set("customData.enabled", value); }

            public ParticleSystemCustomDataMode GetMode(ParticleSystemCustomData stream) => s.Get("customData.mode" + (int)stream, ParticleSystemCustomDataMode.Disabled);
            public MinMaxGradient GetColor(ParticleSystemCustomData stream) => s.Get("customData.color" + (int)stream, new MinMaxGradient(Color.white));
            public int GetVectorComponentCount(ParticleSystemCustomData stream) => s.Get("customData.count" + (int)stream, 4);
            public MinMaxCurve GetVector(ParticleSystemCustomData stream, int component) => s.Get("customData.vector" + (int)stream + "." + component, new MinMaxCurve(0f));

        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        Mesh[] Meshes = Array.Empty<Mesh>();
        public ParticleSystemRenderSpace alignment { get; set; } = ParticleSystemRenderSpace.View;
        public bool allowRoll { get; set; } = true;
        public bool applyActiveColorSpace { get; set; } = true;
        public float cameraVelocityScale { get; set; }
        public bool enableGPUInstancing { get; set; } = true;
        public Vector3 flip { get; set; }
        public bool freeformStretching { get; set; }
        public float lengthScale { get; set; } = 2f;
        public SpriteMaskInteraction maskInteraction { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public ParticleSystemMeshDistribution meshDistribution { get; set; }
        public float minParticleSize { get; set; }
        public float normalDirection { get; set; } = 1f;
        public Vector3 pivot { get; set; }
        public ParticleSystemRenderMode renderMode { get; set; }
        public bool rotateWithStretchDirection { get; set; } = true;
        public float shadowBias { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float sortingFudge { get; set; }
        public float velocityScale { get; set; }
        public Material trailMaterial { get; set; }
        public Mesh mesh
        {
            get => Meshes.Length > 0 ? Meshes[0] : null;
            set => Meshes = value ? new[] { value } : Array.Empty<Mesh>();
        }
        public int meshCount => Meshes.Length;
        public int GetMeshes(Mesh[] meshes)
        {
            int count = Math.Min(meshes.Length, Meshes.Length);
            Array.Copy(Meshes, meshes, count);
            return count;
        }
    }

    public class ParticleSystemForceField : Behaviour
    {
        public ParticleSystem.MinMaxCurve directionX { get; set; } = 0f;
        public ParticleSystem.MinMaxCurve directionY { get; set; } = 0f;
        public ParticleSystem.MinMaxCurve directionZ { get; set; } = 0f;
        public ParticleSystem.MinMaxCurve drag { get; set; } = 0f;
        public float endRange { get; set; } = 5f;
        public ParticleSystem.MinMaxCurve gravity { get; set; } = 0f;
        public float gravityFocus { get; set; }
        public float length { get; set; }
        public bool multiplyDragByParticleSize { get; set; } = true;
        public bool multiplyDragByParticleVelocity { get; set; } = true;
        public ParticleSystem.MinMaxCurve rotationAttraction { get; set; } = 0f;
        public Vector2 rotationRandomness { get; set; }
        public ParticleSystem.MinMaxCurve rotationSpeed { get; set; } = 0f;
        public ParticleSystemForceFieldShape shape { get; set; }
        public float startRange { get; set; }
        public Texture3D vectorField { get; set; }
        public ParticleSystem.MinMaxCurve vectorFieldAttraction { get; set; } = 0f;
        public ParticleSystem.MinMaxCurve vectorFieldSpeed { get; set; } = 1f;
    }
}
