/*
 * Builds an orbital shooting range a frame after start: when piloting with a universe present, it
 * moves the player's flight into orbit above the destination planet, then spawns one idle
 * Explorer-fitted ship per targets slot, each wrapped in a RangerRangeTarget. OnGUI labels
 * on-screen targets with distance and integrity and flags recent hits at the sight, while
 * SetTargetsVisible and OnDestroy act on the spawned ships.
 */
using System;
using UnityEngine;

namespace NomadGame.Fleet
{
    /// <summary>Orbital target practice: spawns idle ships to shoot at and labels them while piloting.</summary>
    public sealed class RangerSpaceRange : MonoBehaviour
    {
        [SerializeField] FleetHangar hangar;
        [SerializeField] RangerRangeTarget[] targets = new RangerRangeTarget[3];
        GUIStyle label;

        System.Collections.IEnumerator Start()
        {
            yield return null;
            // The serialized hangar is replaced by the FleetHangar on this same object.
            hangar = GetComponent<FleetHangar>();
            var game = hangar.game;
            // Without piloting or a universe instance nothing is spawned, leaving every target
            // slot empty.
            if (!game.Piloting || !NomadUniverse.Instance) yield break;

            var universe = NomadUniverse.Instance;
            var planet = universe.Destination;
            universe.OrbitalJump(game.flight);
            var body = game.flight.Body;
            var direction = new Vector3(0f, 0.42f, -1f).normalized;
            // The ship sits four and a half planet radii plus the atmosphere height from the
            // planet's centre, so a radius of 1000 with an atmosphere of 200 gives 4700 units.
            body.position = planet.body.position + direction * (planet.radius * 4.5f + planet.atmosphereHeight);
            body.rotation = Quaternion.identity;

            game.RefreshBoarding(true);
            if (game.flight.landingGear) game.flight.landingGear.RetractForSpace();
            game.cameraRig.exteriorFlight = true;
            game.cameraRig.orbitYaw = game.cameraRig.orbitPitch = 0f;
            var lighting = game.GetComponent<NomadLighting>();
            if (lighting) lighting.SetNight(false);

            var vessel = Resources.Load<FleetVessel>("FleetShips/T4_Layout");
            var explorer = Array.Find(FleetCatalog.Shared.presets, preset =>
                preset.loadout.hull == "T4_Layout" && preset.name == "Explorer");
            // Offsets are world-space positions from the player's ship, and headings are yaw
            // degrees, one pair per target index.
            Vector3[] offsets = { new Vector3(16f, 4.8f, 55f), new Vector3(-29f, -3f, 85f), new Vector3(62f, -6f, 115f) };
            float[] headings = { 145f, -115f, 170f };
            for (int i = 0; i < targets.Length; i++)
            {
                var target = Instantiate(vessel, body.position + offsets[i], Quaternion.Euler(0f, headings[i], 0f));
                target.name = "Ranger " + (i + 1).ToString("00");
                // A ship that rejects the loadout is logged and destroyed, and its slot is left
                // unassigned.
                if (!target.TryInstall(explorer.loadout, out var reason))
                {
                    Debug.LogError("Ranger target equipment: " + reason, target);
                    Destroy(target.gameObject);
                    continue;
                }
                // Leaves the target unpiloted, geared up and with its flight component off, so it
                // holds its spawn pose.
                target.Flight.StowBoardingForFlight();
                target.Flight.SetPiloted(false);
                if (target.Flight.landingGear) target.Flight.landingGear.RetractForSpace();
                target.Flight.enabled = false;
                // The slot stores the RangerRangeTarget, but OnDestroy and SetTargetsVisible act
                // on its whole ship GameObject.
                targets[i] = target.gameObject.AddComponent<RangerRangeTarget>();
                targets[i].Initialize(target);
            }
            game.ShowNotice("Rangere în față · Ține clic dreapta pentru ochire · Clic stânga pentru foc");
        }

        void OnDestroy()
        {
            // The spawned ships are separate scene objects, so they are destroyed along with the
            // range.
            foreach (var target in targets)
                if (target) Destroy(target.gameObject);
        }

        public void SetTargetsVisible(bool visible)
        {
            foreach (var target in targets)
                if (target) target.gameObject.SetActive(visible);
            // Disabling the component also stops OnGUI, so the labels vanish with the ships.
            enabled = visible;
        }

        void OnGUI()
        {
            if (!hangar || !hangar.game.Piloting || hangar.game.PhotoCruise) return;
            var game = hangar.game;
            label ??= new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleCenter };
            var configured = GUI.color;
            bool hit = false;
            foreach (var target in targets)
            {
                if (!target) continue;
                var ship = target.Vessel;
                var world = ship.transform.position + ship.transform.up * (ship.Spec.height + 2f);
                var screen = game.view.WorldToScreenPoint(world);
                if (screen.z <= 0f || screen.x < 0f || screen.x > Screen.width || screen.y < 0f || screen.y > Screen.height) continue;
                var x = screen.x;
                var y = Screen.height - screen.y;
                var distance = Vector3.Distance(game.ship.position, ship.transform.position);
                // For example, 30 of 120 integrity gives 0.25, a 19.5 pixel fill drawn orange
                // because it is not above 0.25.
                var fraction = ship.Integrity / ship.Spec.integrity;
                // A target counts as freshly hit for 0.18 seconds after its last hit.
                var flash = Time.time - target.LastHitTime < 0.18f;
                hit |= flash;
                GUI.color = flash ? new Color(1f, 0.68f, 0.24f) : new Color(0.68f, 0.9f, 0.96f);
                var status = fraction <= 0f ? "DEZACTIVAT" : distance.ToString("0") + " m";
                GUI.Label(new Rect(x - 90f, y - 21f, 180f, 21f), ship.name.ToUpperInvariant() + "  " + status, label);
                GUI.color = new Color(0.035f, 0.06f, 0.08f, 0.85f);
                GUI.DrawTexture(new Rect(x - 39f, y + 2f, 78f, 4f), Texture2D.whiteTexture);
                GUI.color = fraction > 0.25f ? new Color(0.34f, 0.86f, 0.94f) : new Color(1f, 0.44f, 0.17f);
                GUI.DrawTexture(new Rect(x - 39f, y + 2f, 78f * fraction, 4f), Texture2D.whiteTexture);
            }
            // Shows the hit marker under the sight point, with viewport y flipped to GUI y, only
            // when the sight is active.
            if (hit && game.cameraRig.SightActive)
            {
                float x = Screen.width * NomadCameraRig.SightViewport.x;
                float y = Screen.height * (1f - NomadCameraRig.SightViewport.y);
                GUI.color = new Color(1f, 0.66f, 0.22f);
                GUI.Label(new Rect(x - 45f, y + 23f, 90f, 22f), "LOVIT", label);
            }
            GUI.color = configured;
        }
    }
}
