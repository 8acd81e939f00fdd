/*
 * Builds one description of a prop's interaction from the breakable, swinging and vine authoring
 * components found on a single transform of a template. Each description stores its transforms and
 * components as bindings relative to a binding root, to be looked up again later. CreateAll walks
 * the graph's candidate components and merges the components that share a transform into one
 * contract. It also checks their values and rejects duplicate IDs. For vine contracts,
 * ResolveNative must run before Bind, because Bind and the budget properties read the recipe it
 * stores. Bind resolves every binding against a runtime root, InitialState draws the per-instance
 * random values, and WriteManifest writes every field in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JALLETIX.Library;

internal sealed class PropInteractionContract
{
    private readonly TransformBinding Root;
    private readonly AuthoringBindingOwner BindingOwner;
    private readonly TransformBinding Intact, Broken, Pivot, StartAnchor, EndAnchor;
    /// <summary>
    /// Filled only for a breakable prop without a vine component; otherwise the array is empty.
    /// </summary>
    private readonly ComponentBinding<Collider>[] Supports;
    private readonly ComponentBinding<ParticleSystem> Particles;
    /// <summary>
    /// Not readonly: stays null until ResolveNative assigns a recipe, and only vine contracts get
    /// one.
    /// </summary>
    private NativeVineRecipes.Recipe Native;
    internal readonly bool HasBreak, InitiallyEnabled, HasMotion, InitiallyRunning;
    internal readonly JalletixPropBreakTrigger Trigger;
    internal readonly JalletixPropMotion Motion;
    internal readonly float ImpactSpeed, OverloadSeconds, Center, Amplitude, Period, InitialPhase;
    internal readonly Vector3 Axis;
    /// <summary>
    /// Without a breakable component these become 1 and 5 (see the else branch in the constructor).
    /// </summary>
    internal readonly int Capacity, NativeMaximumPeople;
    internal readonly JalletixBridgeCapacity CapacityPolicy;
    internal readonly AudioClip BreakClip;
    internal readonly JalletixVineProfile? Vine;
    internal readonly JalletixVineEndpoints Endpoints;
    internal readonly float MinimumDistance, MaximumDistance, MaximumHeightDifference, Hang, ColliderOffset;
    internal readonly Vector2 BoxShape;
    internal readonly Mesh CustomSpan;
    internal readonly Vector3 ModelStart, ModelEnd, ModelUp;
    internal readonly string BreakHook, StartedHook, PausedHook;
    private readonly int SpanVersion;
    /// <summary>
    /// Set only when a vine component and a swinging component with a Custom bridge response share
    /// the transform.
    /// </summary>
    private readonly PropBridgeResponse? CustomResponse;

    /// <summary>
    /// Any one to three of Break, Swing and Span may be present, and absent ones arrive as null. A
    /// vine component takes over from the other two for the source, the ID and the motion fields.
    /// </summary>
    private PropInteractionContract(AuthoringBindingOwner BindingOwner, Transform Owner, JalletixBreakablePropAuthoring Break, JalletixSwingingPropAuthoring Swing, JalletixVineAuthoring Span)
    {
        this.BindingOwner = BindingOwner;
        Transform root = BindingOwner.BindingRoot;
        Root = TransformBinding.Create(root, Owner);
        // Precedence is Span, then Break, then Swing, so a vine that is also breakable is
        // identified by its vine component.
        SourceComponent = Span ? Span : Break ? Break : Swing;
        Id = Span ? Span.Id : Break ? Break.Id : Swing.Id;
        StablePath = DeterministicObjectIdentity.RelativeComponentPath<Component>(Span ? Span : Break ? Break : Swing, root);
        HasBreak = Break;
        HasMotion = Swing;
        // A prop without a breakable component always starts enabled.
        InitiallyEnabled = !Break || Break.InitiallyEnabled;
        BreakHook = Break ? Break.EmitHook : string.Empty;
        StartedHook = Swing ? Swing.StartedHook : string.Empty;
        PausedHook = Swing ? Swing.PausedHook : string.Empty;
        // A vine component suppresses the swing's own running state; the span's motion is set
        // further down.
        InitiallyRunning = Swing && !Span && Swing.InitiallyRunning;
        Supports = new ComponentBinding<Collider>[Break && !Span ? Break.SupportColliders.Length : 0];
        if (Break)
        {
            (Trigger, ImpactSpeed, Capacity, OverloadSeconds) = (Break.Trigger, Break.ImpactSpeed, Break.Capacity, Break.OverloadSeconds);
            (NativeMaximumPeople, CapacityPolicy, BreakClip) = (Break.NativeMaximumPeople, Break.BridgeCapacity, Break.BreakClip ? Break.BreakClip : null);
            // With a vine present no intact model is bound, and Intact stays null.
            if (!Span) Intact = TransformBinding.Create(root, Break.IntactModel.transform);
            if (Break.BrokenModel) Broken = TransformBinding.Create(root, Break.BrokenModel.transform);
            if (Break.BreakParticles) Particles = ComponentBinding<ParticleSystem>.Create(root, Break.BreakParticles);
            for (int I = 0; I < Supports.Length; I++) Supports[I] = ComponentBinding<Collider>.Create(root, Break.SupportColliders[I]);
        }
        else (Capacity, NativeMaximumPeople) = (1, 5);
        // Pivot, axis and angle values are filled only for a plain swinging prop; for vines they
        // stay at default values.
        if (Swing && !Span)
        {
            (Pivot, Motion, Axis) = (TransformBinding.Create(root, Swing.MotionRoot), Swing.Profile, Swing.Axis.normalized);
            (Center, Amplitude, Period, InitialPhase) = (Swing.CenterDegrees, Swing.AmplitudeDegrees, Swing.PeriodSeconds, Swing.InitialPhase % 1f);
        }
        // Non-vine props stop here with Vine still null, which later gives a vine mask of 0 and no
        // native recipe.
        if (!Span) return;
        Vine = Span.Profile;
        Endpoints = Span.Endpoints.GetValueOrDefault();
        // Anchors are bound only for Automatic endpoints; for other modes they stay null and the
        // manifest records them as absent.
        if (Endpoints == JalletixVineEndpoints.Automatic)
        {
            StartAnchor = TransformBinding.Create(root, Span.StartAnchor);
            EndAnchor = TransformBinding.Create(root, Span.EndAnchor);
        }
        (MinimumDistance, MaximumDistance, MaximumHeightDifference, Hang, ColliderOffset) = (Span.MinimumDistance, Span.MaximumDistance, Span.MaximumHeightDifference, Span.HangAmount, Span.ColliderOffset);
        BoxShape = Span.BoxShape;
        CustomSpan = Span.Appearance == JalletixVineAppearance.CustomSpan ? Span.SpanMesh : null;
        (ModelStart, ModelEnd, ModelUp, SpanVersion) = (Span.ModelStart, Span.ModelEnd, Span.ModelUp, Span.BundleSpanVersion);
        // Overrides any swing profile, so InitialState never marks a vine as running.
        Motion = JalletixPropMotion.NativeBridgeResponse;
        if (Swing && Swing.BridgeResponse == JalletixBridgeResponseProfile.Custom)
            CustomResponse = new PropBridgeResponse(Swing.WarningSeconds, Swing.WarningClip ? Swing.WarningClip : null, Swing.StartShakeDistance, Swing.StartShakeAmount, Swing.ClimbingShakeAmount, Swing.ClimbingShakeInterval);
    }

    internal string Id { get; }
    internal string StablePath { get; }
    internal bool Generated => BindingOwner.Generated;
    internal int CandidateIndex => BindingOwner.CandidateIndex;
    internal GameObject SourceRoot => BindingOwner.SourceRoot;
    internal Transform Source => Root.Source;
    internal Component SourceComponent { get; }

    /// <summary>
    /// Finds the component of the same authoring kind as the captured source, on the matching
    /// transform under the given runtime root.
    /// </summary>
    internal Component ResolveSource(Transform RuntimeRoot)
    {
        Transform runtimeRoot = Root.Resolve(RuntimeRoot);
        return SourceComponent switch { JalletixVineAuthoring => runtimeRoot.GetComponent<JalletixVineAuthoring>(),
            JalletixBreakablePropAuthoring => runtimeRoot.GetComponent<JalletixBreakablePropAuthoring>(),
            JalletixSwingingPropAuthoring => runtimeRoot.GetComponent<JalletixSwingingPropAuthoring>(),
            _ => throw new InvalidOperationException("Prop interaction source kind is unsupported.") };
    }

    /// <summary>
    /// RuntimeRoot may already be set by TryGetAdmittedGeneratedRoot when the final identity check
    /// fails, so callers should read it only on a true result.
    /// </summary>
    internal bool TryMatchGenerated(Component Source, out Transform RuntimeRoot)
    {
        RuntimeRoot = null;
        return Generated && BindingOwner.TryGetAdmittedGeneratedRoot(Source.transform, out RuntimeRoot) &&
            Root.Resolve(RuntimeRoot) == Source.transform;
    }

    /// <summary>
    /// Both budgets read 0 before ResolveNative runs or for non-vine props.
    /// </summary>
    internal int GeneratedTransformBudget => Native?.GeneratedTransforms ?? 0;
    internal int GeneratedColliderBudget => Native?.GeneratedColliders ?? 0;

    internal int RequiresVineMask => Vine switch
    {
        JalletixVineProfile.Vine => NativeVineRecipes.VineMask,
        JalletixVineProfile.HangingBridge => NativeVineRecipes.BridgeMask,
        null => 0,
        _ => throw new InvalidOperationException("Prepared vine profile is unsupported.")
    };

    /// <summary>
    /// Throws ArgumentException on the first component that fails value checks, or on an ID already
    /// used by an earlier contract.
    /// </summary>
    internal static PropInteractionContract[] CreateAll(Transform Template, BiomeId Biome, AuthoringCandidateGraph Graph)
    {
        List<(AuthoringBindingOwner Owner, string Path, MonoBehaviour Component)> Owners =
            AuthoringBindingOwner.GraphComponents<MonoBehaviour>(Template, Biome, Graph, "prop interaction");
        HashSet<Transform> Visited = new();
        HashSet<string> Ids = new(StringComparer.Ordinal);
        List<PropInteractionContract> Result = new();
        foreach ((AuthoringBindingOwner owner, string _, MonoBehaviour component) in Owners)
        {
            // Visited makes a transform carrying several authoring components produce one
            // contract, built on its first matching entry.
            if (component is not (JalletixBreakablePropAuthoring or JalletixSwingingPropAuthoring or JalletixVineAuthoring) || !Visited.Add(component.transform)) continue;
            Transform Owner = component.transform;
            JalletixBreakablePropAuthoring Break = Owner.GetComponent<JalletixBreakablePropAuthoring>();
            JalletixSwingingPropAuthoring Swing = Owner.GetComponent<JalletixSwingingPropAuthoring>();
            JalletixVineAuthoring Span = Owner.GetComponent<JalletixVineAuthoring>();
            // A null failure message means the combination of components passed the value checks.
            string Failure = JalletixPropInteractionValueContract.Failure(Owner, Break, Swing, Span);
            if (Failure is not null) throw new ArgumentException(Failure, nameof(Template));
            PropInteractionContract Candidate = new(owner, Owner, Break, Swing, Span);
            // IDs are compared ordinally, so IDs that differ only in letter case count as
            // distinct.
            if (!Ids.Add(Candidate.Id)) throw new ArgumentException("Prop interactions must have unique stable IDs.", nameof(Template));
            Result.Add(Candidate);
        }
        return Result.ToArray();
    }

    internal void Validate(Transform Template, AuthoringCandidateGraph Graph, BiomeId Biome) =>
        BindingOwner.Validate(Template, Graph, Root.Source, Biome, "prop interaction");

    internal void ResolveNative(NativeVineRecipes Recipes)
    {
        // Props without a vine profile keep a null recipe; for vines, a missing recipe throws
        // instead of leaving Native null.
        if (Vine is JalletixVineProfile profile)
            Native = Recipes.Require(profile) ?? throw new InvalidOperationException("The requested vine provider was not prepared.");
    }

    /// <summary>
    /// The parameter hides the field: a custom response wins, otherwise the response comes from the
    /// recipe the caller passes in.
    /// </summary>
    internal PropBridgeResponse BridgeResponse(NativeVineRecipes.Recipe Native) => CustomResponse ?? Native.BridgeResponse;

    /// <summary>
    /// The same seed always gives the same state. The draw order matters: the capacity draw comes
    /// first and happens only for NativeRandom bridges, and it shifts the value that NextDouble
    /// returns next.
    /// </summary>
    internal PropInteractionState InitialState(int Seed, double Clock)
    {
        System.Random Choice = new(Seed);
        // Next excludes its upper bound, so NativeMaximumPeople 5 gives 1 to 4 people. It throws
        // if NativeMaximumPeople is below 1.
        int MaximumSuspenders = Vine == JalletixVineProfile.HangingBridge && CapacityPolicy == JalletixBridgeCapacity.NativeRandom
            ? Choice.Next(1, NativeMaximumPeople) : Capacity;
        // Bridges get a random 2.5 to 7.5 seconds (for example NextDouble 0.5 gives 5.0); other
        // props use their authored overload time.
        float MotionSeconds = Vine == JalletixVineProfile.HangingBridge ? (float)(2.5 + Choice.NextDouble() * 5.0) : OverloadSeconds;
        return new PropInteractionState(
            InitiallyEnabled, PropBreakPhase.Intact, Clock, MotionSeconds, MaximumSuspenders,
            HasMotion && Motion != JalletixPropMotion.NativeBridgeResponse && InitiallyRunning,
            InitialPhase, Clock);
    }

    /// <summary>
    /// Every stored binding is resolved against RuntimeRoot; optional ones that were never bound
    /// pass null through to the runtime.
    /// </summary>
    internal PropInteractionRuntime Bind(Transform RuntimeRoot, BiomeId Biome, Action<PropInteractionState> Publish, Func<bool> IsAuthority, Func<bool> IsReady, Func<double> Clock,
        IReadOnlyList<TreePlatform> Platforms = null, Transform ConnectionScope = null)
    {
        Transform Owner = Root.Resolve(RuntimeRoot);
        Collider[] Resolved = new Collider[Supports.Length];
        for (int I = 0; I < Resolved.Length; I++) Resolved[I] = Supports[I].Resolve(RuntimeRoot, Biome, "prop support");
        return new(this, Owner, Intact?.Resolve(RuntimeRoot), Broken?.Resolve(RuntimeRoot), Pivot?.Resolve(RuntimeRoot),
            Resolved, Particles?.Resolve(RuntimeRoot, Biome, "break particles"), StartAnchor?.Resolve(RuntimeRoot), EndAnchor?.Resolve(RuntimeRoot),
            Native, Publish, IsAuthority, IsReady, Clock, Platforms, ConnectionScope);
    }

    /// <summary>
    /// Readers must consume fields in exactly this order, because optional parts are written as a
    /// presence flag followed by their data.
    /// </summary>
    internal void WriteManifest(BinaryWriter Writer)
    {
        Writer.Write("JALLETIX/PropInteraction/v2");
        Writer.Write(Id);
        Root.WriteManifest(Writer);
        Writer.Write(HasBreak);
        Writer.Write(InitiallyEnabled);
        Writer.Write((int)Trigger);
        Writer.Write(BreakHook);
        Writer.Write(StartedHook);
        Writer.Write(PausedHook);
        ManifestEncoding.WriteScalar(Writer, ImpactSpeed);
        Writer.Write(Capacity);
        ManifestEncoding.WriteScalar(Writer, OverloadSeconds);
        Writer.Write((int)CapacityPolicy);
        Writer.Write(NativeMaximumPeople);
        WriteOptional(Writer, Intact);
        WriteOptional(Writer, Broken);
        Writer.Write(Supports.Length);
        foreach (ComponentBinding<Collider> Binding in Supports) Binding.WriteManifest(Writer);
        Writer.Write(Particles is not null);
        Particles?.WriteManifest(Writer);
        BiomeAuthoringContract.WriteClip(Writer, BreakClip);
        Writer.Write(HasMotion);
        Writer.Write((int)Motion);
        Writer.Write(InitiallyRunning);
        WriteOptional(Writer, Pivot);
        ManifestEncoding.WriteVector(Writer, Axis);
        ManifestEncoding.WriteScalar(Writer, Center);
        ManifestEncoding.WriteScalar(Writer, Amplitude);
        ManifestEncoding.WriteScalar(Writer, Period);
        ManifestEncoding.WriteScalar(Writer, InitialPhase);
        // Non-vine props end after this flag, so none of the span fields below are written for
        // them.
        Writer.Write(Vine.HasValue);
        if (!Vine.HasValue) return;
        JalletixVineProfile ManifestedVine = Vine.GetValueOrDefault();
        Writer.Write((int)ManifestedVine);
        Writer.Write((int)Endpoints);
        WriteOptional(Writer, StartAnchor);
        WriteOptional(Writer, EndAnchor);
        // CustomResponse is a nullable value type, so its data follows only when the flag is true.
        Writer.Write(CustomResponse.HasValue);
        if (CustomResponse.HasValue) CustomResponse.Value.WriteManifest(Writer);
        ManifestEncoding.WriteScalar(Writer, MinimumDistance);
        ManifestEncoding.WriteScalar(Writer, MaximumDistance);
        ManifestEncoding.WriteScalar(Writer, MaximumHeightDifference);
        ManifestEncoding.WriteScalar(Writer, Hang);
        ManifestEncoding.WriteScalar(Writer, ColliderOffset);
        ManifestEncoding.WriteScalar(Writer, BoxShape.x);
        ManifestEncoding.WriteScalar(Writer, BoxShape.y);
        // Uses Unity's object-to-bool conversion, so a null or destroyed mesh is written as false
        // and its hash is skipped.
        Writer.Write((bool)CustomSpan);
        Writer.Write(SpanVersion);
        // The mesh is recorded as a hash of its serialized content, not by reference.
        if (CustomSpan) Writer.Write(VisualFingerprintWriter.HashSerializedObject(CustomSpan, "JALLETIX/CustomSpan/v1"));
        ManifestEncoding.WriteVector(Writer, ModelStart);
        ManifestEncoding.WriteVector(Writer, ModelEnd);
        ManifestEncoding.WriteVector(Writer, ModelUp);
    }

    /// <summary>
    /// Writes a presence flag, followed by the binding's own manifest when the binding exists.
    /// </summary>
    private static void WriteOptional(BinaryWriter Writer, TransformBinding Value) { Writer.Write(Value is not null); Value?.WriteManifest(Writer); }
}
