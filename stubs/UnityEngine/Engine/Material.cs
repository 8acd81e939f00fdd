// Stand-in for Unity's Material, MaterialPropertyBlock and Shader: named shader properties held as data.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, AnyEmissive = 3, EmissiveIsBlack = 4 }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> Values = new Dictionary<int, object>();
        public bool isEmpty => Values.Count == 0;
        public void SetFloat(string name, float value) => Values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => Values[nameID] = value;
        public float GetFloat(int nameID) => Values.TryGetValue(nameID, out var v) && v is float f ? f : 0f;
        public void SetColor(string name, Color value) => Values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => Values[nameID] = value;
        public Color GetColor(int nameID) => Values.TryGetValue(nameID, out var v) && v is Color c ? c : default;
        public bool HasFloat(int nameID) => Values.TryGetValue(nameID, out var v) && v is float;
        public bool HasColor(int nameID) => Values.TryGetValue(nameID, out var v) && v is Color;
        internal void CopyFrom(MaterialPropertyBlock source)
        {
            Values.Clear();
            if (source == null) return;
            foreach (var pair in source.Values) Values[pair.Key] = pair.Value;
        }
    }

    public class Shader : Object
    {
        // One declared shader property.
        public sealed class Property
        {
            public string Name;
            public ShaderPropertyType Type;
            public ShaderPropertyFlags Flags;
            public string Description = "";
            public float DefaultFloat;
            public Vector4 DefaultVector;
            public int DefaultInt;
            public Vector2 RangeLimits;
            public TextureDimension TextureDimension = TextureDimension.Tex2D;
            public string TextureDefaultName = "white";
        }

        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>(StringComparer.Ordinal);
        static readonly List<string> IdNames = new List<string>();
        static readonly Dictionary<string, Shader> Registry = new Dictionary<string, Shader>(StringComparer.Ordinal);
        static readonly Dictionary<int, object> Globals = new Dictionary<int, object>();

        public readonly List<Property> Properties = new List<Property>();
        public readonly List<string> Passes = new List<string>();
        public readonly List<string> Keywords = new List<string>();
        /// <summary>
        /// renderQueue is a writable field on the shader here, whereas Unity's Shader.renderQueue
        /// is a read-only property.
        /// </summary>
        public int renderQueue = 2000;
        public LocalKeywordSpace keywordSpace => new LocalKeywordSpace(Keywords);
        // No shader program runs on the stand-in's null graphics device.
        public bool isSupported => SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

        // The stand-in's way to make a shader: the host, the game stand-in and bundles name them.
        public Shader(string name)
        {
            this.name = name;
            if (!string.IsNullOrEmpty(name)) Registry[name] = this;
        }

        /// <summary>
        /// Finds only shaders made through the constructor above under that name, unlike Unity,
        /// which also finds shaders included in the build.
        /// </summary>
        public static Shader Find(string name) =>
            name != null && Registry.TryGetValue(name, out var shader) && shader ? shader : null;

        public Shader AddProperty(string name, ShaderPropertyType type, object defaultValue = null)
        {
            var property = new Property { Name = name, Type = type };
            switch (defaultValue)
            {
                case float f: property.DefaultFloat = f; break;
                case int i: property.DefaultInt = i; property.DefaultFloat = i; break;
                case Color c: property.DefaultVector = new Vector4(c.r, c.g, c.b, c.a); break;
                case Vector4 v: property.DefaultVector = v; break;
                case string s: property.TextureDefaultName = s; break;
            }
            Properties.Add(property);
            return this;
        }

        public static int PropertyToID(string name)
        {
            if (name == null) name = "";
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out var id))
                {
                    id = IdNames.Count + 1;
                    Ids.Add(name, id);
                    IdNames.Add(name);
                }
                return id;
            }
        }
        internal static string IDToName(int id) { lock (Ids) return id > 0 && id <= IdNames.Count ? IdNames[id - 1] : null; }

        public int GetPropertyCount() => Properties.Count;
        public string GetPropertyName(int propertyIndex) => At(propertyIndex).Name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => At(propertyIndex).Type;
        public ShaderPropertyFlags GetPropertyFlags(int propertyIndex) => At(propertyIndex).Flags;
        public string GetPropertyDescription(int propertyIndex) => At(propertyIndex).Description;
        public float GetPropertyDefaultFloatValue(int propertyIndex) => At(propertyIndex).DefaultFloat;
        public Vector4 GetPropertyDefaultVectorValue(int propertyIndex) => At(propertyIndex).DefaultVector;
        public int GetPropertyDefaultIntValue(int propertyIndex) => At(propertyIndex).DefaultInt;
        public Vector2 GetPropertyRangeLimits(int propertyIndex) => At(propertyIndex).RangeLimits;
        public TextureDimension GetPropertyTextureDimension(int propertyIndex) => At(propertyIndex).TextureDimension;
        public string GetPropertyTextureDefaultName(int propertyIndex) => At(propertyIndex).TextureDefaultName;
        public int FindPropertyIndex(string propertyName) => Properties.FindIndex(p => p.Name == propertyName);
        Property At(int index)
        {
            if (index < 0 || index >= Properties.Count) throw new ArgumentOutOfRangeException(nameof(index));
            return Properties[index];
        }

        public static void SetGlobalFloat(string name, float value) => Globals[PropertyToID(name)] = value;
        public static void SetGlobalFloat(int nameID, float value) => Globals[nameID] = value;
        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
        public static float GetGlobalFloat(int nameID) => Globals.TryGetValue(nameID, out var v) && v is float f ? f : 0f;
        public static void SetGlobalVector(string name, Vector4 value) => Globals[PropertyToID(name)] = value;
        public static void SetGlobalVector(int nameID, Vector4 value) => Globals[nameID] = value;
        public static Vector4 GetGlobalVector(int nameID) => Globals.TryGetValue(nameID, out var v) && v is Vector4 f ? f : default;
        public static void SetGlobalTexture(string name, Texture value) => Globals[PropertyToID(name)] = value;
        public static void SetGlobalTexture(int nameID, Texture value) => Globals[nameID] = value;
        public static Texture GetGlobalTexture(string name) => GetGlobalTexture(PropertyToID(name));
        public static Texture GetGlobalTexture(int nameID) => Globals.TryGetValue(nameID, out var v) ? v as Texture : null;
        /// <summary>
        /// offset and size are ignored and the whole buffer is stored as the global, unlike Unity,
        /// which binds only that byte range.
        /// </summary>
        public static void SetGlobalConstantBuffer(int nameID, GraphicsBuffer value, int offset, int size) =>
            Globals[nameID] = value;
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> Values = new Dictionary<int, object>();
        bool TryGet<T>(int id, out T value)
        {
            if (Values.TryGetValue(id, out var v) && v is T t) { value = t; return true; }
            value = default;
            return false;
        }
        Shader shaderValue;
        int renderQueueValue = -1;
        readonly Dictionary<int, Vector2> Offsets = new Dictionary<int, Vector2>();
        readonly Dictionary<int, Vector2> Scales = new Dictionary<int, Vector2>();
        readonly Dictionary<string, bool> DisabledPasses = new Dictionary<string, bool>(StringComparer.Ordinal);
        readonly Dictionary<string, string> Tags = new Dictionary<string, string>(StringComparer.Ordinal);

        public Material(Shader shader)
        {
            shaderValue = shader;
            name = "";
        }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            name = source.name;
            shaderValue = source.shaderValue;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get => shaderValue; set => shaderValue = value; }
        public int renderQueue
        {
            get => renderQueueValue >= 0 ? renderQueueValue : shaderValue ? shaderValue.renderQueue : 2000;
            set => renderQueueValue = value;
        }
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public string[] shaderKeywords { get; set; } = Array.Empty<string>();

        public void CopyPropertiesFromMaterial(Material mat)
        {
            Values.Clear(); Offsets.Clear(); Scales.Clear(); Tags.Clear(); DisabledPasses.Clear();
            foreach (var pair in mat.Values) Values[pair.Key] = pair.Value;
            foreach (var pair in mat.Offsets) Offsets[pair.Key] = pair.Value;
            foreach (var pair in mat.Scales) Scales[pair.Key] = pair.Value;
            foreach (var pair in mat.Tags) Tags[pair.Key] = pair.Value;
            foreach (var pair in mat.DisabledPasses) DisabledPasses[pair.Key] = pair.Value;
            renderQueueValue = mat.renderQueueValue;
            enableInstancing = mat.enableInstancing;
            doubleSidedGI = mat.doubleSidedGI;
            globalIlluminationFlags = mat.globalIlluminationFlags;
            shaderKeywords = (string[])mat.shaderKeywords.Clone();
        }
        // Copies the values of the properties both shaders declare.
        public void CopyMatchingPropertiesFromMaterial(Material mat)
        {
            if (mat == null) return;
            foreach (var pair in mat.Values)
                if (HasProperty(pair.Key)) Values[pair.Key] = pair.Value;
            foreach (var pair in mat.Offsets) if (HasProperty(pair.Key)) Offsets[pair.Key] = pair.Value;
            foreach (var pair in mat.Scales) if (HasProperty(pair.Key)) Scales[pair.Key] = pair.Value;
        }

        Shader.Property Declared(int id)
        {
            if (!shaderValue) return null;
            var name = Shader.IDToName(id);
            foreach (var property in shaderValue.Properties) if (property.Name == name) return property;
            return null;
        }
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// A property counts as present when a value was set on this material even if its shader
        /// does not declare it, unlike Unity, which checks only the shader. This also widens what
        /// CopyMatchingPropertiesFromMaterial copies.
        /// </summary>
        public bool HasProperty(int nameID) => Declared(nameID) != null || Values.ContainsKey(nameID);

        public void SetFloat(string name, float value) => Values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => Values[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => TryGet(nameID, out float f) ? f : TryGet(nameID, out int i) ? i : Declared(nameID)?.DefaultFloat ?? 0f;
        public void SetInteger(string name, int value) => Values[Shader.PropertyToID(name)] = value;
        public int GetInteger(string name) => GetInteger(Shader.PropertyToID(name));
        public int GetInteger(int nameID) => TryGet(nameID, out int i) ? i : TryGet(nameID, out float f) ? (int)f : Declared(nameID)?.DefaultInt ?? 0;
        public void SetColor(string name, Color value) => Values[Shader.PropertyToID(name)] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID)
        {
            if (TryGet(nameID, out Color c)) return c;
            if (TryGet(nameID, out Vector4 v)) return new Color(v.x, v.y, v.z, v.w);
            var d = Declared(nameID)?.DefaultVector ?? default;
            return new Color(d.x, d.y, d.z, d.w);
        }
        public void SetVector(string name, Vector4 value) => Values[Shader.PropertyToID(name)] = value;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID)
        {
            if (TryGet(nameID, out Vector4 v)) return v;
            if (TryGet(nameID, out Color c)) return new Vector4(c.r, c.g, c.b, c.a);
            return Declared(nameID)?.DefaultVector ?? default;
        }
        public void SetMatrix(string name, Matrix4x4 value) => Values[Shader.PropertyToID(name)] = value;
        public void SetTexture(string name, Texture value) => Values[Shader.PropertyToID(name)] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => Values.TryGetValue(nameID, out var v) ? v as Texture : null;
        public void SetTextureOffset(string name, Vector2 value) => Offsets[Shader.PropertyToID(name)] = value;
        public Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));
        public Vector2 GetTextureOffset(int nameID) => Offsets.TryGetValue(nameID, out var v) ? v : Vector2.zero;
        public void SetTextureScale(string name, Vector2 value) => Scales[Shader.PropertyToID(name)] = value;
        public Vector2 GetTextureScale(string name) => GetTextureScale(Shader.PropertyToID(name));
        public Vector2 GetTextureScale(int nameID) => Scales.TryGetValue(nameID, out var v) ? v : Vector2.one;

        public void SetShaderPassEnabled(string passName, bool enabled) => DisabledPasses[passName] = !enabled;
        public bool GetShaderPassEnabled(string passName) => !DisabledPasses.TryGetValue(passName, out var disabled) || !disabled;
        public void SetOverrideTag(string tag, string val) { if (string.IsNullOrEmpty(val)) Tags.Remove(tag); else Tags[tag] = val; }
        public string GetTag(string tag, bool searchFallbacks) => GetTag(tag, searchFallbacks, "");
        /// <summary>
        /// Reads only tags set through SetOverrideTag and ignores searchFallbacks, unlike Unity,
        /// which also reads the shader's own tags and can search its fallback shaders.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) => Tags.TryGetValue(tag, out var v) ? v : defaultValue;
    }
}
