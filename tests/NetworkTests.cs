// Online play through the game's own code on the Netcode stand-in: a dedicated server session and bare client managers in this
// process over loopback (approval, spawn, state sync, combat, ReturnToBaseRpc), and server + two clients as player processes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using NomadGame.Multiplayer;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Nomad.Tests
{
    /// <summary>
    /// Sharing the "Engine" collection keeps these tests in sequence; as an IDisposable, xUnit
    /// calls Dispose after each test.
    /// </summary>
    [Collection("Engine")]
    public class NetworkTests : IDisposable
    {
        /// <summary>
        /// Approval expects Protocol as the first field of the connection payload; all accounts use
        /// Password.
        /// </summary>
        const string Protocol = "RANGER-ARENA-4", Password = "correct-horse";
        /// <summary>
        /// Reflection reaches the non-public PublishRpc so the test can send an owner's state the
        /// way the owner does.
        /// </summary>
        static readonly MethodInfo Publish = typeof(RangerNetworkPeer).GetMethod("PublishRpc", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Each test instance gets its own folder for the account store and persistent data.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "nomad-net-" + Guid.NewGuid().ToString("N"));
        readonly int port = FreePort(), authPort = FreePort();
        readonly RangerNetworkSession session;
        /// <summary>
        /// Holds the last sequence sent for each peer, so every publish carries a higher sequence
        /// than the one before.
        /// </summary>
        readonly Dictionary<RangerNetworkPeer, uint> sequences = new Dictionary<RangerNetworkPeer, uint>();
        /// <summary>
        /// The shot id is pre-incremented in Fire, so the first shot sent is 1.
        /// </summary>
        uint shots;

        /// <summary>
        /// The environment variables are set before the session is created and started, so this
        /// test's server uses its own auth port and account file. Ticket then reaches that account
        /// service on authPort.
        /// </summary>
        public NetworkTests()
        {
            PlayerLoop.Reset();
            Environment.SetEnvironmentVariable("RANGER_AUTH_PORT", authPort.ToString());
            Environment.SetEnvironmentVariable("RANGER_ACCOUNT_STORE", Path.Combine(folder, "accounts.json"));
            Environment.SetEnvironmentVariable("NOMAD_PERSISTENT_DATA", folder);
            session = new GameObject("Ranger multiplayer").AddComponent<RangerNetworkSession>();
            // If starting fails, the assertion shows the session's message.
            Assert.True(session.StartServer((ushort)port), session.Message);
        }

        public void Dispose()
        {
            // Resets the loop after each test and clears the two auth variables set by the
            // constructor.
            PlayerLoop.Reset();
            Environment.SetEnvironmentVariable("RANGER_AUTH_PORT", null);
            Environment.SetEnvironmentVariable("RANGER_ACCOUNT_STORE", null);
        }

        internal static int FreePort()
        {
            // Binding to port 0 makes the operating system choose a free loopback port, which is
            // released straight away so the server can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int free = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return free;
        }

        // Frames (of dt seconds of game time) until done, within a bound of real time; each frame may first act.
        static bool Pump(Func<bool> done, float dt = .05f, double seconds = 20, Action each = null)
        {
            // Game time advances by dt per frame regardless of wall time, while the stopwatch caps
            // real time. The action runs before each frame and done is checked after it; a timeout
            // returns false so the caller's Assert.True fails.
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                each?.Invoke();
                PlayerLoop.Frame(dt);
                if (done()) return true;
                Thread.Sleep(2);
            }
            return false;
        }

        string Ticket(string name)
        {
            // Posts name and password as JSON and blocks on Result for the reply.
            using var http = new HttpClient();
            string body = JsonConvert.SerializeObject(new { name, password = Password });
            RangerAccountServer.Reply Post(string route) => JsonConvert.DeserializeObject<RangerAccountServer.Reply>(http.PostAsync("http://127.0.0.1:" + authPort + "/auth/" + route,
                new StringContent(body, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);
            var reply = Post("register");
            // Registration is tried first, and login follows when it does not return ok.
            if (reply?.ok != true) reply = Post("login");
            Assert.True(reply.ok, reply.error);
            return reply.ticket;
        }

        // A bare client NetworkManager configured as the session configures its own.
        NetworkManager Client(string payload)
        {
            // The payload becomes the connection data the server's approval reads, in the form
            // Protocol|name|ticket.
            var holder = new GameObject("Test client");
            var manager = holder.AddComponent<NetworkManager>();
            var transport = holder.AddComponent<UnityTransport>();
            // Tick rate, scene management, approval and protocol version 4 are set here the same
            // way for the test client.
            manager.NetworkConfig = new NetworkConfig
            {
                NetworkTransport = transport, TickRate = RangerNetworkSession.SendRate, EnableSceneManagement = false,
                ConnectionApproval = true, ProtocolVersion = 4, ConnectionData = Encoding.UTF8.GetBytes(payload)
            };
            // Registering the peer prefab lets the client instantiate the player objects the
            // server spawns.
            manager.AddNetworkPrefab(Resources.Load<GameObject>("Networking/RangerPeer"));
            transport.SetConnectionData("127.0.0.1", (ushort)port);
            // StartClient only starts the client; whether the server approves is seen later
            // through Pump.
            Assert.True(manager.StartClient());
            return manager;
        }

        string Refusal(string payload)
        {
            var manager = Client(payload);
            // A refused client stops listening; the reason the server gave is then in
            // DisconnectReason.
            Assert.True(Pump(() => !manager.IsListening));
            Assert.False(manager.IsConnectedClient);
            return manager.DisconnectReason;
        }

        // Connected, spawned and initialized by the server.
        (NetworkManager manager, RangerNetworkPeer peer) Join(string name, string ticket = null)
        {
            // Without a ticket, a fresh one is fetched for the name.
            var manager = Client(Protocol + "|" + name + "|" + (ticket ?? Ticket(name)));
            // Ready means the local player object exists and the server has initialized it, which
            // shows as a ResetRevision above 0. The failure message dumps the connection state.
            Assert.True(Pump(() => manager.LocalClient.PlayerObject && Own(manager).ResetRevision.Value > 0), $"no player object for {name}: listening {manager.IsListening} connected {manager.IsConnectedClient} id {manager.LocalClientId} objects {manager.SpawnManager.SpawnedObjectsList.Count} server clients {session.Manager.ConnectedClientsIds.Count}");
            return (manager, Own(manager));
        }

        /// <summary>
        /// Returns null until the player object has been spawned locally, using Unity's bool
        /// conversion.
        /// </summary>
        static RangerNetworkPeer Own(NetworkManager manager) =>
            manager.LocalClient.PlayerObject ? manager.LocalClient.PlayerObject.GetComponent<RangerNetworkPeer>() : null;

        /// <summary>
        /// Finds this client's replica of another client's peer by owner id; it is null once that
        /// peer is gone.
        /// </summary>
        static RangerNetworkPeer Copy(NetworkManager manager, ulong owner) =>
            manager.SpawnManager.SpawnedObjectsList.Select(o => o.GetComponent<RangerNetworkPeer>()).FirstOrDefault(p => p.OwnerClientId == owner);

        // The owner publishes its flight: first the pose the server reset it to (the server waits for it), then the wanted one.
        void Fly(RangerNetworkPeer own, Vector3 offsetFromBase)
        {
            // The first pass re-sends the unchanged pose; the second moves the ship to the base
            // plus offset, level.
            foreach (bool reset in new[] { true, false })
            {
                RangerFlightState state = own.State.Value;
                if (!reset)
                {
                    Vector3 at = RangerTrainingGround.BasePosition + offsetFromBase;
                    state.X = at.x; state.Y = at.y; state.Z = at.z;
                    state.Rotation = Quaternion.identity;
                }
                // A new peer reads 0 here, so the first Fly on a peer sends sequences 1 and 2.
                sequences.TryGetValue(own, out uint sequence);
                state.Sequence = sequences[own] = sequence + 1;
                // The state is published every frame until the replicated State shows this
                // sequence, which means the server took it.
                Assert.True(Pump(() => own.State.Value.Sequence == state.Sequence, each: () => Publish.Invoke(own, new object[] { state })));
            }
        }

        /// <summary>
        /// Aims from 20 m ahead of the shooter toward the target's origin. Worked: shooter at
        /// (0,100,0) and target at (0,100,150) give (0,0,130), which normalizes to forward.
        /// </summary>
        void Fire(RangerNetworkPeer own, RangerNetworkPeer target) =>
            own.FireRpc(new Vector3(0, 5, 20), (RangerTrainingGround.Absolute(target.State.Value) - RangerTrainingGround.Absolute(own.State.Value) - new Vector3(0, 0, 20)).normalized, ++shots);

        void Wait(double seconds)
        {
            // Waits on server time, in 0.1 s frames, not on wall time.
            double until = session.Manager.ServerTime.Time + seconds;
            Assert.True(Pump(() => session.Manager.ServerTime.Time >= until, .1f));
        }

        [Fact]
        public void ApprovalRefusesWithItsReason()
        {
            // Refusals cover an older protocol, a name with an invalid character, and an empty or
            // unknown ticket.
            Assert.Equal("Versiune de joc incompatibila", Refusal("RANGER-ARENA-3|ace|x"));
            Assert.Equal("Nume invalid", Refusal(Protocol + "|a!|x"));
            Assert.Equal("Autentificare expirata. Foloseste Login.", Refusal(Protocol + "|ace|"));
            Assert.Equal("Autentificare expirata. Foloseste Login.", Refusal(Protocol + "|ace|not-a-ticket"));
            string ticket = Ticket("ace");
            var (ace, _) = Join("ace", ticket);
            // Name matching ignores case: "ACE" is refused while ace is connected, even with a
            // fresh ticket.
            Assert.Equal("Numele este deja conectat", Refusal(Protocol + "|ACE|" + Ticket("ace")));
            ace.Shutdown();
            // Waits until the server has dropped ace's connection and spawned objects.
            Assert.True(Pump(() => session.Manager.ConnectedClientsIds.Count == 0 && !session.Manager.SpawnManager.SpawnedObjectsList.Any()));
            // The ticket that ace already used to join is refused afterwards with the expired
            // message.
            Assert.Equal("Autentificare expirata. Foloseste Login.", Refusal(Protocol + "|ace|" + ticket));
            // Fills the server to MaximumPlayers; the next join is refused as full.
            for (int i = 0; i < RangerNetworkSession.MaximumPlayers; i++) Join("pilot" + i);
            Assert.Equal("Server plin", Refusal(Protocol + "|late|" + Ticket("late")));
        }

        [Fact]
        public void OwnersPublishedStateReachesTheOtherClient()
        {
            var (ace, own) = Join("ace");
            var (bob, _) = Join("bob");
            Assert.Equal("ace", Copy(bob, ace.LocalClientId).DisplayName);
            // Bob's client holds two peers, its own and ace's.
            Assert.Equal(2, bob.SpawnManager.SpawnedObjectsList.Count);
            Fly(own, new Vector3(12, 230, 40));
            RangerNetworkPeer seen = Copy(bob, ace.LocalClientId);
            // Waits until bob's replica carries ace's latest sequence; Y is then base + 230.
            Assert.True(Pump(() => seen.State.Value.Sequence == own.State.Value.Sequence));
            Assert.Equal(RangerTrainingGround.BasePosition.y + 230, (float)seen.State.Value.Y, 2);
            var (cid, _) = Join("cid");
            // A client joining later gets ace's current state immediately.
            Assert.Equal(own.State.Value, Copy(cid, ace.LocalClientId).State.Value);
            bob.Shutdown();
            // After bob leaves, his peer disappears from both remaining clients.
            Assert.True(Pump(() => Copy(ace, bob.LocalClientId) == null && Copy(cid, bob.LocalClientId) == null));
        }

        [Fact]
        public void ArenaHitsTakeShieldThenHullThenKillAndRespawn()
        {
            var (ace, shooter) = Join("ace");
            var (bob, target) = Join("bob");
            // Both ships are 100 m up, above the 50 m floor, and 150 m apart along z.
            Fly(shooter, new Vector3(0, 100, 0));
            Fly(target, new Vector3(0, 100, 150));
            Wait(4.5);
            // Damage comes in stages: first the shield while health stays 1000, then health once
            // the shield is at 0, then a death.
            Assert.True(Pump(() => target.Shield.Value < 500, .1f, each: () => Fire(shooter, target)));
            Assert.Equal(1000, target.Health.Value);
            Assert.True(Pump(() => target.Health.Value < 1000, .1f, each: () => Fire(shooter, target)));
            Assert.Equal(0, target.Shield.Value);
            Assert.True(Pump(() => target.Deaths.Value == 1, .1f, each: () => Fire(shooter, target)));
            // Both times are read at the death so the respawn delay can be measured: 3 to 4 s.
            double respawnAt = target.RespawnAt.Value, diedAt = session.Manager.ServerTime.Time;
            Assert.False(target.Alive);
            Assert.True(Pump(() => shooter.Kills.Value == 1));
            // Ace's replica of bob shows 0 health.
            Assert.Equal(0, Copy(ace, bob.LocalClientId).Health.Value);
            Assert.InRange(respawnAt - diedAt, 3, 4.01);
            // Bob is alive again only once server time reaches RespawnAt, with a full shield,
            // RespawnAt cleared to 0 and the height of spawn slot 1.
            Assert.True(Pump(() => target.Alive, .1f));
            Assert.True(session.Manager.ServerTime.Time >= respawnAt);
            Assert.Equal(500, target.Shield.Value);
            Assert.Equal(0d, target.RespawnAt.Value);
            Assert.Equal(RangerTrainingGround.Spawn(1).Y, target.State.Value.Y);
        }

        [Fact]
        public void FireBelowTheCombatFloorIsRefusedAndShieldsRegenerateOutOfCombat()
        {
            var (_, shooter) = Join("ace");
            var (_, target) = Join("bob");
            // The shooter is at 40 m, below the 50 m floor; the target is at 60 m.
            Fly(shooter, new Vector3(0, 40, 0));
            Fly(target, new Vector3(0, 60, 150));
            Wait(4.5);
            // Fire returns true locally, but the server refuses the shot and the safe-zone message
            // appears in session.Message; the target's shield then holds at 500 for 1.5 s of
            // shooting.
            Assert.True(shooter.Fire(Vector3.zero, Vector3.forward, null));
            Assert.Equal("Baza este zona sigura. Urca peste 50 m pentru lupta.", session.Message);
            Assert.False(Pump(() => target.Shield.Value < 500, .1f, 1.5, () => Fire(shooter, target)));
            // At 55 m the shooter is above the floor, and its shots land.
            Fly(shooter, new Vector3(0, 55, 0));
            Assert.True(Pump(() => target.Shield.Value < 500, .1f, each: () => Fire(shooter, target)));
            double hitAt = session.Manager.ServerTime.Time;
            Assert.True(Pump(() => target.Shield.Value == 500, .1f));
            // The shield is full again only more than 8 s after the hit.
            Assert.True(session.Manager.ServerTime.Time - hitAt > 8);
        }

        [Fact]
        public void ReturnToBaseWaitsAfterAResetAndAfterCombat()
        {
            var (_, own) = Join("ace");
            var (_, other) = Join("bob");
            // The first return right after joining is accepted and raises ResetRevision by one; an
            // immediate second one is refused with the wait message.
            uint revision = own.ResetRevision.Value;
            own.ReturnToBaseRpc();
            Assert.True(Pump(() => own.ResetRevision.Value == revision + 1));
            own.ReturnToBaseRpc();
            Assert.True(Pump(() => session.Message == "Asteapta cateva secunde inainte de un nou reset."));
            // After 10.5 s the wait is over, but one shot and 1 s later the return is refused with
            // the no-combat message, and the revision stays unchanged.
            Wait(10.5);
            Fly(own, new Vector3(0, 100, 0));
            Fly(other, new Vector3(0, 100, 150));
            Fire(own, other);
            Wait(1);
            own.ReturnToBaseRpc();
            Assert.True(Pump(() => session.Message == "Poti reveni la baza dupa 10 secunde fara lupta."));
            Assert.Equal(revision + 1, own.ResetRevision.Value);
        }

        // A player process; typed commands on its stdin, "screen" answered on its stdout up to "---".
        sealed class Player : IDisposable
        {
            readonly Process process;
            /// <summary>
            /// Output lines arrive on a reader thread, so every access locks the list.
            /// </summary>
            readonly List<string> lines = new List<string>();
            public Player(string folder, string arguments, params (string, string)[] environment)
            {
                // Uses DOTNET_HOST_PATH when it is set, otherwise dotnet from the path, and runs
                // NomadPlayer.dll from the test output folder.
                string dotnet = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";
                var start = new ProcessStartInfo(dotnet, "\"" + Path.Combine(AppContext.BaseDirectory, "NomadPlayer.dll") + "\" " + arguments)
                { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory };
                // Each process gets its own persistent data folder; the pairs passed in are
                // applied after it.
                start.Environment["NOMAD_PERSISTENT_DATA"] = Path.Combine(folder, Guid.NewGuid().ToString("N"));
                foreach (var (key, value) in environment) start.Environment[key] = value;
                process = Process.Start(start);
                process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
                // Standard error is read and discarded so the redirected pipe keeps draining.
                process.ErrorDataReceived += (_, e) => { };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }
            public void Type(params string[] commands) { foreach (string c in commands) process.StandardInput.WriteLine(c); process.StandardInput.Flush(); }
            public string[] Screen()
            {
                // Remembers the line count before asking, so only this request's answer is read.
                // It waits up to 10 s for "---" and returns the lines before it, or an empty
                // array.
                int from; lock (lines) from = lines.Count;
                Type("screen");
                for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < 10; Thread.Sleep(50))
                    lock (lines) { int end = lines.IndexOf("---", from); if (end >= 0) return lines.GetRange(from, end - from).ToArray(); }
                return Array.Empty<string>();
            }
            public bool Shows(Func<string[], bool> test, double seconds = 30)
            {
                // Asks for a fresh screen every 0.3 s until the test passes or time runs out.
                for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < seconds; Thread.Sleep(300)) if (test(Screen())) return true;
                return false;
            }
            public void Dispose()
            {
                // Asks the process to quit, waits 3 s, then kills the whole process tree; errors
                // are ignored since the process may already be gone.
                try { if (!process.HasExited) { Type("quit"); if (!process.WaitForExit(3000)) process.Kill(true); } } catch (Exception) { }
                process.Dispose();
            }
        }


        // Two player clients: register, connect (slot 0, then slot 1 beside it), see the other's name tag when looking
        // aside (C + mouse), F4's rule notice, a used name refused with its reason, a client quitting removes its ship.
        [Fact]
        public void ServerAndTwoClientProcessesPlayTogether()
        {
            PlayerLoop.Reset();
            int game = FreePort(), auth = FreePort();
            // The server process gets its own game port, auth port and account file.
            using var server = new Player(folder, "-batchmode -ranger-server -port " + game, ("RANGER_AUTH_PORT", auth.ToString()), ("RANGER_ACCOUNT_STORE", Path.Combine(folder, "server.json")));
            string client = "-connect 127.0.0.1 -auth-url http://127.0.0.1:" + auth + "/auth/ -player ";
            using var one = new Player(folder, client + "pilot1");
            using var two = new Player(folder, client + "pilot2");
            foreach (Player p in new[] { one, two })
            {
                Assert.True(p.Shows(s => s.Contains("Cont nou · Inregistrare")));
                // Enters the port and password, opens registration, waits 0.3 s for the form,
                // confirms the password and creates the account.
                p.Type("type Port " + game, "type Parola " + Password, "click Cont nou · Inregistrare", "wait 0.3", "type \"Confirma parola\" " + Password, "click Creeaza cont si intra");
                // The HUD line with a full shield and full health shows the player is connected
                // and spawned.
                Assert.True(p.Shows(s => s.Contains("SCUT 500 / 500    VIATA 1000 / 1000")));
            }
            // Holding C and moving the mouse 300 to one side turns the view aside until the other
            // pilot's name tag is on screen.
            one.Type("hold c", "move 300 0");
            Assert.True(one.Shows(s => s.Contains("pilot2")));
            two.Type("hold c", "move -300 0");
            Assert.True(two.Shows(s => s.Contains("pilot1")));
            // F4 twice, 0.5 s apart: the second return is refused, and the screen's first line
            // ends with the wait message.
            two.Type("release c", "key f4", "wait 0.5", "key f4");
            Assert.True(two.Shows(s => s.FirstOrDefault("").EndsWith("Asteapta cateva secunde inainte de un nou reset.")));
            using (var again = new Player(folder, client + "pilot1"))
            {
                Assert.True(again.Shows(s => s.Contains("Cont nou · Inregistrare")));
                again.Type("type Port " + game, "type Parola " + Password, "click Login");
                // Logging in as pilot1 while pilot1 is connected shows the name-in-use refusal on
                // the first line.
                Assert.True(again.Shows(s => s.FirstOrDefault() == "F3 · pilot1 · Numele este deja conectat"));
            }
            two.Type("quit");
            // Once pilot2 quits, the first client's screen no longer shows that name.
            Assert.True(one.Shows(s => s.Contains("SCUT 500 / 500    VIATA 1000 / 1000") && !s.Contains("pilot2")));
        }
    }
}
