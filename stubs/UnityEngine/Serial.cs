// Stand-in for the Unity engine: serialized-field rules, defaults, the JSON prefab loader and Instantiate's deep copy.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UnityStandIn
{
    /// <summary>
    /// Stands in for Unity's serializer with three pieces. Serial picks the fields Unity would
    /// serialize and fills null ones with empty strings, arrays, lists and new [Serializable]
    /// instances. Prefabs builds a GameObject tree from JSON text, not from Unity's YAML prefab
    /// assets. It sets field values only after the whole tree exists, so a "ref" path can point at
    /// any object in it. Cloner copies a hierarchy and records each original against its copy.
    /// References to objects inside the copied tree then point into the copy, and references to
    /// anything else keep pointing at the original.
    /// </summary>
    static class Serial
    {
        internal const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly ConcurrentDictionary<Type, FieldInfo[]> fields = new();

        internal static bool IsEngineBase(Type t) => t == typeof(UnityEngine.Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject) || t == typeof(object) || t == typeof(ValueType);
        internal static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        internal static bool IsCustom(Type t) => t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t) && !typeof(UnityEngine.Object).IsAssignableFrom(t)
            && !t.IsAbstract && !t.IsPrimitive && !t.IsEnum && t != typeof(string) && !(t.Namespace ?? "").StartsWith("System");
        static bool Element(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(UnityEngine.Object).IsAssignableFrom(t) || t.Namespace == "UnityEngine" || IsCustom(t);
        static bool CanSerialize(Type t) => t.IsArray ? t.GetArrayRank() == 1 && Element(t.GetElementType()) : IsList(t) ? Element(t.GetGenericArguments()[0]) : Element(t);

        // Unity's serialized fields: public or [SerializeField]/[SerializeReference], not static/readonly/[NonSerialized], of a serializable type.
        internal static FieldInfo[] Fields(Type type) => fields.GetOrAdd(type, t =>
        {
            var list = new List<FieldInfo>();
            for (var x = t; x != null && !IsEngineBase(x); x = x.BaseType)
                foreach (var f in x.GetFields(All))
                {
                    if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) continue;
                    bool reference = IsReference(f);
                    if (!(f.IsPublic || reference || f.IsDefined(typeof(SerializeField)))) continue;
                    if (reference || CanSerialize(f.FieldType)) list.Add(f);
                }
            return list.ToArray();
        });

        internal static bool IsReference(FieldInfo f) => f.IsDefined(typeof(SerializeReference));

        internal static object Create(Type t) => t.IsValueType ? Activator.CreateInstance(t) : t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null ? Activator.CreateInstance(t, true) : null;

        internal static object DefaultFor(Type t)
        {
            if (t == typeof(string)) return "";
            if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
            if (IsList(t)) return Activator.CreateInstance(t);
            if (IsCustom(t) && !t.IsValueType) { var o = Create(t); if (o != null) ApplyDefaults(o, 1); return o; }
            return null;
        }

        // Null serialized fields get Unity's defaults: empty arrays/lists, "", new [Serializable] instances (recursively).
        internal static void ApplyDefaults(object o, int depth = 0)
        {
            if (o == null || depth > 7) return;
            foreach (var f in Fields(o.GetType()))
            {
                if (IsReference(f) || typeof(UnityEngine.Object).IsAssignableFrom(f.FieldType)) continue;
                object v = f.GetValue(o);
                if (v == null) { v = DefaultFor(f.FieldType); if (v != null) f.SetValue(o, v); continue; }
                if (IsCustom(f.FieldType) && f.FieldType.IsValueType) { ApplyDefaults(v, depth + 1); f.SetValue(o, v); }
                else if (IsCustom(v.GetType())) ApplyDefaults(v, depth + 1);
                else if (v is IList items && !(v is Array a && a.GetType().GetElementType().IsValueType))
                    foreach (var item in items) if (item != null && IsCustom(item.GetType()) && !item.GetType().IsValueType) ApplyDefaults(item, depth + 1);
            }
        }
    }

    static class Prefabs
    {
        static readonly ConcurrentDictionary<string, Type> types = new();

        internal static Vector3 Vec(JArray a) => new(F(a, 0), F(a, 1), F(a, 2));
        static float F(JArray a, int i) => a.Count > i ? (float)a[i] : 0;

        internal static Type FindType(string name) => types.GetOrAdd(name, n =>
        {
            var asms = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && !(a.GetName().Name ?? "").StartsWith("System") && !(a.GetName().Name ?? "").StartsWith("Microsoft"))
                .OrderBy(a => a == typeof(GameObject).Assembly ? 1 : 0);
            foreach (var asm in asms)
            {
                Type[] all;
                try { all = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { all = e.Types.Where(t => t != null).ToArray(); }
                var hit = all.FirstOrDefault(t => typeof(Component).IsAssignableFrom(t) && (t.FullName == n || t.Name == n));
                if (hit != null) return hit;
            }
            return null;
        });

        internal static GameObject Load(string path, string json)
        {
            var pending = new List<(object, JObject)>();
            var j = JObject.Parse(json);
            var root = Build(j, null, pending, path.Split('/').Last());
            foreach (var (target, values) in pending)
                foreach (var p in values.Properties()) SetMember(target, p.Name, p.Value, root);
            return root;
        }

        static GameObject Build(JObject j, Transform parent, List<(object, JObject)> pending, string fallbackName)
        {
            var go = new GameObject((string)j["name"] ?? fallbackName, 0);
            if (parent is not null) go.transform.Reparent(parent, false);
            if (j["position"] is JArray p) go.transform.localPosition = Vec(p);
            if (j["rotation"] is JArray r) { var e = Vec(r); go.transform.localRotation = Quaternion.Euler(e.x, e.y, e.z); }
            if (j["scale"] is JArray s) go.transform.localScale = Vec(s);
            if (j["active"] is JToken a && !(bool)a) go.active = false;
            var claimed = new HashSet<Component> { go.transform };
            if (j["components"] is JArray comps)
                foreach (JObject c in comps)
                {
                    string typeName = (string)c["type"];
                    var type = FindType(typeName ?? "");
                    if (type == null) { Debug.LogError($"Prefab '{fallbackName}': unknown component type '{typeName}'."); continue; }
                    var component = go.components.FirstOrDefault(x => x.GetType() == type && !claimed.Contains(x)) ?? go.AddComponent(type);
                    claimed.Add(component);
                    if (c["enabled"] is JToken en) type.GetProperty("enabled")?.SetValue(component, (bool)en);
                    if (c["fields"] is JObject f) pending.Add((component, f));
                }
            if (j["children"] is JArray children)
                foreach (JObject child in children) Build(child, go.transform, pending, "GameObject");
            return go;
        }

        static FieldInfo FindField(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var f = t.GetField(name, Serial.All) ?? t.GetField("<" + name + ">k__BackingField", Serial.All);
                if (f != null && !f.IsStatic) return f;
            }
            return null;
        }

        internal static void SetMember(object target, string key, JToken value, GameObject root)
        {
            var type = target.GetType();
            if (FindField(type, key) is { } f) { f.SetValue(target, Convert(value, f.FieldType, root)); return; }
            if (type.GetProperty(key, BindingFlags.Instance | BindingFlags.Public) is { CanWrite: true } p) { p.SetValue(target, Convert(value, p.PropertyType, root)); return; }
            Debug.LogWarning($"Prefab '{root.name}': {type.Name} has no field '{key}'.");
        }

        static object Convert(JToken v, Type t, GameObject root)
        {
            if (v.Type == JTokenType.Null) return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (v is JObject o && o["ref"] is JToken refPath)
            {
                string path = (string)refPath;
                var tr = path.Length == 0 ? root.transform : root.transform.Find(path);
                if (tr is null) { Debug.LogWarning($"Prefab '{root.name}': no object at '{path}'."); return null; }
                if (t == typeof(GameObject) || t == typeof(UnityEngine.Object)) return tr.gameObject;
                return tr.gameObject.GetComponent(t);
            }
            if (v is JObject res && res["resource"] is JToken resPath) return Resources.Load((string)resPath, t);
            if (v is JArray a)
            {
                if (t == typeof(Vector3)) return Vec(a);
                if (t == typeof(Vector2)) return new Vector2(F(a, 0), F(a, 1));
                if (t == typeof(Vector4)) return new Vector4(F(a, 0), F(a, 1), F(a, 2), F(a, 3));
                if (t == typeof(Color)) return new Color(F(a, 0), F(a, 1), F(a, 2), a.Count > 3 ? F(a, 3) : 1);
                if (t == typeof(Quaternion)) return a.Count == 4 ? new Quaternion(F(a, 0), F(a, 1), F(a, 2), F(a, 3)) : Quaternion.Euler(F(a, 0), F(a, 1), F(a, 2));
                if (t.IsArray)
                {
                    var arr = Array.CreateInstance(t.GetElementType(), a.Count);
                    for (int i = 0; i < a.Count; i++) arr.SetValue(Convert(a[i], t.GetElementType(), root), i);
                    return arr;
                }
                if (Serial.IsList(t))
                {
                    var list = (IList)Activator.CreateInstance(t);
                    foreach (var item in a) list.Add(Convert(item, t.GetGenericArguments()[0], root));
                    return list;
                }
            }
            if (t.IsEnum) return v.Type == JTokenType.String ? Enum.Parse(t, (string)v, true) : Enum.ToObject(t, (long)v);
            if (v is JObject fieldsObject && !typeof(UnityEngine.Object).IsAssignableFrom(t))
            {
                var inst = Serial.Create(t);
                if (!t.IsValueType) Serial.ApplyDefaults(inst);
                foreach (var p in fieldsObject.Properties()) SetMember(inst, p.Name, p.Value, root);
                return inst;
            }
            if (!t.IsPrimitive && t != typeof(string) && v is JValue)
            {
                var op = t.GetMethods(BindingFlags.Static | BindingFlags.Public).FirstOrDefault(m => m.Name == "op_Implicit" && m.ReturnType == t && m.GetParameters()[0].ParameterType.IsPrimitive);
                if (op != null) return op.Invoke(null, new[] { v.ToObject(op.GetParameters()[0].ParameterType) });
            }
            return v.ToObject(t);
        }
    }

    static class Cloner
    {
        internal static UnityEngine.Object Instantiate(UnityEngine.Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (original is null || original.destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is not GameObject && original is not Component) return original.CloneAsset();
            var source = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component, Component)>();
            var copy = CopyTree(source.transform, map, pairs);
            copy.name = source.name + "(Clone)";
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            var t = copy.transform;
            if (parent is not null) t.Reparent(parent, false);
            if (position.HasValue) { t.position = position.Value; t.rotation = rotation.Value; }
            else if (parent is null || worldStays) { t.position = source.transform.position; t.rotation = source.transform.rotation; }
            if (parent is null) copy.sceneHandle = Scene.ActiveHandle;
            Engine.RefreshActive(copy);
            return (UnityEngine.Object)map[original];
        }

        static GameObject CopyTree(Transform src, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name, 0) { active = src.gameObject.active };
            map[src.gameObject] = go;
            map[src] = go.transform;
            go.transform.localPosition = src.localPosition; go.transform.localRotation = src.localRotation; go.transform.localScale = src.localScale;
            foreach (var c in src.gameObject.components)
            {
                if (c is Transform || c.destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.gameObject = go;
                go.components.Add(n);
                map[c] = n;
                pairs.Add((c, n));
            }
            foreach (var child in src.children) CopyTree(child, map, pairs).transform.Reparent(go.transform, false);
            foreach (var (_, n) in pairs.Where(p => p.Item2.gameObject == (object)go)) Engine.Added(n);
            return go;
        }

        static void CopyFields(Component from, Component to, Dictionary<object, object> map)
        {
            if (from is Behaviour b) ((Behaviour)to).isEnabled = b.isEnabled;
            var engine = typeof(GameObject).Assembly;
            for (var t = from.GetType(); t != null && !Serial.IsEngineBase(t); t = t.BaseType)
                if (t.Assembly == engine)
                    foreach (var f in t.GetFields(Serial.All))
                        if (!f.IsStatic && !f.IsLiteral) f.SetValue(to, CopyEngineValue(f.GetValue(from), map));
            if (from.GetType().Assembly != engine)
                foreach (var f in Serial.Fields(from.GetType())) f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        static object CopyEngineValue(object v, Dictionary<object, object> map) => v switch
        {
            UnityEngine.Object o => map.TryGetValue(o, out var c) ? c : o,
            ICopyState s => s.CopyState(),
            Array a => a.GetType().GetElementType().IsValueType ? a.Clone() : CopyValue(a, map),
            IDictionary d => Activator.CreateInstance(d.GetType(), d),
            _ => v,
        };

        static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v.GetType().IsPrimitive || v.GetType().IsEnum) return v;
            if (map.TryGetValue(v, out var done)) return done;
            if (v is UnityEngine.Object) return v;
            var t = v.GetType();
            if (v is Array a)
            {
                var copy = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = copy;
                for (int i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), map), i);
                return copy;
            }
            if (Serial.IsList(t))
            {
                var list = (IList)Activator.CreateInstance(t);
                map[v] = list;
                foreach (var item in (IList)v) list.Add(CopyValue(item, map));
                return list;
            }
            if (!Serial.IsCustom(t)) return v;
            var inst = Serial.Create(t);
            if (inst == null) return v;
            // Plain [Serializable] objects are recorded in the map, so two fields that share one
            // object still share one copy in the clone. In Unity, each field without
            // [SerializeReference] gets its own copy.
            if (!t.IsValueType) map[v] = inst;
            foreach (var f in Serial.Fields(t)) f.SetValue(inst, CopyValue(f.GetValue(v), map));
            return inst;
        }
    }
}
