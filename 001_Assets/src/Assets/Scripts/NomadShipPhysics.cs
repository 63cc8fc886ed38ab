/*
 * Flies a rigidbody ship by turning pilot input, landing guidance or a scripted orbit into a
 * wanted linear acceleration and turn rate, then solving for the per-thruster power that best
 * produces them. Rebuild precomputes, for each thruster, a direction, a lever arm and a six-row
 * effect column: three rows of linear acceleration and three rows of weighted angular
 * acceleration. Each FixedUpdate samples the environment, applies gravity and drag, picks a
 * guidance mode, solves a bounded least-squares problem over those columns, and applies the eased
 * power as forces at the thruster positions. When touchdown conditions hold, Park makes the body
 * kinematic and Settle animates the compression; boarding height and ramps then follow the gear
 * until ResumeFromGround or photo cruise releases the body. Landing, photo cruise and parking
 * share the Body and cancel one another through SetPiloted, BeginLanding, StartPhotoCruise and
 * Park.
 */
using UnityEngine;

namespace NomadGame
{
    [RequireComponent(typeof(Rigidbody))]
    public sealed class NomadShipPhysics : MonoBehaviour
    {
        /// <summary>
        /// Thruster mounts. Rebuild takes each mount's negative forward axis as its push direction,
        /// and FixedUpdate applies that thruster's force at the mount's position.
        /// </summary>
        public Transform[] thrusters = new Transform[0];
        /// <summary>
        /// Multiplies every thruster force in FixedUpdate; boosting also requires it to be above
        /// 0.2.
        /// </summary>
        public float availablePower = 1f;
        /// <summary>
        /// Copied to Body.mass. Used to turn forces into accelerations in Rebuild and accelerations
        /// into forces for gravity and drag.
        /// </summary>
        public float mass = 30000f;
        /// <summary>
        /// Turn rate in degrees per second on the local x, y and z axes at full turn input;
        /// FixedUpdate converts it to radians and scales it by mode.
        /// </summary>
        public Vector3 turnRates = new Vector3(8f, 10f, 12f);
        public float cruiseSpeed = 55f, approachSpeed = 12f, reverseSpeed = 8f, verticalSpeed = 8f, acceleration = 4f;
        public float SpeedLimit { get; private set; }
        public bool ApproachMode { get; private set; }
        public bool SpaceCoast { get; private set; }
        /// <summary>
        /// True while a cruise body is assigned; StopPhotoCruise clears it.
        /// </summary>
        public bool PhotoCruise => cruiseBody;
        /// <summary>
        /// Seconds for each thruster's power to swing from 0 to 1. It is indexed like thrusters.
        /// When null, every thruster uses 0.25 s.
        /// </summary>
        float[] responseTimes;
        Transform cruiseBody;
        Vector3 orbitNormal;
        /// <summary>
        /// cruiseRadius is the target orbit distance from the planet centre; cruiseStart is the
        /// phase origin for the speed wave in GuidePhotoCruise.
        /// </summary>
        float cruiseRadius, cruiseStart;
        public float landingHeight;
        /// <summary>
        /// Fraction of the settle time over which the touchdown pulse rises. It is also the largest
        /// boarding drop, in metres, when the stair is fully deployed.
        /// </summary>
        const float BoardingStroke = 0.28f;
        public float BoardingDrop { get; private set; }
        public float Density { get; private set; }
        public float Altitude { get; private set; }
        /// <summary>
        /// Prefers the gear's measured clearance and falls back to planet altitude; negative values
        /// read as zero.
        /// </summary>
        public float HeightAboveGround => Mathf.Max(0f, landingGear && landingGear.SurfaceMeasured ? landingGear.GroundClearance : Altitude);
        public bool Landing { get; private set; }
        public NomadLandingZone LandingTarget { get; private set; }
        public bool HasLandingPath { get; private set; }
        public Vector3 LandingPoint { get; private set; }
        public Vector3 LandingNormal { get; private set; }
        public NomadLandingGear landingGear;
        public NomadLoadingRamp boardingStair, vehicleRamp;
        /// <summary>
        /// Set to Time.time in Park; the initial value lies well before any real landing time.
        /// </summary>
        public float LastLandingTime { get; private set; } = -100f;
        public float TouchdownPulse { get; private set; }
        public string PlanetName { get; private set; } = "Launchpad";
        /// <summary>
        /// settleTime starts at SettleDuration, so a ship that has never parked is not settling.
        /// Park resets it to zero.
        /// </summary>
        public bool Settling => settleTime < SettleDuration;
        public bool Piloted { get; private set; }
        /// <summary>
        /// Current eased output of each thruster, from 0 to 1. It trails solution at a rate set by
        /// responseTimes.
        /// </summary>
        public float[] power;
        Vector3 finalHeading;
        /// <summary>
        /// finalHeading is the along-ground direction of the last approach leg. entryDistance and
        /// glideCeiling are pad clearances clamped in SetLandingPath. landingTurnSign holds the
        /// last committed turn direction.
        /// </summary>
        float entryDistance, glideCeiling, landingTurnSign;
        const float SettleDuration = 0.65f;
        /// <summary>
        /// Starts at SettleDuration so that Settling is false until the first Park.
        /// </summary>
        float settleTime = SettleDuration;
        Vector3 contactOrigin, contactNormal;
        Quaternion contactAttitude, parkedAttitude;
        /// <summary>
        /// shockStroke is the extra compression at the peak of the touchdown pulse. recentSink
        /// holds the recent peak sink speed. initialContactGap is the clearance at the moment of
        /// parking.
        /// </summary>
        float shockStroke, recentSink, initialContactGap;
        /// <summary>
        /// Set while the pilot pushes downward. It lets the ship park and probe the surface without
        /// BeginLanding.
        /// </summary>
        bool manualApproach;
        public Rigidbody Body { get; private set; }
        public float Speed => Body ? Body.linearVelocity.magnitude : 0f;
        public Vector3 turnInput;
        public float thrustInput, verticalInput, lateralInput;
        public bool brake, precisionControls, boostInput;
        public bool Boosting { get; private set; }
        public float Throttle { get; private set; }
        /// <summary>
        /// Boost always asks for the full limit. Otherwise positive throttle scales SpeedLimit and
        /// negative throttle scales reverseSpeed: 0.5 with a limit of 40 asks for 20 m/s, and -0.5
        /// with reverseSpeed 8 asks for -4 m/s.
        /// </summary>
        public float RequestedForwardSpeed => Boosting ? SpeedLimit
            : thrustInput * (thrustInput >= 0f ? SpeedLimit : reverseSpeed);

        /// <summary>
        /// columns[i, axis] is the effect of thruster i at full power. Axes 0 to 2 are local linear
        /// acceleration; axes 3 to 5 are angular acceleration multiplied by AngularWeight.
        /// </summary>
        float[,] columns;
        /// <summary>
        /// solution is the power wanted this step before easing. residual is the remaining six-axis
        /// error that the solver drives down.
        /// </summary>
        float[] maximumForce, solution, residual;
        Vector3[] directions;
        Vector3[] arms;
        Vector3 inertia;
        Quaternion inertiaRotation;
        /// <summary>
        /// Thrusters whose names start with MAIN. The solver drives them all at one shared level.
        /// </summary>
        bool[] mainEngines;
        float mainForwardAcceleration;
        /// <summary>
        /// Scales the angular rows in both columns and residual, so rotational error weighs against
        /// linear error in the least-squares solve without changing the units of the solution.
        /// </summary>
        const float AngularWeight = 28f;
        /// <summary>
        /// Reusable buffer for ground raycasts. Hits beyond its 16 slots are not seen.
        /// </summary>
        readonly RaycastHit[] groundHits = new RaycastHit[16];

        /// <summary>
        /// Body gravity and linear drag are off because FixedUpdate applies both itself from the
        /// sampled environment. The ship ends Awake kinematic, meaning parked, until flight
        /// releases it.
        /// </summary>
        void Awake()
        {
            Body = GetComponent<Rigidbody>();
            Body.mass = mass;
            Body.useGravity = false;
            Body.linearDamping = 0f;
            Body.angularDamping = 0.015f;
            Body.maxAngularVelocity = 1.8f;
            Body.interpolation = RigidbodyInterpolation.Interpolate;
            Body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            Body.isKinematic = false;
            // The inertia tensor is reset while the body is non-kinematic and cached for
            // InverseInertia; Rebuild repeats the same sequence.
            Body.ResetInertiaTensor();
            inertia = Body.inertiaTensor;
            inertiaRotation = Body.inertiaTensorRotation;
            Rebuild(thrusters, mass, null, null);
            Body.isKinematic = true;
        }

        /// <summary>
        /// mounts, forces and response are all indexed by thruster, so forces and response, when
        /// given, must be at least as long as mounts. Rebuild must run again whenever mounts, mass
        /// or the centre of mass change, because every column depends on them.
        /// </summary>
        public void Rebuild(Transform[] mounts, float totalMass, float[] forces, float[] response)
        {
            thrusters = mounts;
            mass = totalMass;
            responseTimes = response;
            if (!Body) Body = GetComponent<Rigidbody>();
            bool wasKinematic = Body.isKinematic;
            if (wasKinematic) Body.isKinematic = false;
            Body.mass = mass;
            Body.ResetInertiaTensor();
            inertia = Body.inertiaTensor; inertiaRotation = Body.inertiaTensorRotation;
            // Restores the caller's kinematic state after the tensor reset, so a parked ship stays
            // parked through a rebuild.
            if (wasKinematic) Body.isKinematic = true;
            int n = thrusters.Length;
            power = new float[n];
            solution = new float[n];
            maximumForce = new float[n];
            columns = new float[n, 6];
            residual = new float[6];
            directions = new Vector3[n];
            arms = new Vector3[n];
            mainEngines = new bool[n];
            mainForwardAcceleration = 0f;
            for (int i = 0; i < n; i++)
            {
                string name = thrusters[i].name;
                // Explicit forces win. Otherwise the thruster's name prefix or substring picks a
                // default rating, and 22000 N is used for any other name.
                maximumForce[i] = forces != null ? forces[i]
                    : name.StartsWith("MAIN") ? 30000f : name.StartsWith("LIFT") ? 170000f
                    : name.Contains("BRAKE") ? 45000f : name.Contains("DORSAL") ? 32000f : 22000f;
                // Thrust pushes against the mount's forward axis. It is stored in ship-local space
                // so the columns stay valid as the ship turns.
                directions[i] = transform.InverseTransformDirection(-thrusters[i].forward).normalized;
                // Lever arm from the centre of mass, also local. The arm's cross product with the
                // force gives the thruster's torque.
                arms[i] = transform.InverseTransformPoint(thrusters[i].position) - Body.centerOfMass;
                Vector3 acceleration = directions[i] * maximumForce[i] / mass;
                mainEngines[i] = name.StartsWith("MAIN");
                if (mainEngines[i]) mainForwardAcceleration += acceleration.z;
                // Torque becomes angular acceleration through the inverse inertia tensor and is
                // weighted to match the residual's angular rows.
                Vector3 torque = InverseInertia(Vector3.Cross(arms[i], directions[i] * maximumForce[i])) * AngularWeight;
                columns[i, 0] = acceleration.x; columns[i, 1] = acceleration.y; columns[i, 2] = acceleration.z;
                columns[i, 3] = torque.x; columns[i, 4] = torque.y; columns[i, 5] = torque.z;
            }
        }

        /// <summary>
        /// Applies the inverse inertia tensor: rotate into the principal frame, divide by each
        /// principal moment, then rotate back. Moments below 1 are treated as 1 so that no division
        /// can blow up.
        /// </summary>
        Vector3 InverseInertia(Vector3 torque)
        {
            Vector3 local = Quaternion.Inverse(inertiaRotation) * torque;
            local = new Vector3(local.x / Mathf.Max(1f, inertia.x), local.y / Mathf.Max(1f, inertia.y), local.z / Mathf.Max(1f, inertia.z));
            return inertiaRotation * local;
        }

        /// <summary>
        /// Clamps to 0..1, so this path never requests reverse. Code that writes thrustInput
        /// directly can still set a negative value.
        /// </summary>
        public void SetThrottle(float value)
        {
            Throttle = Mathf.Clamp01(value);
            thrustInput = Throttle;
        }

        /// <summary>
        /// Any change of pilot drops landing, cruise and every input. Releasing the ship also stops
        /// it, makes it kinematic and zeroes all thruster output.
        /// </summary>
        public void SetPiloted(bool value)
        {
            StopPhotoCruise();
            Piloted = value; CancelLanding();
            turnInput = Vector3.zero; SetThrottle(0f); verticalInput = lateralInput = 0f;
            brake = false; precisionControls = false; boostInput = false; Boosting = false;
            if (!value)
            {
                // Velocities are written only while the body is dynamic, before it is switched to
                // kinematic.
                if (!Body.isKinematic) { Body.linearVelocity = Vector3.zero; Body.angularVelocity = Vector3.zero; }
                Body.isKinematic = true;
                for (int i = 0; i < power.Length; i++) power[i] = solution[i] = 0f;
            }
        }

        /// <summary>
        /// Ignored when unpiloted, parked or already landing, and over a planet marked not
        /// landable. With no planet or no universe the landing is allowed.
        /// </summary>
        public void BeginLanding()
        {
            StopPhotoCruise();
            if (!Piloted || Body.isKinematic || Landing) return;
            NomadUniverse.Environment environment = NomadUniverse.Instance ? NomadUniverse.Instance.Sample(Body.position) : default;
            if (environment.planet != null && !environment.planet.landable) return;
            SetThrottle(0f);
            LandingTarget = NomadLandingZone.Nearest(Body.position);
            Landing = true;
            // With a zone, the path goes to its pad. Without one, Landing is still set and
            // GuideApproach acquires a terrain point once clearance falls below 36 m.
            if (LandingTarget) SetLandingPath(LandingTarget.transform.position, LandingTarget.transform.up, LandingTarget.transform.forward);
        }

        public void CancelLanding()
        {
            Landing = false;
            LandingTarget = null;
            HasLandingPath = false;
            manualApproach = false;
        }

        /// <summary>
        /// Moves the world-space points stored here when the world origin is shifted, so the
        /// landing and contact targets stay on the same ground.
        /// </summary>
        public void ShiftOrigin(Vector3 offset)
        {
            LandingPoint -= offset;
            contactOrigin -= offset;
        }

        /// <summary>
        /// Fails when unpiloted, with no universe, or away from a planet with a body transform. On
        /// success any landing is cancelled.
        /// </summary>
        public bool StartPhotoCruise()
        {
            if (!Piloted || !NomadUniverse.Instance) return false;
            NomadUniverse.Environment environment = NomadUniverse.Instance.Sample(Body.position);
            if (environment.planet == null || !environment.planet.body) return false;
            SetThrottle(0f);
            CancelLanding();
            NomadUniverse.Planet planet = environment.planet;
            cruiseBody = planet.body;
            // Orbit height above the surface is the larger of the current altitude and the
            // atmosphere height (at least 80 m) plus 125 m. With radius 1000, atmosphere 60 and
            // altitude 50, the result is 1000 + max(50, 205) = 1205.
            cruiseRadius = planet.radius + Mathf.Max(environment.altitude, Mathf.Max(80f, planet.atmosphereHeight) + 125f);
            Vector3 tangent = Vector3.ProjectOnPlane(transform.forward, environment.up);
            // When the nose points along local up, the ship's up axis is projected instead to find
            // the orbit direction.
            if (tangent.sqrMagnitude < .01f) tangent = Vector3.ProjectOnPlane(transform.up, environment.up);
            // The orbit plane contains both up and the starting heading, so the cruise continues
            // the way the nose was pointing.
            orbitNormal = Vector3.Cross(environment.up, tangent).normalized;
            cruiseStart = Time.fixedTime;
            return true;
        }

        public void StopPhotoCruise() { cruiseBody = null; }

        /// <summary>
        /// Produces an acceleration toward a circular path around cruiseBody and a turn rate toward
        /// a nose-along-track, belly-down attitude.
        /// </summary>
        void GuidePhotoCruise(Vector3 velocity, out Vector3 accelerationTarget, out Vector3 turnTarget)
        {
            Vector3 from = Body.position - cruiseBody.position;
            float distance = Mathf.Max(1f, from.magnitude);
            Vector3 radial = from / distance;
            Vector3 tangent = Vector3.Cross(orbitNormal, radial).normalized;
            // Base speed is 72% of cruiseSpeed, capped at 36 m/s, and swings ±21% on a sine with a
            // period of about 37 s.
            float speed = Mathf.Min(cruiseSpeed * .72f, 36f) * (1f + .21f * Mathf.Sin((Time.fixedTime - cruiseStart) * .17f));
            // Slows to 12% at 3 m altitude and reaches full speed by 60 m.
            speed *= Mathf.Lerp(.12f, 1f, Mathf.InverseLerp(3f, 60f, Altitude));
            // Closes the radius error at 0.32 m/s per metre, at most 19 m/s outward and 10 m/s
            // inward.
            float radial_correction = Mathf.Clamp((cruiseRadius - distance) * .32f, -10f, 19f);
            Vector3 goal = tangent * speed + radial * radial_correction;
            accelerationTarget = Vector3.ClampMagnitude((goal - velocity) * .78f, Mathf.Max(4f, acceleration));
            // Subtracts the centripetal term v²/r pointing inward, so the circle is held without a
            // steady radial error. For 36 m/s at 1200 m this is 1.08 m/s².
            accelerationTarget -= radial * (speed * speed / distance);
            Quaternion delta = Quaternion.LookRotation(tangent, radial) * Quaternion.Inverse(Body.rotation);
            delta.ToAngleAxis(out float angle, out Vector3 axis);
            // Wraps the angle into -180..180 so the turn goes the short way.
            if (angle > 180f) angle -= 360f;
            turnTarget = transform.InverseTransformDirection(axis) * Mathf.Clamp(angle * Mathf.Deg2Rad * 1.5f, -.38f, .38f);
        }

        /// <summary>
        /// Records the pad point, normal and final heading, and sizes the approach from the current
        /// height above the pad.
        /// </summary>
        void SetLandingPath(Vector3 point, Vector3 normal, Vector3 heading)
        {
            LandingPoint = point;
            LandingNormal = normal;
            finalHeading = Vector3.ProjectOnPlane(heading, normal).normalized;
            Vector3 offset = point - Body.position;
            float planetClearance = -Vector3.Dot(offset, normal);
            Vector3 sideways = Vector3.ProjectOnPlane(offset, normal);
            // Applies only when the ship is more than 1.5 m off the pad sideways.
            if (sideways.sqrMagnitude > 2.25f)
            {
                // Follow the site down its entry lane instead of turning around it.
                if (Vector3.Dot(sideways, finalHeading) < 0f) finalHeading = -finalHeading;
                // If the lane is still more than about 41 degrees off the direct line to the pad,
                // the direct line replaces it.
                if (Vector3.Dot(sideways.normalized, finalHeading) < .75f) finalHeading = sideways.normalized;
            }
            else
            {
                // When nearly overhead, the current ground heading is kept so the ship does not
                // spin before setting down.
                Vector3 keep = Vector3.ProjectOnPlane(transform.forward, normal);
                if (keep.sqrMagnitude > .01f) finalHeading = keep.normalized;
            }
            // Pad height sets the approach size: entry station 6 to 15 m, glide ceiling 4 to 24 m.
            entryDistance = Mathf.Clamp(planetClearance, 6f, 15f);
            glideCeiling = Mathf.Clamp(planetClearance, 4f, 24f);
            landingTurnSign = 1f;
            HasLandingPath = true;
        }

        /// <summary>
        /// Picks a touchdown point ahead of the nose for a landing that has no zone. It looks 1.3 ×
        /// clearance ahead, at most 20 m, and casts from 3 m above that spot down to 50 m.
        /// </summary>
        void AcquireTerrainFinal(Vector3 up, float clearance)
        {
            Vector3 heading = Vector3.ProjectOnPlane(transform.forward, up);
            if (heading.sqrMagnitude < .01f) heading = Vector3.Cross(transform.right, up);
            heading.Normalize();
            Vector3 downrange = Body.position + heading * Mathf.Clamp(clearance * 1.3f, 0f, 20f);
            if (ProbeGround(downrange + up * 3f, up, 50f, out RaycastHit hit))
                SetLandingPath(hit.point, hit.normal, heading);
            else if (NomadUniverse.Instance)
            {
                // With no collider hit, the planet's sampled surface below the look-ahead point is
                // used instead, if the planet is landable.
                NomadUniverse.Environment environment = NomadUniverse.Instance.Sample(downrange);
                if (environment.planet != null && environment.planet.landable)
                    SetLandingPath(downrange - environment.up * environment.altitude, environment.up, heading);
            }
        }

        /// <summary>
        /// Drives the landing. Without a path it simply descends along the normal; with a path it
        /// flies to an aim point held back along the final heading and adjusts height, speed and
        /// attitude. aligned reports whether parking may happen.
        /// </summary>
        void GuideApproach(Vector3 velocity, Vector3 up, float clearance, out Vector3 accelerationTarget, out Vector3 turnTarget, out bool aligned)
        {
            if (!HasLandingPath && clearance < 36f) AcquireTerrainFinal(up, clearance);
            Vector3 normal = HasLandingPath ? LandingNormal : up;
            Vector3 target = Vector3.zero;
            Quaternion attitude = Quaternion.FromToRotation(transform.up, normal) * Body.rotation;
            // Maximum sink speed grows with clearance: 1.6 m/s at 0 m, about 7.25 m/s at 10 m, and
            // capped at 15 m/s above about 44.5 m.
            float drop = Mathf.Min(15f, Mathf.Sqrt(2.56f + 5f * Mathf.Max(0f, clearance)));
            float rate = -drop;
            aligned = true;
            if (HasLandingPath)
            {
                Vector3 offset = LandingPoint - Body.position;
                Vector3 lateralOffset = Vector3.ProjectOnPlane(offset, normal);
                float lateral = lateralOffset.magnitude;
                // From here on, clearance is measured to the pad plane rather than the sensed
                // ground.
                clearance = -Vector3.Dot(offset, normal);
                float forward = Vector3.Dot(lateralOffset, finalHeading);
                // forward is the distance still to go along the final heading; cross is the
                // sideways miss from that lane.
                float cross = (lateralOffset - finalHeading * forward).magnitude;
                Vector3 groundForward = Vector3.ProjectOnPlane(transform.forward, normal).normalized;
                if (groundForward.sqrMagnitude < .5f) groundForward = Vector3.Cross(transform.right, normal).normalized;
                float headingError = Vector3.Angle(groundForward, finalHeading);
                // Dot product of the right axis with the normal; 0.027 is roughly 1.5 degrees of
                // tilt.
                float pitchError = Mathf.Abs(Vector3.Dot(transform.right, normal));
                bool alignmentRequired = headingError > 5f || pitchError > .027f;

                // Aim station: metres short of the pad along the final heading. It shrinks with
                // height and with the distance still ahead. With clearance 10, entryDistance 10
                // and forward 8, this is min(clamp(9.17, 0, 7.5), 4.4) = 4.4.
                float station = Mathf.Min(Mathf.Clamp((clearance - .35f) * .95f, 0f,
                    entryDistance * .75f), Mathf.Max(0f, forward) * .55f);
                Vector3 overhead = lateralOffset - finalHeading * station;
                float distance = overhead.magnitude;
                // Within 1.5 m of the aim the ship faces the final heading; beyond 10 m it faces
                // the aim point. Between those distances it blends smoothly.
                float realign = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(
                    1.5f, 10f, distance));
                Vector3 desiredHeading = distance > .05f
                    ? Vector3.Slerp(finalHeading, overhead / distance, realign) : finalHeading;
                float turn = Vector3.SignedAngle(groundForward, desiredHeading, normal);
                // Near 180 degrees the sign of the turn is unstable, so the last committed
                // direction is kept. A new direction is committed only for turns above 5 degrees.
                if (Mathf.Abs(turn) > 175f) turn = landingTurnSign * Mathf.Abs(turn);
                else if (Mathf.Abs(turn) > 5f) landingTurnSign = Mathf.Sign(turn);
                // Each step steers at most 65 degrees away from the current ground heading.
                Vector3 steeredForward = Quaternion.AngleAxis(Mathf.Clamp(turn, -65f, 65f), normal) * groundForward;

                float crosstrackRecovery = Mathf.Clamp(.8f + 1.35f * clearance, .8f, 16f);
                // Speed toward the aim is the smallest of a height-based cap, 1.25 × distance and
                // √(4.6 × distance). At 4 m away this gives 4.29 m/s, so the ship slows as it
                // arrives.
                target = overhead.normalized * Mathf.Min(crosstrackRecovery,
                    Mathf.Min(distance * 1.25f, Mathf.Sqrt(4.6f * distance)));
                // More than 1.25 m off the pad, sideways travel fades out unless the nose already
                // points toward the aim.
                if (lateral > 1.25f) target *= Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.12f, .9f, Vector3.Dot(groundForward, overhead.normalized)));
                // Height to hold rises 0.44 m per metre still ahead plus 0.2 m per metre of
                // sideways miss, up to glideCeiling.
                float forwardDescent = Mathf.Min(glideCeiling, .44f * Mathf.Max(0f, forward) + .2f * cross);
                float forwardSpeed = Vector3.Dot(velocity, finalHeading);
                // Forward speed along the lane adds up to 5.28 m/s of extra sink through the
                // subtraction below.
                float closureBrake = .44f * Mathf.Clamp(forwardSpeed, 0f, 12f);
                bool straighten = alignmentRequired || cross > 2.5f || (landingGear && !landingGear.DownLocked);
                // While misaligned or with gear not locked down, the ship holds at least 3.2 m
                // with no extra sink. Otherwise it is allowed to hold up to 0.38 m lower when it
                // is within 1 m sideways.
                if (straighten) { forwardDescent = Mathf.Max(3.2f, forwardDescent); closureBrake = 0f; }
                else forwardDescent -= Mathf.Lerp(.38f, 0f, Mathf.InverseLerp(1f, 5f, lateral));
                // Vertical rate closes the height error at 1.6 per second, limited to -drop
                // downward and 6 m/s upward.
                rate = Mathf.Clamp((forwardDescent - clearance) * 1.6f - closureBrake, -drop, 6f);

                // Keep a floor on the descent rate until the legs have caught.
                if (!straighten && landingGear)
                {
                    // Allowed sink speed shrinks toward the contact height: 0.22 m/s at 0.18 m,
                    // about 1.2 m/s at 1 m.
                    float contactDescent = Mathf.Sqrt(.0484f + 1.7f * Mathf.Max(0f, clearance - .18f));
                    rate = Mathf.Max(rate, -contactDescent);
                }
                // Projects clearance 0.45 s ahead while sinking, so the trim change starts before
                // contact.
                float motionClearance = clearance + .45f * Mathf.Min(0f, Vector3.Dot(velocity, normal));
                // Small pitch angle from the gear wheelbase, capped at 1.7 degrees. It is zero
                // without gear.
                float wheelbaseAngle = landingGear && landingGear.Wheelbase > .1f ? Mathf.Min(1.7f,
                    Mathf.Atan2(.29f, landingGear.Wheelbase) * Mathf.Rad2Deg) : 0f;
                // Pitch trim moves from the wheelbase angle close to the ground to 7.5 degrees
                // above 9 m of projected clearance.
                float noseTrim = Mathf.Lerp(-wheelbaseAngle, 7.5f,
                    Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(4.2f, 9f, motionClearance)));
                // Trim applies fully at heading errors below 12 degrees and not at all by 75
                // degrees.
                noseTrim *= Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(75f, 12f, headingError));
                // Banks against the turn at 0.13 degree per degree of turn, up to 7 degrees. It
                // applies only above 2 to 6 m of clearance.
                float rollTrim = -Mathf.Clamp(turn * .13f, -7f, 7f)
                    * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(2f, 6f, clearance));
                attitude = Quaternion.LookRotation(steeredForward, normal) * Quaternion.Euler(noseTrim, 0f, rollTrim);

                aligned = lateral < 1.25f && headingError < 6f;
            }
            // Below 3 m with gear not locked down, descent stops.
            if (landingGear && !landingGear.DownLocked && clearance < 3f) rate = Mathf.Max(0f, rate);
            Vector3 targetVelocity = target + normal * rate;
            // Velocity tracking with a gain of 1.8 per second, capped at 8 m/s².
            accelerationTarget = Vector3.ClampMagnitude((targetVelocity - velocity) * 1.8f, 8f);
            Quaternion delta = attitude * Quaternion.Inverse(Body.rotation);
            delta.ToAngleAxis(out float angle, out Vector3 axis);
            if (angle > 180f) angle -= 360f;
            // Attitude error becomes a turn rate with a gain of 1.7, capped at 0.46 rad/s on the
            // short-way axis.
            turnTarget = transform.InverseTransformDirection(axis) * Mathf.Clamp(angle * Mathf.Deg2Rad * 1.7f, -.46f, .46f);
        }

        /// <summary>
        /// Casts from 1 m above the ship down 30 m. The extra metre is removed from the hit
        /// distance. When nothing is hit, the planet altitude is returned.
        /// </summary>
        float SurfaceGap(Vector3 up, float abovePlanet)
        {
            if (!ProbeGround(Body.position + up, up, 30f, out RaycastHit hit)) return abovePlanet;
            return hit.distance - 1f;
        }

        /// <summary>
        /// Returns the nearest hit that is not on the ship itself and whose surface is within about
        /// 49 degrees of up (cosine 0.65), so walls and overhangs are skipped.
        /// </summary>
        bool ProbeGround(Vector3 origin, Vector3 up, float maxDistance, out RaycastHit closest)
        {
            closest = default; float distance = float.PositiveInfinity;
            int hitCount = gameObject.scene.GetPhysicsScene().Raycast(origin, -up, groundHits, maxDistance, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = groundHits[i];
                if (hit.distance < distance && !hit.transform.IsChildOf(transform)
                    && Vector3.Dot(up, hit.normal) > .65f)
                {
                    distance = hit.distance; closest = hit;
                }
            }
            return !float.IsPositiveInfinity(distance);
        }

        /// <summary>
        /// Freezes the ship on the ground. It records where it touched and how it was oriented, and
        /// starts the settle animation.
        /// </summary>
        void Park(Vector3 normal, float gap)
        {
            contactNormal = normal;
            contactAttitude = Body.rotation;
            // While landing, the parked attitude aligns with the pad normal and
            // keeps only the heading; otherwise the current attitude is kept.
            parkedAttitude = Landing
                ? Quaternion.FromToRotation(Body.rotation * Vector3.up, normal) * Body.rotation
                : Body.rotation;
            // With gear, the gap is recomputed for the attitude the ship is about to rotate into,
            // since tilting changes leg clearance.
            if (landingGear) gap = landingGear.ClearanceAfterRotation(Body.position, parkedAttitude * Quaternion.Inverse(contactAttitude), normal);
            // contactOrigin is the ground point under the body, so Settle can move the body
            // relative to it.
            contactOrigin = Body.position - normal * gap;
            // This is the legs' own stroke: it depends on touchdown energy.
            shockStroke = landingGear ? Mathf.Clamp(.045f + recentSink * .017f, .05f, .104f) : 0f;
            Body.linearVelocity = Vector3.zero; Body.angularVelocity = Vector3.zero;
            Body.isKinematic = true;
            initialContactGap = gap;
            // Setting settleTime to 0 makes Settling true, so the next FixedUpdate runs Settle
            // instead of flight.
            settleTime = 0f; TouchdownPulse = 0f; recentSink = 0f; LastLandingTime = Time.time;
            SetThrottle(0f); CancelLanding();
            for (int i = 0; i < power.Length; i++) power[i] = solution[i] = 0f;
        }

        /// <summary>
        /// Eases the parked body onto the ground over SettleDuration and adds a short compression
        /// pulse.
        /// </summary>
        void Settle(float dt)
        {
            settleTime = Mathf.Min(SettleDuration, settleTime + dt);
            float t = settleTime / SettleDuration;
            // The pulse rises as a quarter sine to 1 at t = 0.28, then falls smoothly back to 0 by
            // t = 1.
            float pulse = t < BoardingStroke ? Mathf.Sin(t / BoardingStroke * Mathf.PI * .5f)
                : 1f - Mathf.SmoothStep(0f, 1f, (t - BoardingStroke) / .72f);
            TouchdownPulse = pulse;
            float maximumStroke = landingGear ? .012f : 0f;
            float ease = Mathf.SmoothStep(0f, 1f, t);
            // The gap eases from the contact gap down to 0.012 m below contact (zero without
            // gear), and the pulse pulls it toward -shockStroke. At the end only the 0.012 m
            // remains.
            float gap = Mathf.Lerp(Mathf.Lerp(initialContactGap, -maximumStroke, ease), -shockStroke, pulse);
            Body.MovePosition(contactOrigin + contactNormal * gap);
            Body.MoveRotation(Quaternion.Slerp(contactAttitude, parkedAttitude, ease));
            // The stair is opened once settling completes.
            if (!Settling && boardingStair) boardingStair.SetClosed(false, false);
        }

        /// <summary>
        /// While parked, lowers the hull toward BoardingStroke × stair deployment. Each leg limits
        /// the drop to 0.35 m plus its gap plus the drop already taken. The body moves toward that
        /// target at 0.18 m/s.
        /// </summary>
        void UpdateBoardingHeight(float dt)
        {
            if (!boardingStair || !landingGear) return;
            float desired = 0f;
            if (landingGear.ReadyToPark)
            {
                desired = BoardingStroke * boardingStair.Deployment;
                foreach (NomadLandingGear.Leg leg in landingGear.legs)
                    desired = Mathf.Clamp(desired, 0f, Mathf.Max(0f, .35f + leg.gap + BoardingDrop));
            }

            float previous = BoardingDrop;
            float next = Mathf.MoveTowards(previous, desired, 0.18f * dt);
            // Points downward while the drop grows. The ramps receive the same shift so they keep
            // their footing.
            Vector3 down = transform.up * (previous - next);
            if (next != previous) Body.MovePosition(Body.position + down);
            BoardingDrop = next;
            if (!landingGear.SurfaceMeasured) return;
            boardingStair.FollowGround(landingGear.GroundPoint, landingGear.GroundNormal, down);
            if (vehicleRamp) vehicleRamp.FollowGround(landingGear.GroundPoint, landingGear.GroundNormal, down);
        }

        /// <summary>
        /// Requests that the stair and ramp close. It reports ready only once the hull is fully
        /// raised and nothing is still moving, so callers keep calling until it returns true.
        /// </summary>
        bool RampsReadyForLift()
        {
            if (!boardingStair) return true;
            if (!boardingStair.Closed) boardingStair.SetClosed(true, false);
            if (vehicleRamp && !vehicleRamp.Closed) vehicleRamp.SetClosed(true, false);
            return BoardingDrop == 0f && !boardingStair.Moving
                && (!vehicleRamp || !vehicleRamp.Moving);
        }

        /// <summary>
        /// Resets the boarding drop without moving the body.
        /// </summary>
        public void StowBoardingForFlight()
        {
            if (boardingStair) boardingStair.StowForFlight();
            if (vehicleRamp) vehicleRamp.StowForFlight();
            BoardingDrop = 0f;
        }

        void FixedUpdate()
        {
            // An unpiloted ship without gear does nothing. With gear, it still steps the gear and
            // settles.
            if (!Piloted && !landingGear) return;
            // Builds the thruster tables if they do not exist yet, reusing any stored forces and
            // response times.
            if (columns == null) Rebuild(thrusters, mass, maximumForce, responseTimes);
            float dt = Time.fixedDeltaTime;
            Vector3 previous = Body.linearVelocity;
            // Without a universe, flat-world defaults are used: Earth gravity, world up, altitude
            // from y, and density 1.
            NomadUniverse.Environment environment = NomadUniverse.Instance ? NomadUniverse.Instance.Sample(Body.position)
                : new NomadUniverse.Environment { gravity = Vector3.down * 9.81f, up = Vector3.up, altitude = Body.position.y, density = 1f };
            if (landingGear) landingGear.Step(this, environment, dt);
            // While the settle animation runs, nothing else is simulated.
            if (Body.isKinematic && Settling) { Settle(dt); return; }
            // A body released mid-settle ends the settle at once.
            if (!Body.isKinematic && Settling) { settleTime = SettleDuration; TouchdownPulse = 0f; }
            if (Body.isKinematic) UpdateBoardingHeight(dt);
            if (!Piloted) return;
            Density = environment.density; Altitude = environment.altitude;
            PlanetName = environment.planet != null ? environment.planet.name : "Space";
            ApproachMode = Altitude < 40f;
            // Air is considered present if the density is at least 0.03 or the altitude is at most
            // 30 m. Space coasting requires both conditions to fade out.
            float oxygen = Mathf.Max(Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.001f, .03f, environment.density)),
                1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(30f, 80f, environment.altitude)));
            SpaceCoast = (oxygen < .01f || NomadGame.Multiplayer.RangerTrainingGround.FastFlightAt(Body.position)) && !Landing;
            Boosting = SpaceCoast && boostInput && thrustInput >= 0f && !brake && !PhotoCruise
                && !Body.isKinematic && availablePower > .2f;
            // Altitude sets the speed limit; throttle picks a speed below it.
            SpeedLimit = Mathf.Lerp(approachSpeed, cruiseSpeed, Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(20f, 100f, environment.altitude)));
            if (SpaceCoast) SpeedLimit = Boosting
                ? 110f
                : 55f;
            // Photo cruise lifts a parked ship off only after the ramps report ready.
            if (PhotoCruise && Body.isKinematic && RampsReadyForLift()) Body.isKinematic = false;
            if (Body.isKinematic) return;
            Vector3 up = environment.up;
            // Gear provides clearance directly. Otherwise the ground is probed only while landing
            // or descending, and planet altitude is used elsewhere.
            float clearance = landingGear ? landingGear.GroundClearance
                : Landing || manualApproach || verticalInput < 0f ? SurfaceGap(up, environment.altitude) : environment.altitude;
            Vector3 surfaceNormal = landingGear && landingGear.SurfaceMeasured && clearance < 4f ? landingGear.GroundNormal : up;
            // Positive while sinking toward the surface.
            float normalVelocity = -Vector3.Dot(previous, surfaceNormal);
            // Holds the peak sink speed and lets it decay at 4 m/s per second. Park reads it to
            // size the shock stroke.
            recentSink = Mathf.Max(normalVelocity, Mathf.MoveTowards(recentSink, 0f, dt * 4f));
            // Downward input enters manual approach, upward input leaves it, and smaller inputs
            // leave the state unchanged.
            if (verticalInput < -.1f) manualApproach = true;
            if (verticalInput > .1f) manualApproach = false;
            Body.AddForce(environment.gravity * mass);
            // Drag scales with density and speed: at 10 m/s and density 1, it decelerates by 0.021
            // × 10 = 0.21 m/s².
            Body.AddForce(-previous * (.015f + previous.magnitude * .0006f) * environment.density * mass);

            Vector3 accelerationTarget;
            Vector3 turnTarget;
            bool aligned = true;
            if (Landing) GuideApproach(previous, surfaceNormal, clearance, out accelerationTarget, out turnTarget, out aligned);
            else if (PhotoCruise) GuidePhotoCruise(previous, out accelerationTarget, out turnTarget);
            else
            {
                // In an atmosphere vertical input follows the local planet up.
                float forwardTarget = RequestedForwardSpeed;
                // In vacuum, vertical input follows the ship's own up.
                Vector3 verticalAxis = environment.density > .01f ? up : transform.up;
                // Vertical and lateral speed at full input: 6 m/s near the ground, 22 or 36 m/s in
                // space, and verticalSpeed otherwise.
                float modeVertical = ApproachMode ? 6f : SpaceCoast ? (Boosting ? 36f : 22f) : verticalSpeed;
                Vector3 demand = transform.forward * forwardTarget + verticalAxis * (verticalInput * modeVertical) + transform.right * (lateralInput * modeVertical);
                if (brake) demand = Vector3.zero;
                float boost = SpaceCoast ? (Boosting ? 3.2f : 2.2f) : 1f;
                float modeAcceleration = acceleration * boost;
                // Brake targets zero velocity and allows 1.8 times the normal acceleration cap.
                accelerationTarget = Vector3.ClampMagnitude((demand - previous) * 1.8f, brake ? modeAcceleration * 1.8f : modeAcceleration);
                // Turn rates are reduced near the ground and in space, and again by precision
                // controls.
                float trim = ApproachMode ? .65f : SpaceCoast ? .7f : 1f;
                if (precisionControls) trim *= .65f;
                Vector3 maximumRate = turnRates;
                if (SpaceCoast)
                {
                    maximumRate.x *= 4.2f;
                    maximumRate.y *= 4.2f;
                    maximumRate.z *= 2.4f;
                    if (Boosting) maximumRate *= 1.4f;
                }
                turnTarget = Vector3.Scale(turnInput, maximumRate) * (Mathf.Deg2Rad * trim);
                // In an atmosphere without roll input, roll levels toward the local up.
                if (environment.density > .02f && Mathf.Abs(turnInput.z) < .01f)
                {
                    // Levels the ship by at most 0.15 rad/s of roll, using 0.8 rad/s per radian of
                    // roll error.
                    Vector3 desiredUp = Vector3.ProjectOnPlane(up, transform.forward);
                    if (desiredUp.sqrMagnitude > .1f)
                        turnTarget.z = Mathf.Clamp(Vector3.SignedAngle(transform.up, desiredUp, transform.forward)
                            * Mathf.Deg2Rad * .8f, -.15f, .15f);
                }
            }

            // With gear, parking needs the gear ready and 0.072 m of clearance or less. Without
            // gear, the clearance must lie between -0.15 and 0.1 m.
            bool parkNow = landingGear ? landingGear.ReadyToPark && clearance <= .072f
                : clearance <= .1f && clearance >= -.15f;
            if (parkNow && LandingTarget)
            {
                // At a zone, the ship must also be within 0.3 m of the pad plane, and every leg
                // must rest on a collider belonging to the zone.
                parkNow = Mathf.Abs(Vector3.Dot(Body.position - LandingTarget.transform.position, LandingTarget.transform.up)) < .3f;
                if (landingGear) foreach (var leg in landingGear.legs) parkNow &= leg.support && leg.support.transform.IsChildOf(LandingTarget.transform);
            }
            // Parking also needs sink between -0.35 and 6 m/s, sliding under 1 m/s, tilt under
            // about 4.4 degrees from the normal, and angular speed under about 0.16 rad/s.
            if ((Landing || manualApproach) && aligned && parkNow
                && normalVelocity >= -.35f && normalVelocity < 6f
                && Vector3.ProjectOnPlane(previous, surfaceNormal).magnitude < 1f
                && Vector3.Dot(transform.up, surfaceNormal) > .997f
                && Body.angularVelocity.sqrMagnitude < .025f)
            {
                Park(surfaceNormal, clearance);
                return;
            }

            // Angular acceleration target from the rate error, with a gain of 3 per second in air
            // and 6 in space, and capped.
            Vector3 localAngular = transform.InverseTransformDirection(Body.angularVelocity);
            float turnAuthority = SpaceCoast ? 6f : 3f;
            Vector3 angularTarget = Vector3.ClampMagnitude((turnTarget - localAngular) * turnAuthority,
                SpaceCoast ? Boosting ? 1.3f : .9f : .32f);
            // Deadband: with nothing requested and almost no spin, no turning thrust is requested.
            if (turnTarget.sqrMagnitude < 1e-6f && localAngular.sqrMagnitude < 1e-7f) angularTarget = Vector3.zero;
            // In space, the request is divided by this scale before the solve and the thruster
            // forces are multiplied by it afterwards. This lets the same power levels deliver up
            // to 3.2 times the rated force.
            float axisScale = SpaceCoast ? Boosting ? 3.2f
                : 2f : 1f;
            // Thrusters must supply the target acceleration minus gravity, because gravity is
            // added as a separate force.
            Vector3 localForce = transform.InverseTransformDirection(accelerationTarget - environment.gravity) / axisScale;
            angularTarget /= axisScale;
            bool idle = localForce.sqrMagnitude < 1e-6f && angularTarget.sqrMagnitude < 1e-6f;
            // Each step solves from zero, so the residual starts as the full six-axis target.
            System.Array.Clear(solution, 0, solution.Length);
            bool needsMainAcceleration = localForce.z > .01f;

            residual[0] = localForce.x; residual[1] = localForce.y; residual[2] = localForce.z;
            residual[3] = angularTarget.x * AngularWeight;
            residual[4] = angularTarget.y * AngularWeight;
            residual[5] = angularTarget.z * AngularWeight;
            for (int i = 0; i < power.Length; i++)
                for (int axis = 0; axis < 6; axis++) residual[axis] -= columns[i, axis] * solution[i];
            // Bounded coordinate descent: each thruster in turn moves to the power that best cuts
            // the residual, and the residual is updated. Sweeps continue up to 256 times.
            for (int iteration = 0; !idle && iteration < 256; iteration++)
            {
                if (needsMainAcceleration)
                {
                    // The main engines are solved together as one group.
                    float numerator = 0f, mainDenominator = .008f, previousMain = 0f;
                    for (int axis = 0; axis < 6; axis++)
                    {
                        float main = 0f;
                        for (int i = 0; i < power.Length; i++) if (mainEngines[i])
                        {
                            main += columns[i, axis];
                            previousMain = solution[i];
                        }
                        numerator += main * residual[axis];
                        mainDenominator += main * main;
                    }
                    // One shared power level is computed for the main group from their summed
                    // column and clamped to 0..1.
                    float next = Mathf.Clamp01(previousMain + (numerator - .008f * previousMain) / mainDenominator);
                    for (int i = 0; i < power.Length; i++) if (mainEngines[i])
                    {
                        for (int axis = 0; axis < 6; axis++) residual[axis] -= columns[i, axis] * (next - previousMain);
                        solution[i] = next;
                    }
                }
                for (int i = 0; i < power.Length; i++)
                {
                    if (mainEngines[i]) continue;
                    float numerator = 0f, denominator = .002f;
                    for (int axis = 0; axis < 6; axis++)
                    {
                        numerator += columns[i, axis] * residual[axis];
                        denominator += columns[i, axis] * columns[i, axis];
                    }
                    // Exact minimiser of the squared residual along this one thruster, with a
                    // 0.002 penalty on power, clamped to 0..1: s + (c·r − λs)/(|c|² + λ).
                    float next = Mathf.Clamp01(solution[i] + (numerator - .002f * solution[i]) / denominator);
                    float delta = next - solution[i];
                    solution[i] = next;
                    for (int axis = 0; axis < 6; axis++) residual[axis] -= columns[i, axis] * delta;
                }
            }

            for (int i = 0; i < power.Length; i++)
            {
                // Power slews toward the solution at 1/responseTime per second. At 0.25 s a full
                // swing takes 0.25 s; response times below 0.02 s are raised to 0.02 s.
                power[i] = Mathf.MoveTowards(power[i], solution[i], dt / (responseTimes == null ? .25f : Mathf.Max(.02f, responseTimes[i])));
                // Force is applied at the mount's world position, so off-centre thrusters also
                // produce their torque.
                Body.AddForceAtPosition(transform.TransformDirection(directions[i]) * maximumForce[i] * power[i] * availablePower * axisScale, thrusters[i].position);
            }
        }

        /// <summary>
        /// Lifts off only when piloted, parked, given upward input, done settling, and with the
        /// ramps stowed. Clearing manualApproach and recentSink stops the old landing state from
        /// carrying into flight.
        /// </summary>
        public void ResumeFromGround()
        {
            if (Piloted && Body.isKinematic && verticalInput > 0f && !Settling && RampsReadyForLift()) {
                manualApproach = false;
                recentSink = 0f;
                Body.isKinematic = false;
            }
        }
    }
}
