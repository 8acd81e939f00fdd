/*
 * Declares the data contracts for native content exchange: a request carrying an identity, and the
 * returned catalog with entries, rigs, occurrences and materials. Each member has a fixed
 * DataMember order, and all members except Materials and Image are required, so
 * DataContractSerializer fails on input that lacks them. Field initializers give objects built in
 * code empty strings, empty arrays and -1 markers. The serializer does not run these initializers
 * when it reads.
 */
using System;
using System.Runtime.Serialization;
using UnityEngine;
using UnityEngine.Rendering;

namespace JALLETIX.Library;

/// <summary>
/// Carried by both the request and the catalog as six required strings, all empty until set.
/// </summary>
[DataContract]
internal sealed class NativeContentIdentity {
    [DataMember(Order = 0, IsRequired = true)] public string RuntimeSha256 = "";
    [DataMember(Order = 1, IsRequired = true)] public string RuntimeMvid = "";
    [DataMember(Order = 2, IsRequired = true)] public string PeakSha256 = "";
    [DataMember(Order = 3, IsRequired = true)] public string UnityVersion = "";
    [DataMember(Order = 4, IsRequired = true)] public string BundleFile = "";
    [DataMember(Order = 5, IsRequired = true)] public string BundleSha256 = "";
}

[DataContract]
internal sealed class NativeContentRequest {
    [DataMember(Order = 0, IsRequired = true)] public string Schema = "";
    [DataMember(Order = 1, IsRequired = true)] public string Id = "";
    /// <summary>
    /// Starts at -1 cast to the enum, like the -1 defaults on SlotIndex, OccurrenceRequestIndex and
    /// Ascent below.
    /// </summary>
    [DataMember(Order = 2, IsRequired = true)] public NativeContentPickKind Kind = (NativeContentPickKind)(-1);
    [DataMember(Order = 3, IsRequired = true)] public NativeContentIdentity Identity = new();
    [DataMember(Order = 4, IsRequired = true)] public long ExpiresUtcTicks;
    [DataMember(Order = 5, IsRequired = true)] public string Configuration = "";
    [DataMember(Order = 6, IsRequired = true)] public string SeedText = "";
    [DataMember(Order = 7, IsRequired = true)] public int SlotIndex = -1;
    [DataMember(Order = 8, IsRequired = true)] public int OccurrenceRequestIndex = -1;
    [DataMember(Order = 9, IsRequired = true)] public string SourceId = "";
    [DataMember(Order = 10, IsRequired = true)] public string NativeRunSettingsSha256 = "";
    [DataMember(Order = 11, IsRequired = true)] public int Ascent = -1;
}

[DataContract]
internal sealed class NativeContentCatalog {
    [DataMember(Order = 0, IsRequired = true)] public string Schema = "";
    [DataMember(Order = 1, IsRequired = true)] public string RequestId = "";
    [DataMember(Order = 2, IsRequired = true)] public NativeContentIdentity Identity = new();
    [DataMember(Order = 3, IsRequired = true)] public string Configuration = "";
    [DataMember(Order = 4, IsRequired = true)] public int ResolvedSeed;
    [DataMember(Order = 5, IsRequired = true)] public string NativeRunSettingsSha256 = "";
    /// <summary>
    /// Unlike the request's Ascent, this one defaults to 0 rather than -1.
    /// </summary>
    [DataMember(Order = 6, IsRequired = true)] public int Ascent;
    [DataMember(Order = 7, IsRequired = true)] public NativeContentEntry[] Entries = Array.Empty<NativeContentEntry>();
    [DataMember(Order = 8, IsRequired = true)] public NativeContentRig[] Rigs = Array.Empty<NativeContentRig>();
    [DataMember(Order = 9, IsRequired = true)] public NativeContentOccurrence[] Occurrences = Array.Empty<NativeContentOccurrence>();
    /// <summary>
    /// The only catalog member without IsRequired, so input lacking it still deserializes. Because
    /// the serializer skips initializers, the array is then null, not empty.
    /// </summary>
    [DataMember(Order = 10)] public NativeContentMaterial[] Materials = Array.Empty<NativeContentMaterial>();
}

[DataContract]
internal sealed class NativeContentMaterial {
    [DataMember(Order = 0, IsRequired = true)] public string Name = "";
    [DataMember(Order = 1, IsRequired = true)] public string Shader = "";
    [DataMember(Order = 2, IsRequired = true)] public int RenderQueue;
    [DataMember(Order = 3, IsRequired = true)] public NativeContentMaterialProperty[] Properties = Array.Empty<NativeContentMaterialProperty>();
}

[DataContract]
internal sealed class NativeContentMaterialProperty {
    [DataMember(Order = 0, IsRequired = true)] public string Name = "";
    [DataMember(Order = 1, IsRequired = true)] public string Label = "";
    [DataMember(Order = 2, IsRequired = true)] public ShaderPropertyType Type;
    [DataMember(Order = 3, IsRequired = true)] public TextureDimension Dimension;
    [DataMember(Order = 4, IsRequired = true)] public float Minimum;
    /// <summary>
    /// Shares Order 4 with Minimum. DataContract members of equal order are sorted by name, so
    /// Maximum is written before Minimum.
    /// </summary>
    [DataMember(Order = 4, IsRequired = true)] public float Maximum;
    [DataMember(Order = 5, IsRequired = true)] public float[] Values = Array.Empty<float>();
    [DataMember(Order = 6, IsRequired = true)] public int Integer;
    [DataMember(Order = 7, IsRequired = true)] public string Texture = "";
    /// <summary>
    /// Optional like Materials, and null when absent from the input.
    /// </summary>
    [DataMember(Order = 8)] public NativeContentEntry Image;
}

/// <summary>
/// Holds the same three fields a request uses for SlotIndex, OccurrenceRequestIndex and SourceId,
/// with the same -1 and empty defaults.
/// </summary>
[DataContract]
internal sealed class NativeContentOccurrence {
    [DataMember(Order = 0, IsRequired = true)] public int SlotIndex = -1;
    [DataMember(Order = 1, IsRequired = true)] public int OccurrenceRequestIndex = -1;
    [DataMember(Order = 2, IsRequired = true)] public string SourceId = "";
}
