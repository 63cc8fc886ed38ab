// Stand-in for the Unity engine: components that only draw or sound (renderers, particles, lights, camera, audio, text, animation); they hold their values.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    interface ICopyState { object CopyState(); }

    public class Renderer : Component
    {
        Material[] materials = Array.Empty<Material>();
        readonly Dictionary<int, MaterialPropertyBlock> blocks = new();
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set => materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone(); }
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { blocks.Remove(materialIndex); return; }
            var copy = new MaterialPropertyBlock(); copy.bag.CopyFrom(properties.bag); blocks[materialIndex] = copy;
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest) => GetPropertyBlock(dest, -1);
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            dest.Clear();
            if (blocks.TryGetValue(materialIndex, out var b)) dest.bag.CopyFrom(b.bag);
        }
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[2];
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1;
        public float endWidth { get; set; } = 1;
        public float widthMultiplier { get; set; } = 1;
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2;
        public float velocityScale { get; set; }
        public bool freeformStretching { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float cameraVelocityScale { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1;
        public TextAnchor anchor { get; set; }
        public Color color { get; set; } = Color.white;
        public Font font { get; set; }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1;
        public float range { get; set; } = 10;
        public LightShadows shadows { get; set; }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60;
        public float nearClipPlane { get; set; } = 0.3f;
        public Color backgroundColor { get; set; } = new(0.19f, 0.3f, 0.47f, 0);
        public float aspect => Screen.height > 0 ? Screen.width / (float)Screen.height : 1;
        float Tan => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            if (Mathf.Abs(v.z) < 1e-7f) return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, v.z);
            float x = v.x / (v.z * Tan * aspect), y = v.y / (v.z * Tan);
            return new Vector3((x + 1) * 0.5f * Screen.width, (y + 1) * 0.5f * Screen.height, v.z);
        }
        public Ray ViewportPointToRay(Vector3 position)
        {
            var local = new Vector3((position.x * 2 - 1) * Tan * aspect, (position.y * 2 - 1) * Tan, 1);
            Vector3 dir = transform.rotation * local;
            return new Ray(transform.position + dir * nearClipPlane, dir);
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1;
        public float pitch { get; set; } = 1;
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        public float minDistance { get; set; } = 1;
        public float maxDistance { get; set; } = 500;
        public float dopplerLevel { get; set; } = 1;
        public int timeSamples { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying turns true when Play is called with a clip assigned and stays true until Stop,
        /// unlike Unity, where it turns false once the clip finishes.
        /// </summary>
        public void Play() => isPlaying = clip;
        public void Stop() => isPlaying = false;
        /// <summary>
        /// Does nothing in this stub, while Unity plays the clip once on this source.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
        /// <summary>
        /// Does nothing in this stub, while Unity creates a temporary object that plays the clip at
        /// that point.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }
    }

    public class Animation : Behaviour
    {
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Always succeeds here; Unity returns false and plays nothing when there is no default
        /// clip.
        /// </summary>
        public bool Play() => isPlaying = true;
    }

    public struct AnimatorClipInfo
    {
        /// <summary>
        /// Always zero here, while Unity reports the clip's blend weight.
        /// </summary>
        public float weight { get; }
    }

    public sealed class AnimationEvent
    {
        public AnimatorClipInfo animatorClipInfo { get; set; }
    }

    public sealed class ParticleSystem : Component
    {
        internal sealed class State : ICopyState
        {
            public bool playOnAwake = true, loop = true, shapeEnabled = true, emissionEnabled = true, colorEnabled, noiseEnabled, velocityEnabled, sizeEnabled;
            public float duration = 5, radius = 1, angle = 25, radiusThickness = 1;
            public MinMaxCurve startSpeed = 5, startLifetime = 5, startSize = 1, rateOverTime = 10, vx, vy, vz, size = 1;
            public MinMaxGradient startColor = Color.white, color = Color.white;
            public ParticleSystemCullingMode cullingMode;
            public ParticleSystemSimulationSpace simulationSpace, velocitySpace;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public Vector3 scale = Vector3.one;
            public int maxParticles = 1000;
            public object CopyState() => MemberwiseClone();
        }
        internal State state = new();
        /// <summary>
        /// A new system counts as playing whatever playOnAwake holds, and no particles are ever
        /// simulated.
        /// </summary>
        bool playing = true;
        public bool isPlaying => playing;
        public void Play() => playing = true;
        /// <summary>
        /// Both arguments are ignored and only the playing flag is cleared, whereas Unity also
        /// stops child systems when withChildren is true and clears live particles for
        /// StopEmittingAndClear.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => playing = false;
        /// <summary>
        /// Clear and Emit do nothing here, while Unity removes live particles and spawns count new
        /// ones.
        /// </summary>
        public void Clear() { }
        public void Emit(int count) { }

        public MainModule main => new(this);
        public ShapeModule shape => new(this);
        public EmissionModule emission => new(this);
        public ColorOverLifetimeModule colorOverLifetime => new(this);
        public NoiseModule noise => new(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new(this);
        public SizeOverLifetimeModule sizeOverLifetime => new(this);

        public struct MainModule
        {
            readonly State s; internal MainModule(ParticleSystem p) { s = p.state; }
            public bool playOnAwake { set => s.playOnAwake = value; }
            public bool loop { set => s.loop = value; }
            public float duration { set => s.duration = value; }
            public MinMaxCurve startSpeed { set => s.startSpeed = value; }
            public MinMaxCurve startLifetime { set => s.startLifetime = value; }
            public MinMaxCurve startSize { set => s.startSize = value; }
            public MinMaxGradient startColor { set => s.startColor = value; }
            public ParticleSystemCullingMode cullingMode { set => s.cullingMode = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
        }
        public struct ShapeModule
        {
            readonly State s; internal ShapeModule(ParticleSystem p) { s = p.state; }
            public bool enabled { set => s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { set => s.shapeType = value; }
            public Vector3 scale { set => s.scale = value; }
            public float radius { set => s.radius = value; }
            public float angle { set => s.angle = value; }
            public float radiusThickness { set => s.radiusThickness = value; }
        }
        public struct EmissionModule
        {
            readonly State s; internal EmissionModule(ParticleSystem p) { s = p.state; }
            public bool enabled { set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { set => s.rateOverTime = value; }
        }
        public struct ColorOverLifetimeModule
        {
            readonly State s; internal ColorOverLifetimeModule(ParticleSystem p) { s = p.state; }
            public bool enabled { set => s.colorEnabled = value; }
            public MinMaxGradient color { set => s.color = value; }
        }
        public struct NoiseModule
        {
            readonly State s; internal NoiseModule(ParticleSystem p) { s = p.state; }
            public bool enabled { set => s.noiseEnabled = value; }
        }
        public struct VelocityOverLifetimeModule
        {
            readonly State s; internal VelocityOverLifetimeModule(ParticleSystem p) { s = p.state; }
            public bool enabled { set => s.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { set => s.velocitySpace = value; }
            public MinMaxCurve x { set => s.vx = value; }
            public MinMaxCurve y { set => s.vy = value; }
            public MinMaxCurve z { set => s.vz = value; }
        }
        public struct SizeOverLifetimeModule
        {
            readonly State s; internal SizeOverLifetimeModule(ParticleSystem p) { s = p.state; }
            public bool enabled { set => s.sizeEnabled = value; }
            public MinMaxCurve size { set => s.size = value; }
        }

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; curveMultiplier = 0; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { curveMultiplier = multiplier; this.curve = curve; constantMin = constantMax = 0; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }
            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { this.gradient = gradient; color = Color.white; }
            public Color color { get; set; }
            public Gradient gradient { get; set; }
            public static implicit operator MinMaxGradient(Color color) => new(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new(gradient);
        }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    /// <summary>
    /// Unity's LightType also has area kinds such as Rectangle and Disc, which this stub lacks.
    /// </summary>
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}
