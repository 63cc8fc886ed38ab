using UnityEngine;

namespace NomadGame
{
    /// <summary>
    /// Animation-event receiver for footsteps and landings.
    /// </summary>
    public sealed class NomadCharacterAudio : MonoBehaviour
    {
        /// <summary>
        /// With null or empty footsteps, OnFootstep is silent; with no landing clip, OnLand is
        /// silent.
        /// </summary>
        public AudioClip[] footsteps; public AudioClip landing;

        // Animation events can fire on clips the Animator merely cross-fades through;
        // `weight` gates them to the dominant clip only.
        public void OnFootstep(AnimationEvent evt)
        {
            // Picks a random clip each step at fixed volume 0.22.
            if (evt.animatorClipInfo.weight > 0.5f && footsteps != null && footsteps.Length > 0)
                AudioSource.PlayClipAtPoint(footsteps[Random.Range(0, footsteps.Length)], transform.position, 0.22f);
        }

        public void OnLand(AnimationEvent evt)
        {
            if (evt.animatorClipInfo.weight > 0.5f && landing)
                AudioSource.PlayClipAtPoint(landing, transform.position, 0.3f);
        }
    }
}
