/*
 * Eases a day/night flag, toggled by N, the panel buttons or SetNight, into NightBlend each frame,
 * and blends the sun, fill, reflection, landing, cabin and hull-wash lights from it. Beacons flash
 * on a timed cycle that does not depend on the blend. The panel is hidden when the NomadPlayground
 * on the same object reports photo cruise, the compact cockpit or an active sight.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace NomadGame
{
    /// <summary>
    /// Deterministic blue-hour / night setup for screenshots and play.
    /// [N] toggles it live.
    /// </summary>
    public sealed class NomadLighting : MonoBehaviour
    {
        public Light sun;
        public Light fill;
        public Renderer[] beacons;
        public Light[] beaconLights;
        public Color[] beaconColors;
        public Light[] landingLights;
        public Light[] cabinLights;
        public Light[] hullWashLights;
        public bool night;
        public float NightBlend { get; private set; }

        /// <summary>
        /// These are the day ends of the blends, read from the Inspector in Awake; missing lights
        /// fall back to 1.65 and 0.6.
        /// </summary>
        float daySun;
        float dayFill;
        MaterialPropertyBlock properties;
        GUIStyle label;
        NomadPlayground game;

        void Awake()
        {
            game = GetComponent<NomadPlayground>();
            daySun = sun ? sun.intensity : 1.65f;
            dayFill = fill ? fill.intensity : 0.6f;
            properties = new MaterialPropertyBlock();
            // The blend starts at its end state, so no fade plays at load.
            NightBlend = night ? 1f : 0f;
        }

        void OnEnable() { properties ??= new MaterialPropertyBlock(); }

        public void SetNight(bool value) { night = value; }

        void Update()
        {
            if (Keyboard.current != null && Keyboard.current.nKey.wasPressedThisFrame) night = !night;
            // At 1.4 per second, a full switch takes about 0.71 s, and reversing mid-fade
            // continues from the current blend.
            NightBlend = Mathf.MoveTowards(NightBlend, night ? 1f : 0f, Time.deltaTime * 1.4f);
            if (sun) sun.intensity = Mathf.Lerp(daySun, 0.11f, NightBlend);
            if (fill) fill.intensity = Mathf.Lerp(dayFill, 0.16f, NightBlend);
            RenderSettings.reflectionIntensity = Mathf.Lerp(0.7f, 0.28f, NightBlend);
            // The beaconLights and beaconColors arrays are indexed by the same i, so each needs at
            // least as many entries as beacons.
            for (int i = 0; i < beacons.Length; i++)
            {
                // Each beacon is shifted 0.27 s in a 2.2 s cycle, with full power for two short
                // flashes (0–0.085 and 0.21–0.295); otherwise the first two beacons glow at 0.16
                // and the others at 0.012.
                float phase = Mathf.Repeat(Time.time + i * 0.27f, 2.2f);
                float power = (phase < 0.085f || (phase > 0.21f && phase < 0.295f)) ? 1f
                    : (i < 2 ? 0.16f : 0.012f);
                properties.SetColor("_BaseColor", beaconColors[i] * 0.15f);
                properties.SetColor("_EmissionColor", beaconColors[i] * (power * 9f));
                if (beacons[i]) beacons[i].SetPropertyBlock(properties);
                if (beaconLights[i]) beaconLights[i].intensity = power * 3f;
            }
            if (landingLights != null) foreach (var l in landingLights)
                if (l) l.intensity = Mathf.Lerp(0.5f, 7f, NightBlend);
            if (cabinLights != null) foreach (var l in cabinLights)
                if (l) l.intensity = Mathf.Lerp(0.65f, 2.8f, NightBlend);
            if (hullWashLights != null) foreach (var l in hullWashLights)
                if (l) l.intensity = Mathf.Lerp(0f, 6f, NightBlend);
        }

        void OnGUI()
        {
            // Hidden during photo cruise, in the compact cockpit and while aiming.
            if (game && (game.PhotoCruise || game.CompactCockpit
                     || (game.cameraRig && game.cameraRig.SightActive))) return;
            label ??= new GUIStyle(GUI.skin.label) { fontSize = 14 };
            GUI.Box(new Rect(20f, 198f, 280f, 76f), GUIContent.none);
            GUI.Label(new Rect(32f, 204f, 260f, 23f),
                "SCENARIU: " + (night ? "NOAPTE" : "ZI") + "   [N]", label);
            bool was = GUI.enabled;
            // The buttons respond only while the cursor is unlocked; the N key works either way.
            GUI.enabled = Cursor.lockState != CursorLockMode.Locked;
            if (GUI.Button(new Rect(32f, 234f, 112f, 28f), "ZI")) SetNight(false);
            if (GUI.Button(new Rect(154f, 234f, 132f, 28f), "NOAPTE")) SetNight(true);
            GUI.enabled = was;
        }
    }
}
