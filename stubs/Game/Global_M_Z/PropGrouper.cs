// Stands in for the game's class PropGrouper: runs the generation steps under it in order, over frames or at once, then lets its finalizers finish up.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public partial class PropGrouper : MonoBehaviour
{
    public enum PropGrouperTiming
    {
        Early,
        Normal,
        Late,
        After
    }

    public PropGrouperTiming timing = PropGrouperTiming.Normal;
    public float maxMillisecondsPerFrame = 8f;
    public bool logGeneration;
    public bool generating;
    public readonly Stopwatch frameTimer = new Stopwatch();
    public bool synchronous;

    // True once this frame's share of generation time is spent; the timer then starts over for the next frame.
    public bool ShouldWaitForFrame
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            if (synchronous || frameTimer.Elapsed.TotalMilliseconds < maxMillisecondsPerFrame)
                return false;
            frameTimer.Restart();
            return true;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearAll()
    {
        foreach (LevelGenStep step in GetComponentsInChildren<LevelGenStep>(true))
            step.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Awaitable RunAll(bool clearFirst, bool runSynchronously)
    {
        generating = true;
        synchronous = runSynchronously;
        frameTimer.Restart();
        string groupName = name;
        Transform root = transform;
        GameObject owner = gameObject;
        Stopwatch total = Stopwatch.StartNew();
        StringBuilder report = new StringBuilder();
        List<LevelGenStep> executed = new List<LevelGenStep>();
        List<LevelGenStep> skipped = new List<LevelGenStep>();
        Dictionary<LevelGenStep, double> stepTimes = new Dictionary<LevelGenStep, double>();
        HashSet<GameObject> childrenBefore = ChildObjects(root);
        List<string> slowSteps = new List<string>();
        List<string> executedNames = new List<string>();
        List<GameObject> stepObjects = new List<GameObject>();
        List<LevelGenStep> emptySteps = new List<LevelGenStep>();
        Dictionary<string, int> stepTypes = new Dictionary<string, int>();
        // The steps' earlier output is cleared before they run again.
        ClearAll();
        if (!runSynchronously)
            await Awaitable.NextFrameAsync();
        LevelGenStep[] steps = GetComponentsInChildren<LevelGenStep>();
        for (int i = 0; i < steps.Length; i++)
        {
            LevelGenStep step = steps[i];
            string stepName = step.name;
            Stopwatch stepTimer = Stopwatch.StartNew();
            if (!step.isActiveAndEnabled)
            {
                skipped.Add(step);
                continue;
            }
            if (runSynchronously)
            {
                step.ExecuteImmediately();
            }
            else
            {
                IEnumerator routine = step.Execute();
                if (!routine.MoveNext())
                    emptySteps.Add(step);
                else
                {
                    do
                    {
                        if (ShouldWaitForFrame)
                            await Awaitable.NextFrameAsync();
                    }
                    while (routine.MoveNext());
                }
            }
            executed.Add(step);
            executedNames.Add(stepName);
            stepObjects.Add(step.gameObject);
            string typeName = step.GetType().Name;
            stepTypes[typeName] = stepTypes.TryGetValue(typeName, out int typeCount) ? typeCount + 1 : 1;
            stepTimes[step] = stepTimer.Elapsed.TotalMilliseconds;
            if (stepTimer.Elapsed.TotalMilliseconds > 100.0)
                slowSteps.Add(stepName);
            if (ShouldWaitForFrame)
                await Awaitable.NextFrameAsync();
        }
        await FinishGeneration();
        generating = false;
        if (!logGeneration || owner == null)
            return;
        HashSet<GameObject> childrenAfter = ChildObjects(root);
        report.Append(groupName).Append(": ").Append(executed.Count).Append(" steps run, ").Append(skipped.Count)
            .Append(" skipped, ").Append(childrenAfter.Count - childrenBefore.Count).Append(" objects added in ")
            .Append(total.Elapsed.TotalMilliseconds.ToString("0")).Append(" ms");
        if (slowSteps.Count > 0)
            report.Append("; slow: ").Append(string.Join(", ", slowSteps));
        report.Append("; order: ").Append(string.Join(", ", executedNames)).Append("; on ").Append(stepObjects.Count)
            .Append(" objects; ").Append(emptySteps.Count).Append(" had nothing to do");
        foreach (KeyValuePair<string, int> type in stepTypes)
            report.Append("; ").Append(type.Key).Append(" x").Append(type.Value);
        foreach (KeyValuePair<LevelGenStep, double> time in stepTimes)
            report.Append("\n  ").Append(time.Key.name).Append(' ').Append(time.Value.ToString("0.0"));
        UnityEngine.Debug.Log(report.ToString());

        // Every finalizer under the grouper hears that generation is over, a few per frame, then physics catches up.
        async Awaitable FinishGeneration()
        {
            if (!runSynchronously)
                await Awaitable.NextFrameAsync();
            ILevelGenFinalizer[] finalizers = GetComponentsInChildren<ILevelGenFinalizer>();
            string finishName = name;
            GameObject finishOwner = gameObject;
            Transform finishRoot = transform;
            Stopwatch finishTimer = Stopwatch.StartNew();
            List<ILevelGenFinalizer> finished = new List<ILevelGenFinalizer>();
            List<string> finishedNames = new List<string>();
            List<ILevelGenFinalizer> missing = new List<ILevelGenFinalizer>();
            Dictionary<string, double> finishTimes = new Dictionary<string, double>();
            HashSet<Transform> touched = new HashSet<Transform>();
            StringBuilder finishReport = new StringBuilder();
            List<Component> finishedComponents = new List<Component>();
            List<string> missingNames = new List<string>();
            HashSet<string> finalizerTypes = new HashSet<string>();
            List<double> finalizerDurations = new List<double>();
            Dictionary<Transform, int> finalizersPerParent = new Dictionary<Transform, int>();
            for (int i = 0; i < finalizers.Length; i++)
            {
                ILevelGenFinalizer finalizer = finalizers[i];
                Component finalizerComponent = finalizer as Component;
                string finalizerName = finalizerComponent != null ? finalizerComponent.name : finalizer.GetType().Name;
                Stopwatch finalizerTimer = Stopwatch.StartNew();
                if (finalizerComponent == null)
                {
                    missing.Add(finalizer);
                    missingNames.Add(finalizerName);
                    continue;
                }
                finalizer.OnLevelGenFinished();
                if (ShouldWaitForFrame)
                    await Awaitable.NextFrameAsync();
                finished.Add(finalizer);
                finishedNames.Add(finalizerName);
                touched.Add(finalizerComponent.transform);
                finishedComponents.Add(finalizerComponent);
                finalizerTypes.Add(finalizer.GetType().Name);
                finalizerDurations.Add(finalizerTimer.Elapsed.TotalMilliseconds);
                Transform parent = finalizerComponent.transform.parent;
                if (parent != null)
                    finalizersPerParent[parent] = finalizersPerParent.TryGetValue(parent, out int parentCount) ? parentCount + 1 : 1;
                finishTimes[finalizerName] = finalizerTimer.Elapsed.TotalMilliseconds;
            }
            if (!runSynchronously)
                await Awaitable.NextFrameAsync();
            Physics.SyncTransforms();
            if (!runSynchronously)
                await Awaitable.NextFrameAsync();
            if (ShouldWaitForFrame)
                await Awaitable.NextFrameAsync();
            if (!logGeneration || finishOwner == null)
                return;
            finishReport.Append(finishName).Append(": ").Append(finished.Count).Append(" finalizers, ")
                .Append(missing.Count).Append(" missing, ").Append(finishedComponents.Count).Append(" components, ").Append(touched.Count).Append(" objects under ")
                .Append(finishRoot.name).Append(" in ").Append(finishTimer.Elapsed.TotalMilliseconds.ToString("0")).Append(" ms: ")
                .Append(string.Join(", ", finishedNames)).Append("; missing: ").Append(string.Join(", ", missingNames))
                .Append("; kinds: ").Append(string.Join(", ", finalizerTypes)).Append("; ").Append(finalizersPerParent.Count)
                .Append(" parents; ").Append(finalizerDurations.Count).Append(" timed");
            foreach (KeyValuePair<string, double> time in finishTimes)
                finishReport.Append("\n  ").Append(time.Key).Append(' ').Append(time.Value.ToString("0.0"));
            UnityEngine.Debug.Log(finishReport.ToString());
        }
    }

    public static HashSet<GameObject> ChildObjects(Transform root)
    {
        HashSet<GameObject> objects = new HashSet<GameObject>();
        foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
            objects.Add(child.gameObject);
        return objects;
    }
}
