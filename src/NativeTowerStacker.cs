/*
 * Replaces the game's TowerStacker Execute and ExecuteImmediately through Harmony prefixes, but
 * only while a generation scope is active and the stacker lies under one of that scope's feature
 * roots; otherwise the original methods run. Constructing a Generation registers a Tower for every
 * TowerStacker under the roots, and EnterGeneration installs the single static ActiveScope that
 * the prefixes consult. Each Tower moves from Empty through Started to Completed, or stays
 * Retained when its stack already held a full tower, and it rejects output outside its root or a
 * plan that changed. Regenerate instantiates the layers and runs their LevelGenStep children,
 * calling the scope's RequireCurrent between steps so that cancellation or a stale generation
 * stops it. The scope must be disposed before another generation can enter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Peak;
using UnityEngine;

namespace JALLETIX.Library;

internal static class NativeTowerStacker
{
    /// <summary>
    /// Only one scope can be active at a time. EnterGeneration sets it and GenerationScope.Dispose
    /// clears it, and while it is null both prefixes fall through to the original methods.
    /// </summary>
    private static GenerationScope? ActiveScope;

    internal sealed class Generation
    {
        /// <summary>
        /// Keyed by stacker instance, so a stacker found under two roots fails TryAdd and throws
        /// here rather than being generated twice.
        /// </summary>
        private readonly Dictionary<TowerStacker, Tower> Towers = [];

        internal Generation(NativeFeatureGeneration.FeatureRoots Roots)
        {
            // Passing true to GetComponentsInChildren includes inactive objects, so disabled
            // stackers are registered too. Each Tower constructor validates its stacker's inputs
            // and any existing output, so a bad stacker throws here, before generation starts.
            foreach (var Root in Roots)
                foreach (var Stacker in Root.GetComponentsInChildren<TowerStacker>(true))
                {
                    if (!Stacker)
                        throw new InvalidOperationException("A TowerStacker component is missing.");
                    if (!Towers.TryAdd(Stacker, new Tower(Stacker, Root)))
                        throw new InvalidOperationException("A TowerStacker belongs to multiple feature roots.");
                }
        }

        internal bool RequiresGeneration(TowerStacker Stacker)
        {
            return Require(Stacker).RequiresGeneration;
        }

        /// <summary>
        /// Returns an iterator instead of doing the work. A tower that already holds a full
        /// retained stack is revalidated and gets an empty iterator, which makes Execute a no-op.
        /// Any other tower gets Regenerate, and because Regenerate is an iterator, nothing in it
        /// runs until the first MoveNext.
        /// </summary>
        internal IEnumerator CreateExecution(TowerStacker Stacker, bool Immediate, Action RequireCurrent)
        {
            var ProductionTower = Require(Stacker);
            if (ProductionTower.RequiresGeneration)
                return Regenerate(ProductionTower, RequireCurrent, Immediate);
            ProductionTower.ValidateCompleted();
            return Retain();
        }

        /// <summary>
        /// A stacker that was not registered when this Generation was constructed, such as one
        /// added under a root later, throws here instead of falling back to the original method.
        /// </summary>
        private Tower Require(TowerStacker Stacker)
        {
            if (!Towers.TryGetValue(Stacker, out var Tower))
                throw new InvalidOperationException("A foreign TowerStacker entered native feature generation.");
            return Tower;
        }

        internal void ValidateCompleted()
        {
            foreach (var Tower in Towers.Values)
                Tower.ValidateCompleted();
        }

        /// <summary>
        /// Every tower is attempted even after an earlier one fails. A single failure is passed to
        /// ExceptionPropagation.Throw, and several failures are wrapped in one AggregateException.
        /// </summary>
        internal void ClearGenerated()
        {
            var Errors = new List<Exception>();
            foreach (var Tower in Towers.Values)
                try
                {
                    Tower.ClearGenerated();
                }
                catch (Exception Error)
                {
                    Errors.Add(Error);
                }

            if (Errors.Count == 1)
                ExceptionPropagation.Throw(Errors[0]);
            if (Errors.Count != 0)
                throw new AggregateException("TowerStacker output cleanup failed.", Errors);
        }
    }

    private sealed class GenerationScope(Generation Generation, NativeFeatureGeneration.FeatureRoots Roots,
                                         Func<bool> IsCancellationRequested, Action RequireGenerationCurrent) : IDisposable
    {
        internal Generation Generation { get; } = Generation;

        /// <summary>
        /// True when DeepestRoot finds any root above the candidate; the matched root itself is
        /// discarded.
        /// </summary>
        internal bool Owns(Transform Candidate)
        {
            return Roots.DeepestRoot(Candidate, out _) != null;
        }

        /// <summary>
        /// Runs the generation's own currency check first, then turns a cancellation request into
        /// the exception from MapRun.FeatureWriter.Cancelled, so either condition aborts the
        /// running iterator at its next check.
        /// </summary>
        internal void RequireCurrent()
        {
            RequireGenerationCurrent();
            if (IsCancellationRequested())
                throw MapRun.FeatureWriter.Cancelled();
        }

        /// <summary>
        /// Disposing again after ActiveScope was cleared returns quietly. Disposing while a
        /// different scope is active throws and leaves that scope in place.
        /// </summary>
        public void Dispose()
        {
            if (ActiveScope == null)
                return;
            if (ActiveScope != this)
                throw new InvalidOperationException("Native TowerStacker generation lost its active scope during cleanup.");
            ActiveScope = null;
        }
    }

    /// <summary>
    /// Nested or overlapping entry is rejected. The returned IDisposable must be disposed before a
    /// later generation can enter.
    /// </summary>
    internal static IDisposable EnterGeneration(Generation Generation, NativeFeatureGeneration.FeatureRoots Roots,
                                                Func<bool> IsCancellationRequested, Action RequireCurrentGeneration)
    {
        if (ActiveScope != null)
            throw new InvalidOperationException("Native TowerStacker generation was entered more than once.");
        var Scope = new GenerationScope(Generation, Roots, IsCancellationRequested, RequireCurrentGeneration);
        ActiveScope = Scope;
        return Scope;
    }

    /// <summary>
    /// Returns false with a null Execution when no scope is active or the stacker is outside the
    /// scope's roots, which tells the prefixes to let the original method run. RequireCurrent runs
    /// before the iterator is built, so an already cancelled generation throws at the call itself.
    /// </summary>
    private static bool TryCreateExecution(TowerStacker Stacker, bool Immediate, out GenerationScope? Scope,
                                           out IEnumerator? Execution)
    {
        Scope = ActiveScope;
        Execution = null;
        if (Scope == null || !Scope.Owns(Stacker.transform))
            return false;
        Scope.RequireCurrent();
        Execution = Scope.Generation.CreateExecution(Stacker, Immediate, Scope.RequireCurrent);
        return true;
    }

    [HarmonyPatch(typeof(TowerStacker), "Execute")]
    private static class ExecutePatch
    {
        /// <summary>
        /// Returning false skips the original Execute, and the replacement iterator reaches the
        /// caller through __result, so the caller drives it frame by frame.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(TowerStacker __instance, ref IEnumerator __result)
        {
            if (!TryCreateExecution(__instance, false, out _, out var Execution))
                return true;
            __result = Execution!;
            return false;
        }
    }

    [HarmonyPatch(typeof(TowerStacker), "ExecuteImmediately")]
    private static class ExecuteImmediatelyPatch
    {
        /// <summary>
        /// ExecuteImmediately returns nothing, so the iterator is driven to the end here, with the
        /// scope checked after each step. The finally disposes it, so Regenerate's own finally
        /// blocks release reservations if an exception stops it early.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(TowerStacker __instance)
        {
            if (!TryCreateExecution(__instance, true, out var Scope, out var Execution))
                return true;
            try
            {
                while (Execution!.MoveNext())
                    Scope!.RequireCurrent();
            }
            finally
            {
                (Execution as IDisposable)?.Dispose();
            }

            return false;
        }
    }

    /// <summary>
    /// Snapshot of a stacker's plan (parts, height, direction, offset) taken at construction.
    /// ValidateInputs later compares it with the live component, so a plan changed between
    /// discovery and execution throws.
    /// </summary>
    private sealed class Tower
    {
        internal TowerStacker Stacker { get; }

        private readonly Transform Root;
        private readonly GameObject[] Parts;
        private readonly List<GameObject> Stack;
        private readonly int StackHeight;
        private readonly Vector3 Direction;
        private readonly float Offset;
        private OutputState State;

        internal Tower(TowerStacker StackerValue, Transform RootValue)
        {
            Stacker = StackerValue;
            Root = RootValue;
            // ToArray copies the catalog, so the shuffle in Start permutes this copy and leaves
            // the stacker's own parts list untouched.
            Parts = RequireParts(StackerValue).ToArray();
            Stack = StackerValue.stack
                ?? throw new InvalidOperationException("A TowerStacker stack is null.");
            StackHeight = StackerValue.stackHeight;
            Direction = StackerValue.direction;
            Offset = StackerValue.offset;

            // A stack already at full height, for example 5 of 5 layers, is checked and kept as
            // Retained. A partial stack such as 2 of 5 throws, and an empty stack means fresh
            // generation. A zero-height stacker with an empty stack also counts as full, so it is
            // retained and never generated.
            if (Stack.Count == StackHeight)
            {
                ValidateOutput(Stack);
                State = OutputState.Retained;
                return;
            }

            if (Stack.Count != 0)
                throw new InvalidOperationException($"A TowerStacker contains {Stack.Count} of {StackHeight} layers.");
            State = OutputState.Empty;
        }

        internal bool RequiresGeneration => State != OutputState.Retained;
        internal IReadOnlyList<GameObject> PartPlan => Parts;
        internal int Height => StackHeight;
        internal Vector3 LayerDirection => Direction;
        internal float LayerOffset => Offset;

        /// <summary>
        /// Revalidates the plan against the live stacker, then shuffles the copied parts with
        /// Fisher–Yates using Unity's random state. With 3 parts, index 2 swaps with a random slot
        /// in 0..2, then index 1 swaps with a random slot in 0..1, since the integer Range excludes
        /// its upper bound.
        /// </summary>
        internal void Start()
        {
            if (State != OutputState.Empty)
                throw new InvalidOperationException("A TowerStacker generation started more than once.");
            ValidateInputs();
            if (Stack.Count != 0)
                throw new InvalidOperationException("A TowerStacker gained foreign output before generation.");

            for (var Index = Parts.Length - 1; Index > 0; Index--)
            {
                var Swap = UnityEngine.Random.Range(0, Index + 1);
                (Parts[Index], Parts[Swap]) = (Parts[Swap], Parts[Index]);
            }

            State = OutputState.Started;
        }

        /// <summary>
        /// Accepted only between Start and Complete, and only for objects inside this tower's
        /// feature root. Add writes into the captured list, which is the stacker's own stack.
        /// </summary>
        internal void Add(GameObject Output)
        {
            if (State != OutputState.Started)
                throw new InvalidOperationException("TowerStacker output arrived outside generation.");
            if (!Output || !TransformOwnership.Contains(Root, Output.transform))
                throw new InvalidOperationException("TowerStacker output lies outside its feature root.");

            Stack.Add(Output);
        }

        internal void Complete()
        {
            if (State != OutputState.Started)
                throw new InvalidOperationException("A TowerStacker completed without an active generation.");

            State = OutputState.Completed;
        }

        /// <summary>
        /// A Started tower throws here because its iterator never reached Complete. An Empty tower
        /// was never executed but must still be empty. Retained and Completed towers must hold
        /// exactly StackHeight owned, distinct layers.
        /// </summary>
        internal void ValidateCompleted()
        {
            switch (State)
            {
                case OutputState.Empty:
                    RequireExecutionOwner();
                    if (Stack.Count != 0)
                        throw new InvalidOperationException("An inactive TowerStacker gained foreign output.");
                    break;
                case OutputState.Retained:
                    RequireExecutionOwner();
                    ValidateOutput(Stack);
                    break;
                case OutputState.Started:
                    throw new InvalidOperationException("A TowerStacker generation did not complete.");
                case OutputState.Completed:
                    RequireExecutionOwner();
                    ValidateOutput(Stack);
                    break;
            }
        }

        /// <summary>
        /// Retained and Empty towers are skipped, so stacks that existed before generation survive
        /// cleanup. Started and Completed towers are checked for ownership without a height check,
        /// so a partly built tower can still be cleared. After Stacker.Clear the tower is back to
        /// Empty and can be started again.
        /// </summary>
        internal void ClearGenerated()
        {
            if (State is OutputState.Retained or OutputState.Empty)
                return;
            RequireExecutionOwner();
            ValidateOwnedOutput(Stack);
            Stacker.Clear();
            State = OutputState.Empty;
        }

        /// <summary>
        /// Also requires stacker.stack to still be the exact list captured at construction, since
        /// every Add writes into that captured list.
        /// </summary>
        internal void RequireExecutionOwner()
        {
            if (!Stacker || !Root || !TransformOwnership.Contains(Root, Stacker.transform))
                throw new InvalidOperationException("A TowerStacker left its feature root.");
            if (!ReferenceEquals(Stacker.stack, Stack))
                throw new InvalidOperationException("A TowerStacker changed its output owner.");
        }

        private void ValidateInputs()
        {
            RequireExecutionOwner();
            var Current = Stacker.parts ?? throw new InvalidOperationException("A TowerStacker parts catalog is null.");
            // Equals compares Vector3 and float exactly, whereas Unity's Vector3 == allows a small
            // tolerance. Any difference from the snapshot, or a non-finite position, direction or
            // offset, throws.
            if (Stacker.stackHeight != StackHeight
                || !Stacker.direction.Equals(Direction)
                || !Stacker.offset.Equals(Offset)
                || !UnityValueContract.Finite(Stacker.transform.position)
                || !UnityValueContract.Finite(Stacker.direction)
                || !float.IsFinite(Stacker.offset)
                || Current.Count != Parts.Length)
                throw new InvalidOperationException("A TowerStacker generation plan changed before execution.");
            for (var Index = 0; Index < Parts.Length; Index++)
                if (!ReferenceEquals(Current[Index], Parts[Index]))
                    throw new InvalidOperationException($"A TowerStacker part at index {Index} changed before execution.");
        }

        /// <summary>
        /// Used for Retained and Completed towers, where the layer count must match StackHeight
        /// exactly.
        /// </summary>
        private void ValidateOutput(IReadOnlyList<GameObject> Output)
        {
            if (Output.Count != StackHeight)
                throw new InvalidOperationException($"A TowerStacker generated {Output.Count} of {StackHeight} layers.");
            ValidateOwnedOutput(Output);
        }

        /// <summary>
        /// Instance IDs catch the same GameObject appearing twice. The count is deliberately not
        /// checked here, so partial output can be validated before it is cleared.
        /// </summary>
        private void ValidateOwnedOutput(IReadOnlyList<GameObject> Output)
        {
            HashSet<int> Identities = [];
            for (var Index = 0; Index < Output.Count; Index++)
            {
                var Layer = Output[Index];
                if (!Layer || !TransformOwnership.Contains(Root, Layer.transform))
                    throw new InvalidOperationException($"TowerStacker layer {Index} lies outside its feature root.");
                if (!Identities.Add(Layer.GetInstanceID()))
                    throw new InvalidOperationException("A TowerStacker contains duplicate output.");
            }
        }

        /// <summary>
        /// Runs from the Tower constructor. Zero height may come with an empty catalog, and a
        /// negative height throws. A part containing a TowerStacker is rejected, because each copy
        /// would hold a stacker the Generation never registered.
        /// </summary>
        private static List<GameObject> RequireParts(TowerStacker Stacker)
        {
            if (Stacker.stackHeight < 0)
                throw new InvalidOperationException("A TowerStacker stackHeight is negative.");
            if (!UnityValueContract.Finite(Stacker.transform.position) || !UnityValueContract.Finite(Stacker.direction)
                                                                       || !float.IsFinite(Stacker.offset))
                throw new InvalidOperationException("A TowerStacker generation input is not finite.");
            var Parts = Stacker.parts ?? throw new InvalidOperationException("A TowerStacker parts catalog is null.");
            if (Stacker.stackHeight > 0 && Parts.Count == 0)
                throw new InvalidOperationException("A TowerStacker with layers has no parts.");
            for (var Index = 0; Index < Parts.Count; Index++)
            {
                var Part = Parts[Index];
                if (!Part)
                    throw new InvalidOperationException($"A TowerStacker part at index {Index} is missing.");
                if (Part.GetComponentInChildren<TowerStacker>(true))
                    throw new InvalidOperationException($"A TowerStacker part at index {Index} contains a nested TowerStacker.");
            }

            return Parts;
        }
    }

    /// <summary>
    /// Empty iterator that finishes on its first MoveNext; retained towers get it from
    /// CreateExecution.
    /// </summary>
    private static IEnumerator Retain()
    {
        yield break;
    }

    private static IEnumerator Regenerate(Tower Tower, Action RequireCurrent, bool Immediate)
    {
        // Combines the scope check with the tower's ownership check. It runs before and after
        // every yield and around each layer.
        var RequireTowerCurrent = () =>
        {
            RequireCurrent();
            Tower.RequireExecutionOwner();
        };

        RequireCurrent();
        Tower.Start();
        var Stacker = Tower.Stacker;

        for (var I = 0; I < Tower.Height; I++)
        {
            RequireTowerCurrent();
            // Parts repeat by modulo: with 3 shuffled parts and height 5, the layers use parts 0,
            // 1, 2, 0, 1. The loop body only runs when Height is above 0, and RequireParts then
            // guarantees a non-empty catalog, so the modulo never divides by zero.
            var Original = Tower.PartPlan[I % Tower.PartPlan.Count];
            var Reservation = NativeFeatureGeneration.BeginNativeSpawn(Original, true);
            try
            {
                var Output = UnityEngine.Object.Instantiate(Original,
                                                            Stacker.transform.position +
                                                            Tower.LayerDirection * Tower.LayerOffset * I,
                                                            Stacker.transform.rotation *
                                                            Original.transform.localRotation *
                                                            Quaternion.AngleAxis(
                                                                                 UnityEngine.Random.value * 360.0f,
                                                                                 Vector3.up),
                                                            Stacker.transform);
                if (!Output)
                    throw new InvalidOperationException($"TowerStacker layer {I} could not be instantiated.");
                // Until Tower.Add accepts the object, a failure destroys the fresh instance. Once
                // added, it belongs to the stack and is left for ClearGenerated to remove.
                var Retained = false;
                try
                {
                    RequireTowerCurrent();
                    Reservation?.Complete(Output);
                    PhotonCloneIdentity.Reset(Output);
                    Tower.Add(Output);
                    Retained = true;

                    // The include-inactive flag is not passed here, so only steps on active
                    // objects run.
                    foreach (var Step in Output.GetComponentsInChildren<LevelGenStep>())
                    {
                        if (!Step)
                            continue;
                        RequireTowerCurrent();
                        // The deferred path yields once for each MoveNext of the step, checking
                        // currency on both sides of the yield so a cancellation during the wait is
                        // caught on resume. The immediate path runs each step synchronously.
                        if (!Immediate)
                        {
                            var Steps = Step.Execute() ??
                                        throw new InvalidOperationException(
                                            $"TowerStacker layer {I} step {Step.GetType().FullName} returned no iterator.");
                            try
                            {
                                while (Steps.MoveNext())
                                {
                                    RequireTowerCurrent();
                                    yield return null;
                                    RequireTowerCurrent();
                                }
                            }
                            finally
                            {
                                (Steps as IDisposable)?.Dispose();
                            }
                        }
                        else
                        {
                            Step.ExecuteImmediately();
                        }
                    }
                }
                finally
                {
                    if (!Retained && Output)
                        NativeFeatureGeneration.DestroyNativeOutput(Output);
                }

                // One more yield after each layer, so a caller of Execute sees at least one frame
                // per layer.
                yield return null;
            }
            finally
            {
                (Reservation as IDisposable)?.Dispose();
            }
        }

        // Complete is reached only after every layer succeeds. If an exception escapes, the tower
        // stays Started, and ValidateCompleted then reports the generation as incomplete.
        RequireTowerCurrent();
        Tower.Complete();
    }

    /// <summary>
    /// Retained marks full output that existed before generation and is never cleared here. Empty,
    /// Started and Completed track a generated tower, and ClearGenerated returns Started or
    /// Completed to Empty.
    /// </summary>
    private enum OutputState
    {
        Retained,
        Empty,
        Started,
        Completed
    }
}
