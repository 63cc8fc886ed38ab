/*
 * Keeps a static list of enabled landing zones and finds the closest one whose capture sphere
 * holds a position, skipping zones the point lies more than three units below, along the zone's up
 * axis.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NomadGame
{
    public sealed class NomadLandingZone : MonoBehaviour
    {

        /// <summary>
        /// OnEnable and OnDisable keep this list current, so Nearest searches only enabled zones.
        /// </summary>
        static readonly List<NomadLandingZone> active = new List<NomadLandingZone>();
        public string callsign = "LZ-01";
        public float captureRadius = 150f;
        void OnEnable() { active.Add(this); }
        void OnDisable() { active.Remove(this); }
        public static NomadLandingZone Nearest(Vector3 position)
        {
            NomadLandingZone best = null;
            float bestSq = float.PositiveInfinity;
            foreach (var zone in active)
            {
                var offset = position - zone.transform.position;
                float sq = offset.sqrMagnitude;
                // Squared distances are compared to avoid a square root: with radius 150, a point
                // 160 away gives 25600 > 22500 and is skipped.
                if (sq > zone.captureRadius * zone.captureRadius || sq >= bestSq) continue;
                if (Vector3.Dot(offset, zone.transform.up) < -3f) continue; // below the dirt
                best = zone; bestSq = sq;
            }
            return best;
        }
    }
}
