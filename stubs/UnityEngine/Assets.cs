// Stand-in for the Unity engine: assets (Material, Shader, Mesh, Texture, Font, TextAsset, AudioClip) and Resources with the JSON prefab format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityStandIn;

namespace UnityEngine
{
    sealed class PropertyBag : ICopyState
    {
        internal Dictionary<int, object> values = new();
        public object CopyState() => new PropertyBag { values = new Dictionary<int, object>(values) };
        internal void CopyFrom(PropertyBag other) { foreach (var kv in other.values) values[kv.Key] = kv.Value; }
        internal T Get<T>(int id, T fallback) => values.TryGetValue(id, out var v) && v is T t ? t : fallback;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyBag bag = new();
        public void Clear() => bag.values.Clear();
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => bag.values[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => bag.values[nameID] = value;
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new();
        static readonly Dictionary<string, Shader> found = new();
        internal static readonly Dictionary<int, Vector4> globals = new();
        /// <summary>
        /// An unknown name gets a new Shader here, cached under that name, unlike Unity, where
        /// Shader.Find returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) { lock (found) return found.TryGetValue(name, out var s) ? s : found[name] = new Shader { name = name }; }
        public static int PropertyToID(string name) { lock (ids) return ids.TryGetValue(name, out int i) ? i : ids[name] = ids.Count + 1; }
        public static void SetGlobalVector(string name, Vector4 value) => globals[PropertyToID(name)] = value;
    }

    public class Material : Object
    {
        PropertyBag bag = new();
        readonly HashSet<string> keywords = new();
        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; name = source.name; enableInstancing = source.enableInstancing; bag = (PropertyBag)source.bag.CopyState(); keywords = new(source.keywords); }
        public Color color { get => GetColor("_BaseColor"); set => SetColor("_BaseColor", value); }
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => bag.values[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => bag.Get(nameID, nameID == Shader.PropertyToID("_BaseColor") || nameID == Shader.PropertyToID("_Color") ? Color.white : Color.black);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => bag.values[nameID] = value;
        public float GetFloat(int nameID) => bag.Get(nameID, nameID == Shader.PropertyToID("_Smoothness") ? 0.5f : 0f);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        internal override Object CloneAsset() { var m = new Material(this) { name = name + "(Clone)" }; return m; }
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        static Texture2D white;
        /// <summary>
        /// The width and height are ignored in this stub, while Unity creates a texture of that
        /// size.
        /// </summary>
        public Texture2D(int width, int height) { }
        public static Texture2D whiteTexture => white ??= new Texture2D(4, 4) { name = "UnityWhite" };
    }

    public class Font : Object
    {
        public Material material { get; set; }
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text ?? ""; }
        public string text { get; }
        public override string ToString() => text;
    }

    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new() { name = name, samples = lengthSamples };
        /// <summary>
        /// The samples are not stored; this only reports whether data is non-null, where Unity
        /// copies the samples into the clip.
        /// </summary>
        public bool SetData(float[] data, int offsetSamples) => data != null;
    }

    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> cache = new();
        internal static void Clear() => cache.Clear();
        internal static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path, Type type)
        {
            lock (cache)
            {
                if (cache.TryGetValue((path, type), out var hit) && hit) return hit;
                var o = LoadFresh(path, type);
                if (o) cache[(path, type)] = o;
                return o;
            }
        }

        static Object LoadFresh(string path, Type type)
        {
            string file = Path.Combine(Root, path.Replace('\\', '/'));
            string dir = Path.GetDirectoryName(file), stem = Path.GetFileName(file);
            if (!Directory.Exists(dir)) return null;
            string With(params string[] exts) => exts.Select(e => file + e).FirstOrDefault(File.Exists);
            if (type == typeof(TextAsset))
                return With(".json", ".txt", ".bytes") is { } t ? new TextAsset(File.ReadAllText(t)) { name = stem } : null;
            if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
            {
                if (With(".prefab") is not { } p) return null;
                var prefab = Prefabs.Load(path, File.ReadAllText(p));
                if (type == typeof(GameObject)) return prefab;
                if (prefab.GetComponent(type) is { } component) return component;
                Debug.LogError($"Resources.Load: prefab '{path}' has no {type.Name} on its root.");
                return null;
            }
            string any = Directory.GetFiles(dir, stem + ".*").FirstOrDefault();
            if (any == null) return null;
            // Any file with this stem yields a new Material without a shader, unlike Unity, which
            // loads the asset from the file; a request for Object also gets a Material here,
            // whatever the file holds.
            if (type == typeof(Material) || type == typeof(Object)) return new Material((Shader)null) { name = stem };
            if (type == typeof(Mesh))
            {
                var mesh = new Mesh { name = stem };
                string text = File.ReadAllText(any).Trim();
                if (text.StartsWith("{"))
                {
                    var j = JObject.Parse(text);
                    if (j["center"] is JArray c && j["size"] is JArray s) mesh.bounds = new Bounds(Prefabs.Vec(c), Prefabs.Vec(s));
                }
                return mesh;
            }
            if (type == typeof(Font)) return new Font { name = stem, material = new Material((Shader)null) { name = "Font Material" } };
            // The clip always gets a fixed 44100 samples, whatever the file holds, unlike Unity,
            // which decodes the audio file.
            if (type == typeof(AudioClip)) return AudioClip.Create(stem, 44100, 1, 44100, false);
            if (type == typeof(Texture2D) || type == typeof(Texture)) return new Texture2D(4, 4) { name = stem };
            return null;
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            lock (cache)
            {
                if (cache.TryGetValue(("builtin:" + path, typeof(T)), out var hit) && hit) return (T)hit;
                string n = Path.GetFileNameWithoutExtension(path);
                Object o = typeof(T) == typeof(Font) ? new Font { name = n, material = new Material((Shader)null) { name = "Font Material" } }
                    : typeof(T) == typeof(Mesh) ? new Mesh { name = n, bounds = new Bounds(Vector3.zero, Vector3.one) }
                    : typeof(T) == typeof(Material) ? new Material((Shader)null) { name = n } : null;
                if (o) cache[("builtin:" + path, typeof(T))] = o;
                return (T)o;
            }
        }
    }
}
