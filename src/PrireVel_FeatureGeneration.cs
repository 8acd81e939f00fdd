/*
 * Holds final-root step sets inactive through native generation, then runs them from a finalizer
 * component placed on their feature root. FinalForceOccurrence passes stage, prepare, complete and
 * rollback calls to its FinalForceFeature entries, filtering by epoch where it takes one. Each
 * feature stages its FinalGenerationTargets inactive, decides selection from the active flags of
 * ancestors, prepares its ForceSpawnTargets, and gives the selected finals' entries to one
 * JalletixFinalGenerationDriver. The expected order is Stage, Prepare, the native
 * OnLevelGenFinished callback, then Complete; Rollback undoes in reverse order, keeps the first
 * exception and rethrows it only after every part has run.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALLETIX.Library
{
    // Final and force authoring execution.
    //
    // Inactive sealed final roots become active only inside PEAK's FloorRoot and
    // CampfireRoot finalizers; force executions are prepared with those roots, so
    // force steps run as part of the final-generation callback.

    internal sealed class FinalGenerationTarget
    {
        /// <summary>
        /// Sealed steps resolved for this root at construction; Prepare places the translated force
        /// steps after them before sorting.
        /// </summary>
        private readonly LevelGenStep[] sourceSteps;
        private readonly Peak.PropSpawner_AmuletStatues[] amulets;
        /// <summary>
        /// ValidateContract requires Root.activeSelf to equal this flag, so it passes while staged
        /// (false, inactive) or after the callback has activated a prepared root, and fails between
        /// Prepare and the callback.
        /// </summary>
        private bool prepared;
        /// <summary>
        /// Ordinal-sorted step keys, index-aligned with the prepared entry's Steps array; only
        /// written to the network identity while prepared.
        /// </summary>
        private string[] preparedStepKeys = Array.Empty<string>();

        internal FinalGenerationTarget(JALLETIXFinalGeneration markerValue, string key, LevelGenStep[] sourceSteps,
                                       Peak.PropSpawner_AmuletStatues[] amulets)
        {
            Marker = markerValue;
            Root = markerValue.gameObject;
            Key = key;
            this.sourceSteps = sourceSteps;
            this.amulets = amulets;
        }
        internal JALLETIXFinalGeneration Marker { get; }
        internal GameObject Root { get; }
        internal string Key { get; }
        internal int SourceStepCount => sourceSteps.Length;
        internal LevelGenStep SourceStepAt(int Index) => sourceSteps[Index];
        internal bool Prepared => prepared;

        internal void ValidateContract(GameObject ExpectedRoot, string ExpectedKey)
        {
            if (!Marker || !Root || !ReferenceEquals(Root, ExpectedRoot) || !string.Equals(Key, ExpectedKey,
                StringComparison.Ordinal) || Root.activeSelf != prepared)
                throw new InvalidOperationException(
                    "Final root '" + ExpectedKey + "' changed its resolved occurrence contract.");
        }

        /// <summary>
        /// Resets preparation and deactivates the root, which is the state Prepare demands before
        /// it will build an entry.
        /// </summary>
        internal void Stage()
        {
            prepared = false;
            preparedStepKeys = Array.Empty<string>();
            if (Root) Root.SetActive(false);
        }

        /// <summary>
        /// Builds the full step list, source steps first then translated ones: two source steps and
        /// one translated step give an array of three, and the live LevelGenStep count under Root
        /// must then also be three.
        /// </summary>
        internal FinalGenerationEntry Prepare(IReadOnlyList<LevelGenStep> translated)
        {
            if (!Root || Root.activeSelf)
                throw new InvalidOperationException("Final root '" + Key + "' was not held inactive before native generation.");
            var steps = new LevelGenStep[sourceSteps.Length + translated.Count];
            Array.Copy(sourceSteps, steps, sourceSteps.Length);
            for (var i = 0; i < translated.Count; i++) steps[sourceSteps.Length + i] = translated[i];
            // Passing Root as the held transform exempts the inactive root itself, so each step
            // only needs its own chain below the root to be active.
            foreach (var step in steps)
                if (!step || !TransformOwnership.Contains(Root.transform, step.transform) ||
                    !FinalForceAuthoringContract.ActiveBelow(step.transform, Root.transform, Root.transform))
                    throw new InvalidOperationException("Final root '" + Key + "' contains an inactive or escaped sealed step.");
            foreach (var step in sourceSteps) StepBinding.ValidateRuntime(step, Key);
            // includeInactive is true, so steps under inactive children are counted; equal length
            // plus membership means the live set matches the expected set exactly, and an extra
            // step makes the lengths differ.
            var live = Root.GetComponentsInChildren<LevelGenStep>(true);
            if (live.Length != steps.Length)
                throw new InvalidOperationException("Final root '" + Key + "' contains an unsealed LevelGenStep.");
            var expected = new HashSet<LevelGenStep>(steps);
            foreach (var step in live)
                if (!step || !expected.Contains(step))
                    throw new InvalidOperationException("Final root '" + Key + "' changed its sealed LevelGenStep set.");
            preparedStepKeys = new string[steps.Length];
            for (var i = 0; i < steps.Length; i++)
                preparedStepKeys[i] = FinalForceAuthoringContract.Key(Root.transform, steps[i]);
            // Sorts steps in parallel with their keys, so the driver executes them in ordinal key
            // order rather than in source-then-translated order.
            Array.Sort(preparedStepKeys, steps, StringComparer.Ordinal);
            prepared = true;
            return new FinalGenerationEntry(Root, Key, steps, amulets);
        }

        /// <summary>
        /// Clears source steps in reverse order, skipping TowerStacker steps; a failing Clear does
        /// not stop the rest, the root is still deactivated and state reset, and the first
        /// exception is thrown at the end.
        /// </summary>
        internal void Rollback()
        {
            Exception failure = null;
            for (var i = sourceSteps.Length - 1; i >= 0; i--)
            {
                try { if (sourceSteps[i] && !(sourceSteps[i] is Peak.TowerStacker)) sourceSteps[i].Clear(); }
                catch (Exception exception) { if (failure == null) failure = exception; }
            }
            if (Root) Root.SetActive(false);
            prepared = false;
            preparedStepKeys = Array.Empty<string>();
            if (failure != null) ExceptionPropagation.Throw(failure);
        }

        /// <summary>
        /// Layout is key, prepared flag, then, only when prepared, the key count and each sorted
        /// step key.
        /// </summary>
        internal void WriteNetworkIdentity(GeneratedNetworkContract.ContractWriter Writer)
        {
            Writer.Write(Key);
            Writer.Write(prepared);
            if (!prepared) return;
            Writer.Write(preparedStepKeys.Length);
            foreach (var key in preparedStepKeys) Writer.Write(key);
        }
    }

    /// <summary>
    /// Carries a prepared root's step array, already sorted by key, and its amulet spawners to the
    /// driver.
    /// </summary>
    internal readonly struct FinalGenerationEntry
    {
        internal FinalGenerationEntry(GameObject root, string key, LevelGenStep[] steps, Peak.PropSpawner_AmuletStatues[] amulets)
        { Root = root; Key = key; Steps = steps; Amulets = amulets; }
        internal GameObject Root { get; }
        internal string Key { get; }
        internal LevelGenStep[] Steps { get; }
        internal Peak.PropSpawner_AmuletStatues[] Amulets { get; }
    }

/// <summary>Runs prepared final-root steps when PEAK finishes level generation.</summary>
[DisallowMultipleComponent]
internal sealed class JalletixFinalGenerationDriver : MonoBehaviour, ILevelGenFinalizer
{
    /// <summary>
    /// Set together by Prepare; completed starts false so the callback can run only once per
    /// prepared epoch.
    /// </summary>
    private FinalGenerationEntry[] entries = Array.Empty<FinalGenerationEntry>();
    private Transform owner;
    private long epoch;
    private bool prepared;
    private bool completed;

    /// <summary>
    /// The driver must sit on the feature root itself and receive at least one entry; calling again
    /// resets completed for the new epoch.
    /// </summary>
    internal void Prepare(Transform featureRoot, long runEpoch, FinalGenerationEntry[] ownedEntries)
    {
        if (!featureRoot || transform != featureRoot || ownedEntries.Length == 0)
            throw new InvalidOperationException("A final-generation driver received an invalid owned entry plan.");
        owner = featureRoot; epoch = runEpoch; entries = ownedEntries; prepared = true; completed = false;
    }

    /// <summary>
    /// Throws if not prepared, already completed, or the owner no longer belongs to the stored
    /// epoch. If an entry throws, completed stays false and VerifyCompleted later fails.
    /// </summary>
    public void OnLevelGenFinished()
    {
        if (!prepared || completed || !owner || !NativeFeatureGeneration.IsCurrent(owner, epoch))
            throw new InvalidOperationException("A final-generation callback was duplicate or outside its prepared epoch.");
        foreach (var entry in entries)
        {
            // Each root must still be inactive, as Prepare left it, when the callback starts.
            if (!entry.Root || entry.Root.activeSelf)
                throw new InvalidOperationException("Final root '" + entry.Key + "' changed before its callback.");
            entry.Root.SetActive(true);
            // Unity's Physics.SyncTransforms pushes pending transform changes to the physics
            // scene, so steps executed next see the root's newly active colliders.
            Physics.SyncTransforms();
            for (var i = 0; i < entry.Steps.Length; i++)
            {
                var step = entry.Steps[i];
                // The root is active now, so held is null and no ancestor is exempted from the
                // active check.
                if (!step || !TransformOwnership.Contains(entry.Root.transform, step.transform) ||
                    !FinalForceAuthoringContract.ActiveBelow(step.transform, entry.Root.transform, null))
                    throw new InvalidOperationException("Final root '" + entry.Key + "' changed step " + i + " before execution.");
                step.ExecuteImmediately();
                // Amulet spawners that are also steps of this entry, matched by reference, get
                // their own finish call right after executing.
                foreach (var amulet in entry.Amulets)
                    if (ReferenceEquals(amulet, step)) amulet.OnLevelGenFinished();
            }
            // A second sync makes objects moved or spawned by the steps visible to physics; it is
            // skipped when the entry had no steps.
            if (entry.Steps.Length > 0) Physics.SyncTransforms();
        }
        completed = true;
    }

    /// <summary>
    /// Confirms the same owner and epoch, a completed callback, and that every final root stayed
    /// active afterwards.
    /// </summary>
    internal void VerifyCompleted(Transform featureRoot, long runEpoch)
    {
        if (!prepared || !completed || owner != featureRoot || epoch != runEpoch ||
            !NativeFeatureGeneration.IsCurrent(featureRoot, runEpoch))
            throw new InvalidOperationException("PEAK did not complete the prepared final-generation callback exactly once.");
        foreach (var entry in entries)
            if (!entry.Root || !entry.Root.activeSelf)
                throw new InvalidOperationException("Final root '" + entry.Key + "' was not retained after finalization.");
    }

}

    /// <summary>
    /// Pairs a force execution with FinalIndex, the position of its owning final in the feature's
    /// finals array, or a negative value when the force sits directly under the feature root.
    /// </summary>
    internal sealed class ForceSpawnTarget
    {
        private readonly ForceSpawnExecution execution;

        internal ForceSpawnTarget(JALLETIXForceSpawner markerValue, string key, int finalIndexValue,
                                  NativeSpawnResolution resolution)
        {
            FinalIndex = finalIndexValue;
            execution = ForceSpawnExecution.Create(markerValue, key, resolution);
        }
        internal GameObject Root => execution.Root;
        internal int FinalIndex { get; }
        /// <summary>
        /// The index is checked before the execution's own contract.
        /// </summary>
        internal void ValidateContract(JALLETIXForceSpawner Marker, string Key, int ExpectedFinalIndex)
        {
            if (FinalIndex != ExpectedFinalIndex)
                throw new InvalidOperationException(
                    "Force marker '" + Key + "' changed its resolved final ownership.");
            execution.ValidateContract(Marker, Key);
        }
        internal void Prepare(bool Selected) => execution.Prepare(Selected);
        internal void Complete() => execution.Complete();
        internal void Rollback() => execution.Rollback();
        internal bool TryGetFinalStep(out LevelGenStep Step) => execution.TryGetFinalStep(out Step);
        internal void WriteNetworkIdentity(GeneratedNetworkContract.ContractWriter Writer) =>
            execution.WriteNetworkIdentity(Writer);
        internal static void ClearCaptures()
        {
            ForceSpawnExecution.ClearCaptures();
        }
    }

    internal sealed class FinalForceOccurrence
    {
        private readonly FinalForceFeature[] features;
        internal FinalForceOccurrence(FinalForceFeature[] features) { this.features = features; }
        internal int FeatureCount => features.Length;
        internal FinalForceFeature FeatureAt(int Index) => features[Index];

        /// <summary>
        /// The first feature whose root contains Source decides; a Source under no feature is never
        /// selected.
        /// </summary>
        internal bool IsSelected(Transform Source)
        {
            foreach (var candidate in features)
                if (TransformOwnership.Contains(candidate.Root, Source))
                    return candidate.IsSelected(Source);
            return false;
        }
        internal void Stage() { foreach (var feature in features) feature.Stage(); }
        /// <summary>
        /// Only features whose root is current for the epoch are staged, prepared or completed;
        /// Rollback and the parameterless Stage cover all of them.
        /// </summary>
        internal void Stage(long epoch)
        {
            foreach (var feature in features)
                if (NativeFeatureGeneration.IsCurrent(feature.Root, epoch)) feature.Stage();
        }
        internal void Prepare(long epoch)
        {
            foreach (var feature in features)
                if (NativeFeatureGeneration.IsCurrent(feature.Root, epoch)) feature.Prepare(epoch);
        }
        internal void Complete(long epoch)
        {
            foreach (var feature in features)
                if (NativeFeatureGeneration.IsCurrent(feature.Root, epoch)) feature.Complete(epoch);
        }
        /// <summary>
        /// Features roll back in reverse order; a failure does not stop the earlier ones, and the
        /// first exception is rethrown at the end.
        /// </summary>
        internal void Rollback()
        {
            Exception failure = null;
            for (var index = features.Length - 1; index >= 0; index--)
            {
                try { features[index].Rollback(); }
                catch (Exception exception) { if (failure == null) failure = exception; }
            }
            if (failure != null) ExceptionPropagation.Throw(failure);
        }
        internal void WriteNetworkIdentity(GeneratedNetworkContract.ContractWriter Writer)
        {
            Writer.Write(features.Length);
            foreach (var feature in features) feature.WriteNetworkIdentity(Writer);
        }
    }

    /// <summary>
    /// Index 0 is reported as FloorRoot in errors and any other index as CampfireRoot.
    /// </summary>
    internal sealed class FinalForceFeature
    {
        private readonly int index;
        private readonly FinalGenerationTarget[] finals;
        private readonly ForceSpawnTarget[] forces;
        private JalletixFinalGenerationDriver driver;

        internal FinalForceFeature(int index, Transform root, FinalGenerationTarget[] finals, ForceSpawnTarget[] forces)
        {
            this.index = index;
            Root = root;
            this.finals = finals;
            this.forces = forces;
        }
        internal Transform Root { get; }
        internal int Index => index;
        internal int FinalCount => finals.Length;
        internal int ForceCount => forces.Length;
        internal FinalGenerationTarget FinalAt(int Index) => finals[Index];
        internal ForceSpawnTarget ForceAt(int Index) => forces[Index];

        /// <summary>
        /// A source under a final root counts only if that final was prepared and the chain up to
        /// the feature root is active, with the final root exempt; other sources need a fully
        /// active chain.
        /// </summary>
        internal bool IsSelected(Transform Source)
        {
            foreach (var final in finals)
                if (TransformOwnership.Contains(final.Root.transform, Source))
                    return final.Prepared && Selected(Source, Root, final.Root.transform);
            return Selected(Source, Root, null);
        }

        internal void Stage() { foreach (var final in finals) final.Stage(); }

        internal void Prepare(long epoch)
        {
            if (!Root || !NativeFeatureGeneration.IsCurrent(Root, epoch))
                throw new InvalidOperationException("Final/force preparation occurred outside its native generation epoch.");
            // Staging first deactivates every final root, so selection below exempts each final
            // root from the active check it would now fail.
            Stage();
            var selected = new bool[finals.Length];
            for (var i = 0; i < finals.Length; i++) selected[i] = Selected(finals[i].Root.transform, Root, finals[i].Root.transform);
            foreach (var force in forces)
            {
                // A force with FinalIndex 1 is selected only when finals[1] was selected and its
                // own chain up to that final's root is active; a force whose final was not
                // selected is prepared with false.
                var holder = force.FinalIndex < 0 ? (Transform)null : finals[force.FinalIndex].Root.transform;
                var parentSelected = force.FinalIndex >= 0 && selected[force.FinalIndex];
                var forceSelected = force.FinalIndex < 0
                    ? Selected(force.Root.transform, Root, null)
                    : parentSelected && Selected(force.Root.transform, holder, holder);
                force.Prepare(forceSelected);
            }
            // Only selected finals produce entries; each takes the final steps of the selected
            // forces that point to it as its translated steps.
            var entries = new List<FinalGenerationEntry>();
            for (var i = 0; i < finals.Length; i++)
            {
                if (!selected[i]) continue;
                var steps = new List<LevelGenStep>();
                foreach (var force in forces)
                    if (force.FinalIndex == i && force.TryGetFinalStep(out var forceStep)) steps.Add(forceStep);
                entries.Add(finals[i].Prepare(steps));
            }
            // With nothing to run, any driver on the root is destroyed and no finalizer check is
            // made.
            if (entries.Count == 0) { RemoveDriver(); return; }
            // An existing single driver is reused, and one is added only when none exists.
            var drivers = Root.GetComponents<JalletixFinalGenerationDriver>();
            if (drivers.Length > 1)
                throw new InvalidOperationException("A feature root contains more than one JALLETIX final-generation driver.");
            driver = drivers.Length == 1 ? drivers[0] : Root.gameObject.AddComponent<JalletixFinalGenerationDriver>();
            if (!driver || driver.transform != Root)
                throw new InvalidOperationException("The JALLETIX final-generation driver was not installed directly on its feature root.");
            driver.Prepare(Root, epoch, entries.ToArray());
            // Exactly one finalizer below the feature root must be this driver.
            var localFinalizers = Root.GetComponentsInChildren<ILevelGenFinalizer>();
            var owned = 0;
            foreach (var Finalizer in localFinalizers) if (ReferenceEquals(Finalizer, driver)) owned++;
            if (owned != 1)
                throw new InvalidOperationException("Feature root " + (index == 0 ? "FloorRoot" : "CampfireRoot") +
                                                   " did not expose exactly one JALLETIX finalizer.");
        }

        /// <summary>
        /// The driver is verified only when one was installed; forces complete in either case.
        /// </summary>
        internal void Complete(long epoch)
        {
            if (driver) driver.VerifyCompleted(Root, epoch);
            foreach (var force in forces) force.Complete();
        }

        /// <summary>
        /// The driver is removed first so no callback can run on a half-undone state; forces then
        /// finals roll back in reverse, and Stage leaves every final root inactive again.
        /// </summary>
        internal void Rollback()
        {
            Exception failure = null;
            RemoveDriver();
            for (var index = forces.Length - 1; index >= 0; index--)
            {
                try { forces[index].Rollback(); }
                catch (Exception exception) { if (failure == null) failure = exception; }
            }
            for (var index = finals.Length - 1; index >= 0; index--)
            {
                try { finals[index].Rollback(); }
                catch (Exception exception) { if (failure == null) failure = exception; }
            }
            Stage();
            if (failure != null) ExceptionPropagation.Throw(failure);
        }

        /// <summary>
        /// Layout is the feature index, the final count and each final's identity, then the force
        /// count and each force's identity.
        /// </summary>
        internal void WriteNetworkIdentity(GeneratedNetworkContract.ContractWriter Writer)
        {
            Writer.Write(index);
            Writer.Write(finals.Length);
            foreach (var final in finals) final.WriteNetworkIdentity(Writer);
            Writer.Write(forces.Length);
            foreach (var force in forces) force.WriteNetworkIdentity(Writer);
        }

        /// <summary>
        /// Destroys the tracked driver and any other driver still on the root, so none is left
        /// after a rollback or an empty plan.
        /// </summary>
        private void RemoveDriver()
        {
            if (driver) UnityEngine.Object.DestroyImmediate(driver);
            driver = null;
            if (!Root) return;
            foreach (var Driver in Root.GetComponents<JalletixFinalGenerationDriver>())
                if (Driver) UnityEngine.Object.DestroyImmediate(Driver);
        }

        /// <summary>
        /// True when value is root or below it and every transform from value up to, but not
        /// including, root is activeSelf, except held; the root's own flag is never checked. With A
        /// under an inactive held B under R, A active gives true.
        /// </summary>
        private static bool Selected(Transform value, Transform root, Transform held)
        {
            if (!value || !root || (value != root && !value.IsChildOf(root))) return false;
            for (var current = value; current && current != root; current = current.parent)
                if (current != held && !current.gameObject.activeSelf) return false;
            return true;
        }
    }
}
