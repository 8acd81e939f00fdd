/*
 * Each entity binding remembers the map run its occurrence belonged to. It reports itself ready
 * only while that run is still the current, active run, the binding is enabled and not retired,
 * and its source component is live, enabled and active in the hierarchy. ResolvedEffectZone is an
 * immutable bundle of the values an effect zone resolves to.
 */
using UnityEngine;

namespace JALLETIX.Library
{
    internal abstract class EntityBinding
    {
        /// <summary>
        /// Taken from the occurrence at construction, so IsReady turns false for good once
        /// Map.CurrentRun moves on to a different run.
        /// </summary>
        private readonly MapRun Run;
        protected bool Enabled;
        protected bool Retired;

        internal JalletixEntityAuthoring Source { get; }
        internal FeatureOccurrence Occurrence { get; }
        /// <summary>
        /// The bare Source test uses Unity's object truthiness, so a destroyed authoring component
        /// makes the binding not ready.
        /// </summary>
        internal bool IsReady => !Retired && Enabled && Source &&
            Source.enabled && Source.gameObject.activeInHierarchy &&
            Map.CurrentRun == Run && Run.Active && Run.IsOccurrenceReady(Occurrence);

        internal abstract void Publish();
        internal abstract void SetEnabled(bool Value);
        internal abstract void Suspend();
        internal abstract void Resume();
        internal abstract void Retire();

        protected EntityBinding(JalletixEntityAuthoring Source, FeatureOccurrence Occurrence)
        {
            this.Source = Source;
            this.Occurrence = Occurrence;
            // The starting state comes from the authored InitiallyEnabled flag, not from the
            // occurrence.
            Enabled = Source.InitiallyEnabled;
            Run = Occurrence.Run;
        }
    }

    internal readonly struct ResolvedEffectZone
    {
        internal ResolvedEffectZone(GameObject Root, JalletixZoneVolume Volume, int[] EffectIndices,
            string OccupancyHook, JalletixEffectZoneEnvironmentFog EnvironmentFog,
            float CoverDelaySeconds)
        {
            this.Root = Root;
            this.Volume = Volume;
            this.EffectIndices = EffectIndices;
            this.OccupancyHook = OccupancyHook;
            this.EnvironmentFog = EnvironmentFog;
            this.CoverDelaySeconds = CoverDelaySeconds;
        }
        internal GameObject Root { get; }
        internal JalletixZoneVolume Volume { get; }
        internal int[] EffectIndices { get; }
        internal string OccupancyHook { get; }
        internal JalletixEffectZoneEnvironmentFog EnvironmentFog { get; }
        internal float CoverDelaySeconds { get; }
    }
}
