/*
 * Replaces the player's ship with a catalog hull fitted with a preset loadout. It repoints the
 * shared game object's seat, ramps, camera rig and lights at the new vessel, and rebuilds the
 * exhaust effects for each fitted motor whenever its equipment changes. The hangar GUI opens with
 * F2 only while landed and piloting. It lets the player pick hulls, presets, per-socket modules
 * and cargo, and save or load configurations; every change goes through Swap or Apply into
 * TryInstall. FleetShot moves each projectile by a raycast per physics step, damaging vessels or
 * extracting from deposits, and draws a short beam for lasers.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.InputSystem;

namespace NomadGame.Fleet
{
    [DefaultExecutionOrder(-40)]
    public sealed class FleetHangar : MonoBehaviour
    {
        public NomadPlayground game;
        /// <summary>
        /// Start uses startingHull and startingPreset for the first SelectShip; startInSpace adds a
        /// RangerSpaceRange only if none is already attached.
        /// </summary>
        public string startingHull = "T4_Layout", startingPreset = "Explorer"; public bool startInSpace = true;
        NomadFlightEffects fx; NomadLighting lighting;
        /// <summary>
        /// Start captures these templates once from the original ship. BindEffects clones from them
        /// and never from the fx arrays it overwrites.
        /// </summary>
        Transform[] jetTemplates; ParticleSystem[] exhaust, cores, sparks;
        /// <summary>
        /// FindIndex gives -1 when no thruster name matches. BindEffects uses mainIndex and
        /// smallIndex as indices into the template arrays, so the original ship needs both a MAIN
        /// and a SIDE thruster. selected is the socket shown in the hangar and is reset to 0 on
        /// every hull change.
        /// </summary>
        int mainIndex, smallIndex, selected;
        Vector2 scrollSlots, scrollModules;
        public FleetVessel Active { get; private set; }
        public bool Open { get; private set; }
        string message = "";
        /// <summary>
        /// Active is null at the first enable, so the first subscription comes from SelectShip;
        /// these handlers only keep it paired across later disable/enable cycles.
        /// </summary>
        void OnEnable() { if (Active) Active.EquipmentChanged += BindEffects; }
        void OnDisable() { if (Active) Active.EquipmentChanged -= BindEffects; }

        void Start()
        {
            fx = game.GetComponent<NomadFlightEffects>(); lighting = game.GetComponent<NomadLighting>();
            jetTemplates = game.jets; exhaust = fx.exhaust; cores = fx.cores; sparks = fx.sparks;
            mainIndex = Array.FindIndex(game.thrusters, t => t.name.StartsWith("MAIN"));
            smallIndex = Array.FindIndex(game.thrusters, t => t.name.Contains("SIDE"));
            // The old ship is captured before SelectShip repoints game.ship. It is destroyed only
            // if selection succeeds, otherwise it stays in play.
            GameObject previous = game.ship.gameObject;
            if (SelectShip(startingHull, startingPreset)) { previous.SetActive(false); Destroy(previous); if (startInSpace && !GetComponent<RangerSpaceRange>()) gameObject.AddComponent<RangerSpaceRange>(); }
        }

        /// <summary>
        /// Returns false and leaves the current vessel untouched on any refusal. On the same hull
        /// it only refits the loadout; on a new hull it clones the prefab at the current pose,
        /// installs, rewires and then destroys the old vessel.
        /// </summary>
        public bool SelectShip(string id, string preset = "Explorer")
        {
            // With a vessel active, the swap is refused unless its body is kinematic (landed) and
            // the player is piloting.
            if (Active && (!Active.Flight.Body.isKinematic || !game.Piloting)) { message = "Aterizeaza si ocupa scaunul pilotului."; return false; }
            FleetVessel source = Resources.Load<FleetVessel>("FleetShips/" + id);
            // The preset must match both name and hull. Hull buttons pass the default "Explorer",
            // so a hull without an Explorer preset fails with the unknown-configuration message.
            Preset chosen = Array.Find(FleetCatalog.Shared.presets, p => p.name == preset && p.loadout.hull == id);
            if (!source || chosen == null) { message = "Configuratie necunoscuta."; return false; }
            if (Active && Active.hullId == id) return Apply(chosen.loadout);
            FleetVessel generated = Instantiate(source, game.ship.position, game.ship.rotation);
            // On failure the clone is destroyed and message keeps the reason TryInstall wrote into
            // it.
            if (!generated.TryInstall(chosen.loadout, out message)) { Destroy(generated.gameObject); return false; }
            FleetVessel previous = Active; Active = generated; selected = 0;
            game.ship = generated.transform; game.flight = generated.Flight; game.pilotSeat = generated.seat; game.boardingPoint = generated.boarding;
            game.cargoSpawn = generated.cargo; game.ramp = generated.ramp; game.rampFold = generated.fold; game.crewRamp = generated.crewRamp;
            game.roof = generated.roof ? new[] { generated.roof } : Array.Empty<GameObject>();
            // The cockpit FOV override is 78 only for T4_Layout and 0 for every other hull.
            game.vesselName = id + "  /  " + generated.Spec.title.ToUpperInvariant(); game.cameraRig.cockpitFov = id == "T4_Layout" ? 78 : 0;
            game.cameraRig.hasTurretSight = generated.GetComponentInChildren<RangerTurret>(true) != null;
            game.cameraRig.entryOrbitYaw = 0f; game.cameraRig.orbitYaw = game.cameraRig.entryOrbitYaw;
            // Worked example: with length 10, width 6 and height 4, flightDistance is 17,
            // maxFlightDistance is 51 and targetHeight is 2.08.
            game.cameraRig.flightDistance = Mathf.Max(generated.Spec.length, generated.Spec.width) * 1.7f; game.cameraRig.maxFlightDistance = game.cameraRig.flightDistance * 3f; game.cameraRig.targetHeight = generated.Spec.height * .52f;
            game.RefreshBoarding(game.Piloting); generated.Flight.SetPiloted(game.Piloting);
            // The reentry effects are reparented onto the new hull before the old one is
            // destroyed; left as children of the old hull they would be destroyed with it.
            if (fx.reentry) fx.reentry.transform.SetParent(generated.transform, false);
            if (fx.reentryLight) fx.reentryLight.transform.SetParent(generated.transform, false);
            // Exterior and navigation lights are re-bound to the newly fitted component, not to the previous hull.
            if (lighting)
            {
                // Lights are found by object name, so renaming them in a prefab silently drops
                // them from the lighting rig.
                lighting.cabinLights = generated.GetComponentsInChildren<Light>().Where(l => l.name == "Cabin light").ToArray();
                lighting.landingLights = generated.GetComponentsInChildren<Light>().Where(l => l.name == "Landing light").ToArray();
                lighting.beacons = generated.GetComponentsInChildren<Renderer>().Where(r => r.name == "Position lamp").ToArray();
                // Lamps on the negative local x side get red and all others green; beaconLights
                // holds null for lamps without a Light.
                lighting.beaconColors = lighting.beacons.Select(r => r.transform.localPosition.x < 0 ? Color.red : Color.green).ToArray();
                lighting.beaconLights = lighting.beacons.Select(r => r.GetComponent<Light>()).ToArray();
                // Only this query passes true, so hull wash lights are collected even while
                // inactive.
                lighting.hullWashLights = generated.GetComponentsInChildren<Light>(true).Where(l => l.name == "Hull wash").ToArray();
            }
            // Existing references left by the temporary ship are invalid after destroying its hierarchy.
            generated.EquipmentChanged += BindEffects; BindEffects();
            // Deactivating first hides the old hull this frame, since Destroy only takes effect at
            // the end of the frame.
            if (previous) { previous.gameObject.SetActive(false); Destroy(previous.gameObject); }
            return true;
        }

        /// <summary>
        /// Assumes Active is set. On failure message keeps TryInstall's reason; on success it is
        /// overwritten.
        /// </summary>
        public bool Apply(Loadout request)
        {
            if (!Active.TryInstall(request, out message)) return false;
            message = "Configuratie montata."; return true;
        }

        /// <summary>
        /// Clones a template emitter onto a nozzle mount, resets its local transform and sets the
        /// cone radius and colour.
        /// </summary>
        static ParticleSystem CopyParticles(ParticleSystem original, Transform mount, float radius, Color tint)
        {
            var copy = Instantiate(original, mount, false);
            copy.transform.localPosition = Vector3.zero; copy.transform.localRotation = Quaternion.identity; copy.transform.localScale = Vector3.one;
            var shape = copy.shape; shape.radius = radius;
            var main = copy.main; main.startColor = tint;
            // Big craft use multiple shared nozzle emitters; keep the set inside the low-end frame budget.
            main.maxParticles = Mathf.Max(80, main.maxParticles * (QualitySettings.GetQualityLevel() + 1) / Mathf.Max(1, QualitySettings.names.Length));
            // The prefab is disabled for picking/export; every fitted instance must be enabled explicitly.
            copy.gameObject.SetActive(true);
            copy.Play(); return copy;
        }

        /// <summary>
        /// Rebuilds every effect array at the motor count. fx is disabled while slots are still
        /// empty and re-enabled after the loop.
        /// </summary>
        void BindEffects()
        {
            FleetVessel.Fitted[] motors = Active.motors;
            int count = motors.Length; game.thrusters = Active.Flight.thrusters; game.jets = new Transform[count];
            game.nozzleRadii = new float[count]; fx.enabled = false;
            fx.exhaust = new ParticleSystem[count]; fx.cores = new ParticleSystem[count]; fx.sparks = new ParticleSystem[count];
            // Visual spill never outlives the new nozzle set; light array matches the fitted count exactly.
            fx.engineLights = new Light[count]; fx.engineThroats = new Renderer[count];
            fx.maneuverThroats = motors.Select(p => p.maneuverThroat).ToArray();
            for (int i = 0; i < count; i++)
            {
                var fitted = motors[i];
                // Role "main" uses the main template and factor 0.68; any other role uses the side
                // template and 0.31.
                bool main = fitted.mount.role == "main"; int template = main ? mainIndex : smallIndex;
                // Example: scale 1.5, modelScale 2, main → radius 2.04, giving exhaust 0.69, core
                // 0.37 and sparks 0.49.
                float radius = fitted.spec.scale * fitted.mount.modelScale * (main ? 0.68f : 0.31f);
                // Industrial motors get orange, performance violet, and any other family pale
                // blue.
                Color color = fitted.spec.family == "industrial" ? new Color(1, .68f, .32f) : fitted.spec.family == "performance" ? new Color(.51f, .47f, 1) : new Color(.52f, .84f, 1);
                game.jets[i] = Instantiate(jetTemplates[template], fitted.jet, false);
                game.jets[i].localRotation = Quaternion.identity;
                // FirstOrDefault leaves the slot null when the model has no renderer named
                // CoreLight.
                fx.engineThroats[i] = fitted.model.GetComponentsInChildren<Renderer>().FirstOrDefault(r => r.name == "CoreLight");
                // Only main motors with a throat get a spill light; for all others engineLights[i]
                // stays null.
                if (fx.engineThroats[i] && main)
                {
                    var spill = new GameObject("Nozzle spill").AddComponent<Light>(); spill.transform.SetParent(fitted.jet, false);
                    spill.type = LightType.Point; spill.range = 3.2f; spill.color = new Color(.15f, .63f, 1); spill.intensity = 0;
                    fx.engineLights[i] = spill;
                }
                game.nozzleRadii[i] = radius;
                fx.exhaust[i] = CopyParticles(exhaust[template], fitted.jet, radius * .34f, color);
                fx.cores[i] = CopyParticles(cores[template], fitted.jet, radius * .18f, color);
                fx.sparks[i] = CopyParticles(sparks[template], fitted.jet, radius * .24f, color);
            }
            fx.enabled = true;
        }

        void Update()
        {
            // Input is ignored without an active vessel or keyboard, and during photo cruise.
            var keyboard = Keyboard.current; if (!Active || keyboard == null || game.PhotoCruise) return;
            // Opening needs the same landed-and-piloting state as SelectShip, while closing is
            // always allowed.
            if (keyboard.f2Key.wasPressedThisFrame) { if (!Open && (!Active.Flight.Body.isKinematic || !game.Piloting)) { message = "Hangarul este disponibil la sol, din cockpit."; return; } else SetOpen(!Open); }
            // Fires on every frame the button is held while flying: along the hull's forward in
            // exterior view, otherwise along the camera's forward.
            if (!Open && game.Piloting && !game.cameraRig.SightActive && Cursor.lockState == CursorLockMode.Locked && Mouse.current != null && Mouse.current.leftButton.isPressed)
                Active.Fire(game.cameraRig.exteriorFlight ? Active.transform.forward : game.view.transform.forward);
        }

        /// <summary>
        /// Disabling game stops its own input handling while the hangar is open. Zeroing the flight
        /// inputs keeps the ship from holding its last thrust.
        /// </summary>
        void SetOpen(bool open)
        {
            Open = open; game.enabled = !open; Cursor.lockState = open ? CursorLockMode.None : CursorLockMode.Locked; Cursor.visible = open;
            if (open) { game.cameraRig.exteriorFlight = true; Active.Flight.turnInput = Vector3.zero; Active.Flight.thrustInput = Active.Flight.verticalInput = Active.Flight.lateralInput = 0; }
        }

        /// <summary>
        /// Copies the current configuration, drops every entry for the socket and adds the new
        /// module; a null module just empties the socket.
        /// </summary>
        public bool Swap(string socket, string module)
        {
            Loadout request = Active.Configuration.Copy();
            var entries = request.entries.Where(e => e.socket != socket).ToList();
            if (module != null) entries.Add(new() { socket = socket, module = module }); request.entries = entries.ToArray();
            return Apply(request);
        }

        void OnGUI()
        {
            // When closed, the overlay is hidden in compact cockpit or sight view; otherwise it
            // shows only the hint and message lines.
            if (!Active || game.PhotoCruise || (!Open && (game.CompactCockpit || game.cameraRig.SightActive))) return;
            if (!Open) { GUI.Label(new Rect(22, 282, 520, 27), "F2 hangar     Z înapoi     Click stânga foc"); GUI.Label(new Rect(22, 305, 500, 25), message); return; }
            float width = Mathf.Min(480, Screen.width * .5f); float height = Mathf.Min(710, Screen.height - 20);
            GUILayout.BeginArea(new Rect(10, 10, width, height), GUI.skin.window); GUILayout.Label("HANGAR    /    " + game.vesselName);
            // Hull buttons use the default preset argument of SelectShip.
            GUILayout.BeginHorizontal(); foreach (Hull hull in FleetCatalog.Shared.hulls) if (GUILayout.Button(hull.id)) SelectShip(hull.id); GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal(); foreach (Preset preset in FleetCatalog.Shared.presets.Where(p => p.loadout.hull == Active.hullId)) if (GUILayout.Button(preset.name)) Apply(preset.loadout); GUILayout.EndHorizontal();
            Statistics stats = Active.Stats;
            // Example: main 240000 and totalMass 60000 show "60.0 t", "240 kN" and "4.00 m/s²".
            GUILayout.Label($"{stats.totalMass / 1000:0.0} t     Motoare {stats.main / 1000:0} kN     Acceleratie {stats.main / stats.totalMass:0.00} m/s²");
            GUILayout.Label($"Putere {stats.draw:0} / {stats.generation:0} kW     Scut {stats.shield:0}     Armura {stats.armor:0}");
            GUILayout.Label($"Cargo {stats.cargoMass:0} / {stats.cargoCapacity:0} kg     Raza senzori {stats.sensors:0} m");
            GUILayout.BeginHorizontal(); GUILayout.Label("Punct de montare"); GUILayout.Label("Echipament compatibil"); GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            scrollSlots = GUILayout.BeginScrollView(scrollSlots, GUILayout.Width(width * .49f));
            Mount[] sockets = Active.Spec.sockets;
            // Toggles styled as buttons act as a radio group over the sockets.
            for (int i = 0; i < sockets.Length; i++) if (GUILayout.Toggle(selected == i, sockets[i].id, GUI.skin.button)) selected = i;
            GUILayout.EndScrollView();
            scrollModules = GUILayout.BeginScrollView(scrollModules);
            // sockets[selected] relies on selected staying within range, which the reset in
            // SelectShip keeps; current is null for an empty socket.
            Mount slot = sockets[selected]; var current = Active.installed.Find(p => p.mount.id == slot.id);
            foreach (var module in FleetCatalog.Shared.modules.Where(m => FleetCatalog.Fits(Active.Spec, slot, m)))
                if (GUILayout.Button((current != null && current.spec == module ? "• " : "") + module.family)) Swap(slot.id, module.id);
            if (current != null && GUILayout.Button("Demonteaza")) Swap(slot.id, null);
            GUILayout.EndScrollView(); GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Roteste ◀")) game.cameraRig.orbitYaw -= 30; if (GUILayout.Button("▶")) game.cameraRig.orbitYaw += 30;
            // The button is evaluated first, so LoadCargo runs only on a click.
            if (GUILayout.Button("+100 kg") && !Active.LoadCargo(100)) message = "Cargo plin.";
            // Never removes more than is loaded: with 40 kg aboard this loads -40.
            if (GUILayout.Button("-100 kg")) Active.LoadCargo(-Mathf.Min(100, Active.Configuration.cargoMass));
            GUILayout.EndHorizontal(); GUILayout.Label(message ?? "");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Salveaza")) { try { FleetStorage.Save(Active.Configuration); message = "Configuratie salvata."; } catch (Exception exception) { message = exception.Message; } }
            // An IOException, such as a missing save, shows the no-save message; any other error
            // shows its own text.
            if (GUILayout.Button("Incarca")) { try { Apply(FleetStorage.Read(Active.hullId)); } catch (System.IO.IOException) { message = "Nu exista o salvare disponibila."; } catch (Exception exception) { message = exception.Message; } }
            if (GUILayout.Button("Piloteaza  [F2]")) SetOpen(false);
            GUILayout.EndHorizontal(); GUILayout.EndArea();
        }
    }

    /// <summary>
    /// Moves a projectile in steps each physics tick and resolves the first hit per step.
    /// </summary>
    public sealed class FleetShot : MonoBehaviour
    {
        /// <summary>
        /// Reused hit buffer; a step collects at most 24 hits.
        /// </summary>
        readonly RaycastHit[] hits = new RaycastHit[24];
        FleetVessel owner; Equipment weapon; Vector3 direction; float remaining; LineRenderer laser; float beamLength;
        /// <summary>
        /// A networked session may take the shot through RouteShot, in which case nothing is
        /// spawned locally. Otherwise it builds a beam or a scaled sphere bolt.
        /// </summary>
        public static void Launch(FleetVessel source, Equipment specification, Vector3 start, Vector3 aim, float scale, Material laserMaterial = null)
        {
            if (NomadGame.Multiplayer.RangerNetworkSession.RouteShot(source, specification, start, aim, laserMaterial)) return;
            GameObject shot = laserMaterial ? new GameObject() : GameObject.CreatePrimitive(PrimitiveType.Sphere);
            shot.name = specification.family + " pulse"; shot.transform.SetPositionAndRotation(start, Quaternion.LookRotation(aim));
            var component = shot.AddComponent<FleetShot>(); component.owner = source; component.weapon = specification;
            component.direction = aim; component.remaining = specification.range;
            if (laserMaterial)
            {
                // Both beam points start at the local origin; Advance stretches the tail
                // backwards.
                var line = shot.AddComponent<LineRenderer>(); line.sharedMaterial = laserMaterial; line.useWorldSpace = false; line.positionCount = 2;
                line.startWidth = 0.82f * scale; line.endWidth = 1.05f * scale; line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
                line.SetPosition(0, Vector3.zero); line.SetPosition(1, Vector3.zero); component.laser = line;
            }
            else { var collider = shot.GetComponent<Collider>(); collider.enabled = false; Destroy(collider); shot.transform.localScale = new Vector3(.11f, .11f, 1.4f) * scale; shot.GetComponent<Renderer>().sharedMaterial = Resources.Load<Material>("FleetPalette/" + (specification.family == "mining" ? "Amber" : "Lamp")); }
        }
        void Advance(float distance) { transform.position += direction * distance; remaining -= distance;
            // The beam tail trails at most 4 units behind the head.
            if (!laser) return; beamLength = Mathf.Min(beamLength + distance, 4f); laser.SetPosition(0, Vector3.back * beamLength); }
        /// <summary>
        /// A laser lingers 0.06 s so its final beam stays visible.
        /// </summary>
        void Finish() { enabled = false; Destroy(gameObject, laser ? 0.06f : 0f); }

        void FixedUpdate()
        {
            // Example: speed 300 at a 0.02 s step moves 6 units, clamped to 4 if only 4 of range
            // remain.
            float distance = Mathf.Min(remaining, weapon.projectileSpeed * Time.fixedDeltaTime);
            int count = gameObject.scene.GetPhysicsScene().Raycast(transform.position, direction, hits, distance, ~0, QueryTriggerInteraction.Ignore);
            RaycastHit nearest = default; float best = float.PositiveInfinity;
            // Raycast results are unordered, so the loop picks the nearest hit that is not part of
            // the owner's hierarchy.
            for (int i = 0; i < count; i++) if ((!owner || !hits[i].transform.IsChildOf(owner.transform)) && hits[i].distance < best) { nearest = hits[i]; best = nearest.distance; }
            if (nearest.collider)
            {
                var target = nearest.collider.GetComponentInParent<FleetVessel>();
                // Non-mining weapons damage only other vessels; mining extracts only from a
                // deposit on the hit collider itself.
                if (target && target != owner && weapon.family != "mining") { target.Hit(weapon.damage); var marker = target.GetComponent<RangerRangeTarget>(); if (marker) marker.RegisterHit(); }
                if (weapon.family == "mining" && owner && nearest.collider.TryGetComponent(out FleetDeposit deposit)) deposit.Extract(owner, weapon.damage);
                // Only lasers move to the impact point and spawn an impact effect; bolts end where
                // they are.
                if (laser) { Advance(nearest.distance); RangerLaserImpact.Spawn(nearest.transform, nearest.point, nearest.normal); }
                Finish(); return;
            }
            Advance(distance);
            if (remaining <= 0) Finish();
        }
    }
}
