using UnityEngine;

namespace NomadGame
{
    /// <summary>
    /// Cargo ramp: hinged under the hull, folded up against it for flight,
    /// lowered to rest on the ground when landed.
    /// </summary>
    public sealed class NomadLoadingRamp : MonoBehaviour
    {
        public Transform tip;
        public float openAngle = -24f;
        public float closedAngle = 109f;
        /// <summary>Hinge-to-tip length: lets a landed ramp follow the ground.</summary>
        public float deployedLength;
        const float TravelSeconds = 2.8f;
        float travel;
        float target;
        float? groundAngle;

        /// <summary>
        /// MoveTowards lands exactly on target, so this exact comparison ends the motion.
        /// </summary>
        public bool Moving => travel != target;
        /// <summary>
        /// This is true as soon as closing is requested, even while the ramp is still moving.
        /// </summary>
        public bool Closed => target == 1f;
        public float Deployment => 1f - Mathf.SmoothStep(0f, 1f, travel);

        /// <summary>
        /// Tilts the lowered ramp so its tip reaches the ground plane given by
        /// the point and normal.  The hull movement of the frame is added to
        /// the hinge position so the ramp matches where the hull ends up.
        /// </summary>
        public void FollowGround(Vector3 groundPoint, Vector3 normal, Vector3 hullMovement)
        {
            if (deployedLength <= 0f) return;
            var hull = transform.parent;
            float a = Vector3.Dot(hull.up, normal);
            float b = Vector3.Dot(-hull.forward, normal);
            float reach = deployedLength * Mathf.Sqrt(a * a + b * b);
            // When reach is near zero, tilting cannot move the tip toward the plane, and dividing
            // by it would blow up.
            if (reach < 0.01f) return;
            float angle = (Mathf.Asin(Mathf.Clamp(
                -Vector3.Dot(transform.position + hullMovement - groundPoint, normal) / reach,
                -1f, 1f)) - Mathf.Atan2(b, a)) * Mathf.Rad2Deg;
            // The ramp only tilts down from the hinge, at most 60 degrees.
            angle = Mathf.Clamp(angle, -60f, 0f);
            // Changes under 0.012 degrees are ignored, so small ground jitter does not re-pose the
            // ramp every frame.
            if (groundAngle.HasValue && Mathf.Abs(groundAngle.Value - angle) < 0.012f) return;
            groundAngle = angle;
            Pose();
        }

        public void StowForFlight()
        {
            // Dropping the ground angle makes the next lowering aim for openAngle.
            groundAngle = null;
            SetClosed(true, true);
        }

        public void SetClosed(bool closed, bool immediate = false)
        {
            target = closed ? 1f : 0f;
            if (immediate) travel = target;
            Pose();
        }

        void Update()
        {
            if (!Moving) return;
            // A full open or close takes 2.8 s.
            travel = Mathf.MoveTowards(travel, target, Time.deltaTime / TravelSeconds);
            Pose();
        }

        void Pose()
        {
            // Order along the track: the tip folds first, then the bed lifts
            // onto the hull — mirrored when the ramp is being unrolled.
            float tipFold = Mathf.InverseLerp(0f, 0.51f, travel);
            // The two phases overlap between 0.34 and 0.51. At travel 0.5 the tip is almost folded
            // and the bed is about a quarter raised.
            float bed = Mathf.InverseLerp(0.34f, 1f, travel);
            tip.localRotation = Quaternion.Euler(Mathf.SmoothStep(0f, 180f, tipFold), 0f, 0f);
            transform.localRotation = Quaternion.Euler(Mathf.SmoothStep(
                groundAngle ?? openAngle, closedAngle, bed), 0f, 0f);
        }
    }
}
