/*
 * Captures native game content in canonical, comparable forms and turns authoring selections into
 * prepared materials. Luggage contents items carry id, object name and runtime type name, with
 * ordinal ordering and equality. A luggage fingerprint serializes a captured selection into bytes
 * in a fixed field order and compares by cached hash, then length, then byte by byte. The material
 * catalog walks objects reachable from layout segment sources, keys renderer materials by name and
 * can export their visible shader properties. A material contract needs ResolveExternal against a
 * catalog before Material or WriteManifest with External set, and ClearExternal destroys that
 * prepared copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace JALLETIX.Library;

/// <summary>
/// Immutable native-luggage item evidence: item id, object name and runtime type name.
/// </summary>
internal readonly struct NativeLuggageContentsItem : IEquatable<NativeLuggageContentsItem>
{
    /// <summary>
    /// A null object name is stored as an empty string, and the type's Name is used when FullName
    /// is null, so neither string field holds null.
    /// </summary>
    internal NativeLuggageContentsItem(Item Source)
    {
        Id = Source.itemID;
        Name = Source.gameObject.name ?? "";
        Type Type = Source.GetType();
        TypeName = Type.FullName ?? Type.Name;
    }

    internal ushort Id { get; }
    internal string Name { get; }
    internal string TypeName { get; }

    /// <summary>
    /// Orders by Id first, then Name, then TypeName, all ordinal. Example: Id 3 sorts before Id 5
    /// whatever the names; with equal ids, "A" sorts before "B" and TypeName decides only when both
    /// names match.
    /// </summary>
    internal static int Compare(NativeLuggageContentsItem Left, NativeLuggageContentsItem Right)
    {
        int Result = Left.Id.CompareTo(Right.Id);
        if (Result != 0)
        {
            return Result;
        }
        Result = StringComparer.Ordinal.Compare(Left.Name, Right.Name);
        return Result != 0 ? Result : StringComparer.Ordinal.Compare(Left.TypeName, Right.TypeName);
    }

    /// <summary>
    /// Writes Id, then Name, then TypeName; BinaryWriter length-prefixes each string, so the fields
    /// stay separable.
    /// </summary>
    internal void Write(BinaryWriter Writer)
    {
        Writer.Write(Id);
        Writer.Write(Name);
        Writer.Write(TypeName);
    }

    /// <summary>
    /// Compares the same three fields as Compare, ordinally, so Equals is true exactly when Compare
    /// returns zero, and GetHashCode agrees with it.
    /// </summary>
    public bool Equals(NativeLuggageContentsItem Other)
    {
        return Id == Other.Id
            && string.Equals(Name, Other.Name, StringComparison.Ordinal)
            && string.Equals(TypeName, Other.TypeName, StringComparison.Ordinal);
    }

    public override bool Equals(object Value)
    {
        return Value is NativeLuggageContentsItem Other && Equals(Other);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Id, Name, TypeName);
    }
}

/// <summary>
/// Compact canonical fingerprint for a toolkit-supported native-luggage object universe.
/// </summary>
internal sealed class NativeLuggageFingerprint : IEquatable<NativeLuggageFingerprint>
{
    /// <summary>
    /// Written first into every fingerprint, so bytes built under a different protocol string never
    /// compare equal.
    /// </summary>
    private const string Protocol = "jalletix/native-luggage-fingerprint/v2";
    private readonly byte[] Data;
    private readonly int Hash;

    /// <summary>
    /// Caches a 32-bit FNV-1a hash of the bytes, so Equals and GetHashCode can reject most
    /// mismatches without walking the whole array.
    /// </summary>
    private NativeLuggageFingerprint(byte[] Data)
    {
        this.Data = Data;
        int Result = unchecked((int)2166136261);
        foreach (byte Value in Data)
        {
            Result = (Result ^ Value) * 16777619;
        }
        Hash = Result;
    }

    /// <summary>
    /// Throws InvalidOperationException with the capture's reason when the luggage cannot be
    /// captured.
    /// </summary>
    internal static NativeLuggageFingerprint Create(Luggage Value)
    {
        if (!NativeLuggageSelection.TryCapture(Value, out NativeLuggageSelection Selection, out string Reason))
        {
            throw new InvalidOperationException("Native luggage cannot be fingerprinted: " + Reason + ".");
        }
        return Create(Selection);
    }

    /// <summary>
    /// Fields are written in a fixed order with presence flags and count prefixes, so equal
    /// selections give identical bytes; reordering or adding a write changes every fingerprint.
    /// </summary>
    internal static NativeLuggageFingerprint Create(NativeLuggageSelection Selection)
    {
        using MemoryStream Stream = new();
        // The writer leaves the stream open, and its disposal flushes before Stream.ToArray runs
        // after this block.
        using (BinaryWriter Writer = new(Stream, Encoding.UTF8, true))
        {
            Writer.Write(Protocol);
            Writer.Write(Selection.DisplayName);
            Writer.Write(Selection.TimeToOpen);
            Writer.Write(Selection.PlayersInRoomRequirement);
            Writer.Write(Selection.BelowAscentRequirement);
            Writer.Write(Selection.NormalRunsOnly);
            Writer.Write((int)Selection.SpawnMode);
            Writer.Write(Selection.BaseSpawnChance);
            WritePrefab(Writer, Selection.SpawnedObjectPrefab);
            WriteSpawnList(Writer, Selection.Spawns);
            Writer.Write((int)Selection.SpawnPool);
            Writer.Write(Selection.CanRepeatSpawns);
            Writer.Write(Selection.SpawnTransformIsSpawnerTransform);
            Writer.Write(Selection.SpawnAwayFromUpTarget);
            Writer.Write(Selection.CenterItemsVisually);
            Writer.Write(Selection.SpawnOnStart);
            Writer.Write(Selection.IsKinematic);
            if (!Selection.HasHeights)
            {
                // The sentinel keeps absence representable.
                Writer.Write(-1);
            }
            else
            {
                // A present height list writes its count, which may be 0, so it stays distinct
                // from the -1 written when there are no heights.
                int Count = Selection.HeightCount;
                Writer.Write(Count);
                for (int HeightIndex = 0; HeightIndex < Count; HeightIndex++)
                {
                    NativeHeightSelection Height = Selection.HeightAt(HeightIndex);
                    // Each height gets a true presence marker, in the same form as the null
                    // markers used for prefabs and spawn entries.
                    Writer.Write(true);
                    Writer.Write((int)Height.SpawnPool);
                    Writer.Write(Height.MinimumHeight);
                    Writer.Write(Height.MinimumZ);
                    Writer.Write(Height.HasBiomeRequirement);
                    Writer.Write((int)Height.BiomeRequirement);
                }
            }
            WritePrefab(Writer, Selection.FallbackSpawn);
        }
        return new NativeLuggageFingerprint(Stream.ToArray());
    }

    /// <summary>
    /// The length prefix lets a reader find where the fingerprint bytes end in a longer manifest.
    /// </summary>
    internal void WriteManifest(BinaryWriter Writer)
    {
        Writer.Write(Data.Length);
        Writer.Write(Data);
    }

    /// <summary>
    /// A null argument returns false; a different hash or length returns false before any bytes are
    /// compared.
    /// </summary>
    public bool Equals(NativeLuggageFingerprint Other)
    {
        if (Other == null || Hash != Other.Hash || Data.Length != Other.Data.Length)
        {
            return false;
        }
        for (int Index = 0; Index < Data.Length; Index++)
        {
            if (Data[Index] != Other.Data[Index])
            {
                return false;
            }
        }
        return true;
    }

    public override bool Equals(object Value) => Value is NativeLuggageFingerprint Other && Equals(Other);
    public override int GetHashCode() => Hash;

    /// <summary>
    /// An absent prefab writes only false; a present one writes its name, its item count and each
    /// item's name, id and type name.
    /// </summary>
    private static void WritePrefab(BinaryWriter Writer, NativePrefabSelection Value)
    {
        Writer.Write(Value.Present);
        if (!Value.Present)
        {
            return;
        }
        Writer.Write(Value.Name);
        int Count = Value.ItemCount;
        Writer.Write(Count);
        for (int Index = 0; Index < Count; Index++)
        {
            NativeItemSelection Item = Value.ItemAt(Index);
            Writer.Write(Item.Name);
            Writer.Write(Item.ItemId);
            Writer.Write(Item.TypeName);
        }
    }

    /// <summary>
    /// A null list writes only false. A list without entries writes -1 instead of a count, so it
    /// differs from an empty list with count 0. Each null entry writes false and is skipped.
    /// </summary>
    private static void WriteSpawnList(BinaryWriter Writer, NativeSpawnList Value)
    {
        Writer.Write(Value != null);
        if (Value == null)
        {
            return;
        }
        Writer.Write(Value.Name);
        if (!Value.HasEntries)
        {
            Writer.Write(-1);
            return;
        }
        int Count = Value.EntryCount;
        Writer.Write(Count);
        for (int Index = 0; Index < Count; Index++)
        {
            NativeSpawnEntry Entry = Value.EntryAt(Index);
            Writer.Write(Entry != null);
            if (Entry == null)
            {
                continue;
            }
            WritePrefab(Writer, Entry.Prefab);
            Writer.Write(Entry.Weight);
            Writer.Write(Entry.PercentageOdds);
        }
    }
}

/// <summary>
/// Native materials reachable from layout segment sources, keyed by material name.
/// </summary>
internal sealed class NativeMaterialCatalog
{
    /// <summary>
    /// Maps material names to materials; a null value marks a name that two different materials
    /// share. Fingerprints caches serialized-object hashes per material instance.
    /// </summary>
    private readonly Dictionary<string, Material> Materials = new(StringComparer.Ordinal);
    private readonly Dictionary<Material, byte[]> Fingerprints = new();
    internal NativeMaterialCatalog(
        IReadOnlyDictionary<string, LayoutSegmentSource> Sources, Scene Scene)
    {
        // Throws unless the scene is valid and loaded.
        if (!Scene.IsValid() || !Scene.isLoaded)
        {
            throw new InvalidOperationException("The native material scene is not loaded.");
        }
        // Roots holds every object already queued, so an object reached from several sources, or
        // through a cycle of props, is scanned only once.
        HashSet<GameObject> Roots = new();
        Queue<GameObject> Pending = new();
        // Null or destroyed objects fail Unity's boolean test and are never queued.
        void Enqueue(GameObject Root)
        {
            if (Root && Roots.Add(Root))
            {
                Pending.Enqueue(Root);
            }
        }
        foreach (LayoutSegmentSource Source in Sources.Values)
        {
            Enqueue(Source.SegmentParent);
            Enqueue(Source.SegmentCampfire);
            Enqueue(Source.WallNext);
            Enqueue(Source.WallPrevious);
        }
        // Prefab properties alter the rendered object, so their sources must determine the catalog.
        while (Pending.Count != 0)
        {
            // Passing true includes components on inactive children, so disabled parts still add
            // their materials.
            GameObject Scan = Pending.Dequeue();
            foreach (Component Author in Scan.GetComponentsInChildren<Component>(true))
            {
                if (Author is Renderer Output)
                {
                    foreach (Material Value in Output.sharedMaterials)
                    {
                        if (!Value)
                        {
                            continue;
                        }
                        // The canonical material is what gets catalogued, so its name is the key.
                        Material Native = NativeFogRenderRuntime.CanonicalMaterial(Value);
                        // A second, different material with a taken name replaces the entry with
                        // null. Example: two distinct "Rock" materials leave "Rock" null, and any
                        // later "Rock" also differs from null, so the entry stays ambiguous.
                        if (!Materials.TryAdd(Native.name, Native)
                            && Materials[Native.name] != Native)
                        {
                            // Duplicate names cannot be a deterministic native selector.
                            Materials[Native.name] = null;
                        }
                    }
                }
                else if (Author is PropSpawner Spawner)
                {
                    // Spawner props are queued so their renderers, and any nested spawners, are
                    // scanned as well.
                    GameObject[] Props = NativePrefabContracts.EffectiveProps(Spawner);
                    if (Props != null)
                    {
                        foreach (GameObject Prop in Props)
                        {
                            Enqueue(Prop);
                        }
                    }
                }
                else if (Author is LavaRiver Lava)
                {
                    // The lava splash, the spline spawn object and each spline detail are queued,
                    // and nulls are dropped by Enqueue.
                    Enqueue(Lava.splash);
                    Enqueue(Lava.spawnAlongSpline);
                    if (Lava.detailsAlongSpline != null)
                    {
                        foreach (GameObject Detail in Lava.detailsAlongSpline)
                        {
                            Enqueue(Detail);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Throws ArgumentException when the name was never catalogued, and a different one when the
    /// name is ambiguous because its entry is null.
    /// </summary>
    internal Material Require(string Name)
    {
        if (!Materials.TryGetValue(Name, out Material Value))
        {
            throw new ArgumentException("PEAK material '" + Name + "' is not in the native biome catalog.");
        }
        if (!Value)
        {
            throw new ArgumentException("PEAK material name '" + Name + "' is ambiguous in the native biome catalog.");
        }
        return Value;
    }

    /// <summary>
    /// The hash is computed once per material instance and reused on later calls.
    /// </summary>
    internal byte[] Fingerprint(Material Material)
    {
        if (!Fingerprints.TryGetValue(Material, out byte[] Fingerprint))
        {
            Fingerprint = VisualFingerprintWriter.HashSerializedObject(Material, "JALLETIX/NativeMaterialSource/v1");
            Fingerprints.Add(Material, Fingerprint);
        }
        return Fingerprint;
    }

    /// <summary>Exports the catalogued materials with their visible shader properties, sorted by name.</summary>
    internal NativeContentMaterial[] Export(Action<NativeContentEntry, Texture2D> CaptureTexture = null)
    {
        // Property schemas are built once per canonical shader and shared by every material that
        // uses it.
        Dictionary<Shader, NativeContentMaterialProperty[]> Schemas = new();
        NativeContentMaterial[] Result = Materials.Values
            .Where(Source => Source)
            .Select(Value =>
            {
                Shader Shader = NativeFogRenderRuntime.CanonicalShader(Value.shader);
                if (!Schemas.TryGetValue(Shader, out NativeContentMaterialProperty[] Schema))
                {
                    // An index is kept only when it is the first index for its property name and
                    // it has none of the hidden, per-renderer or non-modifiable-texture flags.
                    Schema = Enumerable.Range(0, Shader.GetPropertyCount())
                        .Where(Index => Shader.FindPropertyIndex(Shader.GetPropertyName(Index)) == Index
                            && (Shader.GetPropertyFlags(Index)
                                & (ShaderPropertyFlags.HideInInspector | ShaderPropertyFlags.PerRendererData
                                    | ShaderPropertyFlags.NonModifiableTextureData)) == 0)
                        .Select(Index =>
                        {
                            ShaderPropertyType Kind = Shader.GetPropertyType(Index);
                            // Only Range properties have limits; the others keep 0 for both. Min
                            // and Max order the two limits whichever way the shader returns them.
                            Vector2 Range = Kind == ShaderPropertyType.Range
                                ? Shader.GetPropertyRangeLimits(Index)
                                : new Vector2();
                            return new NativeContentMaterialProperty
                            {
                                Name = Shader.GetPropertyName(Index),
                                Label = Shader.GetPropertyDescription(Index),
                                Type = Kind,
                                Dimension = Kind == ShaderPropertyType.Texture
                                    ? Shader.GetPropertyTextureDimension(Index)
                                    : TextureDimension.None,
                                Minimum = Math.Min(Range.x, Range.y),
                                Maximum = Math.Max(Range.x, Range.y),
                            };
                        }).ToArray();
                    Schemas.Add(Shader, Schema);
                }
                // The cached schema supplies name, label, type, dimension and limits; the values
                // are read from this material below.
                NativeContentMaterialProperty[] Properties = new NativeContentMaterialProperty[Schema.Length];
                for (int Index = 0; Index < Properties.Length; Index++)
                {
                    NativeContentMaterialProperty Template = Schema[Index];
                    NativeContentMaterialProperty Source = Properties[Index] = new NativeContentMaterialProperty
                    {
                        Name = Template.Name,
                        Label = Template.Label,
                        Type = Template.Type,
                        Dimension = Template.Dimension,
                        Minimum = Template.Minimum,
                        Maximum = Template.Maximum,
                    };
                    string Name = Source.Name;
                    // Values layout by type: Color as r, g, b, a; Vector as x, y, z, w; Int in
                    // Integer; Float and Range as one value; Texture as scale x, scale y, offset
                    // x, offset y. Any other type throws.
                    switch (Source.Type)
                    {
                        case ShaderPropertyType.Color:
                            Color Color = Value.GetColor(Name);
                            Source.Values = new[] { Color.r, Color.g, Color.b, Color.a };
                            break;
                        case ShaderPropertyType.Vector:
                            Vector4 Vector = Value.GetVector(Name);
                            Source.Values = new[] { Vector.x, Vector.y, Vector.z, Vector.w };
                            break;
                        case ShaderPropertyType.Int:
                            Source.Integer = Value.GetInteger(Name);
                            break;
                        case ShaderPropertyType.Float:
                        case ShaderPropertyType.Range:
                            Source.Values = new[] { Value.GetFloat(Name) };
                            break;
                        case ShaderPropertyType.Texture:
                            Vector2 Scale = Value.GetTextureScale(Name);
                            Vector2 Offset = Value.GetTextureOffset(Name);
                            Source.Values = new[] { Scale.x, Scale.y, Offset.x, Offset.y };
                            Texture Assigned = Value.GetTexture(Name);
                            // Only an assigned texture gets an image entry, with the id
                            // "material/property". The callback receives null when the texture is
                            // not a Texture2D.
                            if (Assigned)
                            {
                                Source.Texture = Assigned.name;
                                Source.Image = new NativeContentEntry
                                {
                                    Kind = NativeContentPickKind.Visual,
                                    Id = Value.name + "/" + Name,
                                    Name = Assigned.name,
                                    CandidateCount = 1,
                                    ImageAbsence = "Texture preview is unavailable.",
                                };
                                CaptureTexture?.Invoke(Source.Image, Assigned as Texture2D);
                            }
                            break;
                        default:
                            throw new InvalidOperationException(string.Format(
                                CultureInfo.InvariantCulture,
                                "Shader property '{0}' has unsupported type '{1}'.",
                                Name,
                                Source.Type));
                    }
                }
                return new NativeContentMaterial
                {
                    Name = Value.name,
                    Shader = Shader.name,
                    RenderQueue = Value.renderQueue,
                    Properties = Properties,
                };
            }).ToArray();
        // Names are unique because the catalog is keyed by name, so this ordinal sort gives a
        // stable order.
        Array.Sort(Result, (Left, Right) => string.CompareOrdinal(Left.Name, Right.Name));
        return Result;
    }
}

/// <summary>
/// One externally owned source Material used by generated authoring.
/// </summary>
internal sealed class NativeMaterialContract
{
    /// <summary>
    /// Prepared and ExternalFingerprint are set together by ResolveExternal and cleared together by
    /// ClearExternal.
    /// </summary>
    internal readonly JalletixNativeMaterialSelection Selection;
    private readonly byte[] PreviewFingerprint;
    private readonly ComponentBinding<Renderer> Renderer;
    private Material Prepared;
    private byte[] ExternalFingerprint;

    /// <summary>
    /// The renderer binding is resolved relative to the owner's binding root. The preview is hashed
    /// at capture time so Validate can detect later edits.
    /// </summary>
    private NativeMaterialContract(
        AuthoringBindingOwner Owner,
        ComponentBinding<JalletixNativeMaterialAuthoring> Binding,
        JalletixNativeMaterialSelection Selection)
    {
        this.Owner = Owner;
        this.Binding = Binding;
        this.Selection = Selection;
        Renderer = ComponentBinding<Renderer>.Create(Owner.BindingRoot, Selection.Renderer);
        PreviewFingerprint = VisualFingerprintWriter.HashSerializedObject(
            Selection.Preview, "JALLETIX/NativeMaterialPreview/v1");
    }

    internal AuthoringBindingOwner Owner { get; }
    internal ComponentBinding<JalletixNativeMaterialAuthoring> Binding { get; }
    internal bool Generated => Owner.Generated;
    internal int Slot => Selection.Slot;
    /// <summary>
    /// Throws until ResolveExternal has succeeded, and again after ClearExternal.
    /// </summary>
    internal Material Material => Prepared ?? throw new InvalidOperationException(
        "Native Material is not prepared.");

    /// <summary>
    /// Throws when two selections target the same renderer and slot. Example: two components both
    /// on renderer R slot 0 fail at the second one.
    /// </summary>
    internal static NativeMaterialContract[] Capture(
        Transform Template, AuthoringCandidateGraph Graph, BiomeId Id)
    {
        var Components = AuthoringBindingOwner.GraphComponents<JalletixNativeMaterialAuthoring>(Template, Id, Graph, "native material");
        NativeMaterialContract[] Contracts = new NativeMaterialContract[Components.Count];
        HashSet<(Renderer, int)> Slots = new();
        for (int Index = 0; Index < Contracts.Length; Index++)
        {
            var (Owner, _, Authoring) = Components[Index];
            JalletixNativeMaterialSelection Selection = Authoring.Capture();
            if (!Slots.Add((Selection.Renderer, Selection.Slot)))
            {
                throw new ArgumentException("Native Material assigns a renderer slot more than once.");
            }
            Contracts[Index] = new NativeMaterialContract(
                Owner,
                ComponentBinding<JalletixNativeMaterialAuthoring>.Create(Owner.BindingRoot, Authoring),
                Selection);
        }
        return Contracts;
    }

    internal void ResolveExternal(NativeMaterialCatalog Catalog)
    {
        // An empty native material name uses the preview itself as the source; otherwise the
        // catalog supplies it, or throws for an unknown or ambiguous name.
        Material Source = Selection.NativeMaterial.Length == 0
            ? Selection.Preview
            : Catalog.Require(Selection.NativeMaterial);
        Shader Shader = NativeFogRenderRuntime.CanonicalShader(Source.shader);
        // With preview properties in use, each preview property must exist in the target shader
        // with the same type, and for textures the same dimension, so the later property copy maps
        // one to one.
        if (Selection.UsePreviewProperties)
        {
            Shader PreviewShader = Selection.Preview.shader;
            for (int Index = 0; Index < PreviewShader.GetPropertyCount(); Index++)
            {
                string Name = PreviewShader.GetPropertyName(Index);
                ShaderPropertyType Kind = PreviewShader.GetPropertyType(Index);
                int NativeIndex = Shader.FindPropertyIndex(Name);
                if (NativeIndex < 0 || Shader.GetPropertyType(NativeIndex) != Kind
                    || Kind == ShaderPropertyType.Texture && Shader.GetPropertyTextureDimension(NativeIndex)
                        != PreviewShader.GetPropertyTextureDimension(Index))
                {
                    throw new ArgumentException("Preview property '" + Name
                        + "' does not match native shader '" + Shader.name
                        + "'. Create its preview through the native material browser.");
                }
                if (Kind == ShaderPropertyType.Texture)
                {
                    Texture PreviewTexture = Selection.Preview.GetTexture(Name);
                    // Checks for both a null reference and a destroyed texture before reading its
                    // dimension.
                    if (PreviewTexture != null && PreviewTexture
                        && PreviewTexture.dimension != Shader.GetPropertyTextureDimension(NativeIndex))
                    {
                        throw new ArgumentException("Preview texture '" + Name
                            + "' has the wrong texture dimension.");
                    }
                }
            }
        }
        Texture[] Textures = new Texture[Selection.Textures.Count];
        using MemoryStream Hash = new();
        // The live source material is outside the sealed output; this is its dependency fingerprint.
        using (BinaryWriter Writer = new(Hash, Encoding.UTF8, true))
        {
            // A source fingerprint is added only for a catalog material; in the preview-only case,
            // the manifest's preview fingerprint covers the source.
            if (Selection.NativeMaterial.Length != 0)
            {
                Writer.Write(Catalog.Fingerprint(Source));
            }
            for (int Index = 0; Index < Textures.Length; Index++)
            {
                JalletixNativeTextureReference Reference = Selection.Textures[Index];
                // The target property must be a texture property of the target shader, and the
                // source property must exist on the source material's shader.
                int NativeIndex = JalletixNativeMaterialSelection.RequireTextureProperty(Shader, Reference.Property);
                Material Native = Catalog.Require(Reference.SourceMaterial);
                JalletixNativeMaterialSelection.RequireTextureProperty(
                    Native.shader, Reference.SourceProperty);
                Texture Value = Native.GetTexture(Reference.SourceProperty);
                if (!Value)
                {
                    throw new ArgumentException("PEAK material '" + Reference.SourceMaterial
                        + "' has no texture assigned to '" + Reference.SourceProperty + "'.");
                }
                if (Value.dimension != Shader.GetPropertyTextureDimension(NativeIndex))
                {
                    throw new ArgumentException("Native texture '" + Reference.SourceMaterial + "/"
                        + Reference.SourceProperty + "' does not match the target texture dimension.");
                }
                Textures[Index] = Value;
                // Each referenced material's fingerprint is appended in reference order, so
                // reordering the references changes the external fingerprint.
                Writer.Write(Catalog.Fingerprint(Native));
            }
        }
        // The copy starts from the source material's properties and switches to the canonical
        // shader.
        Material Output = new(Source)
        {
            name = "JALLETIX Native Material",
            shader = Shader,
            // Preserve the chosen material's queue.
            renderQueue = Source.renderQueue,
        };
        // On any failure the new copy is destroyed and both prepared fields keep their earlier
        // values.
        try
        {
            if (Selection.UsePreviewProperties)
            {
                Output.CopyMatchingPropertiesFromMaterial(Selection.Preview);
                // Copying the preview's matching properties is followed by restoring the source
                // material's shader keywords.
                Output.shaderKeywords = Source.shaderKeywords;
            }
            // Texture references are applied after the preview copy, so they override any preview
            // texture on the same property.
            for (int Index = 0; Index < Textures.Length; Index++)
            {
                Output.SetTexture(Selection.Textures[Index].Property, Textures[Index]);
            }
            using SHA256 Algorithm = SHA256.Create();
            // GetBuffer can be longer than the data, so only Length bytes are hashed; the checked
            // cast throws rather than truncating a stream over int.MaxValue bytes.
            ExternalFingerprint = Algorithm.ComputeHash(Hash.GetBuffer(), 0, checked((int)Hash.Length));
            Prepared = Output;
        }
        catch
        {
            UnityEngine.Object.Destroy(Output);
            throw;
        }
    }

    /// <summary>
    /// Idempotent: destroys the prepared copy if present and clears both prepared fields.
    /// </summary>
    internal void ClearExternal()
    {
        if (Prepared)
        {
            UnityEngine.Object.Destroy(Prepared);
        }
        Prepared = null;
        ExternalFingerprint = null;
    }

    internal Renderer Resolve(Transform Root, BiomeId Id)
    {
        return Renderer.Resolve(Root, Id, "native material renderer");
    }

    internal bool TryMatchGenerated(
        JalletixNativeMaterialAuthoring Source, BiomeId Id, out Transform Root)
    {
        return Binding.TryMatchGenerated(Owner, Source, Id, "native material", out Root);
    }

    /// <summary>
    /// Rebinds the component and renderer, then recaptures the selection. A different renderer,
    /// preview object, reference set or preview hash throws, so edits made after capture cannot be
    /// sealed.
    /// </summary>
    internal void Validate(BiomeId Id)
    {
        Binding.Validate(Owner.BindingRoot, Id, "native material");
        Renderer.Validate(Owner.BindingRoot, Id, "native material renderer");
        JalletixNativeMaterialSelection Reselected = Binding.Source.Capture();
        if (Reselected.Renderer != Selection.Renderer
            || Reselected.Preview != Selection.Preview
            || !Reselected.HasSameReferences(Selection)
            || !PreviewFingerprint.AsSpan().SequenceEqual(VisualFingerprintWriter.HashSerializedObject(
                Reselected.Preview, "JALLETIX/NativeMaterialPreview/v1")))
        {
            throw new InvalidOperationException("Native Material changed before sealing.");
        }
    }

    /// <summary>
    /// Writes owner, binding, renderer and selection, then the raw preview hash. With External set
    /// it also writes the external hash, which requires ResolveExternal to have run first.
    /// </summary>
    internal void WriteManifest(BinaryWriter Writer, bool External)
    {
        Owner.WriteManifest(Writer);
        Binding.WriteManifest(Writer);
        Renderer.WriteManifest(Writer);
        Selection.WriteManifest(Writer);
        Writer.Write(PreviewFingerprint);
        if (External)
        {
            Writer.Write(ExternalFingerprint
                ?? throw new InvalidOperationException("Native Material is not sealed."));
        }
    }
}
