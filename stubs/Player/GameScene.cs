// The player's game scene: what the Unity scene file holds, composed and wired as the inspector would.
using NomadGame;
using NomadGame.Fleet;
using UnityEngine;

namespace NomadPlayer
{
    /// <summary>
    /// Each root's components get Awake and OnEnable when that root is activated at the end, one
    /// root after another in array order; in a real Unity scene load, the order among objects is
    /// not fixed unless script execution order sets it.
    /// </summary>
    public static class GameScene
    {
        public const string Name = "Game";

        /// <summary>Composes the game scene. Every root is built inactive and wired, then activated
        /// (Awake/OnEnable run on activation, as on a scene load). Returns the playground.</summary>
        public static NomadPlayground Compose()
        {
            // The universe: two landable planets under it, the sun, its light and the star dome.
            var universeRoot = Root("Universe", Vector3.zero);
            var universe = universeRoot.AddComponent<NomadUniverse>();
            var home = Node("Aurelia", universeRoot.transform, new Vector3(0f, -800f, 0f));
            home.AddComponent<SphereCollider>().radius = 800f;
            var far = Node("Veyra", universeRoot.transform, new Vector3(9000f, -600f, 16000f));
            far.AddComponent<SphereCollider>().radius = 600f;
            universe.planets = new[]
            {
                new NomadUniverse.Planet { name = "Aurelia", body = home.transform, radius = 800f },
                new NomadUniverse.Planet { name = "Veyra", body = far.transform, radius = 600f, surfaceGravity = 7.2f,
                    atmosphereHeight = 140f, atmosphereDensity = .8f, skyColor = new Color(.55f, .38f, .3f) },
            };
            universe.sunBody = Node("Sun", universeRoot.transform, new Vector3(60000f, 42000f, -30000f)).transform;
            universe.stars = Node("Stars", universeRoot.transform, Vector3.zero).transform;
            var sun = Node("Sun light", universeRoot.transform, Vector3.zero, new Vector3(50f, -30f, 0f)).AddComponent<Light>();
            sun.type = LightType.Directional; sun.intensity = 1.65f;
            var fill = Node("Fill light", universeRoot.transform, Vector3.zero, new Vector3(-20f, 150f, 0f)).AddComponent<Light>();
            fill.type = LightType.Directional; fill.intensity = .6f;
            universe.sunLight = sun;

            // Landing zone on Aurelia with its pad, and an ore deposit beside it.
            var zoneRoot = Root("Landing zone LZ-01", Vector3.zero);
            var zone = zoneRoot.AddComponent<NomadLandingZone>();
            zone.callsign = "LZ-01";
            var pad = Node("Pad", zoneRoot.transform, Vector3.zero).AddComponent<BoxCollider>();
            pad.center = new Vector3(0f, -.25f, 0f); pad.size = new Vector3(44f, .5f, 44f);
            var depositRoot = Root("Ore deposit", new Vector3(38f, 0f, 14f));
            depositRoot.AddComponent<FleetDeposit>();
            var rock = depositRoot.AddComponent<BoxCollider>();
            rock.center = new Vector3(0f, 1.5f, 0f); rock.size = new Vector3(6f, 3f, 6f);

            // The starting ship on the pad: the hangar replaces it with the catalog's hull at start.
            var shipRoot = Root("Starter ship", Vector3.zero);
            shipRoot.AddComponent<Rigidbody>();
            var hull = shipRoot.AddComponent<BoxCollider>();
            hull.center = new Vector3(0f, 2.5f, 0f); hull.size = new Vector3(10f, 4f, 18f);
            var flight = shipRoot.AddComponent<NomadShipPhysics>();
            var mounts = Node("Thrusters", shipRoot.transform, Vector3.zero).transform;
            var main = Node("MAIN_P", mounts, new Vector3(0f, 2.5f, -9f), new Vector3(0f, 180f, 0f)).transform;
            var side = Node("SIDE_L", mounts, new Vector3(-5f, 2.5f, 0f), new Vector3(0f, -90f, 0f)).transform;
            flight.thrusters = new[] { main, side };
            var seat = Node("Seat", shipRoot.transform, new Vector3(0f, 2f, 5f)).transform;
            var boarding = Node("Boarding", shipRoot.transform, new Vector3(0f, 0f, -11f)).transform;
            var cargo = Node("Cargo", shipRoot.transform, new Vector3(0f, 1f, -4f)).transform;

            // The walking pilot with its CharacterController and visible body.
            var playerRoot = Root("Player", new Vector3(8f, 0f, -14f));
            var walker = playerRoot.AddComponent<CharacterController>();
            walker.center = new Vector3(0f, .9f, 0f); walker.height = 1.8f; walker.radius = .32f;
            walker.skinWidth = .04f; walker.stepOffset = .3f; walker.slopeLimit = 45f;
            var body = Node("Character visual", playerRoot.transform, Vector3.zero);
            body.AddComponent<MeshFilter>(); body.AddComponent<MeshRenderer>();

            // The game object: playground, flight effects, lighting, hangar, the camera with its rig,
            // and the engine templates (jets and exhaust, disabled) that the hangar copies per nozzle.
            var nomad = Root("Nomad", Vector3.zero);
            var game = nomad.AddComponent<NomadPlayground>();
            var fx = nomad.AddComponent<NomadFlightEffects>();
            var lighting = nomad.AddComponent<NomadLighting>();
            var hangar = nomad.AddComponent<FleetHangar>();
            var cameraObject = Node("Main Camera", nomad.transform, new Vector3(0f, 8f, -30f));
            var view = cameraObject.AddComponent<Camera>();
            view.fieldOfView = 60f; view.nearClipPlane = .1f;
            var rig = cameraObject.AddComponent<NomadCameraRig>();
            var templates = Node("Engine templates", nomad.transform, Vector3.zero).transform;
            string[] kinds = { "MAIN", "SIDE" };
            var jets = new Transform[2];
            ParticleSystem[] exhaust = new ParticleSystem[2], cores = new ParticleSystem[2], sparks = new ParticleSystem[2];
            for (int i = 0; i < 2; i++)
            {
                var jet = Node("Jet " + kinds[i], templates, Vector3.zero);
                jet.AddComponent<MeshFilter>(); jet.AddComponent<MeshRenderer>(); jet.SetActive(false);
                jets[i] = jet.transform;
                exhaust[i] = Particles("Exhaust " + kinds[i], templates);
                cores[i] = Particles("Core " + kinds[i], templates);
                sparks[i] = Particles("Sparks " + kinds[i], templates);
            }
            var reentry = Node("Reentry", nomad.transform, Vector3.zero).AddComponent<ParticleSystem>();
            var reentryLight = Node("Reentry light", nomad.transform, Vector3.zero).AddComponent<Light>();
            reentryLight.type = LightType.Point; reentryLight.intensity = 0f;

            game.view = view; game.cameraRig = rig; game.player = walker;
            game.ship = shipRoot.transform; game.flight = flight;
            game.thrusters = new[] { main, side }; game.jets = jets; game.nozzleRadii = new[] { .7f, .22f };
            game.pilotSeat = seat; game.boardingPoint = boarding; game.cargoSpawn = cargo;
            game.vesselName = "Starter";
            fx.game = game; fx.exhaust = exhaust; fx.cores = cores; fx.sparks = sparks; fx.lighting = lighting;
            fx.reentry = reentry; fx.reentryLight = reentryLight;
            lighting.sun = sun; lighting.fill = fill;
            hangar.game = game;
            rig.game = game; rig.view = view; rig.characterVisual = body.transform;
            universe.observer = game;

            foreach (var root in new[] { universeRoot, zoneRoot, depositRoot, shipRoot, playerRoot, nomad }) root.SetActive(true);
            return game;
        }

        static GameObject Root(string name, Vector3 position)
        {
            var root = new GameObject(name);
            root.SetActive(false);
            root.transform.position = position;
            return root;
        }

        static GameObject Node(string name, Transform parent, Vector3 position, Vector3 euler = default)
        {
            var node = new GameObject(name);
            node.transform.SetParent(parent, false);
            node.transform.localPosition = position;
            node.transform.localRotation = Quaternion.Euler(euler);
            return node;
        }

        static ParticleSystem Particles(string name, Transform parent)
        {
            var node = Node(name, parent, Vector3.zero);
            node.SetActive(false);
            var particles = node.AddComponent<ParticleSystem>();
            var settings = particles.main; settings.maxParticles = 400;
            return particles;
        }
    }
}
