// NomadPlayground, the game's controller, driven frame by frame on the engine stand-in in the player's game scene.
using System.Linq;
using System.Reflection;
using NomadGame;
using NomadGame.Fleet;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Nomad.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel, so the shared PlayerLoop and
    /// InputState are driven by one test at a time.
    /// </summary>
    [Collection("Engine")]
    public class PlaygroundTests
    {
        /// <summary>
        /// One simulated frame of 0.02 seconds, the unit that all the timed runs below are counted
        /// in.
        /// </summary>
        const float Step = .02f;

        /// <summary>
        /// Steps by adding Step to a float until it reaches seconds, so Run(2f) gives about 100
        /// frames; rounding in the sum can add one more frame.
        /// </summary>
        static void Run(float seconds) { for (float t = 0f; t < seconds; t += Step) PlayerLoop.Frame(Step); }

        // The game scene as the player composes it; the hangar fits the catalog's T4_Layout at start.
        static NomadPlayground Begin(bool inSpace)
        {
            PlayerLoop.Reset();
            NomadPlayground game = NomadPlayer.GameScene.Compose();
            // Set before the first frame runs, because the hangar reads it when the scene starts.
            game.GetComponent<FleetHangar>().startInSpace = inSpace;
            Run(.5f);
            Assert.Equal("T4_Layout", game.flight.GetComponent<FleetVessel>().hullId);
            return game;
        }

        /// <summary>
        /// The returned indices are positions in thrusters, and the tests reuse them to index the
        /// power and engineLights arrays as well.
        /// </summary>
        static int[] MainEngines(NomadShipPhysics flight) =>
            Enumerable.Range(0, flight.thrusters.Length).Where(i => flight.thrusters[i].name.StartsWith("MAIN")).ToArray();

        /// <summary>
        /// Writes the pose to both the rigidbody and its transform so the two agree, clears linear
        /// and angular velocity, and turns off kinematic mode so physics moves the ship afterwards.
        /// </summary>
        static void Place(NomadShipPhysics flight, Vector3 position, Quaternion rotation)
        {
            Rigidbody body = flight.Body;
            body.isKinematic = false;
            body.position = position; body.rotation = rotation;
            body.transform.SetPositionAndRotation(position, rotation);
            body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero;
        }

        [Fact]
        public void ThrottleDrivesTheMainEnginesAndTheShipGainsForwardSpeed()
        {
            NomadPlayground game = Begin(true);
            NomadShipPhysics flight = game.flight;
            Assert.True(game.Piloting);
            Assert.False(flight.Body.isKinematic);
            int[] mains = MainEngines(flight);
            Assert.NotEmpty(mains);
            // Forward speed is the projection of the velocity on the ship's forward axis, so a
            // sideways drift does not count.
            float before = Vector3.Dot(flight.Body.linearVelocity, game.ship.forward);

            InputState.Hold("w");
            Run(2f);
            InputState.Release("w");

            Assert.True(flight.Throttle > .5f, "throttle " + flight.Throttle);
            Assert.True(flight.thrustInput > .5f);
            Assert.All(mains, i => Assert.True(flight.power[i] > .1f, "main engine power " + flight.power[i]));
            float after = Vector3.Dot(flight.Body.linearVelocity, game.ship.forward);
            // Two seconds at full throttle must add at least 1 unit per second of forward speed.
            Assert.True(after > before + 1f, $"forward speed {before} -> {after}");
        }

        [Fact]
        public void LandingNearAZoneTargetsItAndFarFromOneFollowsTheTerrain()
        {
            NomadPlayground game = Begin(true);
            NomadShipPhysics flight = game.flight;
            NomadLandingZone zone = Object.FindFirstObjectByType<NomadLandingZone>();
            // Puts the ship 80 units above the zone along the zone's own up axis, with the zone's
            // rotation.
            Place(flight, zone.transform.position + zone.transform.up * 80f, zone.transform.rotation);
            InputState.Press("t");
            Run(.1f);
            Assert.True(flight.Landing);
            // Compared with == rather than Assert.Equal, so Unity's object equality operator is
            // used.
            Assert.True(flight.LandingTarget == zone);
            Assert.True(flight.HasLandingPath);
            Assert.Equal(zone.transform.position, flight.LandingPoint);

            // Over the planet, 40° of arc away from the zone: a landing on the terrain below.
            NomadUniverse.Planet planet = NomadUniverse.Instance.planets[0];
            // Rotating world up by 40° about z gives roughly (-0.643, 0.766, 0), a unit radial
            // direction from the planet's centre.
            Vector3 center = planet.body.position, up = Quaternion.Euler(0f, 0f, 40f) * Vector3.up;
            // Puts the ship 30 units above the surface, with its up axis along that radial
            // direction.
            Place(flight, center + up * (planet.radius + 30f), Quaternion.FromToRotation(Vector3.up, up));
            // Ends the zone landing before the second press, so the new landing is chosen from
            // this spot.
            flight.CancelLanding();
            InputState.Press("t");
            Run(.1f);
            Assert.True(flight.Landing);
            Assert.True(flight.LandingTarget == null);
            // Height above the surface once the landing has begun; after two more seconds it must
            // be at least 2 units lower.
            float height = (flight.Body.position - center).magnitude - planet.radius;
            Run(2f);
            Assert.True(flight.Landing);
            Assert.True(flight.HasLandingPath);
            Assert.InRange((flight.LandingPoint - center).magnitude, planet.radius - .5f, planet.radius + .5f);
            Assert.True(Vector3.Angle(flight.LandingNormal, up) < 5f);
            Assert.True((flight.Body.position - center).magnitude - planet.radius < height - 2f, "descends toward the ground");
        }

        /// <summary>
        /// Reads the private field "previous" by reflection; renaming that field or changing its
        /// type breaks this helper.
        /// </summary>
        static float GlowPower(NomadEngineGlow glow) =>
            (float)typeof(NomadEngineGlow).GetField("previous", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(glow);

        [Fact]
        public void MainEngineGlowAndSpillLightFollowThrustAndTheManoeuvreJetsSitInTheEngineThroats()
        {
            NomadPlayground game = Begin(false);
            NomadShipPhysics flight = game.flight;
            NomadFlightEffects fx = Object.FindFirstObjectByType<NomadFlightEffects>();
            int[] mains = MainEngines(flight);
            NomadEngineGlow[] glows = mains.Select(i => flight.thrusters[i].GetComponentInParent<NomadEngineGlow>()).ToArray();
            // Several main engines can share one glow, so missing ones are dropped through Unity's
            // bool conversion and exactly two distinct glows must remain.
            Assert.Equal(2, glows.Where(g => g).Distinct().Count());
            Assert.All(mains, i => Assert.NotNull(fx.engineLights[i]));

            // The reverse, side and dorsal jets fire from the main engines' throats, where the hull's sockets are.
            for (int i = 0; i < flight.thrusters.Length; i++)
            {
                Transform jet = flight.thrusters[i];
                MeshRenderer throat = fx.maneuverThroats[i];
                // Only BRAKE, DORSAL and SIDE…A jets have a throat renderer; each other jet must
                // have none.
                bool ported = jet.name.StartsWith("BRAKE") || jet.name.StartsWith("DORSAL") || (jet.name.StartsWith("SIDE") && jet.name.EndsWith("A"));
                Assert.Equal(ported, (bool)throat);
                if (ported) Assert.True(Vector3.Distance(jet.position, throat.transform.position) < .001f, jet.name);
            }
            int brake = System.Array.FindIndex(flight.thrusters, t => t.name == "BRAKE_SF");
            // The BRAKE_SF jet must sit at (3, 3.5, 14.64) in the ship's local space.
            Assert.True(Vector3.Distance(game.ship.InverseTransformPoint(flight.thrusters[brake].position), new Vector3(3f, 3.5f, 14.64f)) < .001f);
            Assert.All(mains, i => Assert.Equal(0f, fx.engineLights[i].intensity));

            InputState.Hold("space");
            // Holds space for up to 300 frames (6 s), stopping once the body is no longer
            // kinematic, that is, once the ship has lifted off.
            for (int frame = 0; frame < 300 && flight.Body.isKinematic; frame++) PlayerLoop.Frame(Step);
            // Half a second of throttle while space is held, then coasting, so the glow is sampled
            // after thrust has begun.
            InputState.Hold("w");
            Run(.4f);
            InputState.Release("w");
            Run(.6f);
            InputState.Release("space");
            Assert.False(flight.Body.isKinematic);
            Assert.All(glows, g => Assert.InRange(GlowPower(g), .2f, 1f));
            Assert.All(mains, i => Assert.True(fx.engineLights[i].intensity > 1f, "spill " + fx.engineLights[i].intensity));

            InputState.Press("t");
            // Allows up to 1500 frames (30 s) for the landing to end with the body kinematic
            // again.
            for (int frame = 0; frame < 1500 && !flight.Body.isKinematic; frame++) PlayerLoop.Frame(Step);
            Assert.True(flight.Body.isKinematic, "parked on the pad");
            // One more second, so the glow and the spill lights reach zero after the ship parks.
            Run(1f);
            Assert.All(glows, g => Assert.Equal(0f, GlowPower(g)));
            Assert.All(mains, i => Assert.Equal(0f, fx.engineLights[i].intensity));
        }

        [Fact]
        public void LeavingAndBoardingTheSeatSwapPiloting()
        {
            NomadPlayground game = Begin(false);
            // With startInSpace false the ship starts parked, so the body must be kinematic.
            Run(1f);
            Assert.True(game.Piloting);
            Assert.True(game.flight.Body.isKinematic);
            Assert.True(game.player.transform.IsChildOf(game.pilotSeat));

            InputState.Press("f");
            Run(.1f);
            Assert.False(game.Piloting);
            Assert.False(game.flight.Piloted);
            Assert.False(game.player.transform.IsChildOf(game.ship));
            Assert.True(game.player.enabled);
            Vector3 start = game.player.transform.position;

            // A step back from the boarding point, on the pad.
            InputState.Hold("s");
            Run(.6f);
            InputState.Release("s");
            Vector3 walked = game.player.transform.position;
            Assert.InRange(Vector3.Distance(start, walked), .8f, 2.5f);
            Assert.InRange(walked.y, -.2f, .2f);

            InputState.Press("f");
            Run(.1f);
            Assert.True(game.Piloting);
            Assert.True(game.flight.Piloted);
            Assert.True(game.player.transform.IsChildOf(game.pilotSeat));
            // While seated the player component is disabled and the player is parented under the
            // seat.
            Assert.False(game.player.enabled);
        }
    }
}
