/*
 * Builds and runs a customisable ship, plus a few small Ranger effect components. FleetVessel
 * checks a requested loadout against the shared catalog and spawns one model per socket from
 * Resources. It then derives statistics and passes engine exhaust points, mass and per-engine
 * force to the physics component. Each fixed step integrates charge, temperature, shield and
 * landing gear from passive module draw and engine throttle, and Fire aims, gates and launches
 * weapon shots that spend charge through TryPowerWeapon. FixedUpdate and ApplyNetworkVitals do
 * nothing until TryInstall has succeeded once. The hatch, laser impact, navigation lights and
 * range target run independently through their own Update or static spawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace NomadGame.Fleet
{
    /// <summary>
    /// A functional, customisable ship. The hull owns its geometry, seats and engines.
    /// All mechanical values are derived from this exact installation; nothing in the craft
    /// stores an ideal or preset performance value.
    /// </summary>
    public sealed class FleetVessel : MonoBehaviour, ILoadoutAuthority
    {
        /// <summary>
        /// Looked up in FleetCatalog.Shared on every Spec access; TryInstall rejects any request
        /// whose hull differs from this value.
        /// </summary>
        public string hullId;
        public Transform seat;
        public Transform cargo;
        public Transform boarding;
        public Transform ramp;
        public Transform fold;
        /// <summary>
        /// Optional landing gear that FixedUpdate slides up and down; if it is left null, that
        /// motion is skipped.
        /// </summary>
        public Transform gear;
        public NomadLoadingRamp crewRamp;
        public GameObject roof;
        [Serializable]
        public class Fitted
        {
            public Mount mount;
            public Equipment spec;
            public Installation record;
            public Transform model;
            /// <summary>
            /// Null for modules without thrust; a non-null jet is what places a Fitted into motors.
            /// </summary>
            public Transform jet;
            /// <summary>
            /// Absolute Time.time before which the weapon may not fire, not a remaining duration.
            /// </summary>
            public float cooldown;
            /// <summary>
            /// Counted down only when the spec's ammo is positive.
            /// </summary>
            public int rounds;
            /// <summary>
            /// Assigned by AlignEnginePorts to the renderer of the throat mesh on a main engine
            /// that this thruster's exhaust was moved to.
            /// </summary>
            public MeshRenderer maneuverThroat;
        }
        [SerializeReference] public List<Fitted> installed = new List<Fitted>();
        /// <summary>
        /// Subset of installed that has a jet, in installed order; index i lines up with
        /// Flight.power[i] and with the arrays passed to Flight.Rebuild.
        /// </summary>
        [SerializeReference] public Fitted[] motors = Array.Empty<Fitted>();

        /// <summary>
        /// Not cached; a catalog lookup runs on each read.
        /// </summary>
        public Hull Spec => FleetCatalog.Shared.FindHull(hullId);
        public Loadout Configuration { get; private set; }
        public Statistics Stats { get; private set; }
        public NomadShipPhysics Flight { get; private set; }
        public float Charge { get; private set; }
        public float Temperature { get; private set; }
        public float Shield { get; private set; }
        public float Integrity { get; private set; }

        public event Action EquipmentChanged;

        /// <summary>
        /// Every check runs before any existing model is destroyed, so a rejected request leaves
        /// the current fit untouched; on success reason stays null from Validate.
        /// </summary>
        public bool TryInstall(Loadout request, out string reason)
        {
            FleetCatalog catalog = FleetCatalog.Shared;
            reason = catalog.Validate(request);
            if (reason != null)
                return false;
            if (request.hull != hullId)
            {
                reason = "Clasa diferita.";
                return false;
            }

            // Refitting requires a kinematic body; a ship whose physics component has not yet been
            // fetched can always be fitted.
            if (Flight != null && !Flight.Body.isKinematic)
            {
                reason = "Aterizeaza pentru echipare.";
                return false;
            }

            // Confirms each prefab exists before touching the scene, so a missing asset cannot
            // leave a half-built ship.
            foreach (Installation entry in request.entries)
            {
                Mount mount = Array.Find(Spec.sockets, s => s.id == entry.socket);
                if (!Resources.Load<GameObject>("FleetModules/" + mount.Visual(catalog.FindModule(entry.module))))
                {
                    reason = "Lipseste modelul " + entry.module;
                    return false;
                }
            }

            // A copy is installed so later edits to the caller's request cannot change the active
            // configuration.
            Loadout proposed = request.Copy();
            // Snapshot keyed by socket id, taken before the list is cleared, so ammo and cooldown
            // can carry over; ToDictionary throws if two fitted modules share a socket id.
            Dictionary<string, Fitted> retained = installed.ToDictionary(x => x.mount.id);
            foreach (Fitted fitted in installed)
            {
                // Destroy only takes effect at the end of the frame, so the old model is
                // deactivated first to hide it immediately.
                fitted.model.gameObject.SetActive(false);
                Destroy(fitted.model.gameObject);
            }

            installed.Clear();
            foreach (Installation entry in proposed.entries)
            {
                Mount mount = Array.Find(Spec.sockets, s => s.id == entry.socket);
                Equipment module = catalog.FindModule(entry.module);
                Transform parent = transform.Find("Sockets/" + entry.socket);
                Transform model = Instantiate(Resources.Load<GameObject>("FleetModules/" + mount.Visual(module)), parent, false).transform;
                // Uniform scale is the product of the two factors, e.g. mount 1.2 and module 0.5
                // give 0.6.
                model.localScale = Vector3.one * mount.modelScale * module.scale;
                if (mount.hideHousing)
                    foreach (MeshRenderer housing in model.GetComponentsInChildren<MeshRenderer>(true))
                        housing.enabled = false;
                Fitted fitted = new Fitted { mount = mount, spec = module, model = model, record = entry, rounds = module.ammo };
                // Ammo and cooldown survive only when the same module stays in the same socket; a
                // swapped-in module starts with full ammo and no cooldown.
                if (retained.TryGetValue(entry.socket, out Fitted previous) && previous.spec.id == entry.module)
                {
                    fitted.rounds = previous.rounds;
                    fitted.cooldown = previous.cooldown;
                }
                if (module.thrust > 0f)
                {
                    // Created under the socket with an identity local pose, then reparented to the
                    // model while keeping its world pose, so it follows later model moves.
                    Transform exit = new GameObject(mount.id).transform;
                    exit.SetParent(parent, false);
                    exit.SetParent(model, true);
                    // LookRotation makes the exhaust's forward axis the socket's up axis, with the
                    // socket's forward as its up.
                    exit.rotation = Quaternion.LookRotation(parent.up, parent.forward);
                    // The depth is the module's own exitDepth if it is positive, else 0.14 for the
                    // RangerRCS bank, else the family table, scaled by the model. Example: combat
                    // family at scale 0.6 gives 1.15 × 0.6 = 0.69 along socket up.
                    exit.position = parent.position + parent.up * model.localScale.x * (module.exitDepth > 0f ? module.exitDepth : mount.visualBank == "RangerRCS" ? 0.14f : ExitDepth(module.family));
                    fitted.jet = exit;
                }
                installed.Add(fitted);
            }

            // Only the first successful install fills all vitals. Later refits clamp them to the
            // new maxima: charge 80 with a new battery of 50 becomes 50, while charge 30 stays 30.
            bool first = Configuration == null;
            Configuration = proposed;
            // Fetched here, so the physics component must already sit on this object when
            // RefreshPhysics calls Rebuild.
            Flight = GetComponent<NomadShipPhysics>();
            motors = installed.Where(p => p.jet).ToArray();
            // Must precede RefreshPhysics so that Rebuild receives the realigned exhaust
            // positions.
            AlignEnginePorts();
            RefreshPhysics();
            Charge = first ? Stats.battery : Mathf.Min(Charge, Stats.battery);
            Shield = first ? Stats.shield : Mathf.Min(Shield, Stats.shield);
            Integrity = first ? Stats.integrity : Mathf.Min(Integrity, Stats.integrity);
            // Listeners are raised only after stats and vitals agree with the new loadout.
            EquipmentChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// For each main engine whose model carries NomadEngineGlow, moves the exhaust of the
        /// same-side brake, side and dorsal thrusters to the centres of matching throat meshes
        /// inside that engine's model.
        /// </summary>
        void AlignEnginePorts()
        {
            foreach (Fitted engine in motors)
            {
                if (engine.mount.role != "main" || !engine.model.GetComponent<NomadEngineGlow>())
                    continue;
                // A negative x targets the P sockets, while zero or positive x targets S; e.g. x =
                // -2 aligns BRAKE_PF, SIDE_PA and DORSAL_PA.
                string sign = engine.mount.position.x < 0f ? "P" : "S";
                void Align(string socket, string meshName)
                {
                    Fitted target = Array.Find(motors, m => m.mount.id == socket);
                    Transform portMesh = engine.model.Find("Visual/" + meshName);
                    // A missing thruster or throat mesh simply leaves that port as it was.
                    if (target == null || !portMesh)
                        return;
                    target.maneuverThroat = portMesh.GetComponent<MeshRenderer>();
                    // Mesh bounds are in the mesh's local space, so TransformPoint turns the
                    // bounds centre into a world position.
                    Bounds opening = portMesh.GetComponent<MeshFilter>().sharedMesh.bounds;
                    target.jet.position = portMesh.TransformPoint(opening.center);
                }
                Align("BRAKE_" + sign + "F", "Reverse throat");
                Align("SIDE_" + sign + "A", "Side throat");
                Align("DORSAL_" + sign + "A", "Dorsal throat");
            }
        }

        /// <summary>
        /// Fallback exhaust depth per family, in socket-up units before model scaling; unknown
        /// families get 0.34.
        /// </summary>
        public static float ExitDepth(string family)
        {
            return family switch
            {
                "performance" => 1.55f,
                "combat" => 1.15f,
                "expedition" => 1.29f,
                "efficient" => 1.04f,
                "industrial" => 1.02f,
                _ => 0.34f
            };
        }

        /// <summary>
        /// Recomputes stats and rebuilds flight from scratch; it runs after installs, module damage
        /// and cargo changes.
        /// </summary>
        void RefreshPhysics()
        {
            Stats = Statistics.Calculate(FleetCatalog.Shared, Configuration);
            // Each engine's force is thrust × mount forceFactor × module health, so health 0.5
            // halves it and health 0 removes it.
            Flight.Rebuild(
                motors.Select(p => p.jet).ToArray(),
                Stats.totalMass,
                motors.Select(p => p.spec.thrust * p.mount.forceFactor * p.record.health).ToArray(),
                motors.Select(p => p.spec.response).ToArray());
            // Floored at 0.1 to keep the square root below positive; e.g. main 20000 over mass
            // 5000 gives 4.
            Flight.acceleration = Mathf.Max(0.1f, Stats.main / Stats.totalMass);
            // Acceleration 4 gives factor √1 = 1, which is plain hull speed; acceleration 16 gives
            // √4 = 2, clamped to 1.45.
            Flight.cruiseSpeed = Spec.speed * Mathf.Clamp(Mathf.Sqrt(Flight.acceleration / 4f), 0.5f, 1.45f);
            // Long hulls roll and pitch more slowly.
            Flight.turnRates = new Vector3(10f, 13f, 16f) * Mathf.Clamp(29f / Spec.length, 0.4f, 2.8f);
        }

        /// <summary>
        /// Health is clamped to [0, 1] and feeds thrust, fire cooldown and passive draw; unknown
        /// sockets and non-positive fractions are ignored.
        /// </summary>
        public void DamageModule(string socket, float fraction)
        {
            Fitted module = installed.Find(x => x.mount.id == socket);
            if (module == null || fraction <= 0f)
                return;
            module.record.health = Mathf.Clamp01(module.record.health - fraction);
            RefreshPhysics();
        }

        /// <summary>
        /// The shield absorbs first, and the rest is divided by 1 + armor / max(100, hull
        /// integrity). Example: damage 50 against shield 20 leaves 30; with armor 200 and hull
        /// integrity 400 the divisor is 1.5, so integrity drops by 20.
        /// </summary>
        public void Hit(float damage)
        {
            if (damage <= 0f)
                return;
            float absorbed = Mathf.Min(damage, Shield);
            Shield -= absorbed;
            Integrity = Mathf.Max(0f, Integrity - (damage - absorbed) / (1f + Stats.armor / Mathf.Max(100f, Spec.integrity)));
        }

        /// <summary>
        /// Inputs are fractions of the current maxima, clamped to [0, 1].
        /// </summary>
        public void ApplyNetworkVitals(float hull, float shield)
        {
            if (Configuration == null)
                return;
            Integrity = Stats.integrity * Mathf.Clamp01(hull);
            Shield = Stats.shield * Mathf.Clamp01(shield);
        }

        /// <summary>
        /// A negative kg unloads. Non-finite values, or totals below zero or above capacity, are
        /// rejected with no change; otherwise stats and flight are rebuilt.
        /// </summary>
        public bool LoadCargo(float kg)
        {
            if (!float.IsFinite(kg) || Configuration.cargoMass + kg < 0f || Configuration.cargoMass + kg > Stats.cargoCapacity)
                return false;
            Configuration.cargoMass += kg;
            RefreshPhysics();
            return true;
        }

        void FixedUpdate()
        {
            if (Configuration == null || !Flight)
                return;
            float consumption = 0f, heat = 0f;
            foreach (Fitted module in installed)
            {
                // Passive modules (no exhaust and fireRate exactly 0) draw 30% of rated power
                // scaled by health and add 25% of rated heat regardless of health; weapons draw
                // only through TryPowerWeapon.
                if (!module.jet && module.spec.fireRate == 0f)
                {
                    consumption += module.spec.power * 0.3f * module.record.health;
                    heat += module.spec.heat * 0.25f;
                }
            }
            for (int i = 0; i < motors.Length; i++)
            {
                // Engine draw and heat scale with each throttle in Flight.power, matched by index
                // to motors.
                consumption += motors[i].spec.power * Flight.power[i];
                heat += motors[i].spec.heat * Flight.power[i];
            }
            Charge = Mathf.Clamp(Charge + (Stats.generation - consumption) * Time.fixedDeltaTime, 0f, Stats.battery);
            // Only floored at zero; there is no upper clamp here.
            Temperature = Mathf.Max(0f, Temperature + (heat - Stats.cooling) * Time.fixedDeltaTime);
            // The result is 0 when the hull is destroyed; otherwise it is the smaller of a charge
            // cap (1 above 1 charge, else 0.35) and 1/(1 + T/max(100, cooling × 5)). Example: T
            // 100 and cooling 10 give 1/(1 + 100/100) = 0.5.
            Flight.availablePower = Integrity <= 0f
                ? 0f
                : Mathf.Min(Charge > 1f ? 1f : 0.35f, 1f / (1f + Temperature / Mathf.Max(100f, Stats.cooling * 5f)));
            // The shield regenerates only above 8% battery, at 2.5% of its maximum per second, so
            // empty to full takes 40 s.
            if (Charge > Stats.battery * 0.08f)
                Shield = Mathf.MoveTowards(Shield, Stats.shield, Time.fixedDeltaTime * Stats.shield * 0.025f);

            if (gear)
                gear.localPosition = Vector3.MoveTowards(gear.localPosition, Vector3.up * (Flight.Altitude > 6f ? Spec.height * 0.19f : 0f), Time.fixedDeltaTime * 1.2f);
        }

        /// <summary>
        /// Charge and heat change at once as a single pulse; on failure nothing changes.
        /// </summary>
        public bool TryPowerWeapon(Equipment weapon)
        {
            if (Integrity <= 0f || Charge < weapon.power)
                return false;
            Charge -= weapon.power;
            Temperature += weapon.heat;
            return true;
        }

        /// <summary>
        /// Returns how many weapons actually launched in this call.
        /// </summary>
        public int Fire(Vector3 aim)
        {
            int fired = 0;
            foreach (Fitted module in installed)
            {
                Equipment weapon = module.spec;
                // Modules with non-positive fireRate, those cooling down, broken ones, or an
                // underpowered or destroyed ship are skipped.
                if (weapon.fireRate <= 0f || module.cooldown > Time.time || module.record.health <= 0f || Charge < weapon.power || Integrity <= 0f)
                    continue;
                // Ammo 0 means unlimited; only positive-ammo weapons need rounds left.
                if (weapon.ammo > 0 && module.rounds == 0)
                    continue;

                // Aim is expressed in the socket's space. For example, local (0.707, 0, 0.707)
                // gives yaw 45° and pitch 0°, which fires only if the arc is at least 45.
                Vector3 local = module.model.parent.InverseTransformDirection(aim.normalized);
                float yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
                float pitch = Mathf.Asin(Mathf.Clamp(local.y, -1f, 1f)) * Mathf.Rad2Deg;
                if (Mathf.Abs(yaw) > weapon.arc || Mathf.Abs(pitch) > weapon.elevation)
                    continue;
                // The turret is posed before the muzzle point is computed, so the muzzle follows
                // the new aim.
                module.model.localRotation = Quaternion.Euler(-pitch, yaw, 0f);

                float scale = module.model.localScale.x;
                // The offset is in model space, so it scales and turns with the model.
                Vector3 muzzle = module.model.TransformPoint(new Vector3(0f, 0.72f, 2.8f));
                // Casts at least 2 units, or the hull length; if the first collider hit belongs to
                // this ship, firing would strike its own hull, so the shot is skipped.
                if (Physics.Raycast(muzzle, aim, out RaycastHit earlyHit, Mathf.Max(2f, Spec.length))
                    && earlyHit.collider.GetComponentInParent<FleetVessel>() == this)
                    continue;

                if (TryPowerWeapon(weapon))
                {
                    // The interval is 1/(fireRate × health); rate 4 at health 0.5 waits 0.5 s.
                    // Health 0 was already excluded above.
                    module.cooldown = Time.time + 1f / (weapon.fireRate * module.record.health);
                    if (weapon.ammo > 0)
                        module.rounds--;
                    FleetShot.Launch(this, weapon, muzzle, aim.normalized, scale);
                    fired++;
                }
            }
            return fired;
        }
    }

    /// <summary>
    /// Slides the cockpit hatch leaves open while the player stands beside it on foot,
    /// with hysteresis, without altering the leaves' closed poses.
    /// </summary>
    public sealed class RangerCockpitHatch : MonoBehaviour
    {
        public Transform mainLeaf;
        public Transform keeperLeaf;
        public Vector3 mainTravel;
        public Vector3 keeperTravel;

        NomadPlayground playground;
        Vector3 mainClosed, keeperClosed;
        float opening;

        /// <summary>
        /// The closed poses are captured once; the travel vectors are offsets added to them.
        /// </summary>
        void Start()
        {
            playground = FindFirstObjectByType<NomadPlayground>();
            mainClosed = mainLeaf.localPosition;
            keeperClosed = keeperLeaf.localPosition;
        }

        void Update()
        {
            CharacterController player = playground ? playground.player : null;
            bool parting = false;
            // Only a player on foot opens the hatch; while piloting, parting stays false and the
            // hatch closes.
            if (player && player.enabled && !playground.Piloting)
            {
                // The capsule's centre, converted into the hatch's local space.
                Vector3 local = transform.InverseTransformPoint(player.transform.TransformPoint(player.center));
                // Once opening has begun, the zone grows by 0.4 on x and z, so a player standing
                // at the edge does not make the hatch flicker.
                float reach = opening > 0f ? 0.4f : 0f;
                parting = Mathf.Abs(local.x) < 1.24f + player.radius + reach
                    && local.y > 0f && local.y < 2.8f
                    && Mathf.Abs(local.z - 0.4f) < 2.5f + reach;
            }

            // A full open or close takes 0.72 s.
            float moved = Mathf.MoveTowards(opening, parting ? 1f : 0f, Time.deltaTime / 0.72f);
            // When at rest, the early return skips rewriting the leaf positions every frame.
            if (opening == moved)
                return;
            opening = moved;
            // Eases the start and end of the slide; both leaves share the same curve.
            float eased = Mathf.SmoothStep(0f, 1f, opening);
            mainLeaf.localPosition = mainClosed + mainTravel * eased;
            keeperLeaf.localPosition = keeperClosed + keeperTravel * eased;
        }
    }

    /// <summary>
    /// Short-lived flash and sparks for a laser strike, facing along the surface normal.
    /// It destroys itself when its lifetime is over.
    /// </summary>
    public sealed class RangerLaserImpact : MonoBehaviour
    {
        Light flash;
        float born;

        /// <summary>
        /// Does nothing if the material is missing. The root sits 0.16 off the surface along the
        /// normal and is parented with its world pose kept, so it rides on moving targets.
        /// </summary>
        public static void Spawn(Transform surface, Vector3 point, Vector3 normal)
        {
            Material material = Resources.Load<Material>("FleetPalette/RangerLaserImpact");
            if (!material)
                return;
            GameObject root = new GameObject("Laser impact");
            root.transform.SetPositionAndRotation(point + normal * 0.16f, Quaternion.LookRotation(normal));
            if (surface)
                root.transform.SetParent(surface, true);

            RangerLaserImpact effect = root.AddComponent<RangerLaserImpact>();
            effect.born = Time.time;
            // The flash is one local particle of size 1.35 for 0.18 s; the sparks are 18 stretched
            // world-space particles lasting 0.2–0.48 s.
            effect.Burst(material, "White hot flash", 1, 1.35f, 0.18f, false);
            effect.Burst(material, "Molten sparks", 18, 0.13f, 0.48f, true);
            effect.flash = root.AddComponent<Light>();
            effect.flash.color = new Color(1f, 0.57f, 0.18f);
            effect.flash.range = 3.2f;
            effect.flash.intensity = 6f;
            // Destroying the root after 0.65 s also removes its particle children and light.
            Destroy(root, 0.65f);
        }

        /// <summary>
        /// Builds a one-shot system whose emission module is off, so only the explicit Emit at the
        /// end produces particles.
        /// </summary>
        void Burst(Material material, string label, int count, float size, float lifetime, bool sparks)
        {
            ParticleSystem particles = new GameObject(label).AddComponent<ParticleSystem>();
            // Stopped first because Unity does not support changing the duration of a playing
            // system.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            particles.transform.SetParent(transform, false);
            ParticleSystem.MainModule main = particles.main;
            main.playOnAwake = false;
            main.loop = false;
            main.duration = lifetime;
            main.startLifetime = sparks ? new ParticleSystem.MinMaxCurve(0.2f, lifetime) : new ParticleSystem.MinMaxCurve(lifetime);
            main.startSize = sparks ? new ParticleSystem.MinMaxCurve(size * 0.55f, size) : new ParticleSystem.MinMaxCurve(size);
            main.startSpeed = sparks ? new ParticleSystem.MinMaxCurve(3f, 7f) : new ParticleSystem.MinMaxCurve(0f);
            // World-space sparks keep flying on their own path after emission even if the parent
            // moves.
            main.simulationSpace = sparks ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
            main.maxParticles = count;
            ParticleSystem.EmissionModule emission = particles.emission;
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = particles.shape;
            // Only the sparks use the 64° cone; the root's forward is the surface normal, so they
            // spray away from the surface.
            shape.enabled = sparks;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 64f;
            shape.radius = 0.08f;
            ParticleSystem.ColorOverLifetimeModule colour = particles.colorOverLifetime;
            colour.enabled = true;
            Gradient heat = new Gradient();
            heat.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(1f, 0.58f, 0.22f), 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.85f, 0.25f), new GradientAlphaKey(0f, 1f) });
            colour.color = heat;
            ParticleSystem.SizeOverLifetimeModule sizeOverLifetime = particles.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            // Each particle shrinks linearly to 15% of its start size.
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.15f));
            ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            if (sparks)
            {
                renderer.renderMode = ParticleSystemRenderMode.Stretch;
                renderer.lengthScale = 1.1f;
                renderer.velocityScale = 0.045f;
            }
            particles.Play();
            particles.Emit(count);
        }

        void Update()
        {
            // The flash fades quadratically over 0.16 s; at 0.08 s, fade is 0.5 and intensity is
            // 1.5.
            float fade = Mathf.Clamp01(1f - (Time.time - born) / 0.16f);
            flash.intensity = 6f * fade * fade;
            flash.enabled = fade > 0f;
        }
    }

    /// <summary>
    /// Visual navigation and anti-collision signals for the editable Ranger.
    /// Each fixture drives its lens, its halo and an optional spill light.
    /// </summary>
    public sealed class RangerNavigationLights : MonoBehaviour
    {
        public enum Signal { Port, Starboard, Tail, Strobe, Beacon }
        [Serializable]
        public sealed class Fixture { public Signal signal; public MeshRenderer body; public MeshRenderer halo; public int lensSlot; public bool onRoof; public Light spill; [NonSerialized] public float lastBrightness = -1f; }

        public Fixture[] fixtures;
        public GameObject roof;

        static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        static readonly int Emission = Shader.PropertyToID("_EmissionColor");
        static readonly int HaloColor = Shader.PropertyToID("_HaloColor");
        MaterialPropertyBlock properties;

        void OnEnable()
        {
            // Also makes sure the shared property block exists before the first Update.
            properties ??= new MaterialPropertyBlock();
            // Force every fixture to re-apply its colour.
            if (fixtures == null)
                return;
            foreach (Fixture f in fixtures)
                f.lastBrightness = -1f;
        }

        void Update()
        {
            if (fixtures == null)
                return;
            // On a 1.64 s cycle, the strobe flashes twice: from 0 to 0.095 and from 0.22 to 0.315.
            float dualPhase = Mathf.Repeat(Time.time, 1.64f);
            float strobe = dualPhase < 0.095f || (dualPhase >= 0.22f && dualPhase < 0.315f) ? 1f : 0f;
            // Triangle wave over 1.42 s, shifted by 0.63 s. The beacon is full within 0.035 of the
            // peak, off beyond 0.26, and smoothed in between.
            float beaconPhase = Mathf.Abs(Mathf.Repeat(Time.time + 0.63f, 1.42f) - 0.71f);
            float beacon = Mathf.SmoothStep(0f, 1f, 1f - Mathf.InverseLerp(0.035f, 0.26f, beaconPhase));

            foreach (Fixture f in fixtures)
            {
                // Roof fixtures hide while the assigned roof is inactive; with no roof assigned,
                // they stay visible.
                bool visible = !f.onRoof || !roof || roof.activeInHierarchy;
                float brightness = f.signal == Signal.Strobe ? strobe : f.signal == Signal.Beacon ? beacon : 0.68f;
                if (!visible)
                    brightness = 0f;

                if (f.body.enabled != visible)
                    f.body.enabled = visible;
                // Unchanged values skip the property-block writes.
                if (Mathf.Approximately(brightness, f.lastBrightness))
                    continue;
                f.lastBrightness = brightness;

                // Port and beacon are red, starboard is green, and tail and strobe are a cool
                // white.
                Color colour = f.signal == Signal.Port || f.signal == Signal.Beacon
                    ? new Color(1f, 0.009f, 0.003f)
                    : f.signal == Signal.Starboard ? new Color(0.009f, 0.93f, 0.055f) : new Color(0.86f, 0.94f, 1f);

                properties.Clear();
                // The 0.07 base floor keeps the lens faintly coloured when the light is dark.
                properties.SetColor(BaseColor, colour * (0.07f + 0.5f * brightness));
                properties.SetColor(Emission, colour * (brightness * 5.6f));
                // lensSlot selects one material index on the body renderer, leaving its other
                // materials untouched.
                f.body.SetPropertyBlock(properties, f.lensSlot);

                f.halo.enabled = brightness > 0.014f;
                // The same block is reused, so it is cleared to keep lens colours off the halo.
                properties.Clear();
                properties.SetColor(HaloColor, colour * brightness);
                f.halo.SetPropertyBlock(properties);

                if (f.spill)
                {
                    f.spill.enabled = brightness > 0.025f;
                    f.spill.intensity = brightness * (f.signal == Signal.Strobe ? 4.5f : 2.6f);
                }
            }
        }
    }

    /// <summary>
    /// A practice target for the Ranger weapons. It adds an impact collider
    /// and records the hit count and the time of the last hit.
    /// </summary>
    public sealed class RangerRangeTarget : MonoBehaviour
    {
        [field: SerializeField]
        public FleetVessel Vessel { get; private set; }
        public int HitCount { get; private set; }
        /// <summary>
        /// Starts well in the past rather than at zero.
        /// </summary>
        public float LastHitTime { get; private set; } = -100f;

        /// <summary>
        /// The collider child is added only once; repeated calls just replace Vessel. A missing
        /// mesh means no collider is created.
        /// </summary>
        public void Initialize(FleetVessel vessel)
        {
            Vessel = vessel;
            Mesh impactMesh = Resources.Load<Mesh>("FleetShips/RangerImpactHull");
            if (impactMesh && !transform.Find("Impact surface"))
            {
                GameObject surface = new GameObject("Impact surface");
                surface.transform.SetParent(transform, false);
                surface.AddComponent<MeshCollider>().sharedMesh = impactMesh;
            }
        }

        public void RegisterHit()
        {
            LastHitTime = Time.time;
            HitCount++;
        }
    }
}
