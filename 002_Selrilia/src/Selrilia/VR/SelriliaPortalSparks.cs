using UnityEngine;
using UnityEngine.Rendering;

namespace Selrilia.VR
{
    /// <summary>
    /// Portal micro-effect: sparks trickle off the window rim and swirl around it,
    /// giving the flat window an orientation in space.
    ///
    /// A single particle system with the Selrilia/Spark shader. The emitter is a circle the
    /// size of the rim; sparks orbit the window's axis, drift outward and render as
    /// stretched streaks.
    /// </summary>
    public class SelriliaPortalSparks : MonoBehaviour
    {
        /// <summary>
        /// Sparks per second per metre of rim circumference at intensity 1.
        /// </summary>
        const float RatePerMeter = 260f;

        ParticleSystem system;
        bool emitting;

        /// <param name="name">GameObject name, so PIX captures stay readable.</param>
        public static SelriliaPortalSparks Create(string name)
        {
            // Null when the shader isn't in the build. Callers then get null and no sparks.
            var shader = Shader.Find("Selrilia/Spark");
            if (shader == null)
            {
                Debug.LogWarning("[SelriliaPortalSparks] Selrilia/Spark missing: no flying sparks");
                return null;
            }

            var host = new GameObject(name);
            var sparks = host.AddComponent<SelriliaPortalSparks>();
            // Queue 4001 is above Overlay (4000), so sparks draw after everything up to the
            // overlay queue. The material is destroyed in OnDestroy.
            sparks.Build(new Material(shader) { name = "SelriliaSpark", renderQueue = 4001 });
            return sparks;
        }

        void Build(Material material)
        {
            system = gameObject.AddComponent<ParticleSystem>();
            // Kept idle until Set() gives a non-zero rate.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = system.main;
            main.loop = true;
            main.playOnAwake = false;
            // World space: emitted sparks don't follow the window once born.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Local;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 1.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.15f, 1.1f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.006f, 0.018f);
            main.gravityModifier = 0.25f; // a touch of droop so they read "from the rim", not a jet
            // At large radii the rate outruns this cap. At a 3 m radius, about 4900/s with up to
            // 1.2 s lifetimes, and emission stalls at 2500 live sparks.
            main.maxParticles = 2500;
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.85f, 0.5f), new Color(1f, 0.55f, 0.15f));

            var shape = system.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            // Unit radius until Set() sizes it.
            shape.radius = 1f;
            shape.radiusThickness = 0f; // born exactly on the rim
            shape.arcMode = ParticleSystemShapeMultiModeValue.Random;
            shape.randomDirectionAmount = 0.25f;

            var emission = system.emission;
            emission.enabled = true;
            emission.rateOverTime = 0f; // driven by Set()

            // Sparks orbit the window's axis and drift outward from the rim.
            var velocity = system.velocityOverLifetime;
            velocity.enabled = true;
            // The circle lies in the emitter's local XY plane, so orbitalZ circles the window's
            // axis.
            velocity.space = ParticleSystemSimulationSpace.Local;
            // Every axis is set as a two-constant range to match orbitalZ and radial; Unity
            // expects velocity curves to share one mode.
            velocity.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            velocity.y = new ParticleSystem.MinMaxCurve(0f, 0f);
            velocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            velocity.orbitalX = new ParticleSystem.MinMaxCurve(0f, 0f);
            velocity.orbitalY = new ParticleSystem.MinMaxCurve(0f, 0f);
            velocity.orbitalZ = new ParticleSystem.MinMaxCurve(1.2f, 3.2f);
            velocity.radial = new ParticleSystem.MinMaxCurve(0f, 0.5f);

            var noise = system.noise;
            noise.enabled = true;
            noise.strength = 0.35f;
            noise.frequency = 2.5f;
            noise.scrollSpeed = 1f;
            noise.quality = ParticleSystemNoiseQuality.Low;

            var colorOverLifetime = system.colorOverLifetime;
            colorOverLifetime.enabled = true;
            var gradient = new Gradient();
            // Cools from white-hot to deep red, and alpha reaches 0 at the end so sparks fade out
            // instead of vanishing.
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(1f, 0.95f, 0.75f), 0f),
                    new GradientColorKey(new Color(1f, 0.6f, 0.15f), 0.25f),
                    new GradientColorKey(new Color(0.9f, 0.25f, 0.05f), 0.7f),
                    new GradientColorKey(new Color(0.5f, 0.08f, 0.02f), 1f),
                },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.9f, 0.5f), new GradientAlphaKey(0f, 1f) });
            colorOverLifetime.color = gradient;

            // Sparks shrink to 30% as they burn out.
            var sizeOverLifetime = system.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.Linear(0f, 1f, 1f, 0.3f));

            // Added together with the ParticleSystem, so it exists here.
            var particleRenderer = GetComponent<ParticleSystemRenderer>();
            particleRenderer.sharedMaterial = material;
            particleRenderer.renderMode = ParticleSystemRenderMode.Stretch;
            particleRenderer.velocityScale = 0.05f; // streak length per speed, on top of lengthScale
            particleRenderer.lengthScale = 1.5f;
            particleRenderer.shadowCastingMode = ShadowCastingMode.Off;
            particleRenderer.receiveShadows = false;
        }

        /// <param name="center">Rim center, world space.</param>
        /// <param name="rotation">World rotation of the window.</param>
        public void Set(Vector3 center, Quaternion rotation, float radius, float intensity)
        {
            // Does nothing until Build has run.
            if (system == null) return;

            transform.SetPositionAndRotation(center, rotation);

            var shape = system.shape;
            // Keeps the shape radius positive for zero or negative input.
            shape.radius = Mathf.Max(radius, 0.01f);

            var emission = system.emission;
            // ~260/s per metre of rim at full intensity, with the radius capped at 3 m.
            float rate = intensity > 0.01f
                ? RatePerMeter * Mathf.PI * 2f * Mathf.Min(radius, 3f) * intensity
                : 0f;
            emission.rateOverTime = rate;

            // Play and Stop only on transitions, not every call.
            if (rate > 0f && !emitting)
            {
                emitting = true;
                system.Play(true);
            }
            else if (rate <= 0f && emitting)
            {
                emitting = false;
                // Live sparks finish their lifetime instead of being cleared.
                system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        void OnDestroy()
        {
            // A material created with new isn't destroyed along with the GameObject, so it is
            // released here.
            var particleRenderer = GetComponent<ParticleSystemRenderer>();
            if (particleRenderer != null && particleRenderer.sharedMaterial != null)
                Destroy(particleRenderer.sharedMaterial);
        }
    }
}
