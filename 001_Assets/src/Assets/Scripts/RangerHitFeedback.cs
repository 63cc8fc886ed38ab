/*
 * Gives short feedback for damage taken: a pulse from 0 to 1 rises on each hit and decays over
 * time. The pulse drives a camera shake offset, a camera roll kick, tinted screen-edge bands with
 * a label, and a generated impact sound. The static Record entry point finds the game component
 * and adds this feedback component to it on first use.
 */
using UnityEngine;

namespace NomadGame.Multiplayer
{
    // Short screen/camera/audio response to damage taken.
    [DefaultExecutionOrder(300)]
    public sealed class RangerHitFeedback : MonoBehaviour
    {
        /// <summary>
        /// The -100 starting times make the first hit pass both timing checks in Hit.
        /// </summary>
        private float pulse, lastHull = -100f, lastSound = -100f;
        private bool hull;
        private AudioSource source;
        private AudioClip thump;
        private GUIStyle label;
        public float Pulse { get { return pulse; } }
        public Vector3 CameraOffset
        {
            // The shake grows with pulse squared: a pulse of 0.5 gives a 0.02 amplitude, and a
            // pulse of 1 gives 0.08.
            get { return new Vector3(Mathf.Sin(Time.unscaledTime * 71f), Mathf.Sin(Time.unscaledTime * 89f), 0) * (0.08f * pulse * pulse); }
        }
        public Quaternion CameraKick
        {
            get
            {
                return Quaternion.Euler(
                    Mathf.Sin(Time.unscaledTime * 59f) * 0.12f * pulse,
                    Mathf.Sin(Time.unscaledTime * 67f) * 0.1f * pulse,
                    Mathf.Sin(Time.unscaledTime * 73f) * 0.65f * pulse);
            }
        }

        public static void Record(int damage, bool hullHit)
        {
            // Does nothing when there is no session or game, or when damage is zero or negative.
            var game = RangerNetworkSession.Instance ? RangerNetworkSession.Instance.Game : null;
            if (!game || damage <= 0) return;
            var feedback = game.GetComponent<RangerHitFeedback>();
            if (!feedback) feedback = game.gameObject.AddComponent<RangerHitFeedback>();
            feedback.Hit(damage, hullHit);
        }

        private void Awake()
        {
            source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false; source.spatialBlend = 0; source.priority = 55;
            const int sampleCount = 2560; // 160 ms at 16 kHz
            float[] samples = new float[sampleCount];
            // A fixed seed makes the noise part of the sound identical every time it is generated.
            System.Random random = new System.Random(7819);
            for (int i = 0; i < sampleCount; i++)
            {
                // The envelope is a 4 ms linear attack followed by exp(-30t) decay; by 0.1 s it
                // has fallen to about 0.05.
                float t = i / 16000f, attack = Mathf.Min(1f, t / 0.004f), envelope = attack * Mathf.Exp(-t * 30f);
                samples[i] = (Mathf.Sin(2 * Mathf.PI * 73 * t) * 0.5f + Mathf.Sin(2 * Mathf.PI * 167 * t) * 0.2f + (float)(random.NextDouble() * 2 - 1) * 0.18f) * envelope;
            }
            thump = AudioClip.Create("Armor impact", sampleCount, 1, 16000, false);
            thump.SetData(samples, 0);
        }

        private void Hit(int damage, bool hullHit)
        {
            // For example, 30 damage adds 0.4 + 0.33 = 0.73, and the total is capped at 1.
            pulse = Mathf.Min(1f, pulse + 0.4f + damage / 90f);
            // A shield hit within 0.25 s of a hull hit keeps the hull (red) tint.
            if (hullHit) { hull = true; lastHull = Time.unscaledTime; }
            else if (Time.unscaledTime - lastHull > 0.25f) hull = false;
            // The sound is throttled to at most one play per 80 ms, so rapid hits do not stack.
            if (Time.unscaledTime - lastSound > 0.08f) { source.PlayOneShot(thump, hullHit ? 0.38f : 0.26f); lastSound = Time.unscaledTime; }
        }

        /// <summary>
        /// The pulse falls at 4 per second, so a full pulse fades in 0.25 s regardless of time
        /// scale.
        /// </summary>
        private void Update() { pulse = Mathf.MoveTowards(pulse, 0, Time.unscaledDeltaTime * 4f); }

        private void OnGUI()
        {
            var game = GetComponent<NomadPlayground>();
            if (pulse <= 0 || !game || !game.Piloting || game.PhotoCruise) return;
            Color old = GUI.color, tint = hull ? new Color(1f, 0.19f, 0.065f) : new Color(0.08f, 0.65f, 1f);
            // Nine 6-pixel bands per edge, with alpha falling from 0.22 to 0.044 of the pulse, so
            // the tint fades toward the centre.
            for (int i = 0; i < 9; i++)
            {
                tint.a = pulse * (0.22f - i * 0.022f); GUI.color = tint;
                float t = i * 6;
                GUI.DrawTexture(new Rect(0, t, Screen.width, 6), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(0, Screen.height - t - 6, Screen.width, 6), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(t, 0, 6, Screen.height), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(Screen.width - t - 6, 0, 6, Screen.height), Texture2D.whiteTexture);
            }
            if (label == null) label = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 17, fontStyle = FontStyle.Bold };
            tint.a = pulse; GUI.color = tint;
            GUI.Label(new Rect(Screen.width / 2 - 150, Screen.height * 0.77f, 300, 32), hull ? "IMPACT · ARMURA" : "IMPACT · SCUT", label);
            GUI.color = old;
        }

        /// <summary>
        /// Destroys the clip and audio source this component created in Awake.
        /// </summary>
        private void OnDestroy()
        {
            if (thump) Destroy(thump);
            if (source) Destroy(source);
        }
    }
}
