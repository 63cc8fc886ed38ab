// The fleet catalog and prefabs under Resources at work through the game's code: validation,
// statistics, fitting, storage, damage, shots at a range target and mining.
using System;
using System.IO;
using System.Linq;
using NomadGame;
using NomadGame.Fleet;
using UnityEngine;
using UnityStandIn;
using Xunit;

/// <summary>
/// This class shares the "Engine" collection, so it runs one test at a time alongside the other
/// engine tests that use PlayerLoop and Resources.
/// </summary>
[Collection("Engine")]
public class FleetTests
{
    /// <summary>
    /// One catalog serves every test, so tests edit the loadouts Preset returns rather than the
    /// catalog's own presets.
    /// </summary>
    static FleetCatalog Catalog => FleetCatalog.Shared;

    /// <summary>
    /// Picks a preset by hull id and preset name and returns what loadout.Copy() gives. An unknown
    /// pair leaves Array.Find with no match and ends in an exception rather than a readable
    /// assertion.
    /// </summary>
    static Loadout Preset(string hull, string name) =>
        Array.Find(Catalog.presets, p => p.loadout.hull == hull && p.name == name).loadout.Copy();

    /// <summary>
    /// Instantiates the hull's prefab from Resources/FleetShips at the given point and fits the
    /// named preset; if fitting fails, the refusal reason becomes the assertion message.
    /// </summary>
    static FleetVessel Ship(string hull, string preset, Vector3 at)
    {
        FleetVessel ship = UnityEngine.Object.Instantiate(Resources.Load<FleetVessel>("FleetShips/" + hull), at, Quaternion.identity);
        Assert.True(ship.TryInstall(Preset(hull, preset), out string reason), reason);
        return ship;
    }

    /// <summary>
    /// Advances the engine by count frames of step seconds each; 0.02 s matches the other tests'
    /// frame length.
    /// </summary>
    static void Frames(int count, float step = 0.02f)
    {
        for (int i = 0; i < count; i++) PlayerLoop.Frame(step);
    }

    // Every preset is valid and lifts off against a planet's gravity; each refusal of Validate has its message.
    [Fact]
    public void CatalogValidatesPresetsAndRefusesBadLoadouts()
    {
        // A default Planet's surfaceGravity serves as the reference gravity for the lift check.
        float gravity = new NomadUniverse.Planet().surfaceGravity;
        // Every hull must have a preset named "Explorer".
        foreach (Hull hull in Catalog.hulls)
            Assert.Contains(Catalog.presets, p => p.name == "Explorer" && p.loadout.hull == hull.id);
        foreach (Preset preset in Catalog.presets)
        {
            // Validate returns null for a loadout it accepts and a message otherwise.
            Assert.Null(Catalog.Validate(preset.loadout));
            Statistics s = Statistics.Calculate(Catalog, preset.loadout);
            // Vertical thrust must exceed 1.5 times the loaded weight; the message names the
            // preset and its hull if it does not.
            Assert.True(s.vertical > 1.5f * s.totalMass * gravity, preset.name + " " + preset.loadout.hull);
            Assert.True(s.main > 0 && s.reverse > 0 && s.lateral > 0 && s.generation > 0);
        }

        // Each call starts from a fresh Explorer copy, so exactly one fault is present in every
        // check below.
        Loadout Changed(Action<Loadout> change) { Loadout l = Preset("T4_Layout", "Explorer"); change(l); return l; }
        Assert.Equal("Format de configuratie necunoscut.", Catalog.Validate(Changed(l => l.version = 2)));
        Assert.Equal("Format de configuratie necunoscut.", Catalog.Validate(Changed(l => l.entries = null)));
        Assert.Equal("Clasa necunoscuta.", Catalog.Validate(Changed(l => l.hull = "T9_Nowhere")));
        // A second entry for UTIL_1 gets the same message as an out-of-range or NaN health, so
        // that message covers both faults.
        Assert.Equal("Montaj duplicat sau deteriorare invalida.",
            Catalog.Validate(Changed(l => l.entries = l.entries.Append(new Installation { socket = "UTIL_1", module = "armor.A1" }).ToArray())));
        Assert.Equal("Montaj duplicat sau deteriorare invalida.", Catalog.Validate(Changed(l => l.entries[0].health = 1.5f)));
        Assert.Equal("Montaj duplicat sau deteriorare invalida.", Catalog.Validate(Changed(l => l.entries[0].health = float.NaN)));
        Installation Entry(Loadout l, string socket) => Array.Find(l.entries, e => e.socket == socket);
        // An expedition engine in a utility socket is refused, and the message names that socket.
        Assert.Equal("Piesa incompatibila la UTIL_1", Catalog.Validate(Changed(l => Entry(l, "UTIL_1").module = "engine.expedition")));
        // The Ranger's drive bank takes only RangerE drives.
        Assert.Equal("Piesa incompatibila la MAIN_P", Catalog.Validate(Changed(l => Entry(l, "MAIN_P").module = "engine.expedition")));
        Assert.Equal("Piesa incompatibila la WEAPON_P", Catalog.Validate(Changed(l => Entry(l, "WEAPON_P").module = "no.such")));
        // Moving the first entry to a NOSE socket is refused, with that socket named.
        Assert.Equal("Piesa incompatibila la NOSE", Catalog.Validate(Changed(l => l.entries[0].socket = "NOSE")));
        // Together with the two following lines, this shows the Explorer's capacity is 3000 and
        // the limit is inclusive: 3001 and -1 are refused, while 3000 is accepted.
        Assert.Equal("Masa cargo depaseste capacitatea.", Catalog.Validate(Changed(l => l.cargoMass = 3001)));
        Assert.Equal("Masa cargo depaseste capacitatea.", Catalog.Validate(Changed(l => l.cargoMass = -1)));
        Assert.Null(Catalog.Validate(Changed(l => l.cargoMass = 3000)));
    }

    // Statistics of the Explorer preset add up from the hull and each installation, scaled by module health.
    [Fact]
    public void StatisticsAddUpTheExplorer()
    {
        Loadout explorer = Preset("T4_Layout", "Explorer");
        Hull hull = Catalog.FindHull("T4_Layout");
        Statistics s = Statistics.Calculate(Catalog, explorer);
        // Sum looks up each installed module's spec and adds one field over all entries.
        float Sum(Func<Equipment, float> value) => explorer.entries.Sum(e => value(Catalog.FindModule(e.module)));
        // Total mass is the hull mass plus every module's mass, checked to one decimal place.
        Assert.Equal(hull.hullMass + Sum(m => m.mass), s.totalMass, 1);
        // Two main drives of 80000 each; the lift total on the next line is four jets of 190000
        // each.
        Assert.Equal(2 * 80000f, s.main);
        Assert.Equal(4 * 190000f, s.vertical);
        Assert.Equal(2 * 80000f, s.reverse);
        Assert.Equal(2 * 80000f, s.lateral);
        // Combined with the 3000 limit in the test above, baseCargo + 2000 = 3000, so T4_Layout's
        // base cargo is 1000.
        Assert.Equal(hull.baseCargo + 2000, s.cargoCapacity);
        Assert.Equal(500f, s.shield);
        Assert.Equal(hull.generation + 200, s.generation);
        Assert.Equal(hull.cooling + 40, s.cooling);
        Assert.Equal(Sum(m => m.power), s.draw, 1);
        Assert.True(s.torque > 0);

        // Halving one lift jet's health removes half of that jet: 3.5 * 190000 = 665000, so thrust
        // scales linearly with health.
        Array.Find(explorer.entries, e => e.socket == "LIFT_PF").health = 0.5f;
        // Cargo mass adds directly to total mass: 700 kg more.
        explorer.cargoMass = 700;
        Statistics damaged = Statistics.Calculate(Catalog, explorer);
        Assert.Equal(3.5f * 190000f, damaged.vertical);
        Assert.Equal(s.totalMass + 700, damaged.totalMass, 1);
    }

    // The prefab's socket transforms agree with the catalog; TryInstall fits a preset, keeps rounds and cooldown of
    // an unchanged module on refit, and refuses another hull's loadout and a ship in flight.
    [Fact]
    public void TryInstallFitsPresetAndKeepsUnchangedModulesOnRefit()
    {
        // This class has no constructor reset, so tests that create objects reset the loop
        // themselves.
        PlayerLoop.Reset();
        foreach (Hull hull in Catalog.hulls)
        {
            FleetVessel prefab = Resources.Load<FleetVessel>("FleetShips/" + hull.id);
            Assert.Equal(hull.id, prefab.hullId);
            foreach (Mount mount in hull.sockets)
            {
                // Each mount has a child transform at "Sockets/<id>" whose position, local up and
                // local forward match the catalog within 1e-4.
                Transform socket = prefab.transform.Find("Sockets/" + mount.id);
                // Assert.True on a Transform uses Unity's implicit bool conversion, which is false
                // when the lookup found nothing.
                Assert.True(socket, mount.id);
                Assert.True((socket.localPosition - mount.position).magnitude < 1e-4f, mount.id);
                Assert.True((socket.localRotation * Vector3.up - mount.normal).magnitude < 1e-4f, mount.id);
                Assert.True((socket.localRotation * Vector3.forward - mount.forward).magnitude < 1e-4f, mount.id);
            }
        }

        FleetVessel ship = Ship("T4_Layout", "Explorer", Vector3.zero);
        Loadout explorer = Preset("T4_Layout", "Explorer");
        Assert.Equal(explorer.entries.Length, ship.installed.Count);
        // The fitted Explorer has 14 motors, and their jets appear in Flight.thrusters in the same
        // order; two of them are MAIN drives.
        Assert.Equal(14, ship.motors.Length);
        Assert.Equal(ship.motors.Select(m => m.jet), ship.Flight.thrusters);
        Assert.Equal(2, ship.Flight.thrusters.Count(t => t.name.StartsWith("MAIN")));
        // The rigidbody mass follows the statistics' total mass.
        Assert.Equal(ship.Stats.totalMass, ship.Flight.Body.mass);
        // A lift jet pushes the hull up: its exhaust leaves downward below its socket.
        Transform lift = ship.Flight.thrusters.First(t => t.name == "LIFT_PF");
        // A lift jet's forward points down (dot product above 0.99) and it sits below y = 2.
        Assert.True(Vector3.Dot(lift.forward, Vector3.down) > 0.99f && lift.position.y < 2f);
        Assert.Equal(ship.Stats.shield, ship.Shield);
        Assert.Equal(ship.Stats.integrity, ship.Integrity);

        // The gun starts with 200 rounds. Setting 7 rounds and a 42 s cooldown, then refitting
        // with only UTIL_4 changed, shows that unchanged modules keep their runtime state.
        FleetVessel.Fitted gun = ship.installed.Find(f => f.mount.id == "WEAPON_P");
        Assert.Equal(200, gun.rounds);
        gun.rounds = 7;
        gun.cooldown = 42f;
        Array.Find(explorer.entries, e => e.socket == "UTIL_4").module = "sensor.N1";
        Assert.True(ship.TryInstall(explorer, out string reason), reason);
        FleetVessel.Fitted kept = ship.installed.Find(f => f.mount.id == "WEAPON_P");
        Assert.Equal(7, kept.rounds);
        Assert.Equal(42f, kept.cooldown);
        Assert.Equal("sensor.N1", ship.installed.Find(f => f.mount.id == "UTIL_4").spec.id);
        // The new sensor.N1 alone determines the sensor range of 3000.
        Assert.Equal(3000f, ship.Stats.sensors);

        // Swapping the gun for a laser and then back counts as a change, so the gun returns with a
        // full 200 rounds.
        Array.Find(explorer.entries, e => e.socket == "WEAPON_P").module = "laser.M1";
        Assert.True(ship.TryInstall(explorer, out reason), reason);
        Array.Find(explorer.entries, e => e.socket == "WEAPON_P").module = "gun.L1";
        Assert.True(ship.TryInstall(explorer, out reason), reason);
        Assert.Equal(200, ship.installed.Find(f => f.mount.id == "WEAPON_P").rounds);

        // A loadout for another hull is refused with "Clasa diferita.".
        Assert.False(ship.TryInstall(Preset("T2_Courier", "Explorer"), out reason));
        Assert.Equal("Clasa diferita.", reason);
        // With a non-kinematic body the ship counts as flying, and refitting is refused with the
        // landing message.
        ship.Flight.Body.isKinematic = false;
        Assert.False(ship.TryInstall(explorer, out reason));
        Assert.Equal("Aterizeaza pentru echipare.", reason);
    }

    // FleetStorage writes a valid loadout to the persistent folder, reads it back and refuses a file of another hull.
    [Fact]
    public void StorageSavesReadsBackAndRefusesWrongHull()
    {
        // The previous value is saved so the finally block can restore it. The test points
        // persistent data at a unique temporary folder.
        string previous = Environment.GetEnvironmentVariable("NOMAD_PERSISTENT_DATA");
        string folder = Path.Combine(Path.GetTempPath(), "nomad-fleet-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("NOMAD_PERSISTENT_DATA", folder);
        try
        {
            Loadout fighter = Preset("T4_Layout", "Fighter");
            fighter.cargoMass = 250;
            // The second Save writes over the file the first one created.
            FleetStorage.Save(fighter);
            FleetStorage.Save(fighter);
            Loadout read = FleetStorage.Read("T4_Layout");
            // The comparison is on the JSON of both loadouts, so every serialized field must
            // survive the round trip.
            Assert.Equal(JsonUtility.ToJson(fighter), JsonUtility.ToJson(read));
            Assert.StartsWith(Application.persistentDataPath, FleetStorage.Location("T4_Layout"));

            // The T4 file is copied under the courier's file name; Read checks the stored hull and
            // throws InvalidDataException with "Wrong hull.".
            File.Copy(FleetStorage.Location("T4_Layout"), FleetStorage.Location("T2_Courier"));
            Assert.Equal("Wrong hull.", Assert.Throws<InvalidDataException>(() => FleetStorage.Read("T2_Courier")).Message);
            // Save runs validation first and throws with Validate's message for an over-capacity
            // cargo.
            fighter.cargoMass = 1e6f;
            Assert.Equal("Masa cargo depaseste capacitatea.", Assert.Throws<InvalidDataException>(() => FleetStorage.Save(fighter)).Message);
            // An unknown hull id has no storage location and throws.
            Assert.Throws<InvalidDataException>(() => FleetStorage.Location("T9_Nowhere"));
            // The refused save left the earlier file alone, so its cargo still reads 250.
            Assert.Equal(250f, FleetStorage.Read("T4_Layout").cargoMass);
        }
        finally
        {
            // The variable is restored and the folder deleted even when an assertion fails.
            Environment.SetEnvironmentVariable("NOMAD_PERSISTENT_DATA", previous);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    // Hit drains the shield first; what passes it lowers the integrity, softened by armour.
    [Fact]
    public void HitTakesTheShieldBeforeTheIntegrity()
    {
        PlayerLoop.Reset();
        FleetVessel ship = Ship("T4_Layout", "Explorer", Vector3.zero);
        // The Explorer starts with 500 shield and 1000 integrity, and 200 damage leaves 300
        // shield.
        ship.Hit(200);
        Assert.Equal((300f, 1000f), (ship.Shield, ship.Integrity));
        // Worked: 300 of the 400 damage empties the shield, and the remaining 100 comes off
        // integrity unchanged (1000 → 900), so the Explorer has no armour factor.
        ship.Hit(400);
        Assert.Equal((0f, 900f), (ship.Shield, ship.Integrity));

        FleetVessel armoured = Ship("T4_Layout", "Fighter", new Vector3(100, 0, 0));
        // Worked: the Fighter's 500 shield absorbs 500 of 640. The remaining 140 is divided by its
        // armour factor of 1.4, so 100 comes off integrity.
        armoured.Hit(640);
        Assert.Equal(0f, armoured.Shield);
        Assert.Equal(1000f - 140f / 1.4f, armoured.Integrity, 2);
    }

    // A gun shot fired by a ship meets a range target: its shield drops and the target counts the hit.
    [Fact]
    public void ShotLowersTargetAndCountsTheHit()
    {
        PlayerLoop.Reset();
        FleetVessel shooter = Ship("T4_Layout", "Explorer", Vector3.zero);
        // The target stands 70 m ahead and 3 m up, in the line of a forward shot.
        FleetVessel target = Ship("T4_Layout", "Explorer", new Vector3(0, 3, 70));
        RangerRangeTarget marker = target.gameObject.AddComponent<RangerRangeTarget>();
        // Initialize gives the target an "Impact surface" child, checked on the next line.
        marker.Initialize(target);
        Assert.True(target.transform.Find("Impact surface"));
        // Two frames let the new ships and marker run their start-up before the shot.
        Frames(2);
        Assert.Equal(2, shooter.Fire(Vector3.forward));
        // The gun spends one of its 200 rounds.
        Assert.Equal(199, shooter.installed.Find(f => f.mount.id == "WEAPON_P").rounds);
        // Frames are advanced one at a time, at most 30 (0.6 s), until the shot lands.
        for (int i = 0; i < 30 && marker.HitCount == 0; i++) Frames(1);
        Assert.Equal(1, marker.HitCount);
        // The shield falls by about 60, and integrity stays untouched because the shield absorbed
        // everything. The shooter's own shield is unchanged, so the shot did not strike its own
        // ship.
        Assert.InRange(target.Shield, 440f, 440.6f);
        Assert.Equal(1000f, target.Integrity);
        Assert.Equal(500f, shooter.Shield);
    }

    // The mining laser's shots fill the cargo from a deposit up to the ship's capacity, and no further.
    [Fact]
    public void MiningFillsCargoUpToCapacity()
    {
        PlayerLoop.Reset();
        FleetVessel ship = Ship("T2_Courier", "Explorer", Vector3.zero);
        GameObject rock = new GameObject("Deposit");
        // The deposit is an 8 m cube, 30 m ahead and 4 m up, holding 10000.
        rock.transform.position = new Vector3(0, 4, 30);
        rock.AddComponent<BoxCollider>().size = new Vector3(8, 8, 8);
        FleetDeposit deposit = rock.AddComponent<FleetDeposit>();
        deposit.remaining = 10000;
        // Capacity and empty mass are read before mining so the cap and the mass gain can be
        // checked afterwards.
        float capacity = ship.Stats.cargoCapacity, empty = ship.Stats.totalMass;
        // 80 shots with 0.26 s frames give about 20.8 s of game time, enough to fill the cargo.
        for (int i = 0; i < 80; i++)
        {
            ship.Fire(Vector3.forward);
            Frames(1, 0.26f);
        }
        // Cargo stops exactly at capacity, and the deposit loses exactly what the cargo gained.
        Assert.Equal(capacity, ship.Configuration.cargoMass, 1);
        Assert.Equal(10000 - capacity, deposit.remaining, 1);
        Assert.Equal(empty + capacity, ship.Stats.totalMass, 1);
        // The rigidbody mass follows the extra cargo.
        Assert.Equal(ship.Stats.totalMass, ship.Flight.Body.mass, 1);
    }
}
