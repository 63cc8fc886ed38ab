// Rules the game's jobs rest on, run through the project's own code on the engine stand-in:
// the universe's environment sample, the training ground's sample, spawn and combat rules, the hull ray and flight-state validation.
using System.Linq;
using NomadGame;
using NomadGame.Multiplayer;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Nomad.Tests
{
    /// <summary>
    /// The shared "Engine" collection makes xUnit run these tests one after another with the other
    /// classes in it, because they all drive the static PlayerLoop and shared objects such as
    /// NomadUniverse.Instance.
    /// </summary>
    [Collection("Engine")]
    public class EngineTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so this reset runs before each one and no
        /// test starts from frame state left behind by another.
        /// </summary>
        public EngineTests() { PlayerLoop.Reset(); }

        /// <summary>
        /// Each (position, radius) pair becomes one Planet with its own transform at that position.
        /// Planets are named "P" plus their index, and the assertions below compare Sample's planet
        /// against those names.
        /// </summary>
        static NomadUniverse Universe(params (Vector3 position, float radius)[] worlds)
        {
            var universe = new GameObject("Universe").AddComponent<NomadUniverse>();
            var planets = new NomadUniverse.Planet[worlds.Length];
            for (int i = 0; i < worlds.Length; i++)
            {
                var body = new GameObject("Planet " + i).transform;
                body.position = worlds[i].position;
                planets[i] = new NomadUniverse.Planet { name = "P" + i, body = body, radius = worlds[i].radius };
            }
            // The array is assigned once, after it is filled, so Sample only ever sees complete
            // Planet entries.
            universe.planets = planets;
            return universe;
        }

        /// <summary>
        /// The default tolerance of 1e-3 absorbs float rounding in the derived gravity, density and
        /// altitude values.
        /// </summary>
        static void Near(float expected, float actual, float tolerance = 1e-3f) =>
            Assert.InRange(actual, expected - tolerance, expected + tolerance);

        /// <summary>
        /// Compares the length of the difference vector, so the tolerance limits the total error
        /// rather than each axis; on failure the message prints both vectors.
        /// </summary>
        static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f) =>
            Assert.True((expected - actual).magnitude <= tolerance, $"expected {expected}, got {actual}");

        [Fact]
        public void Sample_NearAPlanet_PullsTowardItsCentreWithThickerAirBelow()
        {
            // A planet of radius 800 centred 800 m below the origin puts the origin exactly on its
            // surface, where the expected gravity is 9.81 m/s² straight down and the density is 1.
            var universe = Universe((new Vector3(0, -800, 0), 800f));
            var onGround = universe.Sample(Vector3.zero);
            Near(Vector3.up, onGround.up);
            Near(0f, onGround.altitude);
            Near(new Vector3(0, -9.81f, 0), onGround.gravity);
            Near(1f, onGround.density);
            Assert.Equal("P0", onGround.planet.name);

            // Half-way up the 180 m atmosphere: inverse-square gravity, density falls with the square of the remaining air.
            var aloft = universe.Sample(new Vector3(0, 90, 0));
            Near(90f, aloft.altitude);
            // Worked: 90 m up is 890 m from the centre, so gravity is 9.81 * 800² / 890² ≈ 7.93
            // m/s², pointing down.
            Near(-9.81f * 800f * 800f / (890f * 890f), aloft.gravity.y);
            // Worked: 90 m of the 180 m atmosphere lies below, which leaves half of it, and half
            // squared is 0.25.
            Near(.25f, aloft.density);

            // Sideways on the sphere, "up" follows the surface normal.
            var side = universe.Sample(new Vector3(1000, -800, 0));
            // (1000, -800, 0) is 1000 m from the centre along +x, so it is 200 m above the 800 m
            // surface and beyond the 180 m atmosphere. That gives zero density, while gravity
            // still pulls along -x only.
            Near(Vector3.right, side.up);
            Near(200f, side.altitude);
            Assert.Equal(0f, side.density);
            Assert.True(side.gravity.x < 0f && Mathf.Abs(side.gravity.y) < 1e-4f);
        }

        [Fact]
        public void Sample_FarFromPlanets_FadesGravityOutAndPicksTheStrongestWorld()
        {
            // The second planet sits 20 km along +z, far past the first planet's 7-radius cutoff
            // of 5600 m.
            var universe = Universe((Vector3.zero, 800f), (new Vector3(0, 0, 20000), 600f));

            // Gravity fades between 4 and 7 radii, then stops; the nearest world still names the place.
            float well = 9.81f * 800f * 800f / (4400f * 4400f);
            // 4400 m is 5.5 radii, exactly half-way through the fade from 3200 m (4 radii) to 5600
            // m (7 radii), so half of the inverse-square pull is expected.
            Near(-well * .5f, universe.Sample(new Vector3(0, 4400, 0)).gravity.y);
            // 6000 m is 7.5 radii, past the cutoff, so gravity is zero. Altitude is still measured
            // from P0's surface: 6000 - 800 = 5200.
            var open = universe.Sample(new Vector3(0, 6000, 0));
            Near(Vector3.zero, open.gravity);
            Assert.Equal("P0", open.planet.name);
            Near(5200f, open.altitude);
            Assert.Equal(0f, open.density);

            // 19000 m along z is 1000 m from P1's centre and 400 m above its 600 m surface. Up
            // therefore points along -z, and gravity pulls toward +z, into P1.
            var second = universe.Sample(new Vector3(0, 0, 19000));
            Assert.Equal("P1", second.planet.name);
            Near(Vector3.back, second.up);
            Near(400f, second.altitude);
            Assert.True(second.gravity.z > 0f);

            // An empty universe is flat space with "up" as the world's up.
            var empty = new GameObject("Empty").AddComponent<NomadUniverse>().Sample(new Vector3(3, 7, 1));
            // With no planets, altitude is simply the y coordinate (7) and no planet is reported.
            Assert.Equal(Vector3.up, empty.up);
            Assert.Equal(7f, empty.altitude);
            Assert.Null(empty.planet);
        }

        [Fact]
        public void Sample_AtTheTrainingGround_UsesTheStationsOwnFlatField()
        {
            // This planet lies 900 m below the base, so without the station the deck would read as
            // 100 m above P0; the assertions show the station's field taking precedence.
            var universe = Universe((RangerTrainingGround.BasePosition + new Vector3(0, -900, 0), 800f));
            var station = RangerTrainingGround.Create();
            Near(RangerTrainingGround.BasePosition, station.transform.position, .01f);

            // 10 m above the base reads as 9.7 m of altitude, so the station's reference floor is
            // 0.3 m above BasePosition. The field there is a flat 0.7 m/s² downward, with no
            // planet and no air.
            var deck = universe.Sample(RangerTrainingGround.BasePosition + new Vector3(20, 10, -30));
            Assert.Null(deck.planet);
            Assert.Equal(Vector3.up, deck.up);
            Near(9.7f, deck.altitude, .01f);
            Near(new Vector3(0, -.7f, 0), deck.gravity);
            Assert.Equal(0f, deck.density);

            // 300 m up keeps the same 0.3 m offset but has zero gravity, so the flat pull ends
            // somewhere between 10 m and 300 m above the deck.
            var arena = universe.Sample(RangerTrainingGround.BasePosition + new Vector3(0, 300, 0));
            Near(Vector3.zero, arena.gravity);
            Near(299.7f, arena.altitude, .01f);

            // Outside its 2.2 km box the planets answer again.
            var outside = universe.Sample(RangerTrainingGround.BasePosition + new Vector3(2500, 0, 0));
            // 2500 m along x lies outside the box, so the sample falls back to P0 even though P0's
            // centre is 900 m below.
            Assert.Equal("P0", outside.planet.name);

            // Once the station object is inactive, even a point 10 m above the base reports P0, so
            // the flat field depends on the station being active.
            station.gameObject.SetActive(false);
            Assert.Equal("P0", universe.Sample(RangerTrainingGround.BasePosition + new Vector3(0, 10, 0)).planet.name);
        }

        [Fact]
        public void GameScene_StartsTheFittedShipInOrbitAboveTheDestinationAmongThreeTargets()
        {
            // Twenty frames of 0.02 s (0.4 s of game time) let the composed scene's components
            // start up before anything is checked.
            var game = NomadPlayer.GameScene.Compose();
            for (int i = 0; i < 20; i++) PlayerLoop.Frame(.02f);
            var hangar = game.GetComponent<NomadGame.Fleet.FleetHangar>();
            // The hangar's active vessel is a T4_Layout, and game.ship is that vessel's own
            // transform.
            Assert.Equal("T4_Layout", hangar.Active.hullId);
            Assert.Same(hangar.Active.transform, game.ship);
            // There is one jet per thruster.
            Assert.Equal(game.thrusters.Length, game.jets.Length);
            Assert.NotNull(game.GetComponent<NomadGame.Fleet.RangerSpaceRange>());

            var universe = NomadUniverse.Instance;
            var orbit = universe.Sample(game.flight.Body.position);
            Assert.Same(universe.Destination, orbit.planet);
            // The ship starts 3.5 radii plus the atmosphere height above the destination's
            // surface, within half a metre. That is outside the air, so density is zero.
            Near(universe.Destination.radius * 3.5f + universe.Destination.atmosphereHeight, orbit.altitude, .5f);
            Assert.Equal(0f, orbit.density);
            // Targets are the scene's root objects whose names start with "Ranger 0". Exactly
            // three are expected, each 50 to 150 m from the player's body.
            var targets = game.gameObject.scene.GetRootGameObjects().Where(o => o.name.StartsWith("Ranger 0")).ToArray();
            Assert.Equal(3, targets.Length);
            Assert.All(targets, t => Assert.InRange(Vector3.Distance(t.transform.position, game.flight.Body.position), 50f, 150f));
        }

        /// <summary>
        /// Only the pose is filled in; velocity, throttle and sequence keep their defaults, which
        /// is all that RayHull and CombatAllowed read in these tests.
        /// </summary>
        static RangerFlightState At(Vector3 position, Quaternion rotation) =>
            new RangerFlightState { X = position.x, Y = position.y, Z = position.z, Rotation = rotation };

        [Fact]
        public void RayHull_HitsTheHullBoxAndReportsTheWorldFaceNormal()
        {
            // With the ship's origin at (10, 20, 30), the box centre is (10, 25, 30) and its half
            // extents are 7.4, 4.3 and 14.5 m along x, y and z.
            var level = At(new Vector3(10, 20, 30), Quaternion.identity);
            // The hull box: 14.8 x 8.6 x 29 m, centred 5 m above the ship's origin.
            Assert.True(RangerNetworkPeer.RayHull(new Vector3(10, 25, 130), Vector3.back, level, 200f, out float distance, out Vector3 normal));
            // Worked: the nose face is at z = 30 + 14.5 = 44.5, so a ray starting at z = 130 and
            // heading back travels 85.5 m. The normal is that face's outward +z.
            Near(85.5f, distance);
            Near(Vector3.forward, normal);

            // The top face is at y = 25 + 4.3 = 29.3, so a ray dropping from y = 70 travels 40.7 m
            // and meets a normal pointing up.
            Assert.True(RangerNetworkPeer.RayHull(new Vector3(10, 70, 30), Vector3.down, level, 200f, out distance, out normal));
            Near(40.7f, distance);
            Near(Vector3.up, normal);

            // Turned 90 degrees: the nose faces +x, so a shot from +x strikes the nose face.
            var turned = At(new Vector3(10, 20, 30), Quaternion.Euler(0, 90, 0));
            // After the 90° yaw the 14.5 m half-length lies along x, so the nose face is at x =
            // 24.5 and the ray from x = 110 again travels 85.5 m.
            Assert.True(RangerNetworkPeer.RayHull(new Vector3(110, 25, 30), Vector3.left, turned, 200f, out distance, out normal));
            Near(85.5f, distance);
            Near(Vector3.right, normal);

            // From inside, the hit is at once and faces the shot.
            Assert.True(RangerNetworkPeer.RayHull(new Vector3(10, 25, 30), Vector3.left, level, 200f, out distance, out normal));
            // The origin is the box centre, so the distance is 0, and the normal is reported
            // opposite to the shot's direction.
            Assert.Equal(0f, distance);
            Near(Vector3.right, normal);
        }

        [Fact]
        public void RayHull_MissesBesideBehindAndBeyondRange()
        {
            var state = At(new Vector3(10, 20, 30), Quaternion.identity);
            // y = 35 is above the 29.3 m top face.
            Assert.False(RangerNetworkPeer.RayHull(new Vector3(10, 35, 130), Vector3.back, state, 200f, out _, out _)); // passes above
            // x = 18 is beyond the side face at 10 + 7.4 = 17.4.
            Assert.False(RangerNetworkPeer.RayHull(new Vector3(18, 25, 130), Vector3.back, state, 200f, out _, out _)); // passes beside
            Assert.False(RangerNetworkPeer.RayHull(new Vector3(10, 25, 130), Vector3.forward, state, 200f, out _, out _)); // points away
            // The hit needs 85.5 m, which is more than the 80 m range.
            Assert.False(RangerNetworkPeer.RayHull(new Vector3(10, 25, 130), Vector3.back, state, 80f, out _, out _)); // out of range
        }

        [Fact]
        public void FlightState_Valid_RejectsNonFiniteOrImplausibleValues()
        {
            // The coordinates are large but accepted. The speed is sqrt(100² + 110²) ≈ 148.7 m/s,
            // just under the 150 m/s limit tested below.
            var good = new RangerFlightState { X = 1e6, Y = -2e5, Z = 3, Rotation = Quaternion.Euler(10, 20, 30), Velocity = new Vector3(100, 0, 110), Throttle = 1f, Sequence = 7 };
            Assert.True(good.Valid);

            // default(RangerFlightState) is used further down, so the type is a struct. Each
            // lambda therefore edits its own copy of good, and every case carries exactly one
            // fault.
            void Invalid(System.Func<RangerFlightState, RangerFlightState> change) => Assert.False(change(good).Valid);
            Invalid(s => { s.X = double.NaN; return s; });
            Invalid(s => { s.Y = double.PositiveInfinity; return s; });
            // 2e10 is refused while 1e6 passed, so coordinates have an upper bound somewhere in
            // between.
            Invalid(s => { s.Z = 2e10; return s; });
            Invalid(s => { s.Velocity = new Vector3(0, 151, 0); return s; }); // over 150 m/s
            Invalid(s => { s.Velocity = new Vector3(float.NaN, 0, 0); return s; });
            Invalid(s => { s.Throttle = 1.01f; return s; });
            Invalid(s => { s.Throttle = -.01f; return s; });
            Invalid(s => { s.Throttle = float.NaN; return s; });
            Invalid(s => { s.Rotation = new Quaternion(0, 0, 0, 0); return s; }); // default rotation is no rotation
            // A quaternion of length 1.2 is refused, so the rotation must be close to unit length,
            // not merely finite.
            Invalid(s => { s.Rotation = new Quaternion(0, 0, 0, 1.2f); return s; });
            Invalid(s => { s.Rotation = new Quaternion(float.NaN, 0, 0, 1); return s; });
            // The default struct carries the zero quaternion, so it fails validation as well.
            Assert.False(default(RangerFlightState).Valid);
        }

        [Fact]
        public void TrainingGround_CombatIsAllowedOnlyInTheArenaAboveTheBase()
        {
            // Offsets are relative to BasePosition, with the ship held level.
            bool Allowed(float x, float y, float z) =>
                RangerTrainingGround.CombatAllowed(At(RangerTrainingGround.BasePosition + new Vector3(x, y, z), Quaternion.identity));
            Assert.False(Allowed(0, 0, 0));       // on the deck: safe zone
            Assert.False(Allowed(0, 49.5f, 0));   // below the 50 m floor
            Assert.True(Allowed(0, 50.5f, 0));
            // The ceiling lies between 1699 m and 1701 m above the base.
            Assert.True(Allowed(0, 1699, 0));
            Assert.False(Allowed(0, 1701, 0));    // above the ceiling
            // 1799 m out at 100 m up is just inside the 1.8 km horizontal radius.
            Assert.True(Allowed(1799, 100, 0));
            // Worked: sqrt(1300² + 1300²) ≈ 1838 m, which is beyond 1800 m even though each axis
            // is under it.
            Assert.False(Allowed(1300, 100, 1300)); // outside the 1.8 km circle, inside its square
        }

        [Fact]
        public void TrainingGround_SpawnsEachSlotOverItsOwnDockInTheSafeZone()
        {
            // Rounded horizontal dock positions go into this set; Add returns false if two slots
            // share a dock.
            var docks = new System.Collections.Generic.HashSet<Vector3>();
            // Eight slots fill a grid of 4 columns by 2 rows.
            for (int slot = 0; slot < 8; slot++)
            {
                var state = RangerTrainingGround.Spawn(slot);
                Assert.True(state.Valid);
                // Spawn height is 8 m, below the 50 m combat floor, so every spawn starts in the
                // safe zone.
                Assert.False(RangerTrainingGround.CombatAllowed(state));
                Assert.Equal(Quaternion.identity, state.Rotation);
                var offset = RangerTrainingGround.Absolute(state) - RangerTrainingGround.BasePosition;
                Near(8f, offset.y, .01f);
                // Worked: (slot % 4 - 1.5) * 70 gives columns at -105, -35, 35 and 105, and (slot
                // / 4 - .5) * 90 gives rows at -45 and 45. Slot 5 lands at x = -35, z = 45.
                Near((slot % 4 - 1.5f) * 70f, offset.x, .01f);
                Near((slot / 4 - .5f) * 90f, offset.z, .01f);
                Assert.True(docks.Add(new Vector3(Mathf.Round(offset.x), 0, Mathf.Round(offset.z))));
            }
        }
    }
}
