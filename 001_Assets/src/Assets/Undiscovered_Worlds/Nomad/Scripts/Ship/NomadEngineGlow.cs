/*
 * Drives ship engine visuals. Per-slot material property blocks fade powered materials between a
 * cold dark look and their authored colours, and exhaust particle systems are shaped and scaled
 * with thrust. OnEnable scans child mesh renderers, darkens those named with a " throat" suffix,
 * gives "Housing" a fixed dimmer emission and records the remaining powered slots. SetPower then
 * rewrites only the recorded slots and skips repeated values. PlumeOutput eases a visible thrust
 * level, FitExhaust configures the streams and DriveExhaust scales them by power.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NomadGame
{
    /// <summary>
    /// Runs in edit mode as well, so the scan and property blocks also apply outside Play mode.
    /// </summary>
    [ExecuteAlways] public sealed class NomadEngineGlow : MonoBehaviour
    {
        /// <summary>
        /// Only material slots whose shared material matches an entry here are touched.
        /// </summary>
        public Material[] poweredMaterials;
        static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
        static readonly int Smoothness = Shader.PropertyToID("_Smoothness");
        /// <summary>
        /// Captures the renderer, material index and authored values so SetPower can interpolate
        /// from them without reading materials again.
        /// </summary>
        struct Slot { public MeshRenderer renderer; public int index; public Color color, emission; public float smoothness; }
        /// <summary>
        /// Depth of the core stream; it sits 0.42 behind the origin, deeper than the sheath's 0.1.
        /// </summary>
        const float LensDepth = .46f;
        const float InnerLipRadius = .86f;
        /// <summary>
        /// Base colour used at zero power.
        /// </summary>
        static readonly Color Cold = new Color(.019f, .024f, .028f);
        readonly List<Slot> slots = new List<Slot>();
        MaterialPropertyBlock block;
        /// <summary>
        /// -1 is outside 0..1, so the first SetPower call always writes.
        /// </summary>
        float previous = -1;
        float visibleOutput;

        void OnEnable()
        {
            // Resetting here means re-enabling rescans the children and forces SetPower(0) to
            // write again.
            slots.Clear(); previous = -1; visibleOutput = 0;
            block = new MaterialPropertyBlock();
            foreach (MeshRenderer meshRenderer in GetComponentsInChildren<MeshRenderer>(true))
            {
                // Throats are not stored as slots; they start at power 0 through the static
                // helper.
                if (meshRenderer.name.EndsWith(" throat", System.StringComparison.Ordinal)) { SetManeuverGlow(meshRenderer, 0, block); continue; }
                Material[] materials = meshRenderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material material = materials[i];
                    if (!material || poweredMaterials == null || System.Array.IndexOf(poweredMaterials, material) < 0) continue;
                    if (meshRenderer.name == "Housing")
                    {
                        // Reading the existing block first keeps any other properties already set
                        // on this slot.
                        meshRenderer.GetPropertyBlock(block, i);
                        block.SetColor(BaseColor, material.GetColor(BaseColor));
                        // Housing emission stays at 48% of the authored value regardless of power.
                        block.SetColor(EmissionColor, material.GetColor(EmissionColor) * .48f);
                        block.SetFloat(Smoothness, material.GetFloat(Smoothness));
                        meshRenderer.SetPropertyBlock(block, i);
                    }
                    else slots.Add(new Slot { renderer = meshRenderer, index = i, color = material.GetColor(BaseColor), emission = material.GetColor(EmissionColor), smoothness = material.GetFloat(Smoothness) });
                }
            }
            SetPower(0);
        }

        /// <summary>
        /// Power 0 gives Cold; emission scales linearly with power and goes above 1 at full power.
        /// Unlike SetPower, this writes the whole renderer's block, not a single material index.
        /// </summary>
        public static void SetManeuverGlow(Renderer throat, float power, MaterialPropertyBlock properties)
        {
            throat.GetPropertyBlock(properties);
            properties.SetColor(BaseColor, Color.Lerp(Cold, new Color(.12f, .67f, 1), power));
            properties.SetColor(EmissionColor, new Color(.15f, 2.3f, 4.3f) * power);
            throat.SetPropertyBlock(properties);
        }

        public void SetPower(float power)
        {
            float current = Mathf.Clamp01(power);
            // Skips the block writes when the clamped power has not changed.
            if (current == previous) return; previous = current;
            foreach (Slot slot in slots)
            {
                slot.renderer.GetPropertyBlock(block, slot.index);
                block.SetColor(BaseColor, Color.Lerp(Cold, slot.color, current));
                block.SetColor(EmissionColor, slot.emission * current);
                // Smoothness runs from 0.31 at zero power to the authored value at full power.
                block.SetFloat(Smoothness, Mathf.Lerp(.31f, slot.smoothness, current));
                slot.renderer.SetPropertyBlock(block, slot.index);
            }
        }

        public float PlumeOutput(float delivered, bool commanded)
        {
            // Delivered output below 0.1 maps to 0 and above 1 maps to 1; e.g. 0.55 maps to 0.5,
            // and SmoothStep keeps it at 0.5.
            float measured = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.1f, 1, delivered));
            float target = commanded ? measured : Mathf.Min(.035f, measured);
            // Rises are eased at 6 per second, about 0.17 s for a full swing. The outer Min makes
            // drops in delivered output apply at once. Without a command, the plume is capped at
            // 0.035.
            visibleOutput = Mathf.Min(measured, Mathf.MoveTowards(visibleOutput, target, 6 * Time.deltaTime));
            return visibleOutput;
        }

        public void FitExhaust(ParticleSystem sheath, ParticleSystem core, ParticleSystem streaks)
        {
            FitStream(sheath, false); FitStream(core, true);
            streaks.transform.localPosition = Vector3.back * .09f;
            ParticleSystem.ShapeModule shape = streaks.shape;
            shape.radius = .6708f; shape.angle = 6;
            // Streak emission starts at 0; DriveExhaust sets the actual rate.
            ParticleSystem.EmissionModule emission = streaks.emission; emission.rateOverTime = 0;
        }

        static void FitStream(ParticleSystem ps, bool core)
        {
            // The core sits deeper inside the nozzle than the sheath.
            ps.transform.localPosition = Vector3.back * (core ? LensDepth - .04f : .1f);
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.radius = core ? .25f : .7138f; shape.radiusThickness = core ? 1 : .28f;
            shape.angle = core ? 2.4f : 3.2f;
            ParticleSystem.MainModule main = ps.main;
            // Local simulation keeps the particles attached to the moving engine.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.startSize = core ? new ParticleSystem.MinMaxCurve(.095f, .2f) : new ParticleSystem.MinMaxCurve(.13f, .24f);
            main.startColor = Color.white;
            ParticleSystem.NoiseModule noise = ps.noise; noise.enabled = false;
            ParticleSystem.EmissionModule emission = ps.emission; emission.rateOverTime = 0;
            ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Stretch; renderer.lengthScale = 2.4f; renderer.velocityScale = .023f;
            Gradient gradient = new Gradient();
            // Alpha rises from 0 and fades back to 0, so the particles appear and vanish softly.
            gradient.SetKeys(new[] { new GradientColorKey(core ? new Color(.73f, .96f, 1) : new Color(.07f, .65f, 1), 0),
                new GradientColorKey(core ? new Color(.12f, .72f, 1) : new Color(.06f, .36f, 1), .38f),
                new GradientColorKey(new Color(.055f, .17f, .74f), 1) },
                new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(core ? .25f : .15f, .12f), new GradientAlphaKey(.065f, .62f), new GradientAlphaKey(0, 1) });
            ParticleSystem.ColorOverLifetimeModule colour = ps.colorOverLifetime;
            colour.enabled = true; colour.color = gradient;
        }

        public void DriveExhaust(float power, float air, Transform volume, ParticleSystem sheath, ParticleSystem core, ParticleSystem streaks)
        {
            // Width runs from 0.48 to about 1.036 and length from 0.5 to 6.7 as power goes from 0
            // to 1.
            float footprint = Mathf.Lerp(.48f, 1.0361446f, power);
            volume.localPosition = Vector3.back * .38f;
            volume.localScale = new Vector3(footprint, footprint, Mathf.Lerp(.5f, 6.7f, power));
            // The volume is hidden when power is zero or below.
            volume.gameObject.SetActive(power > 0);
            ParticleSystem.EmissionModule emission = sheath.emission; emission.rateOverTime = 720 * power;
            ParticleSystem.MainModule main = sheath.main;
            main.startSpeed = Mathf.Lerp(6, 25, power); main.startLifetime = Mathf.Lerp(.072f, .27f, power);
            emission = core.emission; emission.rateOverTime = 490 * power;
            main = core.main; main.startSpeed = Mathf.Lerp(5, 19, power);
            main.startLifetime = Mathf.Lerp(.065f, .145f, power);
            // Streaks scale with the square of power and with air clamped to 0..1, e.g. power 0.5
            // and air 1 give 3.75 per second.
            emission = streaks.emission; emission.rateOverTime = 15 * power * power * Mathf.Clamp01(air);
        }
    }
}
