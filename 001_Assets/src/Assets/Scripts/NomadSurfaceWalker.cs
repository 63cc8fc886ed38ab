/*
 * Moves a character with its own capsule sweeps in its scene's physics scene instead of
 * CharacterController.Move. The controller is disabled and serves only as the source of the
 * capsule's size, skin, slope limit and step offset. Move first applies a jump, then slides the
 * horizontal velocity along the ground, with step-up onto low lips. While unsupported, it adds
 * gravity along the actor's up. It ends by snapping to a floor and recording that floor's
 * transform and the position in its local space. FollowSupport later carries the actor with that
 * transform when it moves or turns. Every direction is measured against actor.up, so the walker
 * works at any orientation.
 */
using UnityEngine;

namespace NomadGame
{
    /// <summary>
    /// Ground contact for the walker. Unity's CharacterController moves in
    /// world space, so the player's local velocity would otherwise be lost
    /// whenever the ground platform turned. This keeps a support attachment,
    /// uses capsule sweeps instead of raw downward rays, and performs its own
    /// sweeping move so sharp floor edges cannot tunnel underneath the avatar.
    /// </summary>
    public sealed class NomadSurfaceWalker
    {
        readonly CharacterController profile;
        readonly CapsuleCollider capsule;
        readonly Transform actor;
        /// <summary>
        /// The actor position in the support's local space, written whenever Move ends on a floor.
        /// </summary>
        Vector3 supportAnchor;
        /// <summary>
        /// The normal of the last floor hit, used to lay walking velocity along the slope.
        /// </summary>
        Vector3 groundNormal;

        public Transform Support { get; private set; }
        public float VerticalSpeed { get; private set; }
        /// <summary>
        /// Also false once the support's object is deactivated or destroyed, which ends the support
        /// without any explicit reset.
        /// </summary>
        public bool Grounded => Support && Support.gameObject.activeInHierarchy;
        /// <summary>
        /// A shared buffer for the non-allocating casts. A cast only sees the first 32 hits it
        /// stores.
        /// </summary>
        readonly RaycastHit[] hits = new RaycastHit[32];

        public NomadSurfaceWalker(CharacterController profile)
        {
            this.profile = profile;
            actor = profile.transform;
            // The controller is disabled so it cannot collide by itself; the CapsuleCollider below
            // copies its shape instead.
            profile.enabled = false;
            if (!actor.TryGetComponent(out capsule)) capsule = actor.gameObject.AddComponent<CapsuleCollider>();
            capsule.center = profile.center;
            capsule.height = profile.height;
            capsule.radius = profile.radius;
            capsule.sharedMaterial = profile.sharedMaterial;
        }

        public void Reset(bool walking)
        {
            capsule.enabled = walking;
            Support = null;
            VerticalSpeed = 0f;
        }

        public void FollowSupport()
        {
            // Converts the stored anchor back to world space, so an actor standing on a platform
            // that has turned is carried round with it.
            if (Grounded) actor.position = Support.TransformPoint(supportAnchor);
        }

        bool Cast(Vector3 position, Vector3 direction, float distance,
                  bool feetOnly, out RaycastHit closest)
        {
            // The swept radius is shrunk by the skin width, so the cast shape stays just inside
            // the real capsule.
            float radius = profile.radius - profile.skinWidth;
            Vector3 centre = position + actor.rotation * profile.center;
            // The offset from the centre to the two end-sphere centres. For height 2 and radius
            // 0.5, the spheres sit 0.5 above and below the centre.
            Vector3 half = actor.up * (profile.height * 0.5f - profile.radius);
            Vector3 first = centre - half, second = centre + half;
            var scene = actor.gameObject.scene.GetPhysicsScene();
            // A feet-only cast sweeps just the bottom sphere; otherwise the whole capsule is
            // swept.
            int count = feetOnly
                ? scene.SphereCast(first, radius, direction, hits, distance,
                    ~0, QueryTriggerInteraction.Ignore)
                : scene.CapsuleCast(first, second, radius, direction, hits,
                    distance, ~0, QueryTriggerInteraction.Ignore);
            closest = default;
            float nearest = Mathf.Infinity;
            float cosine = Mathf.Cos(profile.slopeLimit * Mathf.Deg2Rad);
            for (int i = 0; i < count; i++)
            {
                var hit = hits[i];
                // Skips the walker's own collider and its children, hits no nearer than the best
                // so far, and surfaces that do not face against the cast.
                if (hit.collider == capsule || hit.transform.IsChildOf(actor) ||
                    hit.distance >= nearest || Vector3.Dot(hit.normal, direction) >= -1e-3f)
                    continue;
                // A shape cast can report an obstacle brushing its rim. Only a
                // contact whose surface could support the feet may claim them.
                if (feetOnly && (hit.distance <= 1e-4f || Vector3.Dot(hit.normal, actor.up) < cosine))
                    continue;
                closest = hit;
                nearest = hit.distance;
            }
            // A default RaycastHit has no collider, so this is true only when some hit was kept.
            return closest.collider;
        }

        bool FindFloor(Vector3 position, float down, out RaycastHit hit, out float correction)
        {
            float height = profile.skinWidth * 2f;
            bool found = Cast(position + actor.up * height, -actor.up,
                height + down + profile.skinWidth, true, out hit);
            // The correction is the signed move along up that puts the floor at height plus skin
            // from the raised start. With skin 0.08, a hit at 0.24 gives 0, a hit at 0.30 gives
            // -0.06 (drop), and a hit at 0.10 gives +0.14 (rise).
            correction = found ? height + profile.skinWidth - hit.distance : 0f;
            return found;
        }

        bool StepUp(ref Vector3 position, Vector3 delta)
        {
            float height = profile.stepOffset, skin = profile.skinWidth;
            // The step needs stepOffset plus skin of headroom above the capsule.
            if (Cast(position, actor.up, height + skin, false, out _)) return false;
            var raised = position + actor.up * height;
            // From the raised position, the rest of the horizontal move must also be clear.
            if (Cast(raised, delta.normalized, delta.magnitude + skin, false, out _))
                return false;
            // A click may be only part-way up the lip. Find the floor the
            // completed horizontal step actually reached before accepting it.
            if (!FindFloor(raised + delta, height + skin, out _, out float correction))
                return false;
            // The correction settles the raised capsule onto the floor found beyond the lip.
            position = raised + delta + actor.up * correction;
            return true;
        }

        void Sweep(ref Vector3 position, Vector3 delta, bool walking)
        {
            float skin = profile.skinWidth;
            // The loop makes at most three slide passes and stops once less than about 0.0003
            // units of movement remain.
            for (int pass = 0; pass < 3 && delta.sqrMagnitude > 1e-7f; pass++)
            {
                var direction = delta.normalized;
                if (!Cast(position, direction, delta.magnitude + skin, false, out var hit))
                {
                    position += delta;
                    return;
                }
                // Stops one skin short of the hit and never beyond the remaining delta.
                float travel = Mathf.Clamp(hit.distance - skin, 0f, delta.magnitude);
                position += direction * travel;
                delta -= direction * travel;
                if (delta.sqrMagnitude < 1e-7f) return;

                float alignment = Vector3.Dot(hit.normal, actor.up);
                if (!walking)
                {
                    // In the air, a contact within about 53° of straight up or down (|dot| > 0.6)
                    // ends the vertical move and zeroes the speed. Steeper walls let the move
                    // slide.
                    if (alignment > .6f || alignment < -.6f) { VerticalSpeed = 0f; return; }
                }
                else if (alignment < Mathf.Cos(profile.slopeLimit * Mathf.Deg2Rad))
                {
                    // A step-up is tried only on the first pass and only while supported.
                    // Otherwise, sliding along the wall's horizontal normal keeps the actor from
                    // climbing a too-steep slope.
                    if (pass == 0 && Grounded && StepUp(ref position, delta)) return;
                    delta = Vector3.ProjectOnPlane(delta,
                        Vector3.ProjectOnPlane(hit.normal, actor.up).normalized);
                    continue;
                }
                // A walkable or shallow contact slides the rest of the move along its plane.
                delta = Vector3.ProjectOnPlane(delta, hit.normal);
            }
        }

        public Vector3 Move(Vector3 velocity, bool jump, float gravity, float dt)
        {
            var from = actor.position;
            var position = from;
            bool hadSupport = Grounded;
            if (hadSupport && jump)
            {
                // Jump speed is sqrt(2.4·g), which rises about 1.2 units under constant g. For g =
                // 9.81 that is about 4.85. Gravity below 0.8 is treated as 0.8.
                VerticalSpeed = Mathf.Sqrt(Mathf.Max(.8f, gravity) * 2.4f);
                Support = null;
            }
            if (velocity.sqrMagnitude > 0f)
            {
                var normal = Grounded ? groundNormal : actor.up;
                // The direction is normalised and then scaled by the full speed, so walking up a
                // slope does not slow the actor.
                var tangent = Vector3.ProjectOnPlane(velocity, normal).normalized;
                Sweep(ref position, tangent * (velocity.magnitude * dt), true);
            }
            if (!Grounded)
            {
                // Gravity below 0.2 is raised to 0.2, and falling speed is capped at 70.
                VerticalSpeed = Mathf.Max(VerticalSpeed - Mathf.Max(.2f, gravity) * dt, -70f);
                Sweep(ref position, actor.up * (VerticalSpeed * dt), false);
            }

            // A walker that began the step on a floor snaps down as far as stepOffset, keeping
            // contact down stairs. A falling body snaps only within two skins.
            float snap = hadSupport ? profile.stepOffset : profile.skinWidth * 2f;
            // A rising jump is never pulled back onto the floor because it needs VerticalSpeed at
            // or below zero.
            if (VerticalSpeed <= 0f && FindFloor(position, snap, out var floor, out float correction))
            {
                position += actor.up * correction;
                Support = floor.collider.transform;
                groundNormal = floor.normal;
                supportAnchor = Support.InverseTransformPoint(position);
                VerticalSpeed = 0f;
            }
            else Support = null;
            actor.position = position;
            // Returns the displacement actually applied this step.
            return position - from;
        }
    }
}
