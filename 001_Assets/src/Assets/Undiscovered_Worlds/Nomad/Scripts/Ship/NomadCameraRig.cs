/*
 * Positions and orients a detached camera each frame, choosing among walking first- and
 * third-person views, a cockpit view and an exterior flight view from the game's state. LateUpdate
 * turns mouse input into orbit offsets and widens the field of view with flight speed. Near a
 * landing path it blends toward a framing around the pad, and while the right button is held it
 * blends toward a turret sight. A sphere cast pulls the camera in front of obstacles other than
 * the player and the ship. ScrollZoom changes follow distances or internal zoom, and ShiftOrigin
 * keeps the cached landing point aligned.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using NomadGame.Multiplayer;
using UnityEngine.Rendering;

namespace NomadGame
{
    /// <summary>
    /// Execution order 100 runs this LateUpdate after scripts at the default order 0, so it reads
    /// ship and player poses after those scripts have updated them.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class NomadCameraRig : MonoBehaviour
    {
        public NomadPlayground game;
        public Camera view;
        
        public Transform characterVisual;
        public bool thirdPerson = true;
        public bool exteriorFlight = true;
        public float walkingDistance = 3.4f;
        public float flightDistance = 24f;
        public float maxFlightDistance = 65f;
        public float entryOrbitYaw = 30f;
        /// <summary>
        /// Orbit offsets in degrees on top of the base view. While free-looking, yaw wraps to
        /// [-180, 180) and pitch is clamped to ±75; otherwise both ease back to zero.
        /// </summary>
        public float orbitYaw, orbitPitch;
        public float targetHeight = 3.5f;
        /// <summary>
        /// Used as the cockpit field of view only when greater than zero; otherwise the camera's
        /// starting field of view applies.
        /// </summary>
        public float cockpitFov;
        public bool hasTurretSight;

        Renderer[] characterRenderers;
        bool wasPiloting;
        /// <summary>
        /// SpeedBlend and BoostBlend are eased 0..1 factors driven by SpaceCoast flight speed. They
        /// widen the field of view and lengthen the exterior follow distance.
        /// </summary>
        public float SpeedBlend { get; private set; }
        public float BoostBlend { get; private set; }
        /// <summary>
        /// cockpitZoom and walkingZoom are 0..1 scroll zoom levels for the internal views.
        /// displayedZoom eases toward whichever one is active.
        /// </summary>
        float defaultFov, defaultNear, cockpitZoom, walkingZoom, displayedZoom;
        /// <summary>
        /// landingBlend weights the landing framing from 0 to 1; landingYaw is a fixed yaw picked
        /// when tracking starts.
        /// </summary>
        float landingBlend, landingYaw;
        /// <summary>
        /// The up default gives the surface slerp a valid target before any landing has been
        /// tracked.
        /// </summary>
        Vector3 landingPoint, landingNormal = Vector3.up;
        bool trackingLanding;
        float sightBlend;
        /// <summary>
        /// Viewport centre. With the sight fully blended, the camera aims so that ForwardSightPoint
        /// projects here.
        /// </summary>
        public static readonly Vector2 SightViewport = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// Preallocated buffer for the non-allocating raycast in ForwardSightPoint; hits beyond 32
        /// are not reported.
        /// </summary>
        readonly RaycastHit[] sightHits = new RaycastHit[32];
        /// <summary>
        /// Moves the cached landing point by -offset. During the post-landing hold the point is not
        /// refreshed from flight data, so without this it would drift from shifted geometry.
        /// </summary>
        public void ShiftOrigin(Vector3 offset) { landingPoint -= offset; }

        public bool SightActive => hasTurretSight && game && game.enabled && game.Piloting && !game.PhotoCruise && !game.FreeLook &&
                                   Cursor.lockState == CursorLockMode.Locked && Mouse.current != null && Mouse.current.rightButton.isPressed;

        public string ViewName => SightActive ? "OCHIRE" : !game.Piloting ? (thirdPerson ? "THIRD PERSON" : "FIRST PERSON") : (exteriorFlight ? "EXTERIOR" : "COCKPIT");

        void Start()
        {
            // Cached so speed widening, zoom and near-plane changes always start from the camera's
            // authored values.
            defaultFov = view.fieldOfView; defaultNear = view.nearClipPlane;
            // Detaching keeps the world pose, so later world-space placement is not affected by
            // any parent's motion or scale.
            view.transform.SetParent(null, true); view.transform.localScale = Vector3.one;
            // Includes inactive children. With no character visual, an empty array leaves the
            // shadow loop doing nothing.
            characterRenderers = characterVisual ? characterVisual.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
        }

        public void ToggleView() { if (game.Piloting) exteriorFlight = !exteriorFlight; else thirdPerson = !thirdPerson; orbitYaw = orbitPitch = 0; }

        void LateUpdate()
        {
            if (!game || !view) return;
            // Entering or leaving the pilot seat resets orbit. Exterior flight starts at
            // entryOrbitYaw (30 by default), so the ship is first seen from an angle.
            if (wasPiloting != game.Piloting) { orbitYaw = game.Piloting && exteriorFlight ? entryOrbitYaw : 0; orbitPitch = 0; wasPiloting = game.Piloting; }

            bool locked = Cursor.lockState == CursorLockMode.Locked;
            Mouse mouse = Mouse.current;
            bool sight = SightActive;
            // Mouse delta is scaled to degrees and yaw is wrapped, e.g. 170 + 20 gives Repeat(370,
            // 360) - 180 = -170. Without free look, orbit decays by the frame-rate independent
            // factor 1 - e^(-9·dt), about 14% per frame at 60 fps.
            if (locked && mouse != null && (game.FreeLook || game.PhotoCruise))
            {
                Vector2 d = mouse.delta.ReadValue() * 0.12f;
                orbitYaw = Mathf.Repeat(orbitYaw + d.x + 180f, 360f) - 180f;
                orbitPitch = Mathf.Clamp(orbitPitch - d.y, -75, 75);
            }
            else { float s = 1f - Mathf.Exp(-9 * Time.deltaTime); orbitYaw = Mathf.LerpAngle(orbitYaw, 0, s); orbitPitch = Mathf.Lerp(orbitPitch, 0, s); }
            // In exterior flight the sight eases in or out over about 0.22 s of unscaled time, so
            // Time.timeScale does not slow it; in every other view it snaps.
            sightBlend = game.Piloting && exteriorFlight && !game.PhotoCruise
                ? Mathf.MoveTowards(sightBlend, sight ? 1 : 0, Time.unscaledDeltaTime * 4.5f)
                : sight ? 1 : 0;

            bool external = game.Piloting ? exteriorFlight : thirdPerson;
            // While sighting, scroll and middle click are ignored. A middle click recentres the
            // orbit and clears the current internal zoom.
            if (locked && mouse != null && !sight)
            {
                float ticks = mouse.scroll.ReadValue().y;
                if (ticks != 0) ScrollZoom(ticks, external);
                if (mouse.middleButton.wasPressedThisFrame)
                {
                    orbitYaw = orbitPitch = 0; if (!external) { if (game.Piloting) cockpitZoom = 0; else walkingZoom = 0; }
                }
            }
            float fov = game.Piloting && !external && cockpitFov > 0 ? cockpitFov : defaultFov;
            // Speed counts only in SpaceCoast flight outside photo cruise, sight and free look;
            // elsewhere a 0 lets both blends ease back.
            float flightSpeed = game.Piloting && game.flight && game.flight.SpaceCoast && !game.PhotoCruise && !sight && !game.FreeLook ? game.flight.Speed : 0;
            // Speeds 1..55 map to SpeedBlend and 55..110 to BoostBlend. For example, at speed 82.5
            // SpeedBlend targets 1 and BoostBlend targets SmoothStep at 0.5, which is 0.5.
            SpeedBlend = Mathf.MoveTowards(SpeedBlend, Mathf.SmoothStep(0, 1, Mathf.InverseLerp(1, 55, flightSpeed)), Time.deltaTime * 2.5f);
            BoostBlend = Mathf.MoveTowards(BoostBlend, Mathf.SmoothStep(0, 1, Mathf.InverseLerp(55, 110, flightSpeed)), Time.deltaTime * 1.8f);
            // At full blends the field of view widens by 12 degrees in external views and by 8
            // inside.
            fov += SpeedBlend * (external ? 3f : 2f) + BoostBlend * (external ? 9f : 6f);
            float zoom = game.Piloting ? cockpitZoom : walkingZoom;
            displayedZoom = external ? 0 : Mathf.Lerp(displayedZoom, zoom, 1 - Mathf.Exp(-18 * Time.unscaledDeltaTime));
            // At full zoom the field of view becomes min(30, fov); at half zoom 60 degrees becomes
            // 45. External views force zoom to 0.
            view.fieldOfView = Mathf.Lerp(fov, Mathf.Min(30, fov), displayedZoom);
            if (characterVisual) characterVisual.gameObject.SetActive(!game.Piloting);

            bool landingCamCandidate = game.Piloting && exteriorFlight && game.flight;
            bool landingCam = landingCamCandidate && !sight && game.flight.HasLandingPath;
            if (landingCam && !trackingLanding)
            {
                Vector3 fromPad = game.ship.position - game.flight.LandingPoint;
                // Landing framing starts only within 44 units of the pad (1936 = 44²) and less
                // than 19 units above its plane. Once tracking has begun, these limits no longer
                // apply.
                landingCam = fromPad.sqrMagnitude < 1936f && Vector3.Dot(fromPad, game.flight.LandingNormal) < 19f;
            }
            if (landingCam)
            {
                // The landing yaw is fixed when tracking starts, at ±137 on the same side as the
                // current orbit, so it doesn't flip mid-approach.
                if (!trackingLanding) landingYaw = orbitYaw < 0 ? -137f : 137f;
                landingPoint = game.flight.LandingPoint;
                landingNormal = game.flight.LandingNormal;
            }
            // Tracking holds for up to 1.35 s after LastLandingTime while the body is kinematic,
            // so the framing doesn't drop the moment the path ends.
            trackingLanding = landingCam || (trackingLanding && landingCamCandidate && game.flight.Body.isKinematic &&
                              Time.time - game.flight.LastLandingTime < 1.35f);
            bool landingView = trackingLanding && !game.FreeLook;
            // Eases in over about 0.95 s and out over about 1.33 s.
            landingBlend = Mathf.MoveTowards(landingBlend, landingView ? 1 : 0, Time.deltaTime * (landingView ? 1.05f : 0.75f));
            float shake = game.Piloting && game.flight ? game.flight.TouchdownPulse : 0;
            Vector3 pos; Quaternion rot; float dist;
            if (game.Piloting)
            {
                if (exteriorFlight)
                {
                    // Up comes from the universe sample at the ship, or from the ship's own up
                    // during SpaceCoast. It is then slerped toward the landing normal by the
                    // landing weight.
                    Vector3 surface = NomadUniverse.Instance ? NomadUniverse.Instance.Sample(game.ship.position).up : Vector3.up;
                    if (game.flight && game.flight.SpaceCoast) surface = game.ship.up;
                    float landingWeight = Mathf.SmoothStep(0, 1, landingBlend);
                    surface = Vector3.Slerp(surface, landingNormal, landingWeight);
                    pos = game.ship.position + surface * targetHeight;
                    Vector3 flatForward = Vector3.ProjectOnPlane(game.ShipForward, surface);
                    // Fallback for when the ship's forward runs along the surface up and its
                    // projection collapses.
                    if (flatForward.sqrMagnitude < 0.001f) flatForward = Vector3.ProjectOnPlane(game.ship.right, surface);
                    float cameraPitch = Mathf.Clamp(24f + orbitPitch - 1.3f * shake, -70, 80);
                    float cameraYaw = orbitYaw;
                    // At full SpeedBlend and BoostBlend the distance grows 9.5%, e.g. 24 becomes
                    // 26.28.
                    dist = flightDistance * (1 + SpeedBlend * 0.025f + BoostBlend * 0.07f);
                    if (landingWeight > 0)
                    {
                        // altitude is height above the pad plane. Below 0.7, levelAtGround is 1
                        // and the focus sits at pad level plus 0.48·targetHeight; above 4 the
                        // focus rides with the ship.
                        float altitude = Vector3.Dot(game.ship.position - landingPoint, landingNormal);
                        float heightBlend = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(1, 13, altitude));
                        float levelAtGround = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.7f, 4, altitude));
                        Vector3 landingFocus = game.ship.position + landingNormal * (targetHeight * .48f - altitude * levelAtGround);
                        pos = Vector3.Lerp(pos, landingFocus, landingWeight);
                        cameraPitch = Mathf.Lerp(cameraPitch, Mathf.Lerp(1.5f, 15, heightBlend), landingWeight);
                        cameraYaw = Mathf.LerpAngle(cameraYaw, landingYaw, landingWeight);
                        // Narrow screens push the camera back by 1.65/aspect when aspect is below
                        // 1.65, e.g. aspect 1.1 gives ×1.5.
                        float footprint = targetHeight * Mathf.Lerp(5.65f, 7.5f, heightBlend) * Mathf.Max(1, 1.65f / view.aspect);
                        dist = Mathf.Lerp(dist, footprint, landingWeight);
                        // Replaces the speed widening and zoom with a landing field of view that
                        // runs from 42 near the ground to 53 higher up.
                        view.fieldOfView = Mathf.Lerp(defaultFov, Mathf.Lerp(42, 53, heightBlend), landingWeight);
                    }
                    rot = Quaternion.LookRotation(flatForward, surface) *
                          Quaternion.Euler(cameraPitch, cameraYaw, 0);
                }
                else
                {
                    // Cockpit eye point above and slightly ahead of the seat; shake lowers it and
                    // tilts the pitch.
                    pos = game.pilotSeat.position + game.ship.up * (.88f - .025f * shake) + game.ShipForward * .12f;
                    rot = Quaternion.LookRotation(game.ShipForward, game.ship.up) *
                          Quaternion.Euler(orbitPitch + .8f * shake, orbitYaw, 0);
                    dist = 0;
                }
                if (sightBlend > 0)
                {
                    // tan 26° is half of the 52° sight field of view. With the straight-ahead
                    // rotation, sightAxis shifts the eye right by 0.38 and up by 0.24 of the
                    // frustum's half extents at sightDistance, so the ship sits left of and below
                    // centre.
                    float halfVertical = Mathf.Tan(Mathf.Deg2Rad * 26);
                    // The base distance is at least 15 or 10·targetHeight, and it is scaled up on
                    // screens narrower than aspect 1.95.
                    float sightDistance = Mathf.Max(15, targetHeight * 10) * Mathf.Max(1, 1.95f / view.aspect);
                    Quaternion sightRotation = Quaternion.LookRotation(game.ShipForward, game.ship.up);
                    Vector3 sightAxis = new Vector3(.38f * view.aspect, .24f, 0) * halfVertical * sightDistance;
                    Vector3 sightPosition = game.ship.position + game.ship.up * targetHeight + sightRotation * sightAxis;
                    float blend = Mathf.SmoothStep(0, 1, sightBlend);
                    view.fieldOfView = Mathf.Lerp(view.fieldOfView, 52, blend);
                    rot = Quaternion.Slerp(rot, sightRotation, blend);
                    pos = Vector3.Lerp(pos, sightPosition, blend);
                    dist = Mathf.Lerp(dist, sightDistance, blend);
                }
            }
            else
            {
                // Camera origin tracks the character's head.
                pos = game.player.transform.position + game.player.transform.up * ((thirdPerson ? 1.4f : 1.62f));
                rot = game.player.transform.rotation * Quaternion.Euler(Mathf.Clamp(game.LookPitch + orbitPitch + (thirdPerson ? 12 : 0), -80, 80), orbitYaw, 0);
                dist = thirdPerson ? walkingDistance : 0;
            }
            Vector3 back = rot * Vector3.back;
            if (dist > 0)
            {
                // SphereCastAll results are unordered, so the loop keeps the minimum. Each hit
                // outside the player and ship pulls the camera to 0.12 short of it, but never
                // closer than 0.12.
                RaycastHit[] hits = Physics.SphereCastAll(pos, .18f, back, dist, ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < hits.Length; i++)
                {
                    Transform t = hits[i].transform;
                    if (t.IsChildOf(game.player.transform) || (game.Piloting && t.IsChildOf(game.ship))) continue;
                    dist = Mathf.Min(dist, Mathf.Max(.12f, hits[i].distance - .12f));
                }
            }
            // If obstacles squeeze the third-person camera within 0.78, it switches to the
            // first-person eye instead.
            bool firstPerson = !game.Piloting && thirdPerson && dist < .78f;
            if (firstPerson)
            {
                pos = game.player.transform.position + game.player.transform.up * 1.62f;
                rot = game.player.transform.rotation * Quaternion.Euler(Mathf.Clamp(game.LookPitch + orbitPitch, -80, 80), orbitYaw, 0);
                dist = 0;
            }
            // In first person the body only casts shadows, so its meshes don't block the view.
            if (!game.Piloting && characterRenderers != null)
                foreach (Renderer r in characterRenderers)
                    if (r) r.shadowCastingMode = thirdPerson && !firstPerson ? ShadowCastingMode.On : ShadowCastingMode.ShadowsOnly;
            // Zero-distance views lower the near plane to at most 0.045 so that close geometry
            // isn't clipped.
            view.nearClipPlane = dist == 0 ? Mathf.Min(.045f, defaultNear) : defaultNear;
            Vector3 resultPosition = pos + back * dist;
            // The aim is computed from the final position so that the view centre points where the
            // ship's forward ray hits.
            if (game.Piloting && sightBlend > 0)
            {
                Quaternion aim = Quaternion.LookRotation(ForwardSightPoint() - resultPosition, game.ship.up);
                rot = Quaternion.Slerp(rot, aim, Mathf.SmoothStep(0, 1, sightBlend));
            }
            RangerHitFeedback hitFeedback = game.GetComponent<RangerHitFeedback>();
            // Hit feedback is applied in camera space, and only while piloting.
            if (hitFeedback && game.Piloting) { resultPosition += rot * hitFeedback.CameraOffset; rot *= hitFeedback.CameraKick; }
            view.transform.SetPositionAndRotation(resultPosition, rot);
        }

        Vector3 ForwardSightPoint()
        {
            // Casts up to 600 units from the ship's target height along its forward. The nearest
            // hit outside the ship and player sets the point; with no such hit, the point is 600
            // units ahead.
            Vector3 origin = game.ship.position + game.ship.up * targetHeight, forward = game.ShipForward;
            float distance = 600;
            int count = game.ship.gameObject.scene.GetPhysicsScene().Raycast(origin, forward, sightHits, distance, ~0,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++) { RaycastHit hit = sightHits[i]; if (!hit.transform.IsChildOf(game.ship) && !hit.transform.IsChildOf(game.player.transform)) distance = Mathf.Min(distance, hit.distance); }
            return origin + forward * distance;
        }

        void ScrollZoom(float ticks, bool external)
        {
            // Non-uniform scroll values are divided by 120 to express them in notch-sized ticks.
            if (InputSystem.settings.scrollDeltaBehavior != InputSettings.ScrollDeltaBehavior.UniformAcrossAllPlatforms) ticks /= 120;
            if (external)
            {
                // Scrolling up shortens the distance: 4.2 per tick in flight, within
                // 6..maxFlightDistance, and 0.84 walking, within 1.1..7. Internal views gain 0.125
                // zoom per tick, so 8 ticks reach full zoom.
                if (game.Piloting) flightDistance = Mathf.Clamp(flightDistance - ticks * 4.2f, 6, maxFlightDistance);
                else walkingDistance = Mathf.Clamp(walkingDistance - ticks * .84f, 1.1f, 7);
            }
            else if (game.Piloting) cockpitZoom = Mathf.Clamp01(cockpitZoom + ticks * .125f);
            else walkingZoom = Mathf.Clamp01(walkingZoom + ticks * .125f);
        }
    }
}
