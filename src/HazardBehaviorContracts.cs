/*
 * Seals the hazard authoring components found in a biome template and its candidate graph into
 * contracts, then binds placed copies to runtime hazard instances. CreateAll checks each source's
 * values, placement, instance-root overlap and per-Id fixed ordinal; each contract snapshots the
 * Id, enabled flag, model binding and a hierarchy hash so that Validate and Bind reject later
 * edits. The contact injury behavior is implemented here, while mechanical and plugin kinds are
 * prepared by other types. A contact instance drives the CollisionModifier on its collider, and a
 * Harmony prefix on CollisionModifier.Collide lets a gated collision run only when the bound
 * instance owns that modifier and is ready. HazardInstance derives readiness from the current map
 * run, occurrence readiness, enablement and active state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace JALLETIX.Library;

/// <summary>
/// Defaults give no mechanical requirement and no-op external hooks, so only behaviors that need
/// providers override them.
/// </summary>
internal abstract class HazardBehaviorContract
{
    internal virtual int RequiredMechanicalMask=>0;
    internal virtual void ResolveExternal(NativeMechanicalHazards Providers) {}
    internal virtual void ClearExternal() {}
    internal abstract void ValidateMetadata(JalletixHazardAuthoring Source);
    internal abstract void WriteManifest(BinaryWriter Writer);
    internal abstract HazardInstance Bind(JalletixHazardAuthoring Source,FeatureOccurrence Occurrence,int Ordinal);
}

/// <summary>
/// One sealed snapshot of a hazard definition, shared by every placement bound from it.
/// </summary>
internal sealed class HazardAuthoringContract
{
    private readonly ComponentBinding<JalletixHazardAuthoring> Component;
    private readonly ObjectBinding Model;
    private readonly byte[] DefinitionFingerprint;
    private readonly HazardBehaviorContract Behavior;
    private readonly bool InitiallyEnabled;

    /// <summary>
    /// Any behavior type not in the switch throws ArgumentException; the three mechanical kinds
    /// share one preparer.
    /// </summary>
    private HazardAuthoringContract(AuthoringBindingOwner Owner,JalletixHazardAuthoring Source,int FixedPlacementOrdinal)
    {
        this.Owner=Owner;
        this.FixedPlacementOrdinal=FixedPlacementOrdinal;
        Component=ComponentBinding<JalletixHazardAuthoring>.Create(Owner.BindingRoot,Source);
        Model=ObjectBinding.Create(Source.transform,Source.ModelRoot);
        Id=Source.Id;
        InitiallyEnabled=Source.InitiallyEnabled;
        // Validate recomputes this hash with the same label, so both label strings must stay
        // identical or every validation fails.
        DefinitionFingerprint=DeterministicObjectIdentity.HashObjectHierarchy(Source.transform,"JALLETIX/HazardDefinition/v1");
        Behavior=Source.Behavior switch
        {
            JalletixContactInjuryBehavior Contact=>new ContactInjury(Source,Contact),
            JalletixArrowShooterBehavior or JalletixMovingSawBehavior or JalletixSpikeTrapBehavior=>NativeMechanicalHazards.Prepare(Source),
            JalletixPluginHazardBehavior=>PluginEntityPrototype.PrepareHazard(Source),
            _=>throw new ArgumentException("Hazard behavior is unsupported.",nameof(Source))
        };
    }
    internal string Id {get;}
    internal JalletixHazardAuthoring Source=>Component.Source;
    internal AuthoringBindingOwner Owner{get;}
    internal bool Generated=>Owner.Generated;
    internal ComponentBinding<JalletixHazardAuthoring> SourceBinding=>Component;
    internal int FixedPlacementOrdinal{get;}
    internal int RequiredMechanicalMask=>Behavior.RequiredMechanicalMask;

    internal void ResolveExternal(NativeMechanicalHazards Providers) => Behavior.ResolveExternal(Providers);
    internal void ClearExternal() => Behavior.ClearExternal();

    /// <summary>
    /// Sources are processed in order, and each check only compares against contracts already built
    /// earlier in the array.
    /// </summary>
    internal static HazardAuthoringContract[] CreateAll(Transform Template,Transform Floor,Transform Campfire,BiomeId Biome,AuthoringCandidateGraph Graph)
    {
        var Sources=AuthoringBindingOwner.GraphComponents<JalletixHazardAuthoring>(Template,Biome,Graph,"Hazard");
        var Contracts=new HazardAuthoringContract[Sources.Count];
        var FixedOrdinals=new Dictionary<string,int>(StringComparer.Ordinal);
        for(int Index=0;Index<Contracts.Length;Index++)
        {
            var (Owner,_,Source)=Sources[Index];
            // A null result means the values are valid.
            string Invalid=JalletixHazardValueContract.Failure(Source);
            if(Invalid!=null) throw new ArgumentException($"{Invalid} Biome '{Biome}'.",nameof(Template));
            // A source may not have a PropSpawner between its binding root and itself, and a
            // non-generated source must lie under the floor or the campfire.
            if(TransformOwnership.HasPropSpawnerInPath(Owner.BindingRoot,Source.transform)||(!Owner.Generated&&!TransformOwnership.Contains(Floor,Source.transform)&&!TransformOwnership.Contains(Campfire,Source.transform)))
                throw new ArgumentException($"Biome '{Biome}' Hazard must belong to a physical feature or reachable candidate.",nameof(Template));
            // The pairwise check compares each source only with earlier ones sharing the same
            // source root.
            for(int Previous=0;Previous<Index;Previous++)
            {
                if(Contracts[Previous].Owner.SourceRoot==Owner.SourceRoot&&TransformOwnership.Overlaps(Contracts[Previous].Source.transform,Source.transform))
                    throw new ArgumentException($"Biome '{Biome}' Hazard definitions must have separate instance roots.",nameof(Template));
            }
            // Non-generated sources are numbered per Id in order of appearance: fixed sources with
            // Ids a, a, b get 0, 1, 0. Generated sources always get 0 and do not advance the
            // counter.
            int FixedOrdinal=0;
            if(!Owner.Generated)
            {
                FixedOrdinals.TryGetValue(Source.Id,out FixedOrdinal);
                FixedOrdinals[Source.Id]=FixedOrdinal+1;
            }
            Contracts[Index]=new HazardAuthoringContract(Owner,Source,FixedOrdinal);
        }
        return Contracts;
    }

    /// <summary>
    /// Checks the owner, the component binding and the model binding first, then compares the live
    /// source against the snapshot and finally the behavior metadata.
    /// </summary>
    internal void Validate(Transform Template,BiomeId Biome,AuthoringCandidateGraph Graph)
    {
        Owner.Validate(Template,Graph,Source.transform,Biome,"Hazard");
        Component.Validate(Owner.BindingRoot,Biome,"Hazard");
        Model.Validate(Source.transform,Biome,"Hazard model");
        if(Source.Id!=Id||Source.ModelRoot!=Model.Source||Source.InitiallyEnabled!=InitiallyEnabled||!DeterministicObjectIdentity.SameHash(DefinitionFingerprint,DeterministicObjectIdentity.HashObjectHierarchy(Source.transform,"JALLETIX/HazardDefinition/v1")))
            throw new InvalidOperationException($"Biome '{Biome}' changed Hazard '{Id}' before sealing.");
        Behavior.ValidateMetadata(Source);
    }

    internal HazardInstance BindFixed(Transform Root,BiomeId Biome,FeatureOccurrence Occurrence,int Ordinal)
        => Bind(Component.Resolve(Root,Biome,"Hazard"),Occurrence,Ordinal);
    internal JalletixHazardAuthoring ResolveFixedSource(Transform Root,BiomeId Biome) => Component.Resolve(Root,Biome,"Hazard");
    /// <summary>
    /// Returns false instead of throwing when the value is missing, not under an admitted generated
    /// root of this owner, or not the component this contract resolves there, so callers can try
    /// other contracts.
    /// </summary>
    internal bool TryBindGenerated(JalletixHazardAuthoring Value,BiomeId Biome,FeatureOccurrence Occurrence,int Ordinal,out HazardInstance Instance)
    {
        Instance=null;
        if(!Value||!Owner.TryGetAdmittedGeneratedRoot(Value.transform,out var Root)||Component.Resolve(Root,Biome,"Hazard")!=Value) return false;
        Instance=Bind(Value,Occurrence,Ordinal);
        return true;
    }
    /// <summary>
    /// Binding is set only after the behavior instance is created, so a throw leaves the source
    /// unbound; a second bind of the same source throws.
    /// </summary>
    private HazardInstance Bind(JalletixHazardAuthoring Value,FeatureOccurrence Occurrence,int Ordinal)
    {
        if(Value.Id!=Id||Value.InitiallyEnabled!=InitiallyEnabled) throw new InvalidOperationException("A placed Hazard changed its sealed definition.");
        Behavior.ValidateMetadata(Value);
        if(Value.Binding!=null) throw new InvalidOperationException("A Hazard has two creation owners.");
        var Instance=Behavior.Bind(Value,Occurrence,Ordinal);
        Value.Binding=Instance;
        return Instance;
    }
    internal void WriteManifest(BinaryWriter Writer,bool External)
    {
        Owner.WriteManifest(Writer);
        Component.WriteManifest(Writer);
        Model.WriteManifest(Writer);
        Writer.Write(Id);Writer.Write(InitiallyEnabled);Writer.Write(FixedPlacementOrdinal);
        // The fingerprint length precedes its bytes so a reader can tell where the behavior data
        // begins.
        Writer.Write(DefinitionFingerprint.Length);Writer.Write(DefinitionFingerprint);
        Behavior.WriteManifest(Writer);
    }

    /// <summary>
    /// Injures on contact through a native CollisionModifier on a collider owned by the hazard.
    /// </summary>
    private sealed class ContactInjury:HazardBehaviorContract
    {
        private readonly ComponentBinding<Collider> Contact;
        private readonly JalletixContactInjuryBehavior Settings;
        internal ContactInjury(JalletixHazardAuthoring Source,JalletixContactInjuryBehavior Behavior)
        {
            Contact=ComponentBinding<Collider>.Create(Source.transform,Behavior.Contact);
            // A separate settings object, so ValidateMetadata can detect later edits to the
            // authored behavior.
            Settings=new()
            {
                InjuryAmount=Behavior.InjuryAmount,CooldownSeconds=Behavior.CooldownSeconds,Knockback=Behavior.Knockback,
                RagdolledKnockback=Behavior.RagdolledKnockback,ForwardBias=Behavior.ForwardBias,
                KnockbackOnlyWhenStanding=Behavior.KnockbackOnlyWhenStanding,PreventFallDamage=Behavior.PreventFallDamage
            };
            RequireCompiled(Source,Behavior.Contact);
        }
        internal override void ValidateMetadata(JalletixHazardAuthoring Source)
        {
            if(Source.Behavior is not JalletixContactInjuryBehavior Current||Current.InjuryAmount!=Settings.InjuryAmount||Current.CooldownSeconds!=Settings.CooldownSeconds||
                Current.Knockback!=Settings.Knockback||Current.RagdolledKnockback!=Settings.RagdolledKnockback||Current.ForwardBias!=Settings.ForwardBias||
                Current.KnockbackOnlyWhenStanding!=Settings.KnockbackOnlyWhenStanding||Current.PreventFallDamage!=Settings.PreventFallDamage)
                throw new InvalidOperationException("Contact Injury changed its sealed settings.");
            if(JalletixHazardValueContract.ContactFailure(Source.transform,Source.ModelRoot,Current) is {} Invalid) throw new InvalidOperationException(Invalid);
            // A default biome value is passed only for error reporting.
            if(Contact.Resolve(Source.transform,default,"Hazard contact")!=Current.Contact) throw new InvalidOperationException("Contact Injury changed its owned collider binding.");
            RequireCompiled(Source,Current.Contact);
        }
        /// <summary>
        /// The collider must have exactly one gate pointing at this source and exactly one
        /// CollisionModifier with no callback, petrify, bounce coroutine, extra mods, bounce
        /// animator or bounce sound.
        /// </summary>
        private static void RequireCompiled(JalletixHazardAuthoring Source,Collider Contact)
        {
            var Gates=Contact.GetComponents<JalletixHazardContact>();
            var Modifiers=Contact.GetComponents<CollisionModifier>();
            if(Gates.Length!=1||Gates[0].Definition!=Source||Modifiers.Length!=1||Modifiers[0].onCollide!=null||Modifiers[0].applyPetrify||Modifiers[0].useBounceCoroutine||Modifiers[0].additionalMods.Count!=0||Modifiers[0].bounceAnimator||Modifiers[0].bounceSFX)
                throw new InvalidOperationException("Contact Injury has no isolated compiled native contact graph.");
        }
        internal override HazardInstance Bind(JalletixHazardAuthoring Source,FeatureOccurrence Occurrence,int Ordinal)
        {
            var Behavior=(JalletixContactInjuryBehavior)Source.Behavior;
            return new ContactInstance(Source,Occurrence,Behavior.Contact.GetComponent<JalletixHazardContact>(),Settings);
        }
        internal override void WriteManifest(BinaryWriter Writer)
        {
            // The version tag comes first so the behavior kind is identifiable in the manifest.
            Writer.Write("ContactInjury/v1");Contact.WriteManifest(Writer);
            ManifestEncoding.WriteScalar(Writer,Settings.InjuryAmount);ManifestEncoding.WriteScalar(Writer,Settings.CooldownSeconds);
            ManifestEncoding.WriteScalar(Writer,Settings.Knockback);ManifestEncoding.WriteScalar(Writer,Settings.RagdolledKnockback);
            ManifestEncoding.WriteScalar(Writer,Settings.ForwardBias);Writer.Write(Settings.KnockbackOnlyWhenStanding);
            Writer.Write(Settings.PreventFallDamage);
        }
    }

    private sealed class ContactInstance:HazardInstance
    {
        private readonly JalletixHazardContact Gate;
        private readonly JalletixContactInjuryBehavior Settings;
        private CollisionModifier Modifier;

        internal ContactInstance(JalletixHazardAuthoring Source,FeatureOccurrence Occurrence,JalletixHazardContact Gate,JalletixContactInjuryBehavior Settings):base(Source,Occurrence)
        {
            // A gate serves one instance at a time; Retire clears it for reuse.
            if(Gate.Binding!=null) throw new InvalidOperationException("A contact Hazard has two instance owners.");
            this.Gate=Gate;this.Settings=Settings;Modifier=Gate.GetComponent<CollisionModifier>();Gate.Binding=this;Configure();
        }
        private void Configure()
        {
            // applyEffects reflects readiness at configuration time; Publish and SetEnabled
            // refresh it later.
            Modifier.applyEffects=IsReady;Modifier.statusType=CharacterAfflictions.STATUSTYPE.Injury;Modifier.damage=Settings.InjuryAmount;Modifier.cooldown=Settings.CooldownSeconds;
            Modifier.knockback=Settings.Knockback;Modifier.ragdolledKnockback=Settings.RagdolledKnockback;Modifier.knockbackTowardsFwdVector=Settings.ForwardBias;
            Modifier.knockbackOnlyWhenStanding=Settings.KnockbackOnlyWhenStanding;Modifier.preventFallDamageIfKnockback=Settings.PreventFallDamage;
            // Forced to zero, so bounces never restore stamina.
            Modifier.staminaBackOnBounce=0;
        }
        internal override void Publish() { if(Modifier) Modifier.applyEffects=IsReady; }
        internal override void SetEnabled(bool Value) { if(Retired) return; Enabled=Value;if(Modifier) Modifier.applyEffects=IsReady; }
        /// <summary>
        /// Effects are always turned off, but the modifier is destroyed only when the gate is
        /// inactive in the hierarchy.
        /// </summary>
        internal override void Suspend()
        {
            if(Retired||!Modifier) return;
            Modifier.applyEffects=false;
            if(!Gate.gameObject.activeInHierarchy) ReleaseModifier();
        }
        internal override void Resume()
        {
            if(Retired) return;
            // When the modifier was released, a new one is added and Configure sets its values.
            if(!Modifier) Modifier=Gate.gameObject.AddComponent<CollisionModifier>();
            Configure();
        }
        internal override void Retire()
        {
            // Idempotent; after retirement all other state changes are ignored.
            if(Retired) return;
            Retired=true;
            ReleaseModifier();
            if(Gate) Gate.Binding=null;
        }
        private void ReleaseModifier()
        {
            // The field is cleared before destruction, so Owns returns false for a released
            // modifier.
            var Released=Modifier;
            Modifier=null;
            if(!Released) return;
            Released.applyEffects=false;
            Released.StopAllCoroutines();
            UnityEngine.Object.Destroy(Released);
        }
        internal bool Owns(CollisionModifier Value) => Modifier==Value;
    }

    [HarmonyPatch(typeof(CollisionModifier),"Collide")]
    private static class ContactGatePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(CollisionModifier __instance)
        {
            var Gate=__instance.GetComponent<JalletixHazardContact>();
            return !Gate||(Gate.isActiveAndEnabled&&Gate.Binding is ContactInstance Instance&&Instance.Owns(__instance)&&Instance.IsReady);
        }
    }
}

/// <summary>
/// The run is captured at construction, so the instance stops being ready once another run becomes
/// current.
/// </summary>
internal abstract class HazardInstance(JalletixHazardAuthoring Source,FeatureOccurrence Occurrence)
{
    protected bool Enabled=Source.InitiallyEnabled;
    protected bool Retired;
    private readonly MapRun Run=Occurrence.Run;
    internal JalletixHazardAuthoring Source{get;}=Source;
    internal FeatureOccurrence Occurrence{get;}=Occurrence;
    /// <summary>
    /// Admission ignores the instance's own enabled flag and the source's active state, which
    /// IsReady adds.
    /// </summary>
    internal bool AdmissionReady=>!Retired&&Source&&Map.CurrentRun==Run&&Run.Active&&Run.IsOccurrenceReady(Occurrence);
    internal bool IsReady=>AdmissionReady&&Enabled&&Source.enabled&&Source.gameObject.activeInHierarchy;
    internal abstract void Publish();
    internal abstract void SetEnabled(bool Value);
    internal abstract void Suspend();
    internal abstract void Resume();
    internal abstract void Retire();
}
