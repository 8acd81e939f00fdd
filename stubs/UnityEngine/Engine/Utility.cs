// Stand-in for Unity's JsonUtility (public and [SerializeField] fields of serializable types to and from JSON)
// and ColorUtility (HTML colour strings).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        const int MaxDepth = 10;

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var buffer = new System.IO.MemoryStream();
            using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = prettyPrint }))
                WriteObject(writer, obj, obj.GetType(), 0);
            return Encoding.UTF8.GetString(buffer.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (type.IsPrimitive || type == typeof(string) || type.IsArray || typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("JSON must represent an object type.");
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON parse error: the root is not an object.");
            object target = ObjectCloner.CreateInstance(type);
            ReadFields(document.RootElement, target, type, 0);
            return target;
        }

        // Fields the serializer keeps: public or [SerializeField], not static, const or [NonSerialized].
        static IEnumerable<FieldInfo> Fields(Type type)
        {
            var chain = new List<Type>();
            for (var current = type; current != null && current != typeof(object) && current != typeof(ValueType); current = current.BaseType) chain.Insert(0, current);
            foreach (var current in chain)
                foreach (var field in current.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsNotSerialized || field.IsInitOnly) continue;
                    if (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null) continue;
                    if (Serializable(field.FieldType)) yield return field;
                }
        }

        static bool Serializable(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Hash128)) return true;
            if (typeof(Object).IsAssignableFrom(type)) return true;
            if (type.IsArray) return type.GetArrayRank() == 1 && Element(type) is { } e && !e.IsArray && Serializable(e);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(type.GetGenericArguments()[0]);
            if (type.IsGenericType || type.IsAbstract || type.IsInterface || typeof(Delegate).IsAssignableFrom(type)) return false;
            return type.IsSerializable || type.Assembly == typeof(Object).Assembly && type.IsValueType;
        }
        static Type Element(Type type) => type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];

        static void WriteObject(Utf8JsonWriter writer, object value, Type type, int depth)
        {
            writer.WriteStartObject();
            foreach (var field in Fields(type))
            {
                writer.WritePropertyName(field.Name);
                WriteValue(writer, field.GetValue(value), field.FieldType, depth + 1);
            }
            writer.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter writer, object value, Type type, int depth)
        {
            if (type == typeof(string)) { writer.WriteStringValue((string)value ?? ""); return; }
            if (type == typeof(bool)) { writer.WriteBooleanValue((bool)value); return; }
            if (type.IsEnum) { writer.WriteNumberValue(System.Convert.ToInt64(value)); return; }
            if (type == typeof(float)) { writer.WriteNumberValue((float)value); return; }
            if (type == typeof(double)) { writer.WriteNumberValue((double)value); return; }
            if (type == typeof(ulong)) { writer.WriteNumberValue((ulong)value); return; }
            if (type == typeof(char)) { writer.WriteNumberValue((char)value); return; }
            if (type.IsPrimitive) { writer.WriteNumberValue(System.Convert.ToInt64(value)); return; }
            if (type == typeof(Hash128)) { writer.WriteStringValue(value.ToString()); return; }
            if (typeof(Object).IsAssignableFrom(type))
            {
                // Engine objects are written by their instance id, as the engine does.
                writer.WriteStartObject();
                writer.WriteNumber("instanceID", value is Object unity && unity ? unity.GetInstanceID() : 0);
                writer.WriteEndObject();
                return;
            }
            if (type.IsArray || type.IsGenericType)
            {
                writer.WriteStartArray();
                if (value != null && depth < MaxDepth)
                    foreach (var item in (IEnumerable)value) WriteValue(writer, item, Element(type), depth + 1);
                writer.WriteEndArray();
                return;
            }
            // A missing nested object is written as a fresh one, as the engine has no null for them.
            if (value == null && depth < MaxDepth) value = ObjectCloner.CreateInstance(type);
            if (value == null || depth >= MaxDepth) { writer.WriteStartObject(); writer.WriteEndObject(); return; }
            WriteObject(writer, value, type, depth);
        }

        static void ReadFields(JsonElement element, object target, Type type, int depth)
        {
            foreach (var field in Fields(type))
                if (element.TryGetProperty(field.Name, out var value))
                    field.SetValue(target, ReadValue(value, field.FieldType, field.GetValue(target), depth + 1));
        }

        static object ReadValue(JsonElement element, Type type, object existing, int depth)
        {
            if (type == typeof(string)) return element.ValueKind == JsonValueKind.String ? element.GetString() : existing;
            if (type == typeof(bool)) return element.ValueKind == JsonValueKind.True || element.ValueKind != JsonValueKind.False && existing is true;
            if (type.IsEnum) return element.ValueKind == JsonValueKind.Number ? Enum.ToObject(type, element.GetInt64()) : existing;
            if (type.IsPrimitive)
            {
                if (element.ValueKind != JsonValueKind.Number) return existing;
                if (type == typeof(float) || type == typeof(double)) return System.Convert.ChangeType(element.GetDouble(), type, CultureInfo.InvariantCulture);
                if (type == typeof(ulong)) return element.GetUInt64();
                return System.Convert.ChangeType(element.GetInt64(), type, CultureInfo.InvariantCulture);
            }
            if (type == typeof(Hash128)) return element.ValueKind == JsonValueKind.String ? Hash128.Parse(element.GetString()) : existing;
            // Engine object references cannot be restored from text; they stay as they were.
            if (typeof(Object).IsAssignableFrom(type)) return existing;
            if (type.IsArray || type.IsGenericType)
            {
                if (element.ValueKind != JsonValueKind.Array) return existing;
                var items = new List<object>();
                if (depth < MaxDepth)
                    foreach (var item in element.EnumerateArray()) items.Add(ReadValue(item, Element(type), Default(Element(type)), depth + 1));
                if (type.IsArray)
                {
                    var array = Array.CreateInstance(Element(type), items.Count);
                    for (int index = 0; index < items.Count; index++) array.SetValue(items[index], index);
                    return array;
                }
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in items) list.Add(item);
                return list;
            }
            if (element.ValueKind != JsonValueKind.Object || depth >= MaxDepth) return existing;
            object target = existing ?? ObjectCloner.CreateInstance(type);
            ReadFields(element, target, type, depth);
            return target;
        }
        static object Default(Type type) => type.IsValueType ? Activator.CreateInstance(type) : null;
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }
    }
}
