// Stand-in for the engine's particle systems (UnityEngine): a ParticleSystem stores its modules'
// values and whether it plays; its renderer stores its settings. There is no GPU and no simulation:
// no particle is emitted or drawn.

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemScalingMode { Local = 1 }
    public enum ParticleSystemShapeType { Cone = 4, Circle = 10 }
    public enum ParticleSystemShapeMultiModeValue { Random }
    public enum ParticleSystemNoiseQuality { Low = 0, High = 2 }
    public enum ParticleSystemRenderMode { Billboard, Stretch }

    public struct GradientColorKey
    {
        internal Color color;
        internal float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        internal float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        internal GradientColorKey[] colorKeys;
        internal GradientAlphaKey[] alphaKeys;
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) => (this.colorKeys, this.alphaKeys) = (colorKeys, alphaKeys);
    }

    /// <summary>Added with its renderer, as the engine does.</summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        /// <summary>A range of two constants, or a curve times a multiplier.</summary>
        public struct MinMaxCurve
        {
            internal float constantMin, constantMax, curveMultiplier;
            internal AnimationCurve curve;
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
        }

        public struct MinMaxGradient
        {
            internal Color colorMin, colorMax;
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; }
        }

        // The modules are classes here, so a module fetched into a variable still sets the system's values.
        public class MainModule
        {
            public bool loop = true, playOnAwake = true;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public MinMaxCurve startLifetime, startSpeed, startSize;
            public float gravityModifier;
            public int maxParticles = 1000;
            public MinMaxGradient startColor;
        }

        public class ShapeModule
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, radiusThickness = 1f, randomDirectionAmount;
            public ParticleSystemShapeMultiModeValue arcMode;
        }

        public class EmissionModule
        {
            public bool enabled = true;
            public float rateOverTime = 10f;
        }

        public class VelocityOverLifetimeModule
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve x, y, z, orbitalX, orbitalY, orbitalZ, radial;
        }

        public class NoiseModule
        {
            public bool enabled;
            public float strength = 1f, frequency = 0.5f, scrollSpeed;
            public ParticleSystemNoiseQuality quality = ParticleSystemNoiseQuality.High;
        }

        public class ColorOverLifetimeModule
        {
            public bool enabled;
            public Gradient color;
        }

        public class SizeOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve size;
        }

        public MainModule main { get; } = new MainModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public NoiseModule noise { get; } = new NoiseModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();

        /// <summary>A new system plays at once, as playOnAwake asks by default.</summary>
        public bool isPlaying { get; private set; } = true;
        /// <summary>
        /// withChildren is ignored and only this system's flag turns on, whereas Unity's Play also
        /// starts the child particle systems when withChildren is true.
        /// </summary>
        public void Play(bool withChildren = true) => isPlaying = true;
        /// <summary>
        /// Both arguments are ignored here. In Unity, withChildren also stops the child systems,
        /// StopEmittingAndClear removes the particles still alive, and StopEmitting lets them
        /// finish.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float velocityScale, lengthScale = 2f;
    }
}
