/*
 * Holds a network-serializable snapshot of a ship's flight state, with position in
 * double-precision universe coordinates. Capture adds the floating origin offset to the rigidbody
 * position, and LocalPosition subtracts it again on the receiving side. Valid screens out received
 * values before use, and NetworkSerialize writes the fields in a fixed order that both ends share.
 */
using System;
using UnityEngine;
using Unity.Netcode;

namespace NomadGame.Multiplayer
{
    public struct RangerFlightState : INetworkSerializable, IEquatable<RangerFlightState>
    {
        /// <summary>
        /// Doubles keep absolute coordinates precise far from the origin, where floats would lose
        /// precision.
        /// </summary>
        public double X, Y, Z;
        public Quaternion Rotation;
        public Vector3 Velocity;
        public float Throttle;
        public bool Boost;
        public byte Gear;
        public uint Sequence;

        public Vector3 LocalPosition(NomadUniverse universe)
        {
            // A missing universe is treated as an origin at zero in both this method and Capture.
            return new Vector3(
                (float)(X - (universe ? universe.OriginX : 0)),
                (float)(Y - (universe ? universe.OriginY : 0)),
                (float)(Z - (universe ? universe.OriginZ : 0)));
        }

        public static RangerFlightState Capture(NomadShipPhysics flight, NomadUniverse universe, uint sequence)
        {
            Vector3 p = flight.Body.position;
            return new RangerFlightState
            {
                X = p.x + (universe ? universe.OriginX : 0),
                Y = p.y + (universe ? universe.OriginY : 0),
                Z = p.z + (universe ? universe.OriginZ : 0),
                Rotation = flight.Body.rotation,
                Velocity = flight.Body.linearVelocity,
                Throttle = flight.Throttle,
                Boost = flight.Boosting,
                Gear = (byte)Mathf.RoundToInt((flight.landingGear ? flight.landingGear.Retraction : 1f) * 255f),
                Sequence = sequence
            };
        }

        public bool Valid
        {
            get
            {
                // Speed must be under 150 (22500 is 150 squared), throttle within 0 to 1,
                // coordinates under 1e10, and the quaternion's squared length between 0.8 and 1.2.
                return Finite(X) && Finite(Y) && Finite(Z) &&
                    float.IsFinite(Velocity.x) && float.IsFinite(Velocity.y) && float.IsFinite(Velocity.z) && Velocity.sqrMagnitude < 22500f &&
                    float.IsFinite(Throttle) && Throttle >= 0 && Throttle <= 1 &&
                    float.IsFinite(Rotation.x) && float.IsFinite(Rotation.y) && float.IsFinite(Rotation.z) && float.IsFinite(Rotation.w) &&
                    Quaternion.Dot(Rotation, Rotation) > 0.8f && Quaternion.Dot(Rotation, Rotation) < 1.2f;
            }
        }

        private static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v) && Math.Abs(v) < 1e10; }

        /// <summary>
        /// The same method both reads and writes, so any field added or reordered changes the
        /// format on both ends at once.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref X);
            serializer.SerializeValue(ref Y);
            serializer.SerializeValue(ref Z);
            serializer.SerializeValue(ref Rotation);
            serializer.SerializeValue(ref Velocity);
            serializer.SerializeValue(ref Throttle);
            serializer.SerializeValue(ref Boost);
            serializer.SerializeValue(ref Gear);
            serializer.SerializeValue(ref Sequence);
        }

        public bool Equals(RangerFlightState other)
        {
            // Exact field comparison, Sequence included, so two snapshots that differ only in
            // sequence number are not equal.
            return X == other.X && Y == other.Y && Z == other.Z && Rotation.Equals(other.Rotation) &&
                Velocity.Equals(other.Velocity) && Throttle == other.Throttle && Boost == other.Boost && Gear == other.Gear && Sequence == other.Sequence;
        }
    }
}
