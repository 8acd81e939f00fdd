/*
 * Keeps the runtime surface texture bindings for one map run, and looks up, by reflection, the
 * MapHandler and MountainProgressHandler members that IL patches need.
 * SurfaceTextureInstances.Enroll binds an occurrence's fixed definitions once and then matches
 * generated authorings found under its root. Each binding is recorded with its runtimes, a
 * material back-mapping and the renderers it owns. Retire disposes the bindings under a removed
 * root, and Clear disposes every binding. MapTransitionAdapter resolves all its members once, in
 * its constructor, and fails on the first one missing. Its static helpers recognise load and
 * branch opcodes and locate branch targets in an instruction list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;

namespace JALLETIX.Library;

/// <summary>
/// Holds three views of the same bindings: Entries, Profiles and Renderers. Enroll adds to all
/// three, and Retire and Clear remove from all three.
/// </summary>
internal sealed class SurfaceTextureInstances
{
    /// <summary>
    /// Used only to ask HookedGeneration whether an unmatched authoring must have had a binding.
    /// </summary>
    private readonly MapRun Run;
    /// <summary>
    /// Dictionary.Add throws on a duplicate key, so each authoring may be bound only once until it
    /// is retired.
    /// </summary>
    private readonly Dictionary<JalletixSurfaceTextureAuthoring, SurfaceTextureRuntime[]> Entries = new();
    /// <summary>
    /// Maps each runtime material to the material of the definition that produced it, for
    /// CanonicalMaterial.
    /// </summary>
    private readonly Dictionary<Material, Material> Profiles = new();
    /// <summary>
    /// Union of every runtime's Target across Entries. Retire rebuilds it from the surviving
    /// entries.
    /// </summary>
    private readonly HashSet<Renderer> Renderers = new();
    /// <summary>
    /// Occurrences whose fixed, non-generated definitions are already bound. A repeated Enroll
    /// therefore skips them.
    /// </summary>
    private readonly HashSet<FeatureOccurrence> FixedOccurrences = new();

    internal SurfaceTextureInstances(MapRun Run)
    {
        this.Run = Run;
    }

    internal bool OwnsRenderer(Renderer Renderer)
    {
        return Renderers.Contains(Renderer);
    }

    /// <summary>
    /// Returns the authored definition material for a runtime material; any other material comes
    /// back unchanged.
    /// </summary>
    internal Material CanonicalMaterial(Material Material)
    {
        return Profiles.TryGetValue(Material, out Material profile) ? profile : Material;
    }

    /// <summary>
    /// Only the first slot with a CustomResolved segment is processed, because both returns below
    /// leave the method after handling that slot. A slot whose source has no catalog contract is an
    /// error, and a contract with no surface textures ends enrollment.
    /// </summary>
    internal void Enroll(FeatureOccurrence Occurrence)
    {
        foreach (MapSlot occupied in Occurrence.Slots)
        {
            ResolvedSegment resolved = occupied.CustomResolved;
            if (resolved == null)
                continue;
            if (!BiomeAuthoringCatalog.TryGet(occupied.Source.Id, out BiomeAuthoringContract contract))
                throw new InvalidOperationException("Custom occurrence lost its surface texture contract.");
            if (contract.SurfaceTextureContracts.Count == 0)
                return;

            Transform root = resolved.Root.Value;
            // HashSet.Add returns false for an occurrence already seen, so fixed bindings are
            // created at most once per occurrence.
            if (FixedOccurrences.Add(Occurrence))
            {
                foreach (SurfaceTextureAuthoringContract definition in contract.SurfaceTextureContracts)
                {
                    // Generated definitions are matched in the loop below, and fluid-source
                    // definitions are not bound here.
                    if (!definition.Generated && !definition.FluidSource)
                        Bind(definition, definition.Binding.Resolve(root, contract.Id, "surface textures"), root);
                }
            }

            // Passing true includes inactive children, so disabled authorings are matched as well.
            JalletixSurfaceTextureAuthoring[] authorings =
                root.GetComponentsInChildren<JalletixSurfaceTextureAuthoring>(true);
            foreach (JalletixSurfaceTextureAuthoring authoring in authorings)
            {
                // Skips authorings bound already, including ones just bound as fixed, and
                // generated fluid surfaces.
                if (Entries.ContainsKey(authoring) ||
                    authoring.Target == JalletixSurfaceTarget.GeneratedFluidSurface)
                    continue;

                bool matched = false;
                // The first generated definition whose TryMatchGenerated succeeds wins, and its
                // emitter becomes the instance transform.
                foreach (SurfaceTextureAuthoringContract definition in contract.SurfaceTextureContracts)
                {
                    Transform emitter;
                    if (!definition.Generated ||
                        !definition.TryMatchGenerated(authoring, contract.Id, out emitter))
                        continue;
                    Bind(definition, authoring, emitter);
                    matched = true;
                    break;
                }

                // An unmatched authoring is an error only when the outer hooked generation owns it
                // for this container. Otherwise it is left unbound.
                if (!matched && Run.HookedGeneration.OwnedByOuter(Occurrence.Container, authoring.transform))
                    throw new InvalidOperationException(
                        "Generated surface textures has no sealed candidate binding.");
            }
            return;

            // A local function that captures Occurrence and contract, so each binding uses this
            // occurrence's custom frame and contract id.
            void Bind(
                SurfaceTextureAuthoringContract Definition,
                JalletixSurfaceTextureAuthoring Source,
                Transform Instance)
            {
                SurfaceTextureRuntime[] runtimes = Definition.BindAuthored(
                    Instance,
                    Occurrence.RequireCustomFrame(contract.Id),
                    contract.Id);
                Entries.Add(Source, runtimes);
                foreach (SurfaceTextureRuntime runtime in runtimes)
                {
                    // The indexer overwrites, so if two definitions yield the same runtime
                    // material, the later definition's material wins.
                    Profiles[runtime.Material] = Definition.Material;
                    Renderers.Add(runtime.Target);
                }
            }
        }
    }

    /// <summary>
    /// Retires an entry when its authoring is destroyed (Unity's bool conversion is false) or lies
    /// under Root. Keys are collected first, because removing from a dictionary while enumerating
    /// it throws.
    /// </summary>
    internal void Retire(GameObject Root)
    {
        List<JalletixSurfaceTextureAuthoring> retired = null;
        foreach (KeyValuePair<JalletixSurfaceTextureAuthoring, SurfaceTextureRuntime[]> pair in Entries)
        {
            if (pair.Key && !TransformOwnership.Contains(Root.transform, pair.Key.transform))
                continue;
            foreach (SurfaceTextureRuntime runtime in pair.Value)
            {
                Profiles.Remove(runtime.Material);
                runtime.Dispose();
            }
            (retired ??= new()).Add(pair.Key);
        }
        if (retired == null)
            return;
        foreach (JalletixSurfaceTextureAuthoring authoring in retired)
            Entries.Remove(authoring);
        // The set is rebuilt instead of having entries removed, so a renderer shared with a
        // surviving entry stays. For example, if A under Root and B elsewhere both target R, R
        // remains through B.
        Renderers.Clear();
        foreach (SurfaceTextureRuntime[] runtimes in Entries.Values)
            foreach (SurfaceTextureRuntime runtime in runtimes)
                Renderers.Add(runtime.Target);
        // Forgets occurrences whose container is destroyed or under Root, so a later Enroll of
        // them binds their fixed definitions again.
        FixedOccurrences.RemoveWhere(delegate(FeatureOccurrence Occurrence)
        {
            return !Occurrence.Container ||
                TransformOwnership.Contains(Root.transform, Occurrence.Container);
        });
    }

    /// <summary>
    /// Disposes every runtime and empties all four collections, with no ownership test.
    /// </summary>
    internal void Clear()
    {
        foreach (SurfaceTextureRuntime[] runtimes in Entries.Values)
            foreach (SurfaceTextureRuntime runtime in runtimes)
                runtime.Dispose();
        Entries.Clear();
        Profiles.Clear();
        Renderers.Clear();
        FixedOccurrences.Clear();
    }
}

/// <summary>
/// Resolves compiler-sensitive MapHandler members once. Calls below depend on
/// PEAK's emitted nested iterator and must not be replaced with its C# source.
/// </summary>
internal sealed class MapTransitionAdapter
{
    /// <summary>
    /// Built on first use of the type. A missing member throws inside the static initialiser, which
    /// surfaces as a TypeInitializationException.
    /// </summary>
    internal static readonly MapTransitionAdapter Instance = new();

    internal MethodInfo GetCurrentSegment { get; }
    internal MethodInfo MapHandlerSingletonGetter { get; }
    internal MethodInfo PeakHandlerSingletonGetter { get; }
    internal MethodInfo SpawnerAddRange { get; }
    internal FieldInfo SegmentsField { get; }
    internal FieldInfo RespawnThePeakField { get; }
    internal MethodInfo SegmentParentGetter { get; }
    internal MethodInfo SegmentCampfireGetter { get; }
    internal FieldInfo WallNextField { get; }
    internal FieldInfo WallPreviousField { get; }
    internal MethodInfo GameObjectTransformGetter { get; }
    internal MethodInfo TransformParentGetter { get; }
    internal MethodInfo TransformPositionGetter { get; }
    internal MethodInfo ComponentGameObjectGetter { get; }
    internal MethodInfo GameObjectGetter { get; }
    internal MethodInfo GameObjectSetActive { get; }
    internal MethodInfo NativeActivateCurrentSegmentMethod { get; }
    internal MethodInfo TransitionFactory { get; }
    internal MethodInfo TransitionMoveNext { get; }
    internal MethodInfo TransitionTitleMoveNext { get; }
    internal MethodInfo SetSegmentComplete { get; }
    internal MethodInfo JumpToProgressSegment { get; }
    internal FieldInfo TransitionRequest { get; }

    /// <summary>
    /// Every lookup ends in ?? throw, so a member whose name or signature does not match stops
    /// construction instead of leaving a null.
    /// </summary>
    private MapTransitionAdapter()
    {
        GetCurrentSegment = AccessTools.DeclaredMethod(
            typeof(MapHandler), "GetCurrentSegment") ??
            throw new MissingMethodException(typeof(MapHandler).FullName, "GetCurrentSegment");
        MapHandlerSingletonGetter = AccessTools.PropertyGetter(
            typeof(Singleton<MapHandler>), "Instance") ??
            throw new MissingMethodException(typeof(Singleton<MapHandler>).FullName, "Instance.get");
        PeakHandlerSingletonGetter = AccessTools.PropertyGetter(
            typeof(Singleton<PeakHandler>), "Instance") ??
            throw new MissingMethodException(typeof(Singleton<PeakHandler>).FullName, "Instance.get");
        // The parameter array selects the AddRange overload that takes IEnumerable<ISpawner>.
        SpawnerAddRange = AccessTools.DeclaredMethod(
            typeof(List<ISpawner>), "AddRange", new[] { typeof(IEnumerable<ISpawner>) }) ??
            throw new MissingMethodException(typeof(List<ISpawner>).FullName, "AddRange");
        SegmentsField = AccessTools.DeclaredField(typeof(MapHandler), "segments") ??
            throw new MissingFieldException(typeof(MapHandler).FullName, "segments");
        RespawnThePeakField = AccessTools.DeclaredField(
            typeof(MapHandler), "respawnThePeak") ??
            throw new MissingFieldException(typeof(MapHandler).FullName, "respawnThePeak");
        SegmentParentGetter = AccessTools.PropertyGetter(typeof(MapHandler.MapSegment), "segmentParent") ??
            throw new MissingMethodException(typeof(MapHandler.MapSegment).FullName, "segmentParent.get");
        SegmentCampfireGetter = AccessTools.PropertyGetter(
            typeof(MapHandler.MapSegment), "segmentCampfire") ??
            throw new MissingMethodException(typeof(MapHandler.MapSegment).FullName, "segmentCampfire.get");
        WallNextField = AccessTools.DeclaredField(typeof(MapHandler.MapSegment), "wallNext") ??
            throw new MissingFieldException(typeof(MapHandler.MapSegment).FullName, "wallNext");
        WallPreviousField = AccessTools.DeclaredField(
            typeof(MapHandler.MapSegment), "wallPrevious") ??
            throw new MissingFieldException(typeof(MapHandler.MapSegment).FullName, "wallPrevious");
        GameObjectTransformGetter = AccessTools.PropertyGetter(typeof(GameObject), "transform") ??
            throw new MissingMethodException(typeof(GameObject).FullName, "transform.get");
        TransformParentGetter = AccessTools.PropertyGetter(typeof(Transform), "parent") ??
            throw new MissingMethodException(typeof(Transform).FullName, "parent.get");
        TransformPositionGetter = AccessTools.PropertyGetter(typeof(Transform), "position") ??
            throw new MissingMethodException(typeof(Transform).FullName, "position.get");
        ComponentGameObjectGetter = AccessTools.PropertyGetter(
            typeof(Component), "gameObject") ??
            throw new MissingMethodException(typeof(Component).FullName, "gameObject.get");
        GameObjectGetter = AccessTools.PropertyGetter(typeof(GameObject), "gameObject") ??
            throw new MissingMethodException(typeof(GameObject).FullName, "gameObject.get");
        GameObjectSetActive = AccessTools.DeclaredMethod(
            typeof(GameObject), "SetActive", new[] { typeof(bool) }) ??
            throw new MissingMethodException(typeof(GameObject).FullName, "SetActive");
        // Type.EmptyTypes selects the parameterless ActivateCurrentSegment.
        NativeActivateCurrentSegmentMethod = AccessTools.DeclaredMethod(
            typeof(MapHandler), "ActivateCurrentSegment", Type.EmptyTypes) ??
            throw new MissingMethodException(typeof(MapHandler).FullName, "ActivateCurrentSegment");
        SetSegmentComplete = AccessTools.DeclaredMethod(
            typeof(MountainProgressHandler), "SetSegmentComplete", new[] { typeof(int) }) ??
            throw new MissingMethodException(
                typeof(MountainProgressHandler).FullName,
                "SetSegmentComplete");
        JumpToProgressSegment = AccessTools.DeclaredMethod(
            typeof(MountainProgressHandler),
            "JumpToSegment",
            new[] { typeof(int), typeof(float) }) ??
            throw new MissingMethodException(typeof(MountainProgressHandler).FullName, "JumpToSegment");
        // Scans GoToSegment(Segment) for the single nested IEnumerator it calls. Its MoveNext is
        // stored, and its factory is returned through the out parameter.
        TransitionMoveNext = BindIterator(
            AccessTools.DeclaredMethod(
                typeof(MapHandler), "GoToSegment", new[] { typeof(Segment) }) ??
                throw new MissingMethodException(typeof(MapHandler).FullName, "GoToSegment"),
            typeof(MapHandler),
            out MethodInfo transitionFactory);
        TransitionFactory = transitionFactory;
        // Repeats the scan on that MoveNext to find the one nested iterator it calls in turn. That
        // iterator's factory is discarded.
        TransitionTitleMoveNext = BindIterator(
            TransitionMoveNext,
            typeof(MapHandler),
            out _);
        // Field "s" on the factory's declaring type must be typed Segment, otherwise construction
        // fails.
        TransitionRequest = AccessTools.DeclaredField(
            TransitionFactory.DeclaringType!, "s") ??
            throw new MissingFieldException(TransitionFactory.DeclaringType!.FullName!, "s");
        if (TransitionRequest.FieldType != typeof(Segment))
            throw new MissingFieldException(
                TransitionRequest.DeclaringType?.FullName + ".s must capture " +
                typeof(Segment).FullName + ".");
    }

    /// <summary>
    /// Reads the unpatched IL of Caller. It considers call and callvirt operands that return
    /// IEnumerator and are declared in a type nested directly in Owner. Exactly one such call is
    /// required: none throws MissingMethodException, and a second matching call throws
    /// AmbiguousMatchException, even when it targets the same method.
    /// </summary>
    internal static MethodInfo BindIterator(
        MethodInfo Caller,
        Type Owner,
        out MethodInfo Factory)
    {
        MethodInfo found = null;
        foreach (CodeInstruction instruction in
            PatchProcessor.GetOriginalInstructions(Caller))
        {
            if (instruction.opcode != System.Reflection.Emit.OpCodes.Call &&
                instruction.opcode != System.Reflection.Emit.OpCodes.Callvirt)
                continue;
            if (instruction.operand is not MethodInfo method ||
                method.ReturnType != typeof(IEnumerator) ||
                method.DeclaringType?.DeclaringType != Owner)
                continue;
            if (found != null)
                throw new AmbiguousMatchException(
                    Owner.FullName + "." + Caller.Name +
                    " calls multiple nested iterator factories.");
            found = method;
        }
        Factory = found ?? throw new MissingMethodException(
            Owner.FullName + "." + Caller.Name + " has no nested iterator factory.");
        // Returns the MoveNext of the iterator that the factory creates, or throws if AccessTools
        // cannot find it.
        return AccessTools.EnumeratorMoveNext(Factory) ??
            throw new MissingMethodException(
                Factory.DeclaringType?.FullName + "." + Factory.Name + " iterator was not found.");
    }

    /// <summary>
    /// Recognises only ldc.i4.0 and ldc.i4.1, returning false with Value false for any other
    /// opcode.
    /// </summary>
    internal static bool LoadsBoolean(CodeInstruction Instruction, out bool Value)
    {
        Value = false;
        if (Instruction.opcode == System.Reflection.Emit.OpCodes.Ldc_I4_0)
            return true;
        if (Instruction.opcode == System.Reflection.Emit.OpCodes.Ldc_I4_1)
        {
            Value = true;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Accepts the short forms for -1 through 8, ldc.i4 with an int operand, or ldc.i4.s with an
    /// sbyte operand. For example, Value 100 matches ldc.i4 100 or ldc.i4.s 100, but Value 200
    /// cannot match ldc.i4.s because sbyte stops at 127.
    /// </summary>
    internal static bool LoadsInt(CodeInstruction Instruction, int Value)
    {
        return (Value == -1 && Instruction.opcode == System.Reflection.Emit.OpCodes.Ldc_I4_M1) ||
            (Value == 0 && Instruction.opcode == System.Reflection.Emit.OpCodes.Ldc_I4_0) ||
            (Value == 1 && Instruction.opcode == System.Reflection.Emit.OpCodes.Ldc_I4_1) ||
            (Value == 2 && Instruction.opcode == System.Reflection.Emit.OpCodes.Ldc_I4_2) ||
            (Value == 3 && Instruction.opcode == System.Reflection.Emit.OpCodes.Ldc_I4_3) ||
            (Value == 4 && Instruction.opcode == System.Reflection.Emit.OpCodes.Ldc_I4_4) ||
            (Value == 5 && Instruction.opcode == System.Reflection.Emit.OpCodes.Ldc_I4_5) ||
            (Value == 6 && Instruction.opcode == System.Reflection.Emit.OpCodes.Ldc_I4_6) ||
            (Value == 7 && Instruction.opcode == System.Reflection.Emit.OpCodes.Ldc_I4_7) ||
            (Value == 8 && Instruction.opcode == System.Reflection.Emit.OpCodes.Ldc_I4_8) ||
            (Instruction.opcode == System.Reflection.Emit.OpCodes.Ldc_I4 &&
                Instruction.operand is int small && small == Value) ||
            (Instruction.opcode == System.Reflection.Emit.OpCodes.Ldc_I4_S &&
                Instruction.operand is sbyte tiny && tiny == Value);
    }
    /// <summary>
    /// Accepts both the long and the short form of the branch.
    /// </summary>
    internal static bool IsNotEqualBranch(System.Reflection.Emit.OpCode Opcode)
    {
        return Opcode == System.Reflection.Emit.OpCodes.Bne_Un ||
            Opcode == System.Reflection.Emit.OpCodes.Bne_Un_S;
    }
    internal static bool IsEqualBranch(System.Reflection.Emit.OpCode Opcode)
    {
        return Opcode == System.Reflection.Emit.OpCodes.Beq ||
            Opcode == System.Reflection.Emit.OpCodes.Beq_S;
    }
    /// <summary>
    /// Only the dedicated ldloc.1 opcode matches; ldloc.s or ldloc with operand 1 does not.
    /// </summary>
    internal static bool LoadsLocalOne(System.Reflection.Emit.OpCode Opcode)
    {
        return Opcode == System.Reflection.Emit.OpCodes.Ldloc_1;
    }
    /// <summary>
    /// Only the dedicated stloc.1 opcode matches; stloc.s 1 does not.
    /// </summary>
    internal static bool StoresLocalOne(System.Reflection.Emit.OpCode Opcode)
    {
        return Opcode == System.Reflection.Emit.OpCodes.Stloc_1;
    }
    /// <summary>
    /// Resolves an operand that is either a target instruction, compared by reference, or a Label
    /// carried by an instruction. It returns the first matching index, or -1 for no match or any
    /// other operand type.
    /// </summary>
    internal static int BranchTargetIndex(IReadOnlyList<CodeInstruction> Codes, object Operand)
    {
        if (Operand is CodeInstruction instruction)
            for (int i = 0; i < Codes.Count; i++)
                if (ReferenceEquals(Codes[i], instruction))
                    return i;
        if (Operand is System.Reflection.Emit.Label label)
            for (int i = 0; i < Codes.Count; i++)
                if (Codes[i].labels.Contains(label))
                    return i;
        return -1;
    }
}
