/*
 * Keeps one persistent session object that creates a Netcode NetworkManager with a Unity transport
 * and then runs either a dedicated server (when launched with -ranger-server) or a client login
 * flow. A client posts its name and password over HTTPS, receives a ticket, and packs protocol
 * tag, name and ticket into the connection payload. It then connects by IPv4 literal or through a
 * DNS lookup. On the server, Approve checks that payload and asks the account server to consume
 * the ticket, and Joined spawns a peer in the lowest free slot. The connectionRequest counter lets
 * Disconnect or a newer attempt discard stale lookup and login results, and an IMGUI panel pauses
 * game input while it is open.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using NomadGame.Fleet;
using Newtonsoft.Json;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace NomadGame.Multiplayer
{
    /// <summary>
    /// Order -120 runs this component's event methods before components left at the default order
    /// of 0.
    /// </summary>
    [DefaultExecutionOrder(-120)]
    public sealed class RangerNetworkSession : MonoBehaviour
    {
        /// <summary>
        /// Also used as the Netcode tick rate in Awake.
        /// </summary>
        public const uint SendRate = 20;
        /// <summary>
        /// Approve refuses a new client once this many clients are connected.
        /// </summary>
        public const int MaximumPlayers = 8;
        /// <summary>
        /// The first payload field must equal this tag exactly, or Approve rejects the join with
        /// the incompatible-version reason.
        /// </summary>
        private const string Protocol = "RANGER-ARENA-4";

        public static RangerNetworkSession Instance { get; private set; }
        public NomadPlayground Game { get; private set; }
        public NetworkManager Manager { get; private set; }
        /// <summary>
        /// ServerOnly is true for a dedicated server (listening as server but not as client);
        /// Update and OnGUI return at once in that case.
        /// </summary>
        public bool Connected => Manager && Manager.IsConnectedClient;
        public bool ServerOnly => Manager && Manager.IsServer && !Manager.IsClient;
        /// <summary>
        /// Failures are reported by setting this status text rather than by throwing, and OnGUI
        /// shows it in the HUD and the panel.
        /// </summary>
        public string Message { get; private set; } = "Offline";
        public string PlayerName { get; private set; } = "pilot";

        private UnityTransport transport;
        private GameObject peerPrefab;
        private string address = "ranger.example";
        private string portText = "7777";
        /// <summary>
        /// inputBeforePanel holds Game.enabled from when the panel opened so ClosePanel can restore
        /// it; rangeHidden tracks whether the range targets are currently hidden for online play;
        /// resolving is true while a DNS lookup is pending.
        /// </summary>
        private bool panel, inputBeforePanel = true, rangeHidden, resolving;
        private bool authBusy, registerForm;
        private string password = "", confirmation = "";
        /// <summary>
        /// Filled from a successful login reply and sent once inside the connection payload; Joined
        /// and Disconnect clear it, so every new connection needs a fresh login.
        /// </summary>
        private string authTicket;
        private RangerAccountServer accounts;
        private RangerTrainingGround training;
        /// <summary>
        /// Generation counter bumped by each DNS lookup, each login request and Disconnect; async
        /// continuations compare their captured value and drop their result when it no longer
        /// matches.
        /// </summary>
        private int connectionRequest;
        private static readonly string[] PresetNames = { "pilot", "wingman", "scout" };
        /// <summary>
        /// Server-side maps from client id to player slot and to approved name; StartServer clears
        /// both and Left removes a client's entries.
        /// </summary>
        private readonly Dictionary<ulong, int> slots = new Dictionary<ulong, int>();
        private readonly Dictionary<ulong, string> names = new Dictionary<ulong, string>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // SubsystemRegistration runs before any scene loads, so a reference left from an
            // earlier editor play session is cleared before Bootstrap checks it.
            Instance = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // Creates the session after the first scene loads unless an instance already exists.
            if (!Instance) new GameObject("Ranger multiplayer").AddComponent<RangerNetworkSession>();
        }

        private void Awake()
        {
            // A second instance destroys itself so only the first NetworkManager stays alive.
            if (Instance)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            DontDestroyOnLoad(gameObject);
            // Keeps frames and networking running while the window is unfocused.
            Application.runInBackground = true;
            Manager = gameObject.AddComponent<NetworkManager>();
            transport = gameObject.AddComponent<UnityTransport>();
            // With scene management off, the server's scene load in Start stays local; with
            // connection approval on, every join goes through Approve.
            Manager.NetworkConfig = new NetworkConfig
            {
                NetworkTransport = transport,
                TickRate = SendRate,
                EnableSceneManagement = false,
                ConnectionApproval = true,
                ProtocolVersion = 4
            };

            // If the prefab is missing, StartServer and Connect both refuse to start.
            peerPrefab = Resources.Load<GameObject>("Networking/RangerPeer");
            if (peerPrefab) Manager.AddNetworkPrefab(peerPrefab);
            Manager.ConnectionApprovalCallback = Approve;
            Manager.OnClientConnectedCallback += Joined;
            Manager.OnClientDisconnectCallback += Left;
            // One-second timeout times six attempts gives a client roughly six seconds to reach
            // the server before giving up.
            transport.ConnectTimeoutMS = 1000;
            transport.MaxConnectAttempts = 6;
            transport.DisconnectTimeoutMS = 10000;
            address = PlayerPrefs.GetString("Ranger.ServerAddress", "ranger.example");
            // A -player argument overrides the stored name, and an invalid name from either source
            // falls back to "pilot".
            PlayerName = Argument("-player") ?? PlayerPrefs.GetString("Ranger.PlayerName", "pilot");
            if (!ValidName(PlayerName)) PlayerName = "pilot";
        }

        /// <summary>
        /// Server path: switch to the server scene, wait a frame, cap the frame rate at 30, and
        /// quit with exit code 1 if the server fails. Client path: wait two frames, then look up
        /// NomadPlayground and apply any -connect address.
        /// </summary>
        private IEnumerator Start()
        {
            if (HasArgument("-ranger-server"))
            {
                if (SceneManager.GetActiveScene().name != "RangerServer")
                    SceneManager.LoadScene("RangerServer");
                // LoadScene completes on the next frame, so this yield lets the scene switch
                // finish before the server starts.
                yield return null;
                Application.targetFrameRate = 30;
                if (!StartServer(ReadPort())) Application.Quit(1);
                yield break;
            }

            yield return null;
            yield return null;
            Game = FindFirstObjectByType<NomadPlayground>();
            string connectAddress = Argument("-connect");
            if (connectAddress != null) address = connectAddress;
            // Only player builds apply the stored fullscreen setting and open the login panel; the
            // editor and batch mode skip both.
            if (!Application.isEditor && !Application.isBatchMode)
            {
                if (PlayerPrefs.GetInt("Ranger.Fullscreen", 1) == 1)
                    Screen.SetResolution(Screen.currentResolution.width, Screen.currentResolution.height, FullScreenMode.FullScreenWindow);
                OpenPanel();
            }
        }

        /// <summary>
        /// Reads the account store path from RANGER_ACCOUNT_STORE, falling back to accounts.json
        /// under persistentDataPath. The auth port comes from RANGER_AUTH_PORT and falls back to
        /// 7781 when it is unset or not an integer. The account server must start before the
        /// transport, and if either fails the account server is disposed and false is returned.
        /// </summary>
        public bool StartServer(ushort port = 7777)
        {
            if (Manager.IsListening || Manager.ShutdownInProgress || !peerPrefab) return false;
            slots.Clear();
            names.Clear();
            string accountPath = System.Environment.GetEnvironmentVariable("RANGER_ACCOUNT_STORE")
                                 ?? System.IO.Path.Combine(Application.persistentDataPath, "accounts.json");
            if (!int.TryParse(System.Environment.GetEnvironmentVariable("RANGER_AUTH_PORT"), out int authPort))
                authPort = 7781;
            try
            {
                accounts = new RangerAccountServer(accountPath);
                accounts.Start(authPort);
            }
            catch (System.Exception)
            {
                Message = "Autentificarea serverului nu a pornit";
                accounts?.Dispose();
                accounts = null;
                return false;
            }

            transport.SetConnectionData("127.0.0.1", port, "0.0.0.0");
            bool started = Manager.StartServer();
            if (!started) { accounts.Dispose(); accounts = null; }
            Message = started ? "Server UDP " + port : "Serverul nu a pornit";
            return started;
        }

        /// <summary>
        /// Always refuses, pointing the user to the login flow instead.
        /// </summary>
        public bool StartHost(ushort port = 7777)
        {
            Message = "Conecteaza-te la server cu nume si parola.";
            return false;
        }

        public bool Connect(string host, ushort port = 7777)
        {
            if (resolving || Manager.IsListening || Manager.ShutdownInProgress || !peerPrefab) return false;
            if (string.IsNullOrEmpty(authTicket)) { Message = "Foloseste Login sau Inregistrare."; return false; }
            host = host?.Trim();
            if (string.IsNullOrEmpty(host) || port == 0) { Message = "Introdu serverul și portul"; return false; }
            bool literal = IPAddress.TryParse(host, out IPAddress address);
            if ((literal && address.AddressFamily != AddressFamily.InterNetwork) ||
                (!literal && System.Uri.CheckHostName(host) != System.UriHostNameType.Dns))
            {
                Message = "Introdu un domeniu sau o adresă IPv4";
                return false;
            }
            // The payload is built before the literal and DNS paths split, so both send the same
            // identity.
            if (!PrepareIdentity()) return false;

            this.address = host;
            PlayerPrefs.SetString("Ranger.ServerAddress", host);
            if (literal) return StartClientAt(host, port);

            resolving = true;
            Message = "Caut serverul " + host;
            // The pre-increment gives this lookup its own generation for ResolveServer to check.
            ResolveServer(host, port, ++connectionRequest);
            return true;
        }

        /// <summary>
        /// Any exception is caught inside because async void gives callers nothing to await. After
        /// the await, !this detects a destroyed component, and a changed counter means a cancel or
        /// newer attempt has taken over, so nothing is touched. The first IPv4 address wins, and a
        /// host with only IPv6 records reports an error.
        /// </summary>
        private async void ResolveServer(string host, ushort port, int request)
        {
            try
            {
                IPAddress[] addresses = await Dns.GetHostAddressesAsync(host);
                if (!this || request != connectionRequest) return;
                resolving = false;
                IPAddress ipv4 = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                if (ipv4 == null) { Message = "Serverul nu are adresă IPv4"; return; }
                StartClientAt(ipv4.ToString(), port);
            }
            catch (System.Exception)
            {
                if (this && request == connectionRequest)
                {
                    resolving = false;
                    Message = "Nu am găsit serverul " + host;
                }
            }
        }

        /// <summary>
        /// The status shows the typed host name rather than the resolved IP. The panel closes only
        /// if the client starts, and the real outcome arrives later through Joined or Left.
        /// </summary>
        private bool StartClientAt(string ip, ushort port)
        {
            transport.SetConnectionData(ip, port);
            Message = "Conectare la " + address + ":" + port;
            bool started = Manager.StartClient();
            if (started) ClosePanel();
            else Message = "Conectarea nu a pornit";
            return started;
        }

        /// <summary>
        /// Bumping the counter makes any pending lookup or login reply discard itself; the ticket
        /// and password fields are cleared before the manager shuts down.
        /// </summary>
        public void Disconnect()
        {
            connectionRequest++;
            resolving = false;
            authBusy = false;
            authTicket = null;
            password = confirmation = "";
            Manager.Shutdown();
            Message = "Offline";
        }

        public bool SetPlayerName(string name)
        {
            // Names cannot change while the manager is listening; the stored value is trimmed.
            if (Manager.IsListening || !ValidName(name?.Trim())) return false;
            PlayerName = name.Trim();
            return true;
        }

        private bool PrepareIdentity()
        {
            PlayerName = PlayerName.Trim();
            if (!ValidName(PlayerName))
            {
                Message = "Nume: 2–24 litere, cifre, punct, - sau _";
                return false;
            }
            // The payload is UTF-8 "tag|name|ticket", which Approve splits on '|'; ValidName keeps
            // '|' out of the name.
            Manager.NetworkConfig.ConnectionData = Encoding.UTF8.GetBytes(Protocol + "|" + PlayerName + "|" + authTicket);
            // The name is saved only when it did not come from -player, so a command-line name
            // never overwrites the stored one.
            if (Argument("-player") == null) PlayerPrefs.SetString("Ranger.PlayerName", PlayerName);
            return true;
        }

        /// <summary>
        /// Accepts 2 to 24 characters from ASCII letters, digits, '_', '-' and '.'. For example
        /// "ace_7" passes, "a" fails on length, and "José" fails on 'é'.
        /// </summary>
        private static bool ValidName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length < 2 || name.Length > 24) return false;
            foreach (char ch in name)
                if (!(ch >= 'a' && ch <= 'z') && !(ch >= 'A' && ch <= 'Z') &&
                    !(ch >= '0' && ch <= '9') && ch != '_' && ch != '-' && ch != '.') return false;
            return true;
        }

        private void Approve(NetworkManager.ConnectionApprovalRequest request,
            NetworkManager.ConnectionApprovalResponse response)
        {
            // A payload over 256 bytes becomes an empty string, which splits into a single field
            // and fails the protocol check.
            string raw = request.Payload.Length <= 256 ? Encoding.UTF8.GetString(request.Payload) : "";
            string[] fields = raw.Split('|');
            bool protocol = fields.Length == 3 && fields[0] == Protocol;
            string name = protocol ? fields[1] : "";
            bool duplicate = false;
            // Duplicates are matched case-insensitively, so "Pilot" is refused while "pilot" is
            // connected.
            foreach (string existing in names.Values)
                if (string.Equals(existing, name, System.StringComparison.OrdinalIgnoreCase)) duplicate = true;
            bool validName = ValidName(name);
            // With eight clients connected, the ninth is refused.
            bool room = Manager.ConnectedClientsIds.Count < MaximumPlayers;
            // Short-circuit order means the ticket is consumed only after every other check
            // passes.
            bool authenticated = protocol && validName && !duplicate && room && accounts != null &&
                                 accounts.ConsumeTicket(name, fields[2]);
            response.Approved = authenticated;
            response.CreatePlayerObject = false;
            response.Pending = false;
            // The first failing check picks the reason; when every check passes except the ticket,
            // the expired-login text is used.
            response.Reason = !protocol ? "Versiune de joc incompatibila"
                : !validName ? "Nume invalid"
                : duplicate ? "Numele este deja conectat"
                : !room ? "Server plin"
                : "Autentificare expirata. Foloseste Login.";
            // The approved name is keyed by client id for Joined to read.
            if (response.Approved) names[request.ClientNetworkId] = name;
        }

        /// <summary>
        /// On the server, a peer is spawned for every connection, and the local PlayerName fills in
        /// for an id without an approved name. The slot is the lowest unused index: with slots {0,
        /// 1, 3} taken, the new client gets 2. The object is spawned before ServerInitialize
        /// receives name and slot.
        /// </summary>
        private void Joined(ulong id)
        {
            if (Manager.IsServer)
            {
                if (!names.ContainsKey(id)) names[id] = PlayerName;
                GameObject peer = Instantiate(peerPrefab);
                RangerNetworkPeer network = peer.GetComponent<RangerNetworkPeer>();
                int slot = 0;
                while (slots.ContainsValue(slot)) slot++;
                slots[id] = slot;
                peer.GetComponent<NetworkObject>().SpawnAsPlayerObject(id);
                network.ServerInitialize(names[id], slot);
            }
            // Once the local client is in, the password fields and the one-use ticket are cleared.
            if (id == Manager.LocalClientId && Manager.IsClient)
            {
                Message = "Online";
                password = confirmation = "";
                authTicket = null;
            }
        }

        private void Left(ulong id)
        {
            if (Manager.IsServer)
            {
                // Freeing the slot and name lets a later client reuse them.
                slots.Remove(id);
                names.Remove(id);
            }
            if (id == Manager.LocalClientId && Manager.IsClient)
                Message = string.IsNullOrEmpty(Manager.DisconnectReason) ? "Deconectat" : Manager.DisconnectReason;
        }

        private void Update()
        {
            // Game is looked up again each frame while missing.
            if (ServerOnly) return;
            if (!Game) Game = FindFirstObjectByType<NomadPlayground>();
            bool online = Manager.IsConnectedClient;
            // Acts only when the online state changes: going online hides the range targets and
            // creates the training ground, and going offline shows the targets and destroys it.
            if (rangeHidden != online && Game)
            {
                RangerSpaceRange range = Game.GetComponent<RangerSpaceRange>();
                if (range) range.SetTargetsVisible(!online);
                rangeHidden = online;
                if (online && !training) training = RangerTrainingGround.Create();
                else if (!online && training) Destroy(training.gameObject);
            }
            if (Keyboard.current != null && Keyboard.current.f11Key.wasPressedThisFrame) ToggleFullscreen();
            // F4 asks the server to return the ship to base, but only while online.
            if (online && Keyboard.current != null && Keyboard.current.f4Key.wasPressedThisFrame)
                LocalPeer?.ReturnToBaseRpc();
            if (Keyboard.current != null && Keyboard.current.f3Key.wasPressedThisFrame)
            {
                if (panel) ClosePanel();
                else OpenPanel();
            }
        }

        /// <summary>
        /// Null until the client is connected and the server has spawned its player object.
        /// </summary>
        public RangerNetworkPeer LocalPeer =>
            Connected && Manager.LocalClient.PlayerObject
                ? Manager.LocalClient.PlayerObject.GetComponent<RangerNetworkPeer>()
                : null;

        public void Notify(string message)
        {
            Message = message;
            if (Game) Game.ShowNotice(message);
        }

        /// <summary>
        /// Returns false, leaving the shot to the caller, when offline, when no game exists, when
        /// the shooter is not the player's flight vessel, or for mining weapons. A missing material
        /// falls back to the turret's laser material. Once the checks pass it returns true even
        /// with no local peer, and then no shot is sent.
        /// </summary>
        public static bool RouteShot(FleetVessel source, Equipment weapon, Vector3 muzzle, Vector3 direction, Material material)
        {
            RangerNetworkSession session = Instance;
            if (!session || !session.Connected || !session.Game || source.gameObject != session.Game.flight.gameObject ||
                weapon.family == "mining") return false;
            if (!material)
            {
                RangerTurret turret = source.GetComponentInChildren<RangerTurret>(true);
                if (turret) material = turret.laserMaterial;
            }
            if (session.LocalPeer) session.LocalPeer.Fire(muzzle, direction, material);
            return true;
        }

        /// <summary>
        /// Entry point for callers that already hold a ticket; it sets the name and ticket and then
        /// follows Connect.
        /// </summary>
        public bool ConnectAuthenticated(string host, ushort port, string name, string ticket)
        {
            if (!SetPlayerName(name) || string.IsNullOrEmpty(ticket)) return false;
            authTicket = ticket;
            return Connect(host, port);
        }

        private IEnumerator Authenticate(bool register)
        {
            if (authBusy || resolving) yield break;
            if (Manager.IsListening) yield break;
            if (!ValidName(PlayerName)) { Message = "Nume: 2-24 litere, cifre, punct, - sau _."; yield break; }
            if (password.Length < 8) { Message = "Parola trebuie sa aiba cel putin 8 caractere."; yield break; }
            if (register && password != confirmation) { Message = "Parolele nu coincid."; yield break; }
            if (!ushort.TryParse(portText, out ushort port) || port == 0) { Message = "Port invalid."; yield break; }

            string baseUrl = Argument("-auth-url") ?? "https://" + address + "/auth/";
            if (!System.Uri.TryCreate(baseUrl, System.UriKind.Absolute, out System.Uri authUri) ||
                (authUri.Scheme != System.Uri.UriSchemeHttps && (!Debug.isDebugBuild || !authUri.IsLoopback)))
            {
                Message = "Autentificarea necesita HTTPS.";
                yield break;
            }
            authBusy = true;
            int requestId = ++connectionRequest;
            Message = register ? "Se creeaza contul..." : "Autentificare...";

            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
            {
                name = PlayerName,
                password
            }));
            using UnityWebRequest request = new UnityWebRequest(baseUrl.TrimEnd('/') + (register ? "/register" : "/login"), UnityWebRequest.kHttpVerbPOST);
            request.uploadHandler = new UploadHandlerRaw(body);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            // The timeout is in seconds.
            request.timeout = 45;
            yield return request.SendWebRequest();
            // Zeroes this copy of the password bytes once the request is done.
            System.Array.Clear(body, 0, body.Length);
            // A cancel or newer attempt changed the counter, so this reply is ignored.
            if (requestId != connectionRequest) { authBusy = false; yield break; }

            RangerAccountServer.Reply reply = null;
            try { reply = JsonConvert.DeserializeObject<RangerAccountServer.Reply>(request.downloadHandler.text); }
            catch (JsonException) { }
            authBusy = false;
            if (request.result != UnityWebRequest.Result.Success || reply == null || !reply.ok)
            {
                // The server's error text is shown whenever it parsed, even on an HTTP failure.
                Message = reply?.error ?? "Autentificare indisponibila. Incearca din nou.";
                yield break;
            }
            PlayerName = reply.name;
            authTicket = reply.ticket;
            Connect(address, port);
        }

        /// <summary>
        /// Windowed mode switches to a fullscreen window at desktop resolution; any other mode
        /// switches to a 1280x720 window. Start reads the stored choice.
        /// </summary>
        private void ToggleFullscreen()
        {
            bool fullscreen = Screen.fullScreenMode == FullScreenMode.Windowed;
            Screen.SetResolution(fullscreen ? Screen.currentResolution.width : 1280,
                fullscreen ? Screen.currentResolution.height : 720,
                fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
            PlayerPrefs.SetInt("Ranger.Fullscreen", fullscreen ? 1 : 0);
        }

        private void OpenPanel()
        {
            // Input state is saved only on the closed-to-open transition, so reopening never
            // overwrites it with false; turn input and throttle are zeroed so the ship stops
            // reacting.
            if (!panel && Game)
            {
                inputBeforePanel = Game.enabled;
                Game.enabled = false;
                Game.flight.turnInput = Vector3.zero;
                Game.flight.SetThrottle(0);
            }
            panel = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private void ClosePanel()
        {
            panel = false;
            password = confirmation = "";
            // Flushes the name and address prefs set during connect.
            PlayerPrefs.Save();
            if (Game)
            {
                Game.enabled = inputBeforePanel;
                // The cursor is locked only when a game exists to take input.
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
        }

        private void OnGUI()
        {
            // Nothing is drawn on a server, in batch mode, or during a photo cruise.
            if (ServerOnly || Application.isBatchMode || (Game && Game.PhotoCruise)) return;
            RangerNetworkPeer self = LocalPeer;
            GUI.Label(new Rect(Screen.width - 350, 120, 340, 25), "F3 · " + PlayerName + " · " + Message);
            if (self)
            {
                GUI.Label(new Rect(Screen.width - 350, 145, 340, 24), "SCUT " + self.Shield.Value + " / 500    VIATA " + self.Health.Value + " / 1000");
                GUI.Label(new Rect(Screen.width - 350, 168, 340, 24), "Eliminari " + self.Kills.Value + "  ·  Pierderi " + self.Deaths.Value);
                GUI.Label(new Rect(Screen.width - 350, 191, 340, 24), "F4 revino la baza  ·  F11 ecran complet");
                // A hit marker shows for 0.18 s of unscaled time after the last confirmed hit.
                if (Time.unscaledTime - self.LastConfirmedHit < 0.18f)
                    GUI.Label(new Rect(Screen.width / 2 - 8, Screen.height / 2 - 14, 24, 28), "×");
                if (self.RespawnAt.Value > 0)
                    GUI.Label(new Rect(Screen.width / 2 - 160, Screen.height / 2 - 30, 320, 60),
                        "Nava distrusa · Reaparitie in " + Mathf.CeilToInt((float)(self.RespawnAt.Value - Manager.ServerTime.Time)) + " s");
            }
            if (!panel) return;
            float width = Mathf.Min(420, Screen.width - 24), height = Connected ? 450 : registerForm ? 530 : 485;
            GUILayout.BeginArea(new Rect((Screen.width - width) / 2, (Screen.height - height) / 2, width, height), GUI.skin.window);
            GUILayout.Label(Connected ? "RANGER · ONLINE" : registerForm ? "RANGER · INREGISTRARE" : "RANGER · LOGIN");
            GUILayout.Label(Message);
            // The login form is shown only while the manager is idle, and its controls are
            // disabled during a lookup, a login or a shutdown. Cancel goes through Disconnect, so
            // the pending result is discarded.
            if (!Manager.IsListening)
            {
                GUI.enabled = !resolving && !authBusy && !Manager.ShutdownInProgress;
                GUILayout.Label("Nume");
                PlayerName = GUILayout.TextField(PlayerName, 24);
                GUILayout.Label("Parola");
                password = GUILayout.PasswordField(password, '*', 128);
                if (registerForm)
                {
                    GUILayout.Label("Confirma parola");
                    confirmation = GUILayout.PasswordField(confirmation, '*', 128);
                }
                GUILayout.Label("Server");
                // 253 is the maximum length of a DNS name, and the port field holds at most five
                // digits.
                address = GUILayout.TextField(address, 253);
                GUILayout.Label("Port");
                portText = GUILayout.TextField(portText, 5);
                if (GUILayout.Button(registerForm ? "Creeaza cont si intra" : "Login")) StartCoroutine(Authenticate(registerForm));
                if (GUILayout.Button(registerForm ? "Am deja cont · Login" : "Cont nou · Inregistrare")) { registerForm = !registerForm; confirmation = ""; Message = ""; }
                GUI.enabled = true;
                if ((resolving || authBusy) && GUILayout.Button("Anuleaza")) Disconnect();
            }
            else
            {
                // While online, lists every spawned peer with its health and marks the local one.
                foreach (NetworkObject item in Manager.SpawnManager.SpawnedObjectsList)
                {
                    RangerNetworkPeer peer;
                    if (item.TryGetComponent(out peer))
                        GUILayout.Label((peer.IsOwner ? "Tu · " : "· ") + peer.DisplayName + "    " + peer.Health.Value + " HP");
                }
                if (GUILayout.Button("Revino la baza · F4")) { self?.ReturnToBaseRpc(); ClosePanel(); }
                if (GUILayout.Button("Deconectare")) Disconnect();
            }

            if (Game)
            {
                GUILayout.Label("Sensibilitate mouse: " + Game.MouseSensitivity.ToString("0.0") + "x");
                // Sensitivity ranges from 0.5 to 2 and is written back only when the slider moved.
                float value = GUILayout.HorizontalSlider(Game.MouseSensitivity, 0.5f, 2f);
                if (!Mathf.Approximately(value, Game.MouseSensitivity)) Game.MouseSensitivity = value;
            }
            if (GUILayout.Button("Ecran complet / Fereastra · F11")) ToggleFullscreen();
            if (GUILayout.Button("Inapoi · F3")) ClosePanel();
            GUILayout.EndArea();
        }

        private static bool HasArgument(string key) =>
            System.Array.IndexOf(System.Environment.GetCommandLineArgs(), key) >= 0;

        /// <summary>
        /// Returns the argument after the key, or null when the key is missing or comes last.
        /// </summary>
        private static string Argument(string key)
        {
            string[] arguments = System.Environment.GetCommandLineArgs();
            int index = System.Array.IndexOf(arguments, key);
            return index >= 0 && index + 1 < arguments.Length ? arguments[index + 1] : null;
        }

        /// <summary>
        /// Falls back to 7777 when -port is missing, unparsable or zero.
        /// </summary>
        private static ushort ReadPort() =>
            ushort.TryParse(Argument("-port"), out ushort port) && port > 0 ? port : (ushort)7777;

        private void OnDestroy()
        {
            accounts?.Dispose();
            // Only the live singleton clears Instance, so a destroyed duplicate leaves it intact.
            if (Instance == this) Instance = null;
        }
    }
}
