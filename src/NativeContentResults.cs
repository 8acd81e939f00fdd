using System;
using System.Runtime.Serialization;

namespace JALLETIX.Library;

/// <summary>
/// What a content tool entry or request names. Catalog entries sort by this value, then by Id. A
/// request of kind Thumbnail asks for the catalog export; any other kind asks for a preview.
/// </summary>
internal enum NativeContentPickKind
{
    Visual,
    Item,
    ForceName,
    Actor,
    Resolver,
    Thumbnail,
}

/// <summary>
/// One pickable piece of native content in the exported catalog. The image fields stay empty and
/// ImageAbsence says why when no image was captured.
/// </summary>
[DataContract]
internal sealed class NativeContentEntry {
    [DataMember(Order = 0, IsRequired = true)] public NativeContentPickKind Kind;
    [DataMember(Order = 1, IsRequired = true)] public string Id = "";
    [DataMember(Order = 2, IsRequired = true)] public string Name = "";
    [DataMember(Order = 3, IsRequired = true)] public int CandidateCount;
    [DataMember(Order = 4, IsRequired = true)] public string Fingerprint = "";
    [DataMember(Order = 5, IsRequired = true)] public string ImageAbsence = "";
    [DataMember(Order = 6, IsRequired = true)] public string ImageSha256 = "";
    [DataMember(Order = 7, IsRequired = true)] public string ImageFile = "";
    [DataMember(Order = 8, IsRequired = true)] public string PoseProvenance = "";
    [DataMember(Order = 9, IsRequired = true)] public string LightingProvenance = "";
    [DataMember(Order = 10, IsRequired = true)] public ushort ItemId;
    [DataMember(Order = 11, IsRequired = true)] public string ComponentType = "";
    [DataMember(Order = 12, IsRequired = true)] public string ComponentAssembly = "";
    [DataMember(Order = 13, IsRequired = true)] public string SelectionFailure = "";
}

/// <summary>
/// The skinned renderers of one native actor, with every transform their paths name.
/// </summary>
[DataContract]
internal sealed class NativeContentRig {
    [DataMember(Order = 0, IsRequired = true)] public string Actor = "";
    [DataMember(Order = 1, IsRequired = true)] public string Fingerprint = "";
    [DataMember(Order = 2, IsRequired = true)] public NativeContentSkin[] Skins = Array.Empty<NativeContentSkin>();
    [DataMember(Order = 3, IsRequired = true)] public NativeContentTransform[] Transforms = Array.Empty<NativeContentTransform>();
}

/// <summary>
/// Bindposes holds 16 floats per bone in Unity's column-major index order.
/// </summary>
[DataContract]
internal sealed class NativeContentSkin {
    [DataMember(Order = 0, IsRequired = true)] public string RendererPath = "";
    [DataMember(Order = 1, IsRequired = true)] public string[] BonePaths = Array.Empty<string>();
    [DataMember(Order = 2, IsRequired = true)] public float[] Bindposes = Array.Empty<float>();
    [DataMember(Order = 3, IsRequired = true)] public string RootBonePath = "";
    [DataMember(Order = 4, IsRequired = true)] public int BlendShapeCount;
}

/// <summary>
/// A local pose: position (x, y, z), rotation (x, y, z, w) and scale (x, y, z).
/// </summary>
[DataContract]
internal sealed class NativeContentTransform {
    [DataMember(Order = 0, IsRequired = true)] public string Path = "";
    [DataMember(Order = 1, IsRequired = true)] public float[] Position = Array.Empty<float>();
    [DataMember(Order = 2, IsRequired = true)] public float[] Rotation = Array.Empty<float>();
    [DataMember(Order = 3, IsRequired = true)] public float[] Scale = Array.Empty<float>();
}

/// <summary>
/// The result.json of a request. Outcome is Exported, Rendered, Cancelled or Rejected; fields a
/// given outcome does not reach keep their unset values (-1 for indices and the ascent).
/// </summary>
[DataContract]
internal sealed class NativeContentResult {
    [DataMember(Order = 0, IsRequired = true)] public string Schema = "";
    [DataMember(Order = 1, IsRequired = true)] public string RequestId = "";
    [DataMember(Order = 2, IsRequired = true)] public NativeContentIdentity Identity = new();
    [DataMember(Order = 3, IsRequired = true)] public string Outcome = "";
    [DataMember(Order = 4, IsRequired = true)] public string Failure = "";
    [DataMember(Order = 5, IsRequired = true)] public string Configuration = "";
    [DataMember(Order = 6, IsRequired = true)] public int ResolvedSeed;
    [DataMember(Order = 7, IsRequired = true)] public string NativeRunSettingsSha256 = "";
    [DataMember(Order = 8, IsRequired = true)] public int Ascent = -1;
    [DataMember(Order = 9, IsRequired = true)] public string SeedText = "";
    [DataMember(Order = 10, IsRequired = true)] public int SlotIndex = -1;
    [DataMember(Order = 11, IsRequired = true)] public string SourceId = "";
    [DataMember(Order = 12, IsRequired = true)] public int OccurrenceRequestIndex = -1;
    [DataMember(Order = 13, IsRequired = true)] public int RenderedFrame = -1;
    [DataMember(Order = 14, IsRequired = true)] public float[] CameraWorldPose = Array.Empty<float>();
    [DataMember(Order = 15, IsRequired = true)] public float[] CameraProjection = Array.Empty<float>();
    [DataMember(Order = 16, IsRequired = true)] public string ImageFile = "";
    [DataMember(Order = 17, IsRequired = true)] public string ImageSha256 = "";
    [DataMember(Order = 18, IsRequired = true)] public int ImageWidth;
    [DataMember(Order = 19, IsRequired = true)] public int ImageHeight;
}
