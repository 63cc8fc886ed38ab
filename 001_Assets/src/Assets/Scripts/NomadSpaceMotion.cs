/*
 * Shows a field of stretched dust particles in front of the view while the player flies in space,
 * so that speed and boost read as motion. The first LateUpdate that finds the NomadPlayground, its
 * view and its camera rig builds the particle system; if the Resources material is missing, it
 * tries again on each later frame. Each later frame sets the emission rate, opacity and
 * camera-velocity stretch from the rig's speed and boost blends. It hides the field outside
 * piloted space flight and for a quarter second after a large camera jump. DefaultExecutionOrder
 * 110 puts its LateUpdate after scripts with a lower order.
 */
using UnityEngine;

namespace NomadGame
{
    [DefaultExecutionOrder(110)]
    public sealed class NomadSpaceMotion : MonoBehaviour
    {
        static readonly int Opacity = Shader.PropertyToID("_Opacity");
        NomadPlayground game;
        ParticleSystem dust;
        ParticleSystemRenderer dustRenderer;
        MaterialPropertyBlock properties;
        Vector3 lastCameraPosition;
        /// <summary>
        /// Seconds left during which the field stays hidden after a camera jump. LateUpdate counts
        /// it down to exactly zero.
        /// </summary>
        float teleportFade;

        void OnEnable()
        {
            game = GetComponent<NomadPlayground>();
        }

        void CreateField()
        {
            var material = Resources.Load<Material>("Nomad/SpaceMotion");
            // With no material, no particle system is created, so LateUpdate calls this again on
            // the next frame.
            if (!material) return;

            dust = new GameObject("Space motion particles").AddComponent<ParticleSystem>();
            // The new system is stopped and cleared while it is set up, and Play at the end starts
            // it.
            dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            dust.transform.SetParent(game.view.transform, false);
            // The box is 84 deep and centred 42 ahead, so it spans from the camera's plane to 84
            // units ahead of it.
            dust.transform.localPosition = Vector3.forward * 42f;

            var main = dust.main;
            main.playOnAwake = false;
            main.loop = true;
            main.startSpeed = 0.02f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(3f, 5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.075f, 0.17f);
            // World simulation leaves particles where they spawned as the camera moves through
            // them. That is also why a large jump has to clear them.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            main.maxParticles = 320;
            var shape = dust.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(80f, 50f, 84f);
            var emission = dust.emission;
            // Emission starts at zero because LateUpdate sets the rate on every frame.
            emission.rateOverTime = 0f;
            var colour = dust.colorOverLifetime;
            colour.enabled = true;
            var gradient = new Gradient();
            // Alpha rises over the first 12% of a particle's life, holds at 0.85 until 75%, then
            // falls away. With a 3 to 5 second lifetime, the rise takes about 0.36 to 0.6 seconds.
            gradient.SetKeys(
                new[] {
                    new GradientColorKey(new Color(0.68f, 0.84f, 1f), 0f),
                    new GradientColorKey(Color.white, 1f)
                },
                new[] {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.85f, 0.12f),
                    new GradientAlphaKey(0.85f, 0.75f),
                    new GradientAlphaKey(0f, 1f)
                });
            colour.color = gradient;

            dustRenderer = dust.GetComponent<ParticleSystemRenderer>();
            dustRenderer.sharedMaterial = material;
            dustRenderer.renderMode = ParticleSystemRenderMode.Stretch;
            dustRenderer.lengthScale = 1.2f;
            // With velocityScale at zero, the stretch comes only from lengthScale and from the
            // cameraVelocityScale set each frame, not from the particles' own slow speed.
            dustRenderer.velocityScale = 0f;
            dustRenderer.freeformStretching = true;
            dustRenderer.minParticleSize = 0.002f;
            dustRenderer.maxParticleSize = 0.012f;
            dustRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            dustRenderer.receiveShadows = false;
            properties = new MaterialPropertyBlock();
            // Seeding the last position stops the first frame from counting as a jump.
            lastCameraPosition = game.view.transform.position;
            dust.Play();
        }

        void LateUpdate()
        {
            if (!game || !game.view || !game.cameraRig) return;
            if (!dust) CreateField();
            if (!dust) return;
            // Restarts the system after OnDisable has stopped it.
            if (!dust.isPlaying) dust.Play();
            if (properties == null) properties = new MaterialPropertyBlock();

            var rig = game.cameraRig;
            var cameraPosition = game.view.transform.position;
            // The camera counts as jumped if it moved more than 250 units since the last frame.
            // The squared length is compared with 62500.
            bool jumped = (cameraPosition - lastCameraPosition).sqrMagnitude > 250f * 250f;
            lastCameraPosition = cameraPosition;
            if (jumped)
            {
                dust.Clear();
                // Because show requires teleportFade to be zero, the field stays off for 0.25
                // seconds of frame time after the Clear.
                teleportFade = 0.25f;
            }

            teleportFade = Mathf.Max(0f, teleportFade - Time.deltaTime);
            bool show = game.Piloting && game.flight && game.flight.SpaceCoast &&
                !game.PhotoCruise && !rig.SightActive && !game.FreeLook &&
                teleportFade == 0f;
            // When the field is hidden, density and boost both drop to zero, which zeroes the rate
            // and opacity below.
            float density = show ? rig.SpeedBlend : 0f;
            float boost = show ? rig.BoostBlend : 0f;
            var emission = dust.emission;
            // Normal flight still shows a faint field; throttle and the boost
            // make it readable as travelling through space.
            emission.rateOverTime = density * (42f + boost * 42f);
            // For example, density 1 and boost 1 give 84 particles a second at opacity 0.95.
            // Density 0.5 and boost 0 give 21 a second at opacity 0.225.
            properties.SetFloat(Opacity, density * (0.45f + boost * 0.5f));
            dustRenderer.SetPropertyBlock(properties);
            dustRenderer.cameraVelocityScale = show ? Mathf.Lerp(0.009f, 0.04f, boost) : 0f;
            dustRenderer.minParticleSize = Mathf.Lerp(0.002f, 0.003f, boost);
            // Below 0.01 density the renderer is switched off, so particles already alive vanish
            // at once instead of fading.
            dustRenderer.enabled = density > 0.01f;
        }

        void OnDisable()
        {
            if (dust)
            {
                dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                // LateUpdate sets enabled again on every frame, so the renderer comes back once
                // density rises.
                dustRenderer.enabled = false;
            }
        }

        void OnDestroy()
        {
            // The particle object is parented to the view rather than to this object, so it is
            // destroyed here explicitly.
            if (dust) Destroy(dust.gameObject);
        }
    }
}
