/*
 * Draws a client-side laser pulse as a short line that flies along a direction until it has
 * covered 600 steps' worth of travel, then destroys itself. It has no collision or game effect.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace NomadGame.Multiplayer
{
    // Client-local visual laser pulse.
    public sealed class RangerNetworkLaser : MonoBehaviour
    {
        private Vector3 direction;
        private float remaining, travelled;
        private LineRenderer line;

        /// <summary>
        /// Without a material, nothing is created. The distance moved scales with direction's
        /// length, so the travel counts are in world units only for a unit vector.
        /// </summary>
        public static void Launch(Vector3 start, Vector3 direction, Material material)
        {
            if (!material) return;
            var pulse = new GameObject("Online laser pulse").AddComponent<RangerNetworkLaser>();
            pulse.transform.SetPositionAndRotation(start, Quaternion.LookRotation(direction));
            pulse.direction = direction;
            pulse.remaining = 600f;
            pulse.line = pulse.gameObject.AddComponent<LineRenderer>();
            pulse.line.sharedMaterial = material;
            // Positions are in local space so the segment moves and turns with the transform; it
            // starts at zero length.
            pulse.line.useWorldSpace = false; pulse.line.positionCount = 2;
            pulse.line.startWidth = 0.09f; pulse.line.endWidth = 0.12f;
            pulse.line.shadowCastingMode = ShadowCastingMode.Off; pulse.line.receiveShadows = false;
            pulse.line.SetPosition(0, Vector3.zero); pulse.line.SetPosition(1, Vector3.zero);
        }

        private void Update()
        {
            // Moves 510 per second, with the final step clamped so the total travel is exactly
            // 600.
            float step = Mathf.Min(remaining, 510f * Time.deltaTime);
            transform.position += direction * step;
            remaining -= step;
            travelled += step;
            // The tail trails behind the direction of travel and grows to at most 4: one 60 fps
            // frame moves 8.5, so it reaches the 4 cap at once.
            line.SetPosition(0, Vector3.back * Mathf.Min(4f, travelled));
            if (remaining <= 0) Destroy(gameObject);
        }
    }
}
