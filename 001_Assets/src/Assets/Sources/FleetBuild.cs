/*
 * Defines serializable ship-design data: hulls with sockets, equipment modules, loadouts of
 * socket/module installations, and presets, all read from one JSON text resource into a lazily
 * created shared catalog. Validate checks a loadout's format, hull, socket uniqueness,
 * installation health and fit, then compares cargo mass with the capacity that
 * Statistics.Calculate derives. Calculate starts from hull base values, adds module figures,
 * scales most outputs by installation health and splits thrust by socket role. FleetStorage
 * validates before writing a per-hull JSON file through a temporary file, and validates again
 * after reading.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using UnityEngine;
namespace NomadGame.Fleet
{
    [Serializable] public class Mount { public string id, category, hullRestriction, role, defaultId, visualBank; public string[] allowed; public int size; public bool hideHousing; public Vector3 position, normal, forward, clearance; public float maxMass, maxPower, modelScale, forceFactor;
        /// <summary>
        /// Only sockets whose bank is "RangerRCS" return that fixed name; every other socket uses
        /// the installed module's family.
        /// </summary>
        public string Visual(Equipment module) { return visualBank == "RangerRCS" ? "RangerRCS" : module.family; }
        public Quaternion Rotation { get { return Quaternion.LookRotation(forward, normal); } } }
    [Serializable] public class Hull { public string id, title; public float length, width, height, hullMass, speed, baseCargo, generation, cooling, battery, integrity, fuel, deck, rampZ, insideWidth, rampLeaf, rampFoldLift, rampClosure; public int size, crew; public Vector3 seat; public Vector3[] gearMounts; public float[] gearYaw; public Mount[] sockets; }
    [Serializable] public class Equipment { public string id, family, category; public int size, ammo; public float exitDepth, scale, mass, power, heat, thrust, response, cargo, armor, shield, generation, cooling, fuel, sensor, damage, fireRate, range, projectileSpeed, arc, elevation; public Vector3 clearance; }
    [Serializable] public class Installation { public string socket, module; public float health = 1; }
    [Serializable] public class Loadout { public int version = 1; public string hull; public Installation[] entries; public float cargoMass;
        /// <summary>
        /// Round-trips through JsonUtility, so the result has its own Installation objects and
        /// editing the copy leaves the source untouched.
        /// </summary>
        public Loadout Copy() { return JsonUtility.FromJson<Loadout>(JsonUtility.ToJson(this)); } }
    [Serializable] public class Preset { public string name; public Loadout loadout; }
    [Serializable] public class FleetCatalog
    {
        public Hull[] hulls; public Equipment[] modules; public Preset[] presets; static FleetCatalog instance;
        /// <summary>
        /// The first access parses the "FleetDesign" resource; later accesses return the same
        /// object until Reload clears it.
        /// </summary>
        public static FleetCatalog Shared { get { if (instance == null) instance = JsonUtility.FromJson<FleetCatalog>(Resources.Load<TextAsset>("FleetDesign").text); return instance; } }
        public static void Reload() { instance = null; }
        /// <summary>
        /// Array.Find returns null when no id matches and the first entry when ids repeat.
        /// </summary>
        public Hull FindHull(string id) { return Array.Find(hulls, h => h.id == id); }
        public Equipment FindModule(string id) { return Array.Find(modules, m => m.id == id); }
        /// <summary>
        /// Every condition must hold, and a null module fails at once. An empty hullRestriction
        /// accepts any hull, and "RangerDrive" sockets accept only families starting with
        /// "RangerE". Size must match exactly, while mass, power and each clearance axis may reach
        /// the socket limit. Example: clearance (1,2,1) fits a socket of (1,2,3) but not one of
        /// (1,1.5,3).
        /// </summary>
        public static bool Fits(Hull h, Mount s, Equipment m) { return m != null && (string.IsNullOrEmpty(s.hullRestriction) || s.hullRestriction == h.id) && (s.visualBank != "RangerDrive" || m.family.StartsWith("RangerE", StringComparison.Ordinal)) && s.allowed.Contains(m.category) && m.size == s.size && m.mass <= s.maxMass && m.power <= s.maxPower && m.clearance.x <= s.clearance.x && m.clearance.y <= s.clearance.y && m.clearance.z <= s.clearance.z; }
        public string Validate(Loadout l)
        {
            // Checks run in order and return the first failure message; a null result means the
            // loadout is valid.
            if (l == null || l.version != 1 || l.entries == null) return "Format de configuratie necunoscut."; Hull h = FindHull(l.hull); if (h == null) return "Clasa necunoscuta.";
            HashSet<string> used = new HashSet<string>();
            // HashSet.Add returns false for a repeated socket id, so a second installation on the
            // same socket is rejected. Health must be finite and within 0..1. An unknown socket
            // fails here, and an unknown module fails in Fits.
            foreach (Installation e in l.entries) { if (e == null || !used.Add(e.socket) || !float.IsFinite(e.health) || e.health < 0 || e.health > 1) return "Montaj duplicat sau deteriorare invalida."; Mount s = Array.Find(h.sockets, p => p.id == e.socket); if (s == null || !Fits(h, s, FindModule(e.module))) return "Piesa incompatibila la " + e.socket; }
            // Calculate runs only after every entry has passed, so its module and socket lookups
            // find their targets. Cargo exactly equal to capacity is accepted.
            if (!float.IsFinite(l.cargoMass) || l.cargoMass < 0 || l.cargoMass > Statistics.Calculate(this, l).cargoCapacity) return "Masa cargo depaseste capacitatea."; return null;
        }
    }
    [Serializable] public struct Statistics
    {
        public float hullMass, moduleMass, cargoMass, totalMass, main, reverse, lateral, vertical, torque, generation, draw, battery, heat, cooling, integrity, armor, shield, cargoCapacity, sensors, fuel;
        public int crew;
        public static Statistics Calculate(FleetCatalog c, Loadout l)
        {
            // Thrust, torque, draw, heat, armor, shield and sensors start at zero; the other
            // totals start from the hull's own values.
            Hull h = c.FindHull(l.hull); Statistics s = new Statistics { hullMass = h.hullMass, cargoMass = l.cargoMass, generation = h.generation, battery = h.battery, cooling = h.cooling, integrity = h.integrity, cargoCapacity = h.baseCargo, fuel = h.fuel, crew = h.crew };
            // Health scales thrust, generation, cooling, armor, shield and sensors, but mass,
            // draw, heat, cargo and fuel count in full. Sensors keep the best module and do not
            // sum. Side thrust counts only from sockets with a negative normal x. Non-main sockets
            // add torque magnitudes about half hull height, so opposing torques never cancel.
            // Example: position (0,h/2,3), normal (-1,0,0) and thrust 10 give a lever of (0,0,3)
            // and a force of (10,0,0), so the cross product is (0,30,0) and 30 is added.
            foreach (Installation e in l.entries) { Equipment m = c.FindModule(e.module); Mount p = Array.Find(h.sockets, q => q.id == e.socket); float thrust = m.thrust * p.forceFactor * e.health; s.moduleMass += m.mass; s.generation += m.generation * e.health; s.cooling += m.cooling * e.health; s.draw += m.power; s.heat += m.heat; s.armor += m.armor * e.health; s.shield += m.shield * e.health; s.cargoCapacity += m.cargo; s.sensors = Mathf.Max(s.sensors, m.sensor * e.health); s.fuel += m.fuel; if (p.role == "main") s.main += thrust; if (p.role == "brake") s.reverse += thrust; if (p.role == "lift") s.vertical += thrust; if (p.role == "side" && p.normal.x < 0) s.lateral += thrust; if (p.role != "main") s.torque += Vector3.Cross(p.position - new Vector3(0, h.height * .5f, 0), -p.normal * thrust).magnitude; }
            s.totalMass = s.hullMass + s.moduleMass + s.cargoMass; return s;
        }
    }
    public static class FleetStorage
    {
        /// <summary>
        /// Throws unless the hull is in the catalog, so only catalog ids reach the file name.
        /// </summary>
        public static string Location(string hull) { if (FleetCatalog.Shared.FindHull(hull)==null) throw new InvalidDataException("Unknown hull."); return Path.Combine(Application.persistentDataPath, "fleet-" + hull + ".json"); }
        /// <summary>
        /// Writing to ".tmp" and then replacing or moving it means an interrupted write leaves any
        /// earlier saved file in place.
        /// </summary>
        public static void Save(Loadout loadout) { string error = FleetCatalog.Shared.Validate(loadout); if (error != null) throw new InvalidDataException(error); string file = Location(loadout.hull), temporary = file + ".tmp"; File.WriteAllText(temporary, JsonUtility.ToJson(loadout, true)); if (File.Exists(file)) File.Replace(temporary, file, null); else File.Move(temporary, file); }
        /// <summary>
        /// Besides passing Validate, the file must name the requested hull. Errors from a missing
        /// or unreadable file propagate to the caller.
        /// </summary>
        public static Loadout Read(string hull) { Loadout saved = JsonUtility.FromJson<Loadout>(File.ReadAllText(Location(hull))); string error = FleetCatalog.Shared.Validate(saved); if (error != null || saved.hull != hull) throw new InvalidDataException(error ?? "Wrong hull."); return saved; }
    }
}
