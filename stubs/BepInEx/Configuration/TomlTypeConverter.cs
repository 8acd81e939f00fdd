// Stand-in for BepInEx.Configuration.TomlTypeConverter: how setting values are written to and read from .cfg text.
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Only strings, bool, enums and the built-in numeric types convert here, from a fixed
        /// list; BepInEx also converts Unity's Color, vector and quaternion types and lets plug-ins
        /// register more converters through AddConverter, which this stub does not offer.
        /// </summary>
        public static bool CanConvert(Type type) =>
            type == typeof(string) || type == typeof(bool) || type.IsEnum || Type.GetTypeCode(type) is
                TypeCode.Byte or TypeCode.SByte or TypeCode.Int16 or TypeCode.UInt16 or TypeCode.Int32 or TypeCode.UInt32 or
                TypeCode.Int64 or TypeCode.UInt64 or TypeCode.Single or TypeCode.Double or TypeCode.Decimal;

        public static string ConvertToString(object value, Type valueType)
        {
            if (!CanConvert(valueType)) throw new InvalidOperationException("Cannot convert from type " + valueType);
            if (value == null) return string.Empty;
            if (valueType == typeof(string)) return Escape((string)value);
            if (valueType == typeof(bool)) return ((bool)value).ToString().ToLowerInvariant();
            if (valueType.IsEnum) return value.ToString();
            return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
        }

        public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));

        public static object ConvertToValue(string value, Type valueType)
        {
            if (!CanConvert(valueType)) throw new InvalidOperationException("Cannot convert to type " + valueType.Name);
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }

        private static string Escape(string text)
        {
            var builder = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': builder.Append(@"\\"); break;
                    case '\n': builder.Append(@"\n"); break;
                    case '\r': builder.Append(@"\r"); break;
                    case '\t': builder.Append(@"\t"); break;
                    case '"': builder.Append("\\\""); break;
                    default: builder.Append(c); break;
                }
            }
            return builder.ToString();
        }

        private static string Unescape(string text)
        {
            if (text.IndexOf('\\') < 0) return text;
            var builder = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length)
                {
                    builder.Append(c);
                    continue;
                }
                char next = text[++i];
                builder.Append(next switch { 'n' => '\n', 'r' => '\r', 't' => '\t', '"' => '"', '\\' => '\\', _ => next });
            }
            return builder.ToString();
        }
    }
}
