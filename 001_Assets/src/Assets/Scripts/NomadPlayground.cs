using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using NomadGame.Fleet;
using NomadGame.Multiplayer;

namespace NomadGame
{
    // Keys. Piloting: W / S throttle up / down (S at zero throttle brakes), Z reverse (held), A / D and the mouse turn
    // (mouse scaled by MouseSensitivity), Space lifts off and climbs (also cancels a landing), Left Ctrl descends,
    // Q / E lateral thrust, Left Shift boost, T lands (again: cancel), G landing gear, P photo cruise,
    // J jump to the next destination, V view, C (held) free look, F leaves the seat once parked.
    // On foot: W / A / S / D walk, mouse look, Left Shift run, Space jump, V view, C (held) free look,
    // F boards the ship at its boarding point or seat.
    // Read elsewhere: right mouse aim, left mouse fire, F2 hangar, F3 online panel, F4 return to base, F11 full screen, N night.

    /// <summary>
    /// The game's controller: piloting, landing, cruise, jump, walking, boarding and views.
    /// </summary>
    public sealed class NomadPlayground : MonoBehaviour
    {
        public Camera view;
        public NomadCameraRig cameraRig;
        public CharacterController player;
        public Transform ship;
        public NomadShipPhysics flight;
        public Transform[] jets = new Transform[0];
        public Transform[] thrusters = new Transform[0];
        public float[] nozzleRadii = new float[0];
        public Transform pilotSeat, boardingPoint, cargoSpawn, ramp, rampFold;
        public NomadLoadingRamp crewRamp;
        public GameObject[] roof = new GameObject[0];
        public string vesselName = "";

        public bool Piloting { get; private set; } = true;
        public bool PhotoCruise => flight && flight.PhotoCruise;
        public bool CompactCockpit => Piloting && cameraRig && !cameraRig.exteriorFlight && !PhotoCruise;
        public bool FreeLook { get; private set; }
        public float LookPitch { get; private set; }
        public Vector3 ShipForward => ship ? ship.forward : Vector3.forward;
        const string SensitivityKey = "Nomad.MouseSensitivity";
        float sensitivity = 1f;
        public float MouseSensitivity
        {
            get => sensitivity;
            set { sensitivity = Mathf.Clamp(value, .5f, 2f); PlayerPrefs.SetFloat(SensitivityKey, sensitivity); }
        }

        NomadSurfaceWalker walker;
        NomadSurfaceWalker Walker => walker ??= new NomadSurfaceWalker(player);
        Vector2 stick;
        string notice = "";
        float noticeUntil;
        GUIStyle panelStyle, noticeStyle;

        void Awake() { sensitivity = Mathf.Clamp(PlayerPrefs.GetFloat(SensitivityKey, 1f), .5f, 2f); }

        void Start()
        {
            Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
            if (flight) flight.SetPiloted(Piloting);
            RefreshBoarding(Piloting);
        }

        /// <summary>Seats the player at the pilot seat, or sets it down on foot at the boarding point.</summary>
        public void RefreshBoarding(bool piloting)
        {
            Piloting = piloting; FreeLook = false; stick = Vector2.zero;
            if (!player) return;
            Transform body = player.transform;
            Walker.Reset(!piloting);
            if (piloting)
            {
                body.SetParent(pilotSeat ? pilotSeat : ship, false);
                body.localPosition = Vector3.zero; body.localRotation = Quaternion.identity;
                LookPitch = 0f;
            }
            else if (ship)
            {
                Transform exit = boardingPoint ? boardingPoint : ship;
                Vector3 up = NomadUniverse.Instance ? NomadUniverse.Instance.Sample(exit.position).up : Vector3.up;
                Vector3 heading = Vector3.ProjectOnPlane(exit.forward, up);
                if (heading.sqrMagnitude < .01f) heading = Vector3.ProjectOnPlane(ship.up, up);
                body.SetParent(null, true);
                body.SetPositionAndRotation(exit.position, Quaternion.LookRotation(heading, up));
            }
            player.enabled = !piloting;
            SetRoof(piloting);
        }

        public void ShowNotice(string text) { notice = text; noticeUntil = Time.unscaledTime + 4f; }

        /// <summary>Back in the pilot seat, piloting, as the online session needs after a reset.</summary>
        public void ResumePilotFromNetwork()
        {
            if (!flight) return;
            flight.SetPiloted(true);
            RefreshBoarding(true);
        }

        void Update()
        {
            Keyboard keys = Keyboard.current; Mouse mouse = Mouse.current;
            if (keys == null || !flight || !player) return;
            FreeLook = keys.cKey.isPressed;
            Vector2 look = Cursor.lockState == CursorLockMode.Locked && mouse != null && !FreeLook
                ? mouse.delta.ReadValue() * sensitivity : Vector2.zero;
            if (keys.vKey.wasPressedThisFrame && cameraRig) { cameraRig.ToggleView(); ShowNotice("Vedere " + cameraRig.ViewName); }
            if (keys.fKey.wasPressedThisFrame) { if (Piloting) Leave(); else Board(); }
            else if (Piloting) Pilot(keys, look);
            else Walk(keys, look);
        }

        static float Axis(KeyControl plus, KeyControl minus) => (plus.isPressed ? 1f : 0f) - (minus.isPressed ? 1f : 0f);

        void Pilot(Keyboard keys, Vector2 look)
        {
            if (keys.tKey.wasPressedThisFrame) Land();
            if (keys.gKey.wasPressedThisFrame && flight.landingGear && !flight.landingGear.ToggleManual(flight))
                ShowNotice("Trenul rămâne coborât aproape de sol.");
            if (keys.pKey.wasPressedThisFrame)
            {
                if (PhotoCruise) flight.StopPhotoCruise();
                else if (!flight.StartPhotoCruise()) ShowNotice("Croaziera foto pornește doar lângă o planetă.");
            }
            if (keys.jKey.wasPressedThisFrame) Jump();
            // The mouse moves a stick that springs back to the centre.
            stick = stick * Mathf.Exp(-6f * Time.deltaTime) + look * .02f;
            stick = new Vector2(Mathf.Clamp(stick.x, -1f, 1f), Mathf.Clamp(stick.y, -1f, 1f));
            if (PhotoCruise) return;
            float up = keys.wKey.isPressed ? 1f : 0f, down = keys.sKey.isPressed ? 1f : 0f;
            flight.SetThrottle(flight.Throttle + (up - down) * .5f * Time.deltaTime);
            if (keys.zKey.isPressed) flight.thrustInput = -1f;
            flight.brake = down > 0f && flight.Throttle <= 0f && !keys.zKey.isPressed;
            flight.verticalInput = Axis(keys.spaceKey, keys.leftCtrlKey);
            flight.lateralInput = Axis(keys.eKey, keys.qKey);
            flight.boostInput = keys.leftShiftKey.isPressed;
            flight.precisionControls = cameraRig && cameraRig.SightActive;
            flight.turnInput = new Vector3(-stick.y, Mathf.Clamp(stick.x + Axis(keys.dKey, keys.aKey), -1f, 1f), 0f);
            if (flight.Landing && (flight.verticalInput > 0f || up > 0f)) { flight.CancelLanding(); ShowNotice("Aterizare anulată."); }
            if (flight.Body.isKinematic && flight.verticalInput > 0f) flight.ResumeFromGround();
            // A landing begun over open ground turns to a landing zone once one comes within reach.
            if (flight.Landing && !flight.LandingTarget && NomadLandingZone.Nearest(flight.Body.position))
            {
                flight.CancelLanding(); flight.BeginLanding();
                if (flight.LandingTarget) ShowNotice("Aterizare pe " + flight.LandingTarget.callsign);
            }
        }

        void Land()
        {
            if (flight.Landing) { flight.CancelLanding(); ShowNotice("Aterizare anulată."); return; }
            if (flight.Body.isKinematic) return;
            flight.BeginLanding();
            // While landing the gear can only come down: lowering it now has it locked before touchdown.
            if (flight.Landing && flight.landingGear) flight.landingGear.ToggleManual(flight);
            ShowNotice(!flight.Landing ? "Aterizarea nu este posibilă aici."
                : flight.LandingTarget ? "Aterizare pe " + flight.LandingTarget.callsign : "Aterizare pe teren");
        }

        void Jump()
        {
            NomadUniverse universe = NomadUniverse.Instance;
            if (!universe || universe.planets == null || universe.planets.Length == 0) return;
            if (RangerNetworkSession.Instance && RangerNetworkSession.Instance.Connected) { ShowNotice("Saltul orbital nu este disponibil online."); return; }
            universe.NextDestination();
            universe.OrbitalJump(flight);
            RefreshBoarding(true);
            ShowNotice("Salt orbital · " + universe.Destination.name);
        }

        void Leave()
        {
            if (!flight.Body.isKinematic || flight.Settling) { ShowNotice("Aterizează înainte de a părăsi scaunul."); return; }
            flight.SetPiloted(false);
            RefreshBoarding(false);
            ShowNotice("Pe jos · F pentru îmbarcare");
        }

        void Board()
        {
            Vector3 at = player.transform.position;
            bool near = (boardingPoint && Vector3.Distance(at, boardingPoint.position) < 3f)
                || (pilotSeat && OnBoard && Vector3.Distance(at, pilotSeat.position) < 4.5f);
            if (!near) { ShowNotice("Mergi la intrarea navei pentru îmbarcare."); return; }
            flight.SetPiloted(true);
            RefreshBoarding(true);
            ShowNotice("La comenzi · Space decolare");
        }

        void Walk(Keyboard keys, Vector2 look)
        {
            Transform body = player.transform;
            Walker.FollowSupport();
            NomadUniverse.Environment environment = NomadUniverse.Instance ? NomadUniverse.Instance.Sample(body.position)
                : new NomadUniverse.Environment { gravity = Vector3.down * 9.81f, up = Vector3.up };
            Quaternion upright = Quaternion.FromToRotation(body.up, environment.up) * body.rotation;
            body.rotation = Quaternion.AngleAxis(look.x * .12f, environment.up) * upright;
            LookPitch = Mathf.Clamp(LookPitch - look.y * .12f, -80f, 80f);
            Vector3 input = new Vector3(Axis(keys.dKey, keys.aKey), 0f, Axis(keys.wKey, keys.sKey));
            if (input.sqrMagnitude > 1f) input.Normalize();
            float speed = keys.leftShiftKey.isPressed ? 5.5f : 2.4f;
            Walker.Move(body.rotation * input * speed, keys.spaceKey.wasPressedThisFrame, environment.gravity.magnitude, Time.deltaTime);
            // The roof is lifted off while the player walks on board.
            SetRoof(!OnBoard);
        }

        bool OnBoard => Walker.Support && ship && Walker.Support.IsChildOf(ship);

        void SetRoof(bool shown)
        {
            if (roof == null) return;
            foreach (GameObject part in roof)
                if (part && part.activeSelf != shown) part.SetActive(shown);
        }

        void OnGUI()
        {
            // Hidden during photo cruise; the panel also in the compact cockpit and while aiming.
            if (PhotoCruise) return;
            if (Time.unscaledTime < noticeUntil)
            {
                noticeStyle ??= new GUIStyle(GUI.skin.label) { fontSize = 16, alignment = TextAnchor.MiddleCenter };
                GUI.Label(new Rect(Screen.width / 2f - 320f, Screen.height - 120f, 640f, 30f), notice, noticeStyle);
            }
            if (!flight || !flight.Body || CompactCockpit || (cameraRig && cameraRig.SightActive)) return;
            panelStyle ??= new GUIStyle(GUI.skin.label) { fontSize = 14 };
            float y = 26f;
            void Line(string text) { GUI.Label(new Rect(32f, y, 290f, 22f), text, panelStyle); y += 21f; }
            GUI.Box(new Rect(20f, 20f, 310f, 172f), GUIContent.none);
            Line(vesselName);
            Line($"VITEZĂ {flight.Speed:0} / {flight.SpeedLimit:0} m/s   TRACȚIUNE {flight.Throttle * 100f:0}%");
            Line($"{flight.PlanetName.ToUpperInvariant()}   SOL {flight.HeightAboveGround:0} m");
            Line((flight.SpaceCoast ? "SPAȚIU" : flight.ApproachMode ? "APROPIERE" : "ATMOSFERĂ")
                + (flight.Landing ? "   ATERIZARE " + (flight.LandingTarget ? flight.LandingTarget.callsign : "TEREN")
                : flight.Body.isKinematic ? "   LA SOL" : ""));
            Line((flight.landingGear ? "TREN " + flight.landingGear.Indicator + "   " : "") + (cameraRig ? "VEDERE " + cameraRig.ViewName : ""));
            FleetVessel vessel = flight.GetComponent<FleetVessel>();
            if (!vessel) return;
            Line($"ENERGIE {vessel.Charge:0}   TEMPERATURĂ {vessel.Temperature:0}");
            Line($"SCUT {vessel.Shield:0}   INTEGRITATE {vessel.Integrity:0}");
        }
    }
}
