/*
 * Builds a validated, read-only catalog of the game's native map segments from a MapHandler and
 * its scene. Create reads the five base segment roles and the variant assigned to each of roles
 * one to four, binds each to a mountain progress point, checks the shared containers,
 * amulet-statue coverage and the summit, attaches the Peak subtree to Volcano and Citadel, adds
 * the Nadir source, and publishes each biome's variation tokens to FileManager. Missing or
 * inconsistent pieces throw instead of yielding a partial catalog. The instance serves lookups by
 * name, the Caldera/Volcano and Gloom/Citadel composite pairing, and the campfire checkpoint
 * captured at build time.
 */
namespace JALLETIX.Library;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
/// <summary>Captures PEAK's native ordinary and Nadir segment roots and their public peer contracts.</summary>
internal sealed class NativeSegmentCatalog
{
    /// <summary>
    /// Indexed by segment role: position n names the base segment that is cast to Segment n.
    /// </summary>
    private static readonly string[]BaseNames=["Beach","Tropics","Alpine","Caldera","Volcano"];
    /// <summary>
    /// Parallel to BaseNames by role; slot zero is null because role zero gets no variant, so Roots
    /// pairs with Tropics, Mesa with Alpine, Gloom with Caldera and Citadel with Volcano.
    /// </summary>
    private static readonly string[]VariantNames=[null,"Roots","Mesa","Gloom","Citadel"];
    /// <summary>
    /// Eleven names (five bases, four variants, Nadir and Peak) in ordinal order: Alpine, Beach,
    /// Caldera, Citadel, Gloom, Mesa, Nadir, Peak, Roots, Tropics, Volcano.
    /// </summary>
    internal static readonly IReadOnlyList<string>ConfigBiomeNames=CreateConfigBiomeNames();
    /// <summary>
    /// Keyed by each source's Id with ordinal comparison; after Create it holds the nine ordinary
    /// sources plus Nadir.
    /// </summary>
    private readonly IReadOnlyDictionary<string,LayoutSegmentSource>SourcesByName;
    private static string[]CreateConfigBiomeNames()
    {
        var Names=new List<string>(BaseNames);foreach(var Name in VariantNames)if(Name!=null)Names.Add(Name);Names.Add("Nadir");Names.Add("Peak");Names.Sort(StringComparer.Ordinal);return Names.ToArray();
    }
    private NativeSegmentCatalog(Dictionary<string,LayoutSegmentSource>SourcesByName,NativeCampfireCheckpoint CampfireCheckpoint)
    {
        this.SourcesByName=new ReadOnlyDictionary<string,LayoutSegmentSource>(SourcesByName);this.CampfireCheckpoint=CampfireCheckpoint;
    }
    internal IReadOnlyDictionary<string,LayoutSegmentSource>Sources=>this.SourcesByName;
    internal NativeCampfireCheckpoint CampfireCheckpoint{get;}
    internal NativePeakCampfireSource CapturePeakCampfireSource()=>NativePeakCampfireContract.Capture(this.RequireOrdinary("Gloom"),this.RequireOrdinary("Beach"));
    /// <summary>
    /// Reads the Peak attachment from Volcano's ordinary source and throws when it is null.
    /// </summary>
    internal PeakAttachmentSource PeakPrototype=>this.RequireOrdinary("Volcano").ContextualPeak
        ??throw new InvalidOperationException("PEAK's native Peak attachment prototype is unavailable.");
    /// <summary>
    /// An unknown name throws instead of returning null, so callers never receive a missing source.
    /// </summary>
    internal LayoutSegmentSource Require(string Name)=>SourcesByName.TryGetValue(Name,out var Source)
        ?Source:throw new InvalidOperationException("PEAK's native "+Name+" source is unavailable.");
    /// <summary>
    /// Fails both when the name is unknown and when it resolves to a source that is not ordinary.
    /// </summary>
    internal NativeOrdinarySegmentSource RequireOrdinary(string Name)=>Require(Name) is NativeOrdinarySegmentSource Source
        ?Source:throw new InvalidOperationException("PEAK's native "+Name+" ordinary source is unavailable.");
    internal NadirLayoutSegmentSource Nadir=>Require("Nadir") is NadirLayoutSegmentSource Source
        ?Source:throw new InvalidOperationException("PEAK's native Nadir source is unavailable.");
    /// <summary>
    /// True only for the two authored composites, Caldera before Volcano and Gloom before Citadel:
    /// the prefix must have role Caldera and the owner TheKiln, both must be base or both variant,
    /// and they must share one container.
    /// </summary>
    internal static bool IsCompositePair(LayoutSegmentSource Prefix,LayoutSegmentSource Owner)=>
        Prefix is NativeOrdinarySegmentSource PrefixSource&&Owner is NativeOrdinarySegmentSource OwnerSource
        &&PrefixSource.NativeRole==Segment.Caldera&&OwnerSource.NativeRole==Segment.TheKiln
        &&PrefixSource.IsNativeVariant==OwnerSource.IsNativeVariant
        &&PrefixSource.Container==OwnerSource.Container
        &&((PrefixSource.Id=="Caldera"&&OwnerSource.Id=="Volcano")||(PrefixSource.Id=="Gloom"&&OwnerSource.Id=="Citadel"));
    /// <summary>
    /// Derives the prefix from an owner of role TheKiln (Citadel gives Gloom), then re-checks the
    /// pair, so a mismatched container or variant flag throws instead of returning a wrong prefix.
    /// </summary>
    internal NativeOrdinarySegmentSource CompositePrefix(LayoutSegmentSource Owner)
    {
        if(Owner is not NativeOrdinarySegmentSource OwnerSource||OwnerSource.NativeRole!=Segment.TheKiln)
            throw new ArgumentException("A native composite owner is required.",nameof(Owner));
        var PrefixName=OwnerSource.Id switch
        {
            "Volcano"=>"Caldera",
            "Citadel"=>"Gloom",
            _=>throw new InvalidOperationException("Native composite owner '"+OwnerSource.Id+"' has no public layout identity."),
        };
        var Prefix=RequireOrdinary(PrefixName);
        return IsCompositePair(Prefix,OwnerSource)
            ?Prefix:throw new InvalidOperationException("PEAK's native "+PrefixName+"/"+OwnerSource.Id+" composite is incomplete.");
    }
    internal LayoutSegmentCatalog IncludeRegisteredSegments()=>LayoutSegmentCatalog.Create(this);
    internal static NativeSegmentCatalog Create(MapHandler Handler)
    {
        // Unity's overloaded bool test rejects a destroyed handler as well as null.
        if(!Handler)throw new ArgumentNullException(nameof(Handler));
        // Only the first five entries are read as base roles; any further entries are ignored.
        if(Handler.segments==null||Handler.segments.Length<BaseNames.Length)
            throw new InvalidOperationException("PEAK's five ordinary native segment roles are unavailable.");
        // Capacity nine: five bases plus four variants, since variant slot zero is unused.
        var Descriptors=new List<Descriptor>(BaseNames.Length+VariantNames.Length-1);
        // Each base is tagged with its array index as its role; AddDescriptor skips empty slots,
        // and RequireDescriptors later reports them by name.
        for(var Role=0;Role<BaseNames.Length;Role++)
            AddDescriptor(Descriptors,BaseNames[Role],(Segment)Role,Handler.segments[Role],false);
        var Variants=Handler.variantSegments??throw new InvalidOperationException("PEAK's native variant segment pool is unavailable.");
        // Marks pool entries already claimed, so two roles pointing at one variant index throw.
        var AssignedVariants=new bool[Variants.Length];
        for(var Role=1;Role<BaseNames.Length;Role++)
        {
            var RoleSegment=Handler.segments[Role]??throw new InvalidOperationException($"PEAK's native segment role {Role} is unavailable.");
            // A role without a variant is skipped here but still fails RequireDescriptors, which
            // demands all four variants.
            if(!RoleSegment.hasVariant)continue;
            var VariantIndex=NativeSegmentCatalog.VariantIndex(RoleSegment,Variants);
            if(AssignedVariants[VariantIndex])
                throw new InvalidOperationException($"PEAK's native variant index {VariantIndex} is assigned to multiple segment roles.");
            AssignedVariants[VariantIndex]=true;
            var Name=VariantNames[Role]??throw new InvalidOperationException($"PEAK's native variant role {Role} has no catalog identity.");
            AddDescriptor(Descriptors,Name,(Segment)Role,Variants[VariantIndex],true);
        }
        RequireDescriptors(Descriptors);
        // Progress data must come from the handler's own scene and be the single
        // MountainProgressHandler there.
        var Progress=NativeSegmentCatalog.FindUniqueInScene<MountainProgressHandler>(Handler.gameObject.scene);
        var ProgressPoints=ProgressProjection.NativeProgressCatalog(Progress);
        // Bindings runs parallel to Descriptors, so Bindings[Index] belongs to Descriptors[Index]
        // in the loop below.
        var Bindings=BindProgressPoints(Descriptors,ProgressPoints);
        var Summit=RequireSummit(ProgressPoints);
        var Sources=new Dictionary<string,LayoutSegmentSource>(StringComparer.Ordinal);
        for(var Index=0;Index<Descriptors.Count;Index++)
        {
            var Descriptor=Descriptors[Index];
            // Each source is port-validated before it enters the dictionary; a duplicate Id would
            // make Add throw.
            var Source=new NativeOrdinarySegmentSource(Handler,Descriptor.Name,Descriptor.StableId,
                Descriptor.Role,Descriptor.Segment,Bindings[Index]);
            NativeSegmentCatalog.ValidateSource(Handler,Source);
            Sources.Add(Source.Id,Source);
        }
        // Container and amulet checks run while Sources holds only the nine ordinary sources built
        // above, before Nadir is added.
        NativeSegmentCatalog.ValidateContainers(Sources);
        NativeSegmentCatalog.ValidateAmuletCoverage(Sources);
        // Both terminal roles, base Volcano and variant Citadel, receive a Peak attachment bound
        // to the same summit point.
        NativeSegmentCatalog.AttachPeak(Handler,NativeSegmentCatalog.RequireOrdinary(Sources,"Citadel"),Summit);
        NativeSegmentCatalog.AttachPeak(Handler,NativeSegmentCatalog.RequireOrdinary(Sources,"Volcano"),Summit);
        // Nadir comes from the scene's single VoidBiome and is port-checked with no campfire
        // transform.
        var Nadir=new NadirLayoutSegmentSource(Handler,NativeSegmentCatalog.FindUniqueInScene<Peak.VoidBiome>(Handler.gameObject.scene));
        NativeSegmentPorts.ValidateSource(Handler,Nadir.Id,Nadir.Container,Nadir.SegmentParent.transform,null);
        Sources.Add(Nadir.Id,Nadir);
        // Must follow the Nadir insertion, because ConfigBiomeNames includes Nadir and the capture
        // indexes Sources directly.
        FileManager.BindNativeVariationChoices(NativeSegmentCatalog.CaptureVariationChoices(Sources));
        return new NativeSegmentCatalog(Sources,NativeCampfireCheckpoint.Capture(Handler));
    }
    /// <summary>
    /// For each config biome, builds its selectable tokens: Random first, Pattern last, and between
    /// them one entry per swapper variation and per VariantObject, sorted ordinally.
    /// </summary>
    private static Dictionary<string,string[]>CaptureVariationChoices(
        IReadOnlyDictionary<string,LayoutSegmentSource>Sources)
    {
        var ByBiome=new Dictionary<string,string[]>(StringComparer.Ordinal);

        foreach(var Name in ConfigBiomeNames)
        {
            // Peak has no source of its own, so its root is the Peak attachment on Volcano; every
            // other name must be a key in Sources.
            var Root=Name=="Peak"
                ?((NativeOrdinarySegmentSource)Sources["Volcano"]).ContextualPeak.SegmentParent.transform
                :Sources[Name].SegmentParent.transform;
            // Passing true includes inactive children, so disabled variations still get tokens.
            var Swappers=Root.GetComponentsInChildren<VariationSwapper>(true);
            var Variants=Root.GetComponentsInChildren<VariantObject>(true);
            // Two extra slots hold Random and Pattern; one swapper with three variations plus two
            // VariantObjects gives 3+2+2 = 7 slots.
            var Count=Variants.Length+2;
            foreach(var Swapper in Swappers)Count+=Swapper.Variations.Length;
            var Tokens=new string[Count];
            Tokens[0]="Random";
            Tokens[^1]="Pattern";
            // Filling starts after Random and ends just before Pattern, because Count was sized
            // from the same collections.
            var index=1;
            foreach(var Swapper in Swappers)
                foreach(var Variation in Swapper.Variations)
                    Tokens[index++]=NativeSegmentCatalog.VariationToken(Variation.parent.transform);
            foreach(var Variant in Variants)Tokens[index++]=NativeSegmentCatalog.VariationToken(Variant);
            // Sorts only indices 1 to Length-2, so Random and Pattern keep their ends; with no
            // variations the range is empty and the array is just Random, Pattern.
            Array.Sort(Tokens,1,Tokens.Length-2,StringComparer.Ordinal);
            // After sorting, duplicates sit side by side, so comparing neighbours inside the
            // sorted middle finds them; starting at 2 keeps Random out of the comparison.
            for(var Number=2;Number<Tokens.Length-1;Number++)
                if(Tokens[Number]==Tokens[Number-1])
                    throw new InvalidOperationException($"Native biome '{Name}' has duplicate variation '{Tokens[Number]}'.");
            ByBiome.Add(Name,Tokens);
        }

        return ByBiome;
    }
    /// <summary>
    /// Group number in invariant culture, then the name: a VariantObject in group 2 named Ledge
    /// yields "2: Ledge".
    /// </summary>
    internal static string VariationToken(VariantObject Variant)=>
        ((int)Variant.group).ToString(CultureInfo.InvariantCulture)+": "+Variant.name;
    /// <summary>
    /// Terrain tokens start with a letter, so they cannot collide with the numeric group tokens.
    /// </summary>
    internal static string VariationToken(Transform Parent)=>"Terrain: "+Parent.name;
    private static void AddDescriptor(ICollection<Descriptor>Descriptors,string Name,Segment Role,
        MapHandler.MapSegment SegmentValue,bool Variant)
    {
        // Empty slots or segments without a parent are skipped silently; RequireDescriptors turns
        // the resulting gap into an error.
        if(SegmentValue==null||!SegmentValue._segmentParent)return;
        // A base slot must carry isVariant false, and a pool entry must carry true.
        if(SegmentValue.isVariant!=Variant)
            throw new InvalidOperationException("PEAK's native "+Name+" segment has an invalid base/variant marker.");
        Descriptors.Add(new Descriptor(Name,NativeSegmentCatalog.StableId(Name),Role,SegmentValue));
    }
    private static int VariantIndex(MapHandler.MapSegment SegmentValue,MapHandler.MapSegment[]Variants)
    {
        var Index=SegmentValue.variantBiomeIndex;
        // Accepts only an index inside the pool that points at a non-null entry; index 5 in a pool
        // of five throws.
        return Index>=0&&Index<Variants.Length&&Variants[Index]!=null?Index
            :throw new InvalidOperationException(
                $"PEAK's native segment variant index {Index} is outside its authored variant pool.");
    }
    /// <summary>
    /// Demands all five base names and all four variant names; VariantNames slot zero is skipped
    /// because it is null.
    /// </summary>
    private static void RequireDescriptors(IReadOnlyList<Descriptor>Descriptors)
    {
        bool Contains(IReadOnlyList<Descriptor>Values,string Name)
        {
            foreach(var Value in Values)
                if(string.Equals(Value.Name,Name,StringComparison.Ordinal))
                    return true;
            return false;
        }
        foreach(var Name in BaseNames)
            if(!Contains(Descriptors,Name))
                throw new InvalidOperationException("PEAK's required native "+Name+" segment source was not found.");
        for(var Role=1;Role<VariantNames.Length;Role++)
        {
            var Name=VariantNames[Role];
            if(!Contains(Descriptors,Name))
                throw new InvalidOperationException("PEAK's required native "+Name+
                    " variant did not map to its authored segment role.");
        }
    }
    /// <summary>
    /// Returns one progress point per descriptor, in descriptor order, accepting either of two
    /// catalog shapes.
    /// </summary>
    private static MountainProgressHandler.ProgressPoint[]BindProgressPoints(
        IReadOnlyList<Descriptor>Descriptors,IReadOnlyList<MountainProgressHandler.ProgressPoint>Points)
    {
        var Bindings=new MountainProgressHandler.ProgressPoint[Descriptors.Count];
        // Shape one has six points, one per base role plus the summit; a base and its variant
        // share the point at their role index, which must have a transform and not be the Peak
        // biome.
        if(Points.Count==BaseNames.Length+1)
        {
            for(var Index=0;Index<Descriptors.Count;Index++)
            {
                var RoleIndex=(int)Descriptors[Index].Role;
                if(RoleIndex<0||RoleIndex>=BaseNames.Length||!Points[RoleIndex].transform
                    ||Points[RoleIndex].biome==Biome.BiomeType.Peak)
                    throw new InvalidOperationException(
                        $"PEAK's native progress binding for ordinary role {Descriptors[Index].Role} is unavailable.");
                Bindings[Index]=Points[RoleIndex];
            }
            return Bindings;
        }
        // Shape two has one point per descriptor plus the summit, so nine descriptors need ten
        // points.
        if(Points.Count!=Descriptors.Count+1)
            throw new InvalidOperationException(
                "PEAK's native progress catalog does not contain one point per native source and its summit.");

        // Collects distinct non-Peak transforms in first-seen order; that order is then read as
        // role order, so the catalog must introduce role anchors from role zero upward.
        var Roots=new Transform[BaseNames.Length];
        var RootCount=0;
        foreach(var Point in Points)
        {
            if(Point==null||Point.biome==Biome.BiomeType.Peak||!Point.transform)continue;
            var Seen=false;
            for(var Index=0;Index<RootCount;Index++)
                if(Point.transform==Roots[Index])
                {
                    Seen=true;
                    break;
                }
            if(Seen)continue;
            if(RootCount==Roots.Length)
                throw new InvalidOperationException(
                    "PEAK's native progress catalog contains too many ordinary role anchors.");
            Roots[RootCount++]=Point.transform;
        }
        if(RootCount!=Roots.Length)
            throw new InvalidOperationException(
                "PEAK's native progress catalog does not contain five ordinary role anchors.");

        for(var Index=0;Index<Descriptors.Count;Index++)
        {
            var Descriptor=Descriptors[Index];
            var RoleIndex=(int)Descriptor.Role;
            MountainProgressHandler.ProgressPoint Anchor=null;
            // Within a role's anchor, matching biome separates base from variant; two matches are
            // ambiguous and none leaves the role unbound.
            foreach(var Point in Points)
            {
                if(Point==null||Point.transform!=Roots[RoleIndex]
                    ||Point.biome!=Descriptor.Segment._biome)continue;
                if(Anchor!=null)
                    throw new InvalidOperationException(
                        $"PEAK's native progress binding for ordinary role {Descriptor.Role} and biome {Descriptor.Segment._biome} is ambiguous.");
                Anchor=Point;
            }
            Bindings[Index]=Anchor!=null&&Anchor.transform==Roots[RoleIndex]
                ?Anchor
                :throw new InvalidOperationException(
                    $"PEAK's native progress binding for ordinary role {Descriptor.Role} is unavailable.");
        }
        return Bindings;
    }
    private static MountainProgressHandler.ProgressPoint RequireSummit(
        IReadOnlyList<MountainProgressHandler.ProgressPoint>Points)
    {
        if(Points.Count==0)
            throw new InvalidOperationException("PEAK's native summit progress anchor is unavailable.");
        // In both shapes the summit is expected as the final point.
        var Summit=Points[^1];
        if(Summit.biome!=Biome.BiomeType.Peak||!Summit.transform)
            throw new InvalidOperationException("PEAK's terminal progress point is not its native summit anchor.");
        return Summit;
    }
    /// <summary>
    /// Requires the handler's Peak respawn anchor and exactly one PeakHandler anywhere under the
    /// terminal segment, inactive children included.
    /// </summary>
    private static void AttachPeak(MapHandler Handler,NativeOrdinarySegmentSource Terminal,
        MountainProgressHandler.ProgressPoint Summit)
    {
        if(!Handler.respawnThePeak)
            throw new InvalidOperationException("PEAK's native Peak respawn anchor is unavailable.");
        var Peaks=Terminal.SegmentParent.GetComponentsInChildren<PeakHandler>(true);
        if(Peaks.Length!=1)
            throw new InvalidOperationException(
                "PEAK's native "+Terminal.Id+" segment must own exactly one PeakHandler subtree.");
        Terminal.AttachPeak(new PeakAttachmentSource(
            Terminal,Peaks[0].transform,Handler.respawnThePeak,Summit));
    }
    private static void ValidateSource(MapHandler Handler,NativeOrdinarySegmentSource Source)
    {
        // Passes the campfire transform only when the segment has a live campfire, otherwise null.
        NativeSegmentPorts.ValidateSource(Handler,Source.Id,Source.Container,
            Source.SegmentParent.transform,Source.SegmentCampfire?Source.SegmentCampfire.transform:null);
    }
    /// <summary>
    /// Caldera must share a container with Volcano and Gloom with Citadel, and the two containers
    /// must differ; IsCompositePair relies on the same sharing.
    /// </summary>
    private static void ValidateContainers(IReadOnlyDictionary<string,LayoutSegmentSource>Sources)
    {
        var Caldera=Sources["Caldera"].Container;
        if(Caldera!=Sources["Volcano"].Container)
            throw new InvalidOperationException("PEAK's Caldera/Volcano container ownership is ambiguous.");
        var Gloom=Sources["Gloom"].Container;
        if(Gloom!=Sources["Citadel"].Container||Caldera==Gloom)
            throw new InvalidOperationException("PEAK's Gloom/Citadel container ownership is ambiguous.");
    }
    /// <summary>
    /// Every source must expose an amulet contract with the same semantic bijection as the first,
    /// and OR-ing their coverage bits must set all four low bits, so 0b0011 and 0b1100 together
    /// give 0b1111.
    /// </summary>
    private static void ValidateAmuletCoverage(IReadOnlyDictionary<string,LayoutSegmentSource>Sources)
    {
        NativeAmuletSourceContract First=null;
        var Coverage=0;
        foreach(var Entry in Sources.Values)
        {
            var Source=Entry as NativeOrdinarySegmentSource??
                throw new InvalidOperationException("PEAK's native "+Entry.Id+" source has no amulet-statue opportunity contract.");
            var Contract=Source.NadirAmulets;
            if(First!=null&&!First.HasSameSemanticBijection(Contract))
                throw new InvalidOperationException("PEAK's native amulet-statue spawners disagree on their four-prop semantic bijection.");
            First??=Contract;
            Coverage|=Contract.CoverageBit;
        }
        if(Coverage!=0b1111)
            throw new InvalidOperationException("PEAK's native segment catalog does not cover all four amulet-statue categories.");
    }
    /// <summary>
    /// Static counterpart of the instance RequireOrdinary, used during Create before any catalog
    /// instance exists.
    /// </summary>
    private static NativeOrdinarySegmentSource RequireOrdinary(
        IReadOnlyDictionary<string,LayoutSegmentSource>Sources,string Name)=>
        Sources[Name] is NativeOrdinarySegmentSource Source?Source
            :throw new InvalidOperationException("PEAK's native "+Name+" ordinary source is unavailable.");
    /// <summary>
    /// Walks every root object, inactive children included, and throws on a second match, so the
    /// result is either unique in the scene or an exception.
    /// </summary>
    private static T FindUniqueInScene<T>(Scene Scene)where T:Component
    {
        T Result=null;
        foreach(var Root in Scene.GetRootGameObjects())
            foreach(var Value in Root.GetComponentsInChildren<T>(true))
            {
                if(Result)throw new InvalidOperationException(
                    "PEAK's scene contains multiple "+typeof(T).Name+" components.");
                Result=Value;
            }
        return Result?Result:throw new InvalidOperationException(
            "PEAK's scene contains no "+typeof(T).Name+" component.");
    }
    private sealed class Descriptor(string Name,string StableId,Segment Role,MapHandler.MapSegment Segment)
    {
        internal string Name{get;}=Name;internal string StableId{get;}=StableId;internal Segment Role{get;}=Role;
        internal MapHandler.MapSegment Segment{get;}=Segment;
    }
    /// <summary>
    /// Maps each of the nine ordinary names to its SegmentId value; any other name, such as Nadir
    /// or Peak, throws.
    /// </summary>
    private static string StableId(string Name)=>Name switch
    {
        "Beach"=>Library.SegmentId.Beach.Value,
        "Tropics"=>Library.SegmentId.Tropics.Value,
        "Roots"=>Library.SegmentId.Roots.Value,
        "Alpine"=>Library.SegmentId.Alpine.Value,
        "Mesa"=>Library.SegmentId.Mesa.Value,
        "Caldera"=>Library.SegmentId.Caldera.Value,
        "Gloom"=>Library.SegmentId.Gloom.Value,
        "Volcano"=>Library.SegmentId.Volcano.Value,
        "Citadel"=>Library.SegmentId.Citadel.Value,
        _=>throw new ArgumentOutOfRangeException(nameof(Name)),
    };
}
