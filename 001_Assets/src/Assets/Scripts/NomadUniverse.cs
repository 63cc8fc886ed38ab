/*
 * Holds the planets and turns any position into an Environment. That Environment carries gravity
 * summed over all planets, plus the up direction, altitude, air density and planet of whichever
 * body dominates there. Each LateUpdate follows the observer, which is the ship body while
 * piloting and the player otherwise. It can re-centre the whole scene once the observer is far
 * from the origin, keeps the stars on the observer and aims the sun light. ShiftOrigin moves root
 * objects and rigidbodies and forwards the offset to ship physics and camera rigs. OrbitalJump
 * puts the piloted ship above the current destination. DefaultExecutionOrder -200 runs its updates
 * before scripts with a higher order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NomadGame
{
    /// <summary>
    /// A small physical universe: worlds bend the bodies that fly past them,
    /// and the atmosphere is thicker near the ground than in open space.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    public sealed class NomadUniverse : MonoBehaviour
    {
        /// <summary>
        /// Serializable so planets can be listed and edited on the component.
        /// </summary>
        [Serializable]
        public class Planet
        {
            public string name;
            public Transform body;
            public float radius = 800f;
            public float surfaceGravity = 9.81f;
            /// <summary>
            /// Altitude at which air density reaches zero. A value of zero or less means the planet
            /// has no air.
            /// </summary>
            public float atmosphereHeight = 180f;
            public float atmosphereDensity = 1f;
            public Color skyColor = new Color(.25f, .42f, .62f);
            public bool landable = true;
        }

        public struct Environment
        {
            public Vector3 gravity;
            public Vector3 up;
            public float altitude;
            public float density;
            public Planet planet;
        }

        public static NomadUniverse Instance { get; private set; }
        public int OriginShifts { get; private set; }

        /// <summary>
        /// Total offset removed from the scene by origin shifts, kept in double
        /// precision.
        /// </summary>
        public double OriginX { get; private set; }

        /// <summary>See <see cref="OriginX"/>.</summary>
        public double OriginY { get; private set; }

        /// <summary>See <see cref="OriginX"/>.</summary>
        public double OriginZ { get; private set; }

        public Planet[] planets;
        /// <summary>
        /// An index into planets that Destination and NextDestination wrap modulo the planet count.
        /// </summary>
        public int destination;
        public NomadPlayground observer;
        public Transform sunBody;
        public Transform stars;
        public Light sunLight;
        public bool floatingOrigin;

        void OnEnable() { Instance = this; }

        void OnDisable()
        {
            // Only clears the static Instance if it still points at this component, so another
            // enabled universe keeps it.
            if (Instance == this) Instance = null;
        }

        void LateUpdate()
        {
            if (!observer || !observer.view) return;

            var position = observer.Piloting && observer.flight
                ? observer.flight.Body.position : observer.player.transform.position;
            // Keep the universe, not the individual player, near the origin.
            if (floatingOrigin && position.sqrMagnitude > 1e8f) ShiftOrigin(position);
            position = observer.Piloting && observer.flight
                ? observer.flight.Body.position : observer.player.transform.position;

            // The stars stay centred on the observer, so they show no parallax.
            if (stars) stars.position = position;
            if (sunBody)
            {
                Shader.SetGlobalVector("_NomadSunPosition", sunBody.position);
                // The light points from the sun towards the observer.
                if (sunLight) sunLight.transform.rotation = Quaternion.LookRotation((position - sunBody.position).normalized, Vector3.up);
            }
        }

        /// <summary>Moves every root object of this scene (and the children of
        /// this object) by -offset and records the offset.</summary>
        public void ShiftOrigin(Vector3 offset)
        {
            OriginX += offset.x;
            OriginY += offset.y;
            // The offset is summed in doubles so the running total keeps precision that floats
            // would lose.
            OriginZ += offset.z;

            var roots = gameObject.scene.GetRootGameObjects();
            var bodies = new List<Rigidbody>();
            var targets = new List<Vector3>();

            foreach (var root in roots)
            {
                foreach (var body in root.GetComponentsInChildren<Rigidbody>(true))
                {
                    bodies.Add(body);
                    targets.Add(body.position);
                }
            }
            foreach (var root in roots)
            {
                if (root == gameObject)
                {
                    // This object's own transform stays put; only its children are moved.
                    foreach (Transform child in transform) child.position -= offset;
                }
                else root.transform.position -= offset;
            }
            // Rigidbodies are placed from the positions captured before the
            // move, so nested bodies end up shifted exactly once.
            for (int i = 0; i < bodies.Count; i++)
            {
                bodies[i].position = targets[i] - offset;
                // Both the body and its transform are set, so they agree before the physics sync
                // below.
                bodies[i].transform.position = targets[i] - offset;
            }
            // World-space particles would be left behind across the shift, so
            // they are cleared.
            foreach (var root in roots)
            {
                foreach (var flight in root.GetComponentsInChildren<NomadShipPhysics>(true))
                    flight.ShiftOrigin(offset);
                foreach (var rig in root.GetComponentsInChildren<NomadCameraRig>(true))
                    rig.ShiftOrigin(offset);
                foreach (var particles in root.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (particles.main.simulationSpace == ParticleSystemSimulationSpace.World)
                        particles.Clear();
                }
            }
            // Pushes the moved transforms into physics, so queries made later in the same frame
            // see the new positions.
            Physics.SyncTransforms();
            OriginShifts++;
        }

        public Environment Sample(Vector3 position)
        {
            // A sample from the training ground, when one exists, overrides the planets.
            if (NomadGame.Multiplayer.RangerTrainingGround
                .TrySample(position, out var training))
                return training;
            // The fallback has world up, altitude equal to y, no gravity, no density and no
            // planet, which is what is returned when planets is null.
            var environment = new Environment { up = Vector3.up, altitude = position.y };
            float strongest = -1f;
            if (planets == null) return environment;
            foreach (var planet in planets)
            {
                if (!planet.body) continue;
                var delta = position - planet.body.position;
                // Distance is clamped to half the radius, so gravity inside a planet tops out at
                // four times its surface gravity.
                float distance = Mathf.Max(delta.magnitude, planet.radius * .5f);
                // mu is surfaceGravity·R², so the well equals surfaceGravity exactly at distance
                // R.
                float mu = planet.surfaceGravity * planet.radius * planet.radius;
                float well = mu / (distance * distance);
                // Reach stays at 1 out to 4R and eases to 0 at 7R. For R = 800 that means full
                // pull to 3200 and none beyond 5600.
                float reach = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(
                    planet.radius * 4f, planet.radius * 7f, distance));
                environment.gravity += (-delta.normalized) * (well * reach);
                // Out of reach, the score is a tiny value that still ranks planets by radius over
                // distance. Because strongest starts at -1, some planet is always chosen whenever
                // one has a body.
                float score = reach > 0f ? well * reach : 1e-9f * planet.radius / distance;
                if (score > strongest)
                {
                    strongest = score;
                    environment.planet = planet;
                    environment.up = delta.normalized;
                    environment.altitude = distance - planet.radius;
                    // Density falls off with the square of altitude. At 90 of 180, air is 0.5 and
                    // density is 0.25 times atmosphereDensity. Max(1, ...) keeps the divisor from
                    // being zero.
                    float air = Mathf.Clamp01(1f - environment.altitude /
                        Mathf.Max(1f, planet.atmosphereHeight));
                    environment.density = planet.atmosphereHeight > 0f
                        ? air * air * planet.atmosphereDensity : 0f;
                }
            }
            return environment;
        }

        public Planet Destination { get { return planets[destination % planets.Length]; } }

        public void NextDestination()
        {
            destination = (destination + 1) % planets.Length;
        }

        /// <summary>Places the piloted ship above the destination's atmosphere,
        /// upright and at rest.</summary>
        public void OrbitalJump(NomadShipPhysics flight)
        {
            if (!flight.Piloted) return;
            var target = Destination;
            // Up is world up, not the planet's surface normal, so the ship is placed straight
            // above the planet's centre along +Y.
            Vector3 up = Vector3.up;
            flight.StopPhotoCruise();
            flight.CancelLanding();
            flight.StowBoardingForFlight();
            flight.SetThrottle(0f);
            if (flight.landingGear) flight.landingGear.RetractForSpace();
            // The body is made non-kinematic so it is simulated again; its position, rotation and
            // velocities are then set directly.
            flight.Body.isKinematic = false;
            flight.Body.position = target.body.position +
                up * (target.radius + target.atmosphereHeight + 90f);
            flight.Body.rotation = Quaternion.LookRotation(Vector3.forward, up);
            flight.Body.linearVelocity = Vector3.zero;
            flight.Body.angularVelocity = Vector3.zero;
        }
    }
}
