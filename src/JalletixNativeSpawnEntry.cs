using System;

namespace JALLETIX.Library
{
    /// <summary>One native item or prop by name, with its relative spawn weight.</summary>
    [Serializable]
    public struct JalletixNativeSpawnEntry
    {
        public string Name;
        public int Weight;
    }

    /// <summary>
    /// Copies a texture from a native material's property onto a property of the selected material.
    /// </summary>
    [Serializable]
    public struct JalletixNativeTextureReference
    {
        public string Property;
        public string SourceMaterial;
        public string SourceProperty;
    }
}
