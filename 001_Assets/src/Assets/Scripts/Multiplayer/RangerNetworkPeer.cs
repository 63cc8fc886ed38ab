/*
 * Runs one pilot's networked ship in a shared combat area. The server owns vitals, kills, respawns
 * and every projectile, while the owning client flies locally and streams its flight state through
 * PublishRpc at a fixed rate. Other clients build a non-simulated proxy ship that follows that
 * streamed state with short extrapolation and smoothing. Each server reset bumps ResetRevision,
 * and every client watches that counter to snap back to the reset pose. Shots go from owner to
 * server, which validates and rate-limits them, moves the projectiles itself and sends impact
 * effects back to clients.
 */
using NomadGame.Fleet;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace NomadGame.Multiplayer
{
    public sealed partial class RangerNetworkPeer : NetworkBehaviour
    {
        /// <summary>
        /// Latest flight pose for this pilot: the server writes the reset pose here, and clients
        /// read it to place the proxy and to snap the owner after a reset.
        /// </summary>
        public NetworkVariable<RangerFlightState> State = new();
        public NetworkVariable<FixedString64Bytes> Nickname = new();
        /// <summary>
        /// Hull starts at 1000 and shield at 500; vitals are shown as fractions of these same
        /// maximums, so changing one means changing the divisors too.
        /// </summary>
        public NetworkVariable<int> Health = new(1000);
        public NetworkVariable<int> Shield = new(500);
        public NetworkVariable<int> Kills = new();
        public NetworkVariable<int> Deaths = new();
        /// <summary>
        /// Server time at which a dead pilot respawns; 0 means no respawn is scheduled.
        /// </summary>
        public NetworkVariable<double> RespawnAt = new();
        /// <summary>
        /// Incremented on every server reset. Clients compare it with seenReset to know when to
        /// reposition, and 0 means the peer has not been initialized, so clients do nothing yet.
        /// </summary>
        public NetworkVariable<uint> ResetRevision = new();

        public string DisplayName => Nickname.Value.ToString();
        public FleetVessel Visual { get; private set; }
        public bool Alive => Health.Value > 0;
        /// <summary>
        /// Starts far in the past so no hit marker shows before the first confirmed hit.
        /// </summary>
        public float LastConfirmedHit { get; private set; } = -100f;
        private GUIStyle nameStyle;
        private bool positioned;
        private bool resetPending;
        private int spawnSlot;
        /// <summary>
        /// sequence numbers outgoing flight states. lastAccepted stamps the reset pose, and
        /// shotSequence and lastShotSequence let the server drop repeated or reordered shots.
        /// </summary>
        private uint sequence, lastAccepted, seenReset, shotSequence, lastShotSequence;
        private float nextSend, lastReceived;
        /// <summary>
        /// protectedUntil is the end of spawn protection, and tokenTime is when the shot bucket was
        /// last refilled.
        /// </summary>
        private double nextAccepted, protectedUntil, nextRegen, tokenTime;
        private RangerFlightState resetPose;
        /// <summary>
        /// Shot bucket: holds at most 2 tokens, refills at 10 per second on the server, and each
        /// accepted shot costs one.
        /// </summary>
        private float shotTokens = 2f;
        private double lastCombat = -100d, lastReturn = -100d;
        private readonly List<Projectile> projectiles = new();
        /// <summary>
        /// A server-side bolt with a world position, a unit direction and 600 units of range left.
        /// </summary>
        private sealed class Projectile { public Vector3 point, direction; public float remaining = 600f; }

        /// <summary>
        /// Server only. It stores the name and spawn slot and then runs a full reset, which also
        /// makes the first ResetRevision nonzero so clients start working.
        /// </summary>
        public void ServerInitialize(string name, int slot)
        {
            if (!IsServer) return;
            Nickname.Value = new FixedString64Bytes(name);
            spawnSlot = slot;
            ServerReset();
        }

        /// <summary>
        /// Puts the pilot back at its slot's spawn pose with full vitals, clears pending respawn
        /// and projectiles, and gives 4 seconds of protection. It also sets resetPending, which
        /// makes FireRpc ignore shots while it stays set.
        /// </summary>
        private void ServerReset()
        {
            resetPose = RangerTrainingGround.Spawn(spawnSlot);
            resetPose.Sequence = lastAccepted;
            State.Value = resetPose;
            Health.Value = 1000;
            Shield.Value = 500;
            RespawnAt.Value = 0d;
            ResetRevision.Value++;
            resetPending = true;
            protectedUntil = NetworkManager.ServerTime.Time + 4d;
            projectiles.Clear();
            lastCombat = -100d;
            shotTokens = 2f;
        }

        /// <summary>
        /// These handlers are removed again in OnNetworkDespawn.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            State.OnValueChanged += Received;
            Health.OnValueChanged += HullDamaged;
            Shield.OnValueChanged += ShieldDamaged;
            lastReceived = Time.unscaledTime;
        }

        private void HullDamaged(int before, int after)
        {
            // Only the owning client reports, and only on a drop, with the amount lost; true marks
            // hull damage.
            if (IsClient && IsOwner && after < before) RangerHitFeedback.Record(before - after, true);
        }

        private void ShieldDamaged(int before, int after)
        {
            if (IsClient && IsOwner && after < before) RangerHitFeedback.Record(before - after, false);
        }

        /// <summary>
        /// The arrival time drives the proxy's velocity extrapolation in Update.
        /// </summary>
        private void Received(RangerFlightState previous, RangerFlightState current)
            => lastReceived = Time.unscaledTime;

        /// <summary>
        /// The server advances combat every frame. Client work waits until the first reset has been
        /// published.
        /// </summary>
        private void Update()
        {
            if (!IsSpawned) return;
            if (IsServer) ServerStep();
            if (!IsClient || ResetRevision.Value == 0) return;
            var session = RangerNetworkSession.Instance;
            var game = session ? session.Game : null;
            if (!game || !game.flight) return;
            var universe = NomadUniverse.Instance;
            // A new revision forces a single snap to the reset pose on this client.
            if (seenReset != ResetRevision.Value) { positioned = false; seenReset = ResetRevision.Value; }

            if (IsOwner)
            {
                var vessel = game.flight.GetComponent<FleetVessel>();
                // Vitals are passed as fractions, e.g. Health 500 becomes 0.5.
                if (vessel) vessel.ApplyNetworkVitals(Health.Value / 1000f, Shield.Value / 500f);
                // Runs once per reset. It leaves cruise, landing and boarding modes, teleports the
                // rigidbody with zero velocity and throttle, and then syncs transforms so physics
                // sees the new pose before the next step.
                if (!positioned)
                {
                    game.ResumePilotFromNetwork();
                    var body = game.flight.Body;
                    game.flight.StopPhotoCruise();
                    game.flight.CancelLanding();
                    game.flight.StowBoardingForFlight();
                    if (game.flight.landingGear) game.flight.landingGear.DeployForBase();
                    body.isKinematic = false;
                    body.position = State.Value.LocalPosition(universe);
                    body.transform.position = body.position;
                    body.rotation = State.Value.Rotation;
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                    game.flight.SetThrottle(0f);
                    positioned = true;
                    Physics.SyncTransforms();
                    session.Notify("Baza comuna · Space decolare · T aterizare · F4 reset · Arena la +100 m");
                }
                // A dead ship is frozen and stops publishing state until the server respawns it.
                if (!Alive)
                {
                    game.flight.SetThrottle(0f);
                    game.flight.Body.isKinematic = true;
                    return;
                }
                if (Time.unscaledTime < nextSend) return;
                // This throttles state publishing to at most one message per 0.05 s, about 20 per
                // second.
                nextSend = Time.unscaledTime + 0.05f;
                PublishRpc(RangerFlightState.Capture(game.flight, universe, ++sequence));
            }
            else
            {
                // The proxy is built lazily. Its flight, vessel and turret components are disabled
                // so that it only follows network state. If the preset cannot be installed, the
                // proxy is destroyed and this component turns itself off.
                if (!Visual)
                {
                    Visual = Instantiate(Resources.Load<FleetVessel>("FleetShips/T4_Layout"), State.Value.LocalPosition(universe), State.Value.Rotation);
                    Visual.name = "Ranger · " + DisplayName;
                    var preset = System.Array.Find(FleetCatalog.Shared.presets, p => p.loadout.hull == "T4_Layout" && p.name == "Explorer");
                    if (!Visual.TryInstall(preset.loadout, out _)) { Destroy(Visual.gameObject); enabled = false; return; }
                    Visual.Flight.SetPiloted(false);
                    Visual.Flight.enabled = false;
                    Visual.enabled = false;
                    Visual.Flight.Body.interpolation = RigidbodyInterpolation.None;
                    Visual.Flight.StowBoardingForFlight();
                    foreach (var turret in Visual.GetComponentsInChildren<RangerTurret>(true))
                    {
                        turret.enabled = false;
                        if (turret.idle) turret.idle.enabled = false;
                    }
                    positioned = false;
                }
                var s = State.Value;
                // Extrapolates by velocity for at most 0.1 s; e.g. a velocity of 200 with 0.05 s
                // since the last update places it 10 units ahead.
                var world = s.LocalPosition(universe) + s.Velocity * Mathf.Min(0.1f, Time.unscaledTime - lastReceived);
                // The proxy is shown only while alive and within 12000 units of the local ship.
                bool visible = Alive && (world - game.ship.position).sqrMagnitude < 12000f * 12000f;
                if (Visual.gameObject.activeSelf != visible) Visual.gameObject.SetActive(visible);
                // Frame-rate independent smoothing: at 60 fps the blend is about 1 - e^-0.3,
                // roughly 0.26 per frame. On the first placement, or when more than 250 units
                // away, it snaps with a blend of 1.
                float blend = positioned && (world - Visual.transform.position).sqrMagnitude < 250f*250f
                    ? 1f - Mathf.Exp(-18f * Time.unscaledDeltaTime) : 1f;
                Visual.transform.SetPositionAndRotation(
                    Vector3.Lerp(Visual.transform.position, world, blend),
                    Quaternion.Slerp(Visual.transform.rotation, s.Rotation, blend));
                // The disabled body is kept on the visual pose so anything reading the rigidbody
                // sees the same place.
                Visual.Flight.Body.position = Visual.transform.position;
                Visual.Flight.Body.rotation = Visual.transform.rotation;
                // Gear travels as a byte, so 255 means fully retracted input of 1.
                if (Visual.Flight.landingGear) Visual.Flight.landingGear.SetRemoteRetraction(s.Gear / 255f);
                Visual.ApplyNetworkVitals(Health.Value / 1000f, Shield.Value / 500f);
                positioned = true;
            }
        }

        /// <summary>
        /// Owner request to go back to base. It is refused while dead, within 10 s of combat, or
        /// within 10 s of the last such reset, and the refusal notices go only to the owner.
        /// </summary>
        [Rpc(SendTo.Server, Delivery = RpcDelivery.Reliable, RequireOwnership = true)]
        public void ReturnToBaseRpc()
        {
            double now = NetworkManager.ServerTime.Time;
            if (!Alive) return;
            if (now - lastCombat < 10) { NoticeRpc("Poti reveni la baza dupa 10 secunde fara lupta."); return; }
            if (now - lastReturn < 10) { NoticeRpc("Asteapta cateva secunde inainte de un nou reset."); return; }
            lastReturn = now;
            ServerReset();
        }

        [Rpc(SendTo.Owner)]
        private void NoticeRpc(string text)
        {
            if (IsOwner) RangerNetworkSession.Instance?.Notify(text);
        }

        /// <summary>
        /// Returns false only when this client cannot fire at all; otherwise the trigger counts as
        /// handled even when nothing is sent. The laser plays locally at once, and the muzzle is
        /// sent in ship-local space so the server rebuilds it from its own copy of the pose.
        /// </summary>
        public bool Fire(Vector3 muzzle, Vector3 direction, Material material)
        {
            if (!IsOwner || !IsSpawned) return false;
            if (!Alive) return true;
            if (!RangerTrainingGround.CombatAllowed(State.Value))
            {
                RangerNetworkSession.Instance?.Notify("Baza este zona sigura. Urca peste 50 m pentru lupta.");
                return true;
            }
            var local = RangerNetworkSession.Instance.Game.ship.InverseTransformPoint(muzzle);
            RangerNetworkLaser.Launch(muzzle, direction.normalized, material);
            FireRpc(local, direction.normalized, ++shotSequence);
            return true;
        }

        /// <summary>
        /// Server-side shot validation: the shot number must rise strictly, vectors must be finite,
        /// the muzzle must sit within ±20, ±15 and ±35 of the ship origin, and the direction's
        /// squared length must lie between 0.9 and 1.1.
        /// </summary>
        [Rpc(SendTo.Server, Delivery = RpcDelivery.Unreliable, RequireOwnership = true)]
        public void FireRpc(Vector3 muzzleLocal, Vector3 direction, uint shot)
        {
            double now = NetworkManager.ServerTime.Time;
            if (!Alive || resetPending || !RangerTrainingGround.CombatAllowed(State.Value) || shot <= lastShotSequence || !Finite(direction) || !Finite(muzzleLocal)
                || Mathf.Abs(muzzleLocal.x) > 20f || Mathf.Abs(muzzleLocal.y) > 15f || Mathf.Abs(muzzleLocal.z) > 35f
                || direction.sqrMagnitude < .9f || direction.sqrMagnitude > 1.1f) return;
            lastShotSequence = shot;
            // Token refill, for example: 0.2 tokens plus 0.1 s at 10 per second gives 1.2, so the
            // shot fires and leaves 0.2.
            shotTokens = Mathf.Min(2f, shotTokens + (float)(now - tokenTime) * 10f);
            tokenTime = now;
            if (shotTokens < 1f) return;
            shotTokens--;
            lastCombat = now;
            // The server places the bolt from its own pose, not from a world position supplied by
            // the client.
            var point = RangerTrainingGround.Absolute(State.Value) + State.Value.Rotation * muzzleLocal;
            projectiles.Add(new Projectile { point = point, direction = direction.normalized });
            ShotFxRpc(muzzleLocal, direction.normalized);
        }

        static bool Finite(Vector3 value) => float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);

        /// <summary>
        /// Replays the shot on other clients from the proxy's current transform, falling back to a
        /// loaded material if no turret is found.
        /// </summary>
        [Rpc(SendTo.NotOwner, Delivery = RpcDelivery.Unreliable)]
        private void ShotFxRpc(Vector3 local, Vector3 direction)
        {
            if (!IsClient || !Visual || !Alive) return;
            var turret = Visual.GetComponentInChildren<RangerTurret>(true);
            RangerNetworkLaser.Launch(Visual.transform.TransformPoint(local), direction,
                turret ? turret.laserMaterial : Resources.Load<Material>("FleetPalette/RangerLaserImpact"));
        }

        /// <summary>
        /// Handles the scheduled respawn, shield regeneration and projectile movement. The shield
        /// gains 10 every 0.5 s once 8 s have passed without combat, so an empty shield is full
        /// again after 25 s.
        /// </summary>
        private void ServerStep()
        {
            double now = NetworkManager.ServerTime.Time;
            if (!Alive && RespawnAt.Value > 0 && now >= RespawnAt.Value) { ServerReset(); return; }
            if (Alive && now > nextRegen)
            {
                nextRegen = now + .5;
                if (now - lastCombat > 8) Shield.Value = Mathf.Min(500, Shield.Value + 10);
            }
            for (int i = projectiles.Count - 1; i >= 0; i--)
            {
                var shot = projectiles[i];
                // Bolts move 510 units per second, with the frame time capped at 0.1 s, so at most
                // 51 units per frame and never more than the range left.
                float travel = Mathf.Min(shot.remaining, 510f * Mathf.Min(.1f, Time.unscaledDeltaTime));
                float nearest = travel;
                RangerNetworkPeer hit = null;
                Vector3 normal = Vector3.zero;
                // Each hit shrinks nearest, so the closest eligible hull along this step wins. The
                // shooter itself, dead pilots, protected pilots and pilots outside the combat area
                // are skipped.
                foreach (var networked in NetworkManager.SpawnManager.SpawnedObjectsList)
                {
                    if (!networked.TryGetComponent<RangerNetworkPeer>(out var peer) || peer == this || !peer.Alive || now < peer.protectedUntil || !RangerTrainingGround.CombatAllowed(peer.State.Value)) continue;
                    if (RayHull(shot.point, shot.direction, peer.State.Value, nearest, out float distance, out Vector3 hitNormal)) { nearest = distance; normal = hitNormal; hit = peer; }
                }
                if (hit)
                {
                    Vector3 impactWorld = shot.point + shot.direction * nearest;
                    // Each hit does 45 damage, taken from the shield first; e.g. with 20 shield,
                    // the shield takes 20 and the hull takes 25.
                    int absorbed = Mathf.Min(45, hit.Shield.Value);
                    hit.Shield.Value -= absorbed;
                    hit.Health.Value = Mathf.Max(0, hit.Health.Value - (45 - absorbed));
                    hit.lastCombat = now;
                    bool killed = !hit.Alive;
                    // The shooter gets the kill, the target gets the death, and the target
                    // respawns 4 s later.
                    if (killed) { Kills.Value++; hit.Deaths.Value++; hit.RespawnAt.Value = now + 4d; }
                    var inverse = Quaternion.Inverse(hit.State.Value.Rotation);
                    // The impact is sent in the target's local frame so every client can place it
                    // on its own copy of that ship.
                    ImpactFxRpc(hit.OwnerClientId, inverse * (impactWorld - RangerTrainingGround.Absolute(hit.State.Value)), inverse * normal, killed);
                    projectiles.RemoveAt(i);
                }
                else
                {
                    shot.point += shot.direction * travel;
                    shot.remaining -= travel;
                    if (shot.remaining <= 0) projectiles.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Slab test of a ray against the hull box, with half extents 7.4 × 4.3 × 14.5 centered 5
        /// units above the pose origin in ship space. It returns the entry distance and a
        /// world-space face normal. When the ray starts inside the box, entry stays 0 and the
        /// normal becomes the reversed direction.
        /// </summary>
        public static bool RayHull(Vector3 origin, Vector3 direction, RangerFlightState state, float maximum, out float distance, out Vector3 normal)
        {
            var inverse = Quaternion.Inverse(state.Rotation);
            Vector3 localOrigin = inverse * (origin - RangerTrainingGround.Absolute(state)) - new Vector3(0f, 5f, 0f);
            Vector3 localDirection = inverse * direction;
            var half = new Vector3(7.4f, 4.3f, 14.5f);
            float enter = 0f, exit = maximum; Vector3 slabNormal = Vector3.zero;
            for (int axis = 0; axis < 3; axis++)
            {
                float component = localDirection[axis];
                // A ray parallel to an axis can only hit if its origin already lies between that
                // axis's slabs.
                if (Mathf.Abs(component) < .000001f)
                { if (localOrigin[axis] < -half[axis] || localOrigin[axis] > half[axis]) { distance = 0f; normal = default; return false; } continue; }
                float t0 = (-half[axis] - localOrigin[axis]) / component;
                float t1 = (half[axis] - localOrigin[axis]) / component;
                float sign = -1f;
                // After the swap, sign tells which face of the axis is entered first and becomes
                // the face normal.
                if (t0 > t1) { (t0, t1) = (t1, t0); sign = 1f; }
                if (t0 > enter) { enter = t0; slabNormal = Vector3.zero; slabNormal[axis] = sign; }
                exit = Mathf.Min(exit, t1);
                if (enter > exit) { distance = 0f; normal = default; return false; }
            }
            distance = enter;
            normal = slabNormal.sqrMagnitude > .1f ? state.Rotation * slabNormal : -direction;
            // A hit needs the entry within the allowed distance and the exit not behind the
            // origin.
            return enter <= maximum && exit >= 0f;
        }

        /// <summary>
        /// Sent to every non-server client. It finds the target by owner id and uses the local ship
        /// when this client owns the target, or the proxy otherwise.
        /// </summary>
        [Rpc(SendTo.NotServer, Delivery = RpcDelivery.Unreliable)]
        private void ImpactFxRpc(ulong targetId, Vector3 localPoint, Vector3 localNormal, bool killed)
        {
            if (!IsClient) return;
            var session = RangerNetworkSession.Instance;
            if (!session) return;
            Transform target = null;
            foreach (var networked in NetworkManager.SpawnManager.SpawnedObjectsList)
                if (networked.TryGetComponent<RangerNetworkPeer>(out var peer) && peer.OwnerClientId == targetId)
                { target = peer.IsOwner ? session.Game?.ship : peer.Visual ? peer.Visual.transform : null; break; }
            if (target)
            {
                RangerLaserImpact.Spawn(target, target.TransformPoint(localPoint), target.TransformDirection(localNormal));
                // A kill adds a second, unparented effect at the target's center.
                if (killed) RangerLaserImpact.Spawn(null, target.position, Vector3.up);
            }
            // IsOwner here is true on the shooter's client, which records a confirmed hit for its
            // marker.
            if (IsOwner) { LastConfirmedHit = Time.unscaledTime; if (killed) session.Notify("Nava adversa distrusa."); }
        }

        /// <summary>
        /// Unsubscribes the value handlers and removes the proxy along with the network object.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            State.OnValueChanged -= Received;
            Health.OnValueChanged -= HullDamaged;
            Shield.OnValueChanged -= ShieldDamaged;
            if (Visual) Destroy(Visual.gameObject);
        }

        /// <summary>
        /// Draws a nametag and bars above other pilots' visible proxies. The point is projected
        /// above the hull height, and anything behind the camera or off screen is skipped.
        /// </summary>
        private void OnGUI()
        {
            if (!IsSpawned || !IsClient || IsOwner || !Alive || !Visual || !Visual.gameObject.activeInHierarchy) return;
            var game = RangerNetworkSession.Instance ? RangerNetworkSession.Instance.Game : null;
            if (!game || !game.view || game.PhotoCruise) return;
            Vector3 screen = game.view.WorldToScreenPoint(Visual.transform.position + Visual.transform.up * (Visual.Spec.height + 1.5f));
            if (screen.z <= 0f || screen.x < 0 || screen.x > Screen.width || screen.y < 0 || screen.y > Screen.height) return;
            nameStyle ??= new GUIStyle(GUI.skin.label) { fontSize = 15, alignment = TextAnchor.MiddleCenter, richText = false };
            // GUI coordinates run top-down, so the screen y is flipped.
            float y = Screen.height - screen.y;
            var prior = GUI.color;
            // A black copy one pixel down and right serves as the text shadow.
            GUI.color = Color.black;
            GUI.Label(new Rect(screen.x - 110f + 1f, y - 12f + 1f, 220f, 24f), DisplayName, nameStyle);
            GUI.color = new Color(.65f, .91f, 1f);
            GUI.Label(new Rect(screen.x - 110f, y - 12f, 220f, 24f), DisplayName, nameStyle);
            GUI.color = new Color(.1f, .15f, .2f);
            GUI.DrawTexture(new Rect(screen.x - 45f, y + 14f, 90f, 8f), Texture2D.whiteTexture);
            GUI.color = new Color(.15f, .68f, 1f);
            // The bars scale with vitals: shield as a 3 px bar over 500, hull as a 4 px bar over
            // 1000, turning red at 250 hull or less.
            GUI.DrawTexture(new Rect(screen.x - 45f, y + 14f, 90 * Shield.Value / 500f, 3f), Texture2D.whiteTexture);
            GUI.color = Health.Value > 250 ? new Color(.32f, .9f, .52f) : new Color(1f, .3f, .14f);
            GUI.DrawTexture(new Rect(screen.x - 45f, y + 18f, 90 * Health.Value / 1000f, 4f), Texture2D.whiteTexture);
            GUI.color = prior;
        }

        /// <summary>
        /// Also removes the proxy when this object is destroyed without a despawn.
        /// </summary>
        public override void OnDestroy()
        {
            if (Visual) Destroy(Visual.gameObject);
            base.OnDestroy();
        }
    }
}
