/*
 * Turns a plugin factory's model into a hidden, validated network prototype, then clones it into
 * fixed entities, fixed hazards and ground-scattered zone populations. Create builds the prototype
 * under an inactive holder, checks its PhotonViews and records a hash of its network graph.
 * BindInstance later recomputes that hash for each clone to prove the factory did not alter it.
 * Each clone is bound inactive, activated and admitted on Publish, and released through the same
 * provider on Retire. Disposing the prototype destroys the holder and the prototype beneath it.
 */
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JALLETIX.Library
{
    internal sealed class PluginEntityPrototype : IDisposable
    {        private readonly GameObject Holder;
        /// <summary>
        /// Hash of the prototype's generated network contract; every bound instance must reproduce
        /// it exactly.
        /// </summary>
        private readonly byte[] NetworkFingerprint;
        /// <summary>
        /// Total view IDs available (the Photon maximum minus one); only written to the manifest.
        /// </summary>
        private readonly int ViewCapacity;
        /// <summary>
        /// Largest entity count whose views fit in ViewCapacity, enforced by AdmitCount.
        /// </summary>
        private readonly int MaximumCount;
    private PluginEntityPrototype(PluginEntityFactoryRegistry.Provider Provider,GameObject Holder,GameObject Prefab,GeneratedNetworkContract Network,int ViewCapacity,int MaximumCount){this.Provider=Provider;this.Holder=Holder;this.Prefab=Prefab;NetworkFingerprint=Network.Hash;this.ViewCapacity=ViewCapacity;this.MaximumCount=MaximumCount;}
        internal PluginEntityFactoryRegistry.Provider Provider{get;}
        internal GameObject Prefab{get;}
        /// <summary>
        /// The holder is created inactive before instantiation, so the clone and any later copies
        /// of Prefab start inactive and cannot register views on their own. Every component,
        /// inactive ones included, is scanned: views must be enabled, unassigned (ViewID 0),
        /// batch-origin and use manual observables. Capacity is shared evenly by views per entity;
        /// for example, a capacity of 99 with four views allows 24 entities. On any failure the
        /// clone and holder are destroyed before rethrowing.
        /// </summary>
        internal static PluginEntityPrototype Create(PluginEntityFactoryRegistry.Provider Provider,GameObject Source,int Count)
        {int Capacity=PhotonNetwork.MAX_VIEW_IDS-1;if(Count>Capacity)throw new InvalidOperationException(string.Format("Plugin entity count {0} exceeds the static PhotonView capacity {1}.",Count,Capacity));Transform Root=Provider.Root;GameObject Holder=new GameObject("__JALLETIX_PluginEntityPrototype");Holder.SetActive(false);Holder.transform.SetParent(Root,false);GameObject Prototype=null;try{Prototype=UnityEngine.Object.Instantiate(Source,Holder.transform,false);Prototype.SetActive(false);Provider.Factory.ConfigurePrototype(Prototype);if(!Prototype||Prototype.activeSelf||Prototype.transform.parent!=Holder.transform)throw new InvalidOperationException("Entity factory changed its inactive prototype ownership.");List<PhotonView>Views=new List<PhotonView>();foreach(Component Component in Prototype.GetComponentsInChildren<Component>(true)){if(!Component)throw new InvalidOperationException("Entity factory prototype contains a missing component.");if(Component is LevelGenStep||Component is ILevelGenFinalizer||Component is ISpawner)throw new InvalidOperationException("Entity factory prototype contains an unsupported generator or dynamic spawner.");PhotonView View=Component as PhotonView;if(View!=null){if(!View.enabled||View.ViewID!=0||!PhotonCloneIdentity.IsBatchOrigin(View))throw new InvalidOperationException("Entity factory prototype requires enabled, unregistered static PhotonViews.");if(View.observableSearch!=PhotonView.ObservableSearch.Manual)throw new InvalidOperationException("Entity factory prototype requires explicitly configured Photon observables.");Views.Add(View);}}if(Views.Count==0)throw new InvalidOperationException("Entity factory prototype requires a PhotonView.");int Maximum=Capacity/Views.Count;if(Count>Maximum)throw new InvalidOperationException(string.Format("Plugin entity count {0} exceeds the prepared PhotonView capacity {1}.",Count,Maximum));return new PluginEntityPrototype(Provider,Holder,Prototype,GeneratedNetworkContract.CreatePrefab(Prototype,Views),Capacity,Maximum);}catch{if(Prototype)UnityEngine.Object.DestroyImmediate(Prototype);UnityEngine.Object.DestroyImmediate(Holder);throw;}
        }
        /// <summary>
        /// Writes the provider's manifest, then the capacity, then the fingerprint with a length
        /// prefix.
        /// </summary>
        internal void WriteManifest(BinaryWriter Writer){Provider.WriteManifest(Writer);Writer.Write(ViewCapacity);Writer.Write(NetworkFingerprint.Length);Writer.Write(NetworkFingerprint);}
        internal void AdmitCount(int Count){if(Count>MaximumCount)throw new InvalidOperationException(string.Format("Plugin entity count {0} exceeds the prepared PhotonView capacity {1}.",Count,MaximumCount));}
        internal EntityBinding Bind(JalletixEntityAuthoring Source,FeatureOccurrence Occurrence,int Ordinal){return new FixedEntity(Source,Occurrence,this,Ordinal);}
        /// <summary>
        /// The parent is captured before Provider.Bind so the check can detect reparenting by the
        /// factory. The component scan and hash comparison repeat Create's checks on the live
        /// clone. If any check fails, the instance is released; a failing release is combined with
        /// the original error, and otherwise the original error is rethrown.
        /// </summary>
        internal IJalletixPluginEntityInstance BindInstance(GameObject Entity,JalletixPluginEntitySpawn Spawn)
        {Transform Parent=Entity.transform.parent;IJalletixPluginEntityInstance Instance=Provider.Bind(Entity,Spawn);try{if(!Entity||Entity.activeSelf||Entity.transform.parent!=Parent)throw new InvalidOperationException("Entity factory changed its inactive instance ownership.");List<PhotonView>Views=new List<PhotonView>();foreach(Component Component in Entity.GetComponentsInChildren<Component>(true)){if(!Component||Component is LevelGenStep||Component is ILevelGenFinalizer||Component is ISpawner)throw new InvalidOperationException("Entity factory changed its fixed instance graph.");PhotonView View=Component as PhotonView;if(View!=null){if(!View.enabled||View.ViewID!=0||!PhotonCloneIdentity.IsBatchOrigin(View))throw new InvalidOperationException("Entity factory changed its unregistered static Photon graph.");Views.Add(View);}}if(!DeterministicObjectIdentity.SameHash(NetworkFingerprint,GeneratedNetworkContract.CreatePrefab(Entity,Views).Hash))throw new InvalidOperationException("Entity factory changed its prepared Photon graph.");return Instance;}catch(Exception Error){try{Provider.Release(Instance);}catch(Exception Cleanup){throw new AggregateException("Entity factory binding and cleanup both failed.",Error,Cleanup);}throw;}
        }
        internal static HazardBehaviorContract PrepareHazard(JalletixHazardAuthoring Source){return new FixedHazardRecipe(Source);}
        /// <summary>
        /// Only the first map slot is used. When a generated-prefab identity with a placement
        /// exists above the source, its seed, revision and owner derive the base seed instead of
        /// the occurrence seed. Ordinal and Id are then mixed in so each entity gets its own seed.
        /// </summary>
        private static JalletixPluginEntitySpawn Spawn(FeatureOccurrence Occurrence,Component Source,string Id,int Ordinal){MapSlot Slot=Occurrence.Slots[0];ActorPlacementIdentity? Placement=Source.GetComponentInParent<JalletixGeneratedPrefabIdentity>()?.ActorPlacement;int Seed=Placement==null?Occurrence.GenerationSeed:FeatureGeneration.FeatureSeed(Placement.Value.GenerationSeed,Placement.Value.Revision,Placement.Value.GenerationOwner);return new JalletixPluginEntitySpawn(Slot.Source.StableId,Slot.Index,Id,Ordinal,FeatureGeneration.FeatureSeed(Seed,Ordinal,Id));}
        /// <summary>
        /// The clone copies the prototype's inactive state, which BindInstance requires. The
        /// authored model is hidden only after the identity reset succeeds; on failure the clone is
        /// destroyed and the model is left as it was.
        /// </summary>
        internal GameObject CreateBody(GameObject SourceRoot,GameObject Model){GameObject Body=UnityEngine.Object.Instantiate(Prefab,SourceRoot.transform,false);try{PhotonCloneIdentity.Reset(Body);Model.SetActive(false);return Body;}catch{UnityEngine.Object.DestroyImmediate(Body);throw;}}
        /// <summary>
        /// Destroying the holder also removes the prototype parented under it.
        /// </summary>
        public void Dispose(){UnityEngine.Object.DestroyImmediate(Holder);}
        private sealed class FixedEntity:EntityBinding
        {
            private readonly FixedBody Instance;
            internal FixedEntity(JalletixEntityAuthoring Source,FeatureOccurrence Occurrence,PluginEntityPrototype Prototype,int Ordinal):base(Source,Occurrence){Instance=new FixedBody(Prototype,Source.gameObject,Source.ModelRoot,Spawn(Occurrence,Source,Source.Id,Ordinal));}
            /// <summary>
            /// Publishing waits for the base binding to report IsReady.
            /// </summary>
            internal override void Publish(){if(IsReady)Instance.Publish();}
            /// <summary>
            /// Enabling is accepted as a no-op; disabling cannot be undone for an installed body,
            /// so it throws.
            /// </summary>
            internal override void SetEnabled(bool Value){if(!Value)throw new InvalidOperationException("Installed fixed behavior does not support reversible source disabling.");}
            /// <summary>
            /// Suspension is permanent: a published body is retired, and because FixedBody keeps
            /// Published set, a later Resume does not show it again.
            /// </summary>
            internal override void Suspend(){if(Instance.Published)Retire();}
            internal override void Resume(){Publish();}
            /// <summary>
            /// The Retired flag makes repeated retirement harmless.
            /// </summary>
            internal override void Retire(){if(Retired)return;Retired=true;Instance.Retire();}
        }
        private sealed class FixedHazardRecipe:HazardBehaviorContract
        {
            private readonly string PluginGuid,FactoryId,Revision;
            private readonly GameObject Model;
            private PluginEntityPrototype Prototype;
            /// <summary>
            /// Rejects an invalid definition before storing anything. It keeps only the factory
            /// identity strings and the model, so the prototype itself is built later by
            /// ResolveExternal.
            /// </summary>
            internal FixedHazardRecipe(JalletixHazardAuthoring Source){JalletixPluginHazardBehavior Behavior=(JalletixPluginHazardBehavior)Source.Behavior;string Failure=JalletixPluginEntityZoneValueContract.DefinitionFailure(Source.gameObject,Source.ModelRoot,Source.InitiallyEnabled);if(Failure!=null)throw new ArgumentException(Failure,"Source");PluginGuid=Behavior.PluginGuid;FactoryId=Behavior.FactoryId;Revision=Behavior.Revision;Model=Source.ModelRoot;}
            /// <summary>
            /// Hazards always request a count of one, so only the view-capacity checks in Create
            /// apply.
            /// </summary>
            internal override void ResolveExternal(NativeMechanicalHazards Providers){Prototype=Create(PluginEntityFactoryRegistry.Require(PluginGuid,FactoryId,Revision),Model,1);}
            /// <summary>
            /// The reloaded authoring must name the same plugin, factory and revision that were
            /// installed.
            /// </summary>
            internal override void ValidateMetadata(JalletixHazardAuthoring Source){JalletixPluginHazardBehavior Behavior=Source.Behavior as JalletixPluginHazardBehavior;if(Behavior==null||Behavior.PluginGuid!=PluginGuid||Behavior.FactoryId!=FactoryId||Behavior.Revision!=Revision)throw new InvalidOperationException("Hazard changed its installed factory definition.");}
            internal override HazardInstance Bind(JalletixHazardAuthoring Source,FeatureOccurrence Occurrence,int Ordinal){return new FixedHazard(Source,Occurrence,Prototype??throw new InvalidOperationException("Hazard plugin prototype is not prepared."),Ordinal);}
            /// <summary>
            /// The presence flag lets a reader know whether prototype data follows.
            /// </summary>
            internal override void WriteManifest(BinaryWriter Writer){Writer.Write(PluginGuid);Writer.Write(FactoryId);Writer.Write(Revision);Writer.Write(Prototype!=null);Prototype?.WriteManifest(Writer);}
            /// <summary>
            /// The field is cleared before disposal so a failing Dispose cannot leave a stale
            /// prototype behind.
            /// </summary>
            internal override void ClearExternal(){PluginEntityPrototype Owned=Prototype;Prototype=null;Owned?.Dispose();}
        }
        private sealed class FixedHazard:HazardInstance
        {
            private readonly FixedBody Instance;
            /// <summary>
            /// Shares FixedEntity's lifecycle: the same IsReady check, one-way disabling and
            /// permanent suspension.
            /// </summary>
            internal FixedHazard(JalletixHazardAuthoring Source,FeatureOccurrence Occurrence,PluginEntityPrototype Prototype,int Ordinal):base(Source,Occurrence){Instance=new FixedBody(Prototype,Source.gameObject,Source.ModelRoot,Spawn(Occurrence,Source,Source.Id,Ordinal));}
            internal override void Publish(){if(IsReady)Instance.Publish();}
            internal override void SetEnabled(bool Value){if(!Value)throw new InvalidOperationException("Installed fixed behavior does not support reversible source disabling.");}
            internal override void Suspend(){if(Instance.Published)Retire();}
            internal override void Resume(){Publish();}
            internal override void Retire(){if(Retired)return;Retired=true;Instance.Retire();}
        }
        /// <summary>
        /// Owns one cloned body and its provider lease from construction until Retire.
        /// </summary>
        private sealed class FixedBody
        {
            private readonly PluginEntityFactoryRegistry.Provider Provider;
            private readonly GameObject Body;
            private IJalletixPluginEntityInstance Lease;
            internal bool Published{get;private set;}
            internal FixedBody(PluginEntityPrototype Prototype,GameObject Root,GameObject Model,JalletixPluginEntitySpawn Spawn)
            {Provider=Prototype.Provider;Body=Prototype.CreateBody(Root,Model);try{Lease=Prototype.BindInstance(Body,Spawn);}catch{UnityEngine.Object.DestroyImmediate(Body);throw;}}
            /// <summary>
            /// The body is activated before Admit, and only on the first call.
            /// </summary>
            internal void Publish(){if(Published)return;Published=true;Body.SetActive(true);Lease.Admit();}
            /// <summary>
            /// Lease is cleared before release so a second Retire releases nothing twice. The body
            /// is destroyed in finally, even when release throws.
            /// </summary>
            internal void Retire(){try{IJalletixPluginEntityInstance Owned=Lease;Lease=null;if(Owned!=null)Provider.Release(Owned);}finally{if(Body)UnityEngine.Object.DestroyImmediate(Body);}}
        }
    }
    /// <summary>
    /// Spawns copies of the prototype across a zone using the base ground population, then binds
    /// each copy through the plugin provider.
    /// </summary>
    internal sealed class PluginEntityPopulation:EntityZoneBinding.GroundPopulation
    {
        private readonly JalletixEntityZoneAuthoring Zone;
        private readonly PluginEntityPrototype Prototype;
        /// <summary>
        /// Each generated object paired with its bound plugin instance, kept in generation order.
        /// </summary>
        private readonly List<(GameObject,IJalletixPluginEntityInstance)>Instances;
        private FeatureOccurrence Occurrence;
        /// <summary>
        /// Set after the first Publish and reset by Retire, so instances are admitted once per
        /// binding.
        /// </summary>
        private bool AdmissionConsumed;
    internal PluginEntityPopulation(JalletixEntityZoneAuthoring Zone,Transform Output,JalletixZoneVolume Volume,PluginEntityPrototype Prototype,int Count,float Chance,float Slope,float Spacing):base(Zone.transform,Output,Volume,Prototype.Prefab,Count,Chance,Slope,Spacing){this.Zone=Zone;this.Prototype=Prototype;Instances=new List<(GameObject,IJalletixPluginEntityInstance)>(Count);}
        /// <summary>
        /// Must be called before generation finishes, because BindInstances reads its slots and
        /// seed.
        /// </summary>
        internal void AttachOccurrence(FeatureOccurrence Occurrence){this.Occurrence=Occurrence;}
        internal override void GenerateImmediately(){base.GenerateImmediately();BindInstances();}
        /// <summary>
        /// The base steps are forwarded one by one, and its enumerator is disposed even if
        /// iteration stops early. Binding runs only when all steps complete.
        /// </summary>
        internal override IEnumerator Generate()
        {IEnumerator Steps=base.Generate();try{while(Steps.MoveNext())yield return Steps.Current;}finally{(Steps as IDisposable)?.Dispose();}BindInstances();}
        private void BindInstances()
        {
            // The spawned entities are expected under the first child of Output. Each child's
            // index serves as its ordinal and is mixed into its seed; for example, the third child
            // uses ordinal 2. Any failure clears everything already bound.
            try{Transform Root=Output.GetChild(0);MapSlot Slot=Occurrence.Slots[0];for(int Index=0;Index<Root.childCount;Index++){GameObject Entity=Root.GetChild(Index).gameObject;JalletixPluginEntitySpawn Spawn=new JalletixPluginEntitySpawn(Slot.Source.StableId,Slot.Index,Zone.Id,Index,FeatureGeneration.FeatureSeed(Occurrence.GenerationSeed,Index,Zone.Id));IJalletixPluginEntityInstance Instance=Prototype.BindInstance(Entity,Spawn);Instances.Add((Entity,Instance));}}catch(Exception Error){try{Clear();}catch(Exception Cleanup){throw new AggregateException("Plugin entity binding and cleanup both failed.",Error,Cleanup);}throw;}
        }
        internal override void Publish(){if(AdmissionConsumed)return;AdmissionConsumed=true;foreach((GameObject Entity,IJalletixPluginEntityInstance Instance)Binding in Instances){Binding.Entity.SetActive(true);Binding.Instance.Admit();}}
        /// <summary>
        /// Instances are released last-to-first, and every release is attempted even after a
        /// failure; all errors are then thrown together.
        /// </summary>
        internal void Retire()
        {AdmissionConsumed=false;List<Exception>Failures=null;while(Instances.Count!=0){int Last=Instances.Count-1;(GameObject Entity,IJalletixPluginEntityInstance Instance)Owned=Instances[Last];Instances.RemoveAt(Last);try{Prototype.Provider.Release(Owned.Instance);}catch(Exception Error){(Failures??(Failures=new List<Exception>())).Add(Error);}}if(Failures!=null)throw new AggregateException("Plugin entity cleanup failed.",Failures);}
        /// <summary>
        /// Base output cleanup runs even when releasing instances failed. If both fail, the errors
        /// are combined; if only releasing failed, that error is rethrown through
        /// ExceptionPropagation after cleanup.
        /// </summary>
        internal override void Clear()
        {Exception Resource=null;try{Retire();}catch(Exception Error){Resource=Error;}try{base.Clear();}catch(Exception Error){if(Resource!=null)throw new AggregateException("Plugin entity resources and output cleanup both failed.",Resource,Error);throw;}if(Resource!=null)ExceptionPropagation.Throw(Resource);}
    }
}
