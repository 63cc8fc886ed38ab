/*
 * Aims a ship's twin-barrel turret at the pilot's crosshair. Each LateUpdate fades the muzzle
 * light and, when this ship is the player's ship with the sight up, swaps the idle animation for
 * manual aim. A sight ray picks the aim point, the joints turn toward it, and the held left button
 * fires the catalog pulse module from alternating emitters.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace NomadGame.Fleet
{
    /// <summary>
    /// Ranger gun turret. An idle animation plays until the pilot takes the
    /// sight; then this component aims both barrels at the crosshair and fires
    /// alternating pulses from the port and starboard emitters while the left
    /// mouse button is held.
    /// </summary>
    [DefaultExecutionOrder(120)]
    public sealed class RangerTurret : MonoBehaviour
    {
        /// <summary>Scales the pulse module's fire rate.</summary>
        [SerializeField, Min(0.1f)] float fireRateMultiplier = 3f;

        public Animation idle;
        public Transform traverse, elevation, port, starboard;
        public Material laserMaterial;
        public AudioClip shotSound;
        NomadPlayground game;
        FleetVessel ship;
        Equipment pulse;
        /// <summary>
        /// Holds at most 24 ray hits, and any beyond that are not seen.
        /// </summary>
        readonly RaycastHit[] hits = new RaycastHit[24];
        float nextPulse;
        bool starboardNext;
        bool manual;
        Light discharge;
        AudioSource shotAudio;
        float flashUntil;

        void Start()
        {
            game = FindFirstObjectByType<NomadPlayground>();
            ship = GetComponentInParent<FleetVessel>();
            pulse = FleetCatalog.Shared.FindModule("turret.S");
            if (shotSound)
            {
                shotAudio = gameObject.AddComponent<AudioSource>();
                shotAudio.playOnAwake = false;
                shotAudio.spatialBlend = 0.8f;
                shotAudio.minDistance = 22f;
                shotAudio.maxDistance = 260f;
                shotAudio.dopplerLevel = 0f;
                shotAudio.priority = 64;
            }
        }

        void LateUpdate()
        {
            if (discharge && discharge.enabled)
            {
                // Fades quadratically over 0.105 seconds, so halfway through, life is 0.5 and
                // intensity is 1.25.
                float life = Mathf.Clamp01((flashUntil - Time.time) / 0.105f);
                discharge.intensity = 5f * life * life;
                discharge.enabled = life > 0f;
            }
            // Manual only while the player controls this turret's own ship and the sight is up.
            bool active = game && ship && game.ship == ship.transform && game.cameraRig.SightActive;
            if (active != manual)
            {
                manual = active;
                // A playing Animation would keep driving the joints, so it is switched off during
                // manual aim and restarted afterwards.
                idle.enabled = !manual;
                if (!manual) idle.Play();
            }
            if (!manual) return;

            var ray = game.view.ViewportPointToRay(NomadCameraRig.SightViewport);
            float limit = pulse.range;
            // Aim distance starts at the module's range and shrinks to the nearest hit that is not
            // part of this ship or the player.
            int count = Physics.RaycastNonAlloc(ray, hits, limit, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
                if (!hits[i].transform.IsChildOf(ship.transform) &&
                    !hits[i].transform.IsChildOf(game.player.transform))
                    limit = Mathf.Min(limit, hits[i].distance);
            var target = ray.GetPoint(limit);
            // In turret space, yaw is atan2(x, z) and pitch is asin(y), so a normalised direction
            // of (1, 0, 1) gives a yaw of 45 and a pitch of 0.
            var local = transform.InverseTransformDirection((target - elevation.position).normalized);
            float yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            float pitch = Mathf.Asin(Mathf.Clamp(local.y, -1f, 1f)) * Mathf.Rad2Deg;
            traverse.localRotation = Quaternion.AngleAxis(yaw, Vector3.forward);
            elevation.localRotation = Quaternion.AngleAxis(-Mathf.Clamp(pitch, -8f, 39f), Vector3.right);

            if (Mouse.current == null || !Mouse.current.leftButton.isPressed || Time.time < nextPulse) return;
            var emitter = starboardNext ? starboard : port;
            var direction = (target - emitter.position).normalized;
            // Shots are withheld while the barrel axis, the elevation joint's negative up, is over
            // 5 degrees off the emitter's line to the target, and power is drawn only after that
            // check passes.
            if (Vector3.Angle(-elevation.up, direction) > 5f || !ship.TryPowerWeapon(pulse)) return;
            FleetShot.Launch(ship, pulse, emitter.position, direction, pulse.scale, laserMaterial);
            if (shotAudio)
            {
                shotAudio.pitch = Random.Range(0.97f, 1.03f);
                shotAudio.PlayOneShot(shotSound, 0.65f);
            }
            if (laserMaterial) Flash(emitter);
            // With a fireRate of 2 and the default multiplier of 3, pulses come every 0.167
            // seconds, alternating sides.
            nextPulse = Time.time + 1f / (pulse.fireRate * fireRateMultiplier);
            starboardNext = !starboardNext;
        }

        void Flash(Transform emitter)
        {
            if (!discharge)
            {
                discharge = new GameObject("Emitter flash").AddComponent<Light>();
                discharge.color = new Color(0.49f, 0.61f, 1f);
                discharge.range = 4.2f;
            }
            // One light is reused and moved to whichever emitter just fired.
            discharge.transform.SetParent(emitter, false);
            discharge.transform.localPosition = Vector3.zero;
            discharge.intensity = 5f;
            discharge.enabled = true;
            flashUntil = Time.time + 0.105f;
        }

        void OnDisable()
        {
            if (discharge) discharge.enabled = false;
            if (shotAudio) shotAudio.Stop();
        }
    }
}
