// Stand-in for the Unity engine: plain physics (Rigidbody integration, colliders, raycasts and sphere/capsule casts along their centre line).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;
using UnityStandIn;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }

    public class PhysicsMaterial : Object { }

    public struct RaycastHit
    {
        internal Collider hitCollider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => hitCollider;
        public Transform transform => !hitCollider ? null : hitCollider.attachedRigidbody is { } body && body ? body.transform : hitCollider.transform;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// Stored only. Neither the queries nor Step read the material, so friction and bounciness
        /// settings have no effect in this stub, unlike Unity.
        /// </summary>
        public PhysicsMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        // The shape as a box in the collider's local space (for bounds and inertia).
        internal virtual bool LocalBox(out Vector3 center, out Vector3 size) { center = Vector3.zero; size = Vector3.zero; return false; }
        internal virtual bool Cast(Vector3 o, Vector3 d, float inflate, out float t, out Vector3 n)
        {
            t = 0; n = Vector3.zero;
            return LocalBox(out var c, out var s) && Shapes.Box(transform.TransformPoint(c), transform.rotation, Abs(Vector3.Scale(s, transform.lossyScale)) * 0.5f, o, d, inflate, out t, out n);
        }
        // Depth and outward normal where a world point lies inside the shape (box-like by default).
        internal virtual bool Inside(Vector3 p, out float depth, out Vector3 n)
        {
            depth = 0; n = Vector3.zero;
            if (!LocalBox(out var c, out var s)) return false;
            Quaternion r = transform.rotation;
            Vector3 half = Abs(Vector3.Scale(s, transform.lossyScale)) * 0.5f, l = Quaternion.Inverse(r) * (p - transform.TransformPoint(c));
            depth = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float d = half[i] - Math.Abs(l[i]);
                if (d <= 0) return false;
                if (d < depth) { depth = d; n = Vector3.zero; n[i] = l[i] < 0 ? -1 : 1; }
            }
            n = r * n;
            return true;
        }
        internal bool Near(Vector3 point, float radius)
            => LocalBox(out var c, out var s) && (transform.TransformPoint(c) - point).magnitude < radius + Vector3.Scale(s, Abs(transform.lossyScale)).magnitude * 0.5f;
        internal static Vector3 Abs(Vector3 v) => new(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
        internal float MaxScale { get { var s = Abs(transform.lossyScale); return Math.Max(s.x, Math.Max(s.y, s.z)); } }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override bool LocalBox(out Vector3 c, out Vector3 s) { c = center; s = size; return true; }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override bool LocalBox(out Vector3 c, out Vector3 s) { c = center; s = Vector3.one * (radius * 2); return true; }
        internal override bool Cast(Vector3 o, Vector3 d, float inflate, out float t, out Vector3 n)
            => Shapes.Sphere(transform.TransformPoint(center), radius * MaxScale + inflate, o, d, out t, out n);
        internal override bool Inside(Vector3 p, out float depth, out Vector3 n) => Shapes.Ball(transform.TransformPoint(center), radius * MaxScale, p, out depth, out n);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2;
        public int direction { get; set; } = 1;
        internal override bool LocalBox(out Vector3 c, out Vector3 s) { c = center; s = Vector3.one * (radius * 2); s[direction] = Math.Max(height, radius * 2); return true; }
        internal override bool Cast(Vector3 o, Vector3 d, float inflate, out float t, out Vector3 n) => Shapes.Capsule(this, center, radius, height, direction, o, d, inflate, out t, out n);
        internal override bool Inside(Vector3 p, out float depth, out Vector3 n)
        {
            Shapes.Segment(this, center, radius, height, direction, out var p0, out var a, out float len, out float r);
            return Shapes.Ball(p0 + a * Mathf.Clamp(Vector3.Dot(p - p0, a), 0, len), r, p, out depth, out n);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Casts and penetration tests use the box of the mesh bounds, not the mesh triangles that
        /// Unity tests against.
        /// </summary>
        internal override bool LocalBox(out Vector3 c, out Vector3 s)
        {
            c = sharedMesh ? sharedMesh.bounds.center : Vector3.zero; s = sharedMesh ? sharedMesh.bounds.size : Vector3.zero;
            return sharedMesh;
        }
    }

    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2;
        public float skinWidth { get; set; } = 0.08f;
        public float slopeLimit { get; set; } = 45;
        public float stepOffset { get; set; } = 0.3f;
        internal override bool LocalBox(out Vector3 c, out Vector3 s) { c = center; s = new Vector3(radius * 2, Math.Max(height, radius * 2), radius * 2); return true; }
        internal override bool Cast(Vector3 o, Vector3 d, float inflate, out float t, out Vector3 n) => Shapes.Capsule(this, center, radius, height, 1, o, d, inflate, out t, out n);
    }

    static class Shapes
    {
        // Ray (unit direction d) against an oriented box; no hit when the origin is inside.
        internal static bool Box(Vector3 c, Quaternion r, Vector3 half, Vector3 o, Vector3 d, float inflate, out float t, out Vector3 n)
        {
            t = 0; n = Vector3.zero;
            var inv = Quaternion.Inverse(r);
            Vector3 lo = inv * (o - c), ld = inv * d;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1; float sign = 0;
            for (int i = 0; i < 3; i++)
            {
                float h = half[i] + inflate;
                if (Math.Abs(ld[i]) < 1e-9f) { if (lo[i] < -h || lo[i] > h) return false; continue; }
                float t1 = (-h - lo[i]) / ld[i], t2 = (h - lo[i]) / ld[i];
                float s = -1;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            if (axis < 0 || tmin < 0) return false;
            var ln = Vector3.zero; ln[axis] = sign;
            t = tmin; n = r * ln;
            return true;
        }

        internal static bool Sphere(Vector3 c, float radius, Vector3 o, Vector3 d, out float t, out Vector3 n)
        {
            t = 0; n = Vector3.zero;
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - radius * radius;
            if (cc <= 0) return false;
            float disc = b * b - cc;
            if (b > 0 || disc < 0) return false;
            t = -b - Mathf.Sqrt(disc);
            n = (o + d * t - c).normalized;
            return true;
        }

        internal static bool Ball(Vector3 c, float r, Vector3 p, out float depth, out Vector3 n)
        {
            Vector3 d = p - c;
            float m = d.magnitude;
            depth = r - m; n = m > 1e-6f ? d / m : Vector3.up;
            return depth > 0;
        }

        // A capsule's world segment: start p0, unit axis a, length len, radius r.
        internal static void Segment(Collider col, Vector3 center, float radius, float height, int direction, out Vector3 p0, out Vector3 a, out float len, out float r)
        {
            var tr = col.transform;
            Vector3 scale = Collider.Abs(tr.lossyScale), axisLocal = Vector3.zero;
            axisLocal[direction] = 1;
            float rs = 0; for (int i = 0; i < 3; i++) if (i != direction) rs = Math.Max(rs, scale[i]);
            r = radius * rs;
            float half = Math.Max(0, height * scale[direction] * 0.5f - r);
            a = tr.rotation * axisLocal; p0 = tr.TransformPoint(center) - a * half; len = half * 2;
        }

        internal static bool Capsule(Collider col, Vector3 center, float radius, float height, int direction, Vector3 o, Vector3 d, float inflate, out float t, out Vector3 n)
        {
            t = 0; n = Vector3.zero;
            Segment(col, center, radius, height, direction, out var p0, out var a, out float len, out float r);
            float half = len * 0.5f;
            r += inflate;
            // Origin inside: no hit.
            float h0 = Mathf.Clamp(Vector3.Dot(o - p0, a), 0, half * 2);
            if ((o - (p0 + a * h0)).sqrMagnitude <= r * r) return false;
            bool hit = false; t = float.PositiveInfinity;
            Vector3 m = o - p0, dp = d - a * Vector3.Dot(d, a), mp = m - a * Vector3.Dot(m, a);
            float A = Vector3.Dot(dp, dp), B = 2 * Vector3.Dot(mp, dp), C = Vector3.Dot(mp, mp) - r * r, disc = B * B - 4 * A * C;
            if (A > 1e-9f && disc >= 0)
            {
                float tc = (-B - Mathf.Sqrt(disc)) / (2 * A), h = Vector3.Dot(m + d * tc, a);
                if (tc >= 0 && h >= 0 && h <= half * 2) { t = tc; n = (o + d * tc - (p0 + a * h)).normalized; hit = true; }
            }
            foreach (var end in new[] { p0, p0 + a * (half * 2) })
                if (Sphere(end, r, o, d, out float ts, out var ns) && ts < t) { t = ts; n = ns; hit = true; }
            return hit;
        }

        internal static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            // Every collider counts as being on layer 0 here: a mask without bit 0 returns no
            // hits, and a mask with bit 0 hits colliders on all layers. Unity instead tests each
            // collider's own GameObject layer against the mask.
            if ((layerMask & 1) == 0 || direction.sqrMagnitude < 1e-12f) return hits;
            Vector3 d = direction.normalized;
            bool triggers = query == QueryTriggerInteraction.Collide || query == QueryTriggerInteraction.UseGlobal && Physics.queriesHitTriggers;
            foreach (var col in Engine.Colliders)
            {
                if (!col || !col.enabled || (col.isTrigger && !triggers) || !col.gameObject.IsLive || !col.gameObject.activeInHierarchy) continue;
                if (col.Cast(origin, d, radius, out float t, out var n) && t <= maxDistance)
                    hits.Add(new RaycastHit { hitCollider = col, distance = t, normal = n, point = origin + d * t - n * radius });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        internal static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new(0, -9.81f, 0);
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = ~0, QueryTriggerInteraction query = 0)
        {
            var hits = Shapes.Cast(origin, direction, 0, maxDistance, layerMask, query);
            hitInfo = hits.FirstOrDefault();
            return hits.Count > 0;
        }
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction query)
            => Shapes.Fill(Shapes.Cast(ray.origin, ray.direction, 0, maxDistance, layerMask, query), results);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
            => Shapes.Cast(origin, direction, radius, maxDistance, layerMask, query).ToArray();
        /// <summary>
        /// Empty in this stub. Queries read each collider's transform when they run, so Unity's
        /// step of pushing pending transform changes into the physics world has no counterpart.
        /// </summary>
        public static void SyncTransforms() { }

        internal static void Simulate(float dt)
        {
            foreach (var body in Engine.Bodies.ToArray()) if (body && body.gameObject.IsLive && body.gameObject.activeInHierarchy) body.Step(dt);
        }
    }

    public struct PhysicsScene
    {
        public int Raycast(Vector3 origin, Vector3 direction, RaycastHit[] raycastHits, float maxDistance, int layerMask, QueryTriggerInteraction query)
            => Shapes.Fill(Shapes.Cast(origin, direction, 0, maxDistance, layerMask, query), raycastHits);
        public int SphereCast(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction query)
            => Shapes.Fill(Shapes.Cast(origin, direction, radius, maxDistance, layerMask, query), results);
        public int CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            // The swept capsule as sphere sweeps along its segment (spaced by the radius), the nearest hit per collider.
            int steps = Math.Clamp((int)Math.Ceiling((point2 - point1).magnitude / Math.Max(radius, 1e-3f)), 1, 16);
            var hits = Enumerable.Range(0, steps + 1).SelectMany(i => Shapes.Cast(Vector3.Lerp(point1, point2, i / (float)steps), direction, radius, maxDistance, layerMask, query))
                .OrderBy(h => h.distance).GroupBy(h => h.hitCollider).Select(g => g.First()).ToList();
            return Shapes.Fill(hits, results);
        }
    }

    public static class PhysicsSceneExtensions
    {
        /// <summary>
        /// Every scene gives the same default value here. PhysicsScene queries ignore it and search
        /// every collider in Engine.Colliders, whereas Unity keeps a separate physics world per
        /// scene.
        /// </summary>
        public static PhysicsScene GetPhysicsScene(this Scene scene) => default;
    }

    public class Rigidbody : Component
    {
        Vector3 force, torque;
        Vector3? tensor, com;
        (double, int, float) shapeKey;
        Vector3 shapeCenter, shapeInertia;
        Quaternion? tensorRotation;
        float bodyMass = 1;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get => bodyMass; set => bodyMass = Math.Max(1e-7f, value); }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float maxAngularVelocity { get; set; } = 7;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        /// <summary>
        /// Stored only. Step never reads interpolation or collisionDetectionMode, so this stub has
        /// no interpolation and no continuous collision detection, unlike Unity.
        /// </summary>
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Writes the transform at once. Unity applies MovePosition and MoveRotation during the
        /// next physics step instead.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rotation) => transform.rotation = rotation;
        public Vector3 centerOfMass { get => com ?? Shape(out _); set => com = value; }
        public Vector3 worldCenterOfMass => transform.position + transform.rotation * centerOfMass;
        public Vector3 inertiaTensor { get { if (tensor.HasValue) return tensor.Value; Shape(out var size); return size; } set => tensor = value; }
        public Quaternion inertiaTensorRotation { get => tensorRotation ?? Quaternion.identity; set => tensorRotation = value; }
        public void ResetInertiaTensor() { tensor = null; tensorRotation = null; shapeKey = default; }
        public void AddForce(Vector3 f) => force += f;
        public void AddForceAtPosition(Vector3 f, Vector3 position) { force += f; torque += Vector3.Cross(position - worldCenterOfMass, f); }

        Vector3 InverseInertia(Vector3 worldTorque)
        {
            Quaternion r = transform.rotation * inertiaTensorRotation;
            Vector3 l = Quaternion.Inverse(r) * worldTorque, i = inertiaTensor;
            return r * new Vector3(i.x > 0 ? l.x / i.x : 0, i.y > 0 ? l.y / i.y : 0, i.z > 0 ? l.z / i.z : 0);
        }

        // Box-like inertia and centre from the bounds of this body's colliders, in the body's unscaled frame.
        Vector3 Shape(out Vector3 inertia)
        {
            var key = (Time.fixedTimeAsDouble, Time.frameCount, mass);
            if (shapeKey != key) { shapeKey = key; shapeCenter = Measure(out shapeInertia); }
            inertia = shapeInertia;
            return shapeCenter;
        }

        Vector3 Measure(out Vector3 inertia)
        {
            var corners = Corners();
            if (corners.Count == 0) { inertia = Vector3.one; return Vector3.zero; }
            Quaternion inv = Quaternion.Inverse(transform.rotation);
            Vector3 min = inv * (corners[0] - transform.position), max = min;
            foreach (var p in corners) { var corner = inv * (p - transform.position); min = Vector3.Min(min, corner); max = Vector3.Max(max, corner); }
            Vector3 z = max - min;
            inertia = new Vector3(z.y * z.y + z.z * z.z, z.x * z.x + z.z * z.z, z.x * z.x + z.y * z.y) * (mass / 12f);
            return (min + max) * 0.5f;
        }

        // World corners of the boxes of this body's own solid colliders.
        List<Vector3> Corners()
        {
            var corners = new List<Vector3>();
            foreach (var col in GetComponentsInChildren<Collider>())
                if (col.enabled && !col.isTrigger && col.attachedRigidbody == this && col.LocalBox(out var c, out var s))
                    for (int k = 0; k < 8; k++) corners.Add(col.transform.TransformPoint(c + Vector3.Scale(s * 0.5f, new Vector3((k & 1) * 2 - 1, (k & 2) - 1, (k & 4) / 2 - 1))));
            return corners;
        }

        // Point contacts: corners of this body's colliders inside static or kinematic colliders outside its hierarchy.
        List<(Vector3 p, Vector3 n, float depth)> Contacts()
        {
            var list = new List<(Vector3, Vector3, float)>();
            var corners = Corners();
            if (corners.Count == 0) return list;
            Vector3 centre = transform.position;
            float reach = corners.Max(p => (p - centre).magnitude);
            foreach (var o in Engine.Colliders)
            {
                if (!o || !o.enabled || o.isTrigger || o is CharacterController || !o.gameObject.IsLive || !o.gameObject.activeInHierarchy || !o.Near(centre, reach)) continue;
                var owner = o.attachedRigidbody;
                // Colliders owned by another non-kinematic Rigidbody are skipped, so two dynamic
                // bodies pass through each other here, while Unity makes them collide.
                if (owner == this || owner && !owner.isKinematic) continue;
                foreach (var p in corners) if (o.Inside(p, out float d, out var n)) list.Add((p, n, d));
            }
            return list;
        }

        internal void Step(float dt)
        {
            if (!isKinematic)
            {
                Vector3 v = linearVelocity + (force / mass + (useGravity ? Physics.gravity : Vector3.zero)) * dt;
                linearVelocity = v / (1 + linearDamping * dt);
                Vector3 w = angularVelocity + InverseInertia(torque) * dt;
                w /= 1 + angularDamping * dt;
                // Frictionless, inelastic contact impulses at each penetrating corner.
                var contacts = Contacts();
                Vector3 com = worldCenterOfMass;
                for (int pass = 0; pass < 4 && contacts.Count > 0; pass++)
                    foreach (var (p, n, _) in contacts)
                    {
                        Vector3 r = p - com, rn = Vector3.Cross(r, n), irn = InverseInertia(rn);
                        float vn = Vector3.Dot(linearVelocity + Vector3.Cross(w, r), n);
                        if (vn >= 0) continue;
                        float j = -vn / (1 / mass + Vector3.Dot(Vector3.Cross(irn, r), n));
                        linearVelocity += n * (j / mass); w += irn * j;
                    }
                if (w.magnitude > maxAngularVelocity) w = w.normalized * maxAngularVelocity;
                angularVelocity = w;
                Vector3 c = centerOfMass, pivot = com + linearVelocity * dt;
                Quaternion q = transform.rotation;
                float angle = w.magnitude * dt * Mathf.Rad2Deg;
                if (angle > 0) q = Quaternion.AngleAxis(angle, w.normalized) * q;
                transform.SetPositionAndRotation(pivot - q * c, q);
                // Push out of what is still penetrated (a little slop keeps a resting contact), at most 10 m/s.
                for (int pass = 0; pass < 4; pass++)
                {
                    contacts = Contacts();
                    if (contacts.Count == 0) break;
                    var deepest = contacts.OrderByDescending(x => x.depth).First();
                    if (deepest.depth <= 0.005f) break;
                    transform.position += deepest.n * Math.Min(deepest.depth - 0.004f, 10 * dt);
                }
            }
            force = torque = Vector3.zero;
        }
    }
}
