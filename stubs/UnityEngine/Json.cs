// Stand-in for the Unity engine: JsonUtility on Newtonsoft.Json with Unity's rules (serialized fields only, no properties; ToJson writes no nulls, FromJson keeps constructor values for missing fields).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityStandIn;

namespace UnityEngine
{
    public static class JsonUtility
    {
        sealed class Resolver : DefaultContractResolver
        {
            protected override JsonContract CreateContract(Type t)
                => Serial.IsCustom(t) || t.IsValueType && t.Namespace == "UnityEngine" && !t.IsEnum ? CreateObjectContract(t) : base.CreateContract(t);
            /// <summary>
            /// Fields whose type, or array element type, derives from UnityEngine.Object are left
            /// out of the JSON entirely, whereas Unity's JsonUtility writes such references as
            /// instance IDs.
            /// </summary>
            protected override List<MemberInfo> GetSerializableMembers(Type t)
                => Serial.Fields(t).Where(f => !typeof(Object).IsAssignableFrom(f.FieldType.IsArray ? f.FieldType.GetElementType() : f.FieldType)).Cast<MemberInfo>().ToList();
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization serialization)
            {
                var p = base.CreateProperty(member, serialization);
                p.PropertyName = member.Name;
                p.Readable = p.Writable = true;
                p.Ignored = false;
                p.ValueProvider = new NoNulls(p.ValueProvider, ((FieldInfo)member).FieldType);
                return p;
            }
        }

        sealed class NoNulls : IValueProvider
        {
            readonly IValueProvider inner; readonly Type type;
            public NoNulls(IValueProvider inner, Type type) { this.inner = inner; this.type = type; }
            public object GetValue(object target) => inner.GetValue(target) ?? Serial.DefaultFor(type);
            public void SetValue(object target, object value) => inner.SetValue(target, value);
        }

        static readonly JsonSerializerSettings settings = new()
        {
            ContractResolver = new Resolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            Culture = CultureInfo.InvariantCulture,
        };

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var text = new StringWriter(CultureInfo.InvariantCulture);
            using (var writer = new JsonTextWriter(text) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
                JsonSerializer.Create(settings).Serialize(writer, obj);
            return text.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) throw new ArgumentException("JSON parse error: The document is empty.");
            return JsonConvert.DeserializeObject(json, type, settings);
        }
    }
}
