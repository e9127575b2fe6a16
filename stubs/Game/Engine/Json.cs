// Stand-in for Unity's JsonUtility, handed on to Newtonsoft.Json with Unity's rules: instance
// fields only (public, or marked SerializeField, never NonSerialized), nested classes only when
// [Serializable], lists and arrays of those; pretty print indents by four spaces.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        class UnityRules : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type t) =>
                t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(f => !f.IsInitOnly && !f.IsNotSerialized && Kept(f.FieldType)
                        && (f.IsPublic || f.GetCustomAttributes(false).Any(a => a.GetType().Name == "SerializeField")))
                    .Cast<MemberInfo>().ToList();

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization ms)
            {
                var p = base.CreateProperty(member, ms);
                p.Readable = p.Writable = true;
                return p;
            }

            // What Unity writes: primitives, strings, enums, its own structs, [Serializable] types,
            // and one level of array or List<> of those.
            static bool Kept(Type t, bool inner = false)
            {
                if (t.IsArray) return !inner && Kept(t.GetElementType(), true);
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return !inner && Kept(t.GetGenericArguments()[0], true);
                return t.IsPrimitive || t.IsEnum || t == typeof(string) || t.Namespace == "UnityEngine" && t.IsValueType
                    || !t.IsGenericType && t.IsSerializable && !typeof(System.Collections.IEnumerable).IsAssignableFrom(t);
            }
        }

        static readonly JsonSerializer json = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new UnityRules(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        });

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sw = new StringWriter();
            using (var w = new JsonTextWriter(sw) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
                json.Serialize(w, obj);
            return sw.ToString();
        }

        public static T FromJson<T>(string text)
        {
            using (var r = new JsonTextReader(new StringReader(text)))
                return json.Deserialize<T>(r);
        }
    }
}
