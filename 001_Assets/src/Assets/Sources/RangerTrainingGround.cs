/*
 * Builds and tracks one station object placed at a fixed absolute position, which is converted to
 * scene coordinates relative to the universe origin. Static helpers answer spawn, combat-zone,
 * environment and fast-flight questions. CombatAllowed measures from the absolute base position,
 * while TrySample and FastFlightAt measure from the live station transform and return false when
 * no enabled instance is registered. Create builds the station once, and OnEnable registers it.
 * Build creates the materials and procedural geometry, which the component owns and destroys in
 * OnDestroy. OnGUI shows the current altitude relative to the station.
 */
using UnityEngine;

namespace NomadGame.Multiplayer
{
    // A permanent orbital response station for piloted Ranger craft and a dedicated combat arena.
    // Absolute coordinates are the shared atlas truth.
    public sealed class RangerTrainingGround : MonoBehaviour
    {
        public static readonly Vector3 BasePosition = new Vector3(0, 6792.28f, -35219.71f);
        /// <summary>
        /// CombatFloor is a height above the base that separates the safe zone from the arena, and
        /// it drives CombatAllowed, FastFlightAt and the OnGUI label. ArenaHeight only places the
        /// boundary beacons.
        /// </summary>
        public const float ArenaHeight = 100f, CombatFloor = 50f;
        static RangerTrainingGround instance;
        Material deck, armor, amber, blue, white;
        /// <summary>
        /// The state's coordinates are cast to float, so precision is limited to float's roughly
        /// seven significant digits.
        /// </summary>
        public static Vector3 Absolute(RangerFlightState state) { return new Vector3((float)state.X, (float)state.Y, (float)state.Z); }
        /// <summary>
        /// The universe origin is subtracted only when a NomadUniverse instance exists; otherwise
        /// the absolute value is used unchanged.
        /// </summary>
        public static Vector3 Local(Vector3 absolute) { NomadUniverse u = NomadUniverse.Instance; return new Vector3((float)(absolute.x - (u ? u.OriginX : 0)), (float)(absolute.y - (u ? u.OriginY : 0)), (float)(absolute.z - (u ? u.OriginZ : 0))); }
        /// <summary>
        /// slot % 4 selects a column at x -105, -35, 35 or 105, and slot / 4 selects a row at z -45
        /// or 45, 8 m above the base. This matches the dock grid in Build. Example: slot 5 gives
        /// (-35, 8, 45). Slots from 8 upward fall in rows beyond the docks.
        /// </summary>
        public static RangerFlightState Spawn(int slot) { Vector3 p = BasePosition + new Vector3((slot % 4 - 1.5f) * 70, 8, (slot / 4 - 0.5f) * 90); return new RangerFlightState { X = p.x, Y = p.y, Z = p.z, Rotation = Quaternion.identity }; }
        /// <summary>
        /// Combat is allowed from 50 m to 1700 m above the base and within 1800 m horizontally.
        /// Example: an offset of (1000, 200, 1500) gives 3.25e6, which exceeds 3.24e6, so combat is
        /// not allowed there.
        /// </summary>
        public static bool CombatAllowed(RangerFlightState state) { Vector3 d = Absolute(state) - BasePosition; return d.y >= CombatFloor && d.y <= 1700f && d.x * d.x + d.z * d.z <= 1800f * 1800f; }
        public static bool TrySample(Vector3 position, out NomadUniverse.Environment sample)
        {
            sample = default; if (!instance || !instance.isActiveAndEnabled) return false;
            // Samples only inside a box of ±2200 m horizontally, from 100 m below to 2200 m above
            // the station.
            Vector3 d = position - instance.transform.position; if (Mathf.Abs(d.x) > 2200 || Mathf.Abs(d.z) > 2200 || d.y < -100 || d.y > 2200) return false;
            // Lift stays at 0.7 below 15 m and eases to zero by 120 m. Example: at 67.5 m
            // InverseLerp gives 0.5, SmoothStep keeps 0.5, and lift is 0.35.
            float lift = 0.7f * (1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(15, 120, d.y)));
            // The altitude offset of 0.3 matches the pad height used in Build; density is always
            // zero inside this region.
            sample = new NomadUniverse.Environment { up = Vector3.up, gravity = -Vector3.up * lift, altitude = d.y - 0.3f, density = 0 }; return true;
        }
        /// <summary>
        /// Uses the same box as TrySample but starts at CombatFloor and excludes the horizontal
        /// edges.
        /// </summary>
        public static bool FastFlightAt(Vector3 position) { if (!instance || !instance.isActiveAndEnabled) return false; Vector3 d = position - instance.transform.position; return d.y >= CombatFloor && d.y <= 2200 && Mathf.Abs(d.x) < 2200 && Mathf.Abs(d.z) < 2200; }
        public static RangerTrainingGround Create()
        {
            // AddComponent runs OnEnable, which registers the instance before Build. A later call
            // returns the existing station instead of building another.
            if (instance) return instance; var station = new GameObject("Ranger station and combat arena").AddComponent<RangerTrainingGround>(); station.transform.position = Local(BasePosition); station.Build(); return station;
        }
        void OnEnable() { instance = this; }
        /// <summary>
        /// Materials made with new Material are not freed along with the GameObject, so they are
        /// destroyed here.
        /// </summary>
        void OnDestroy() { if (instance == this) instance = null; foreach (Material material in new[] { deck, armor, amber, blue, white }) if (material) Destroy(material); }
        Material Surface(string name, Color color, bool emissive = false)
        {
            var material = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name, color = color, enableInstancing = true };
            material.SetFloat("_Metallic", .08f); material.SetFloat("_Smoothness", .16f);
            // Emission is the base colour multiplied by 2.5.
            if (emissive) { material.EnableKeyword("_EMISSION"); material.SetColor("_EmissionColor", color * 2.5f); }
            return material;
        }
        GameObject Box(Transform parent, string name, Vector3 center, Vector3 size, Material material, bool solid = true)
        {
            // Decorative pieces lose their collider. Destroy takes effect at the end of the frame.
            var item = GameObject.CreatePrimitive(PrimitiveType.Cube); item.name = name; item.transform.SetParent(parent, false); item.transform.localPosition = center; item.transform.localScale = size; item.GetComponent<Renderer>().sharedMaterial = material; if (!solid) Destroy(item.GetComponent<Collider>()); return item;
        }
        void Label(Transform parent, string text, Vector3 position, float size, Quaternion rotation)
        {
            var label = new GameObject(text).AddComponent<TextMesh>(); label.transform.SetParent(parent, false); label.transform.localPosition = position; label.transform.localRotation = rotation; label.text = text; label.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); label.fontSize = 64; label.characterSize = size; label.anchor = TextAnchor.MiddleCenter; label.color = new Color(.65f, .87f, 1); label.GetComponent<MeshRenderer>().sharedMaterial = label.font.material;
        }
        void Build()
        {
            deck = Surface("Station matte deck", new Color(.13f, .17f, .21f)); armor = Surface("Station armor", new Color(.28f, .33f, .39f));
            amber = Surface("Station amber", new Color(1, .34f, .045f), true); blue = Surface("Station blue", new Color(.04f, .48f, 1), true); white = Surface("Station guide lights", new Color(.72f, .88f, 1), true);
            // A 4 m thick slab centred at y -2, so its top sits at the station origin.
            Box(transform, "Station structural deck", new Vector3(0, -2, 0), new Vector3(310, 4, 230), deck);
            for (int i = 0; i < 8; i++)
            {
                // Pad positions use the same formula as Spawn. Callsigns run from RANGER D01 to
                // RANGER D08.
                var pad = new GameObject("Dock " + (i + 1)).transform; pad.SetParent(transform, false); pad.localPosition = new Vector3((i % 4 - 1.5f) * 70, .3f, (i / 4 - .5f) * 90); var zone = pad.gameObject.AddComponent<NomadLandingZone>(); zone.callsign = "RANGER D0" + (i + 1); zone.captureRadius = 58f;
                Box(pad, "Landing surface", new Vector3(0, -.15f, 0), new Vector3(54, .3f, 68), armor);
                // Guides at x ±26 and thresholds at z ±33 sit just inside the 54 × 68 landing
                // surface.
                foreach (float side in new[] { -1f, 1f }) { Box(pad, "Pad guide", new Vector3(side * 26, .05f, 0), new Vector3(.25f, .08f, 66), blue, false); Box(pad, "Pad threshold", new Vector3(0, .05f, side * 33), new Vector3(52, .08f, .3f), amber, false); }
                // The 90° X rotation lays the label flat on the pad.
                Box(pad, "Centerline", new Vector3(0, .06f, 0), new Vector3(.25f, .08f, 52), white, false); Label(pad, "D0" + (i + 1), new Vector3(15, .15f, -20), .55f, Quaternion.Euler(90, 0, 0));
                var lamp = new GameObject("Dock floodlight").AddComponent<Light>(); lamp.transform.SetParent(pad, false); lamp.transform.localPosition = new Vector3(-23, 5, 25); lamp.color = new Color(.7f, .83f, 1); lamp.range = 34; lamp.intensity = 2.4f; lamp.shadows = LightShadows.None;
            }
            // Twelve strips run from x -143 to 143 in steps of 26 along the z -112 edge.
            for (int i = 0; i < 12; i++) Box(transform, "Perimeter safety light", new Vector3(-143 + i * 26, .3f, -112), new Vector3(7, .15f, .5f), amber, false);
            Label(transform, "RANGER BASE  /  SAFE ZONE", new Vector3(0, 14, -117), .6f, Quaternion.identity);
            Label(transform, "COMBAT ARENA  +100 m", new Vector3(0, 38, 0), .5f, Quaternion.identity);
            // Circular arena boundary: beacons with glowing markers at arena height.
            for (int i = 0; i < 16; i++)
            {
                // Sixteen beacons 22.5° apart on a 620 m radius at ArenaHeight.
                float a = i * Mathf.PI * 2 / 16; Vector3 position = new Vector3(Mathf.Sin(a) * 620, ArenaHeight, Mathf.Cos(a) * 620);
                // The marker's local values are scaled by the beacon's (4,14,4) scale. Its 0.55
                // offset becomes 7.7 m, just above the beacon's 7 m half height. Colours alternate
                // amber and blue.
                var beacon = Box(transform, "Arena boundary beacon", position, new Vector3(4, 14, 4), armor, false); Box(beacon.transform, "Arena marker glow", new Vector3(0, .55f, 0), new Vector3(.7f, .12f, .7f), i % 2 == 0 ? amber : blue, false);
            }
            for (int i = 0; i < 6; i++)
            {
                // Six rings from 20 m to 95 m, every 15 m.
                var marker = new GameObject("Launch corridor marker").transform; marker.SetParent(transform, false); marker.localPosition = new Vector3(0, 20 + i * 15, 0);
                // Local-space points let the rings move with the station, and loop closes each
                // circle.
                var line = marker.gameObject.AddComponent<LineRenderer>(); line.sharedMaterial = blue; line.useWorldSpace = false; line.loop = true; line.positionCount = 48; line.widthMultiplier = .6f; line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // 48 points on a 42 m radius.
                for (int j = 0; j < 48; j++) { float t = j * Mathf.PI * 2 / 48; line.SetPosition(j, new Vector3(Mathf.Sin(t) * 42, 0, Mathf.Cos(t) * 42)); }
            }
        }
        void OnGUI()
        {
            // Nothing is drawn without a session game and a flight, or during PhotoCruise.
            NomadPlayground game = RangerNetworkSession.Instance ? RangerNetworkSession.Instance.Game : null; if (!game || !game.flight || game.PhotoCruise) return;
            float relative = game.flight.Body.position.y - transform.position.y;
            // Below CombatFloor the label shows the safe zone; at or above it the label shows the
            // arena.
            GUI.Label(new Rect(Screen.width / 2 - 180, 26, 360, 30), relative < CombatFloor ? "RANGER BASE · ZONA SIGURA" : "ARENA · LUPTA ACTIVA");
            GUI.Label(new Rect(Screen.width / 2 - 180, 50, 360, 26), "Altitudine fata de baza: " + relative.ToString("0") + " m · Arena +100 m");
        }
    }
}
