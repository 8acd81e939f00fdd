// Stand-in for the parts of Unity's UnityEngine.Rendering namespace that only renderer and shader members carry (src never names them):
// the renderer setting enums and a shader's local keyword space.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum RayTracingMode { Off = 0, Static = 1, DynamicTransform = 2, DynamicGeometry = 3 }
    [System.Flags]
    public enum RayTracingAccelerationStructureBuildFlags { None = 0, PreferFastTrace = 1, PreferFastBuild = 2, MinimizeMemory = 4 }

    public readonly struct LocalKeyword
    {
        internal LocalKeyword(string name, bool valid) { this.name = name; isValid = valid; }
        public string name { get; }
        public bool isValid { get; }
    }

    // The keywords one shader declares.
    public readonly struct LocalKeywordSpace
    {
        readonly System.Collections.Generic.List<string> Keywords;
        internal LocalKeywordSpace(System.Collections.Generic.List<string> keywords) => Keywords = keywords;
        public LocalKeyword FindKeyword(string name) => new LocalKeyword(name, Keywords != null && Keywords.Contains(name));
    }
}
