/*
 * Identifies one built-in flow prefab recipe (a water flow or a lava flow) by walking a segment
 * catalog's prefabs, and condenses it into a byte fingerprint. Capture does a breadth-first search
 * from a named source's segment parent through each prop spawner's effective props and keeps the
 * single LavaRiver whose markers fit the requested kind. The private constructor keeps the river's
 * output templates and serializes its settings, material hashes, output prefabs, contact modifier
 * and optional local Lava or WaterZone into a MemoryStream. The resulting bytes back both Matches
 * and WriteManifest, so every write in the constructor and in the static writers is
 * order-sensitive: reordering or adding a field changes every fingerprint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Splines;

namespace JALLETIX.Library;

/// <summary>
/// Immutable snapshot of one flow recipe; the templates and node counts are kept for callers, while
/// Fingerprint stays private and is reached only through Matches and WriteManifest.
/// </summary>
internal sealed class NativeFlowProvider
{
    /// <summary>
    /// ZoneMaterial is the surface material of the local WaterZone or Lava provider; it stays null
    /// when neither is passed.
    /// </summary>
    private readonly byte[] Fingerprint; internal readonly JALLETIXNativeResolverKind Kind; internal readonly Material Material,ZoneMaterial;
    /// <summary>
    /// Each *Nodes count is the value ValidateOutput returned for that template, or 0 when the
    /// template is absent; DetailNodes lines up index by index with Details.
    /// </summary>
    internal readonly GameObject EndRock,Splash,AlongSpline,Light; internal readonly GameObject[]Details; internal readonly int EndRockNodes,SplashNodes,AlongSplineNodes,LightNodes;
    internal readonly int[]DetailNodes; internal readonly WaterfallPusher Pusher; internal readonly CollisionModifier Contact;
    /// <summary>
    /// Reads every input up front and throws on inconsistent ones, so a constructed instance always
    /// carries a complete fingerprint; the stream opens with a versioned header string and the kind
    /// byte.
    /// </summary>
    private NativeFlowProvider(JALLETIXNativeResolverKind Kind,LavaRiver River,SplineExtrude Extrude,Material Material,Lava LocalLava,WaterZone LocalWater)
    {
        this.Kind=Kind;this.Material=Material;
        // Capture only supplies LocalWater for the Water kind and LocalLava for the Lava kind, so
        // at most one of these two blocks sets ZoneMaterial.
        if(LocalWater){
            if(LocalWater.waterPlane==null||LocalWater.waterPlane.sharedMaterial==null)
                throw new InvalidOperationException("PEAK's WaterZone provider has no surface material.");
            ZoneMaterial=LocalWater.waterPlane.sharedMaterial;
        }
        if(LocalLava){
            // The search includes inactive children; the first MeshRenderer found supplies the
            // lava surface material.
            MeshRenderer renderer=LocalLava.GetComponentInChildren<MeshRenderer>(true);
            if(renderer==null||renderer.sharedMaterial==null)
                throw new InvalidOperationException("PEAK's local Lava provider has no surface material.");
            ZoneMaterial=renderer.sharedMaterial;
        }EndRock=River.endRock;Splash=River.splash;AlongSpline=River.spawnAlongSpline;Details=(GameObject[])River.detailsAlongSpline.Clone();DetailNodes=new int[Details.Length];
        // Only BakedVolumeLight components whose parent is the river itself count; a second one
        // throws, and having none leaves Light null, which WritePrefab records as an absent
        // template.
        foreach(BakedVolumeLight candidate in River.GetComponentsInChildren<BakedVolumeLight>(true))if(candidate.transform.parent==River.transform){if(Light)throw new InvalidOperationException("The native flow provider has multiple light templates.");Light=candidate.gameObject;}
        // The pusher is looked up under the splash template, and the contact modifier is read from
        // the extruder object.
        Pusher=Splash?Splash.GetComponentInChildren<WaterfallPusher>(true):null;Contact=Extrude.GetComponent<CollisionModifier>();
        using MemoryStream prior=new();using(BinaryWriter Writer=new(prior,Encoding.UTF8,true)){Writer.Write("JALLETIX/NativeFlowProvider/v2");Writer.Write((byte)Kind);WriteScalars(Writer,River.spawnVel,River.gravity,River.wallStick,River.drag,River.timeStep,River.maxLength,River.prefDistancePerFrame);Writer.Write(River.maxSteps);Writer.Write(River.spawnLights);Writer.Write(River.stepsAlongSpline);WriteScalars(Writer,Extrude.Radius,Extrude.SegmentsPerUnit);Writer.Write(Extrude.Sides);Writer.Write(Extrude.Capped);Writer.Write(Extrude.RebuildOnSplineChange);Writer.Write(VisualFingerprintWriter.HashSerializedObject(Material,"JALLETIX/NativeFlowMaterial/v1"));
            // Templates are written in a fixed order (end rock, splash, along-spline, the detail
            // count and each detail, then light); that order is part of the fingerprint.
            EndRockNodes=WritePrefab(Writer,EndRock);SplashNodes=WritePrefab(Writer,Splash);AlongSplineNodes=WritePrefab(Writer,AlongSpline);Writer.Write(Details.Length);for(int i=0;i<Details.Length;i++)DetailNodes[i]=WritePrefab(Writer,Details[i]);LightNodes=WritePrefab(Writer,Light);
            // A presence flag is written before each optional section so that an absent section
            // cannot be confused with the bytes of the next one.
            Writer.Write(Contact?true:false);if(Contact){Writer.Write(Contact.gameObject.layer);WriteContact(Writer,Contact);}
            Writer.Write(LocalLava?true:false);
            if(LocalLava){
                WriteScalars(Writer,LocalLava.heatRate,LocalLava.heat,LocalLava.height);Writer.Write(LocalLava.isKiln);
                Writer.Write(VisualFingerprintWriter.HashSerializedObject(ZoneMaterial,"JALLETIX/NativeLavaZoneMaterial/v1"));
            }
            Writer.Write(LocalWater?true:false);
            if(LocalWater){
                WriteScalars(Writer,LocalWater.movementModifierShallow,LocalWater.movementModifierDeep,LocalWater.movementModifierJumping,LocalWater.jumpMultiplier,LocalWater.animModShallow,LocalWater.animModDeep);Writer.Write(LocalWater.disableSprintJump);
                Writer.Write(VisualFingerprintWriter.HashSerializedObject(ZoneMaterial,"JALLETIX/NativeWaterZoneMaterial/v1"));
            }
        }Fingerprint=prior.ToArray();
    }
    /// <summary>
    /// Water recipes are searched from the "Tropics" source and take their WaterZone from "Beach";
    /// every other kind searches "Caldera" and takes a Lava component from that same source.
    /// </summary>
    internal static NativeFlowProvider Capture(NativeSegmentCatalog Catalog,JALLETIXNativeResolverKind Kind)
    {
        NativeOrdinarySegmentSource source=Catalog.RequireOrdinary(Kind==JALLETIXNativeResolverKind.Water?"Tropics":"Caldera");
        // visited holds prefabs that have already been queued, which stops cycles between
        // spawners; rivers keeps each LavaRiver from being examined twice when prefabs share it.
        Queue<GameObject> pending=new();HashSet<GameObject> visited=new();HashSet<LavaRiver> rivers=new();pending.Enqueue(source.SegmentParent);visited.Add(source.SegmentParent);NativeFlowProvider? result=null;Lava? localLava=null;WaterZone? localWater=null;
        // Only components whose runtime type is exactly WaterZone count, so subclasses are
        // ignored; finding two exact matches throws instead of picking one.
        if(Kind==JALLETIXNativeResolverKind.Water)
            foreach(WaterZone component in Catalog.RequireOrdinary("Beach").SegmentParent.GetComponentsInChildren<WaterZone>(true))if(component.GetType()==typeof(WaterZone)){if(localWater)throw new InvalidOperationException("PEAK's Beach source has multiple canonical WaterZone providers.");localWater=component;}
        // The same exact-type rule applies to Lava; a second match throws.
        if(Kind==JALLETIXNativeResolverKind.Lava)foreach(Lava component in source.SegmentParent.GetComponentsInChildren<Lava>(true)){if(component.GetType()==typeof(Lava)){if(localLava)throw new InvalidOperationException("PEAK's Caldera source has multiple local Lava providers.");localLava=component;}}
        while(pending.Count>0){
            GameObject root=pending.Dequeue();
            // Roots that belong to a valid scene contribute no rivers, so only prefab assets are
            // examined for rivers; their spawners are still followed below.
            foreach(LavaRiver river in root.scene.IsValid()?[]:root.GetComponentsInChildren<LavaRiver>(true))
                if(rivers.Add(river))
            {
                // A river is skipped, not rejected, unless it has exactly one SplineExtrude whose
                // renderer has exactly one material.
                SplineExtrude[] extruders=river.GetComponentsInChildren<SplineExtrude>(true);if(extruders.Length!=1)continue;SplineExtrude extruder=extruders[0];MeshRenderer renderer=extruder.GetComponent<MeshRenderer>();
                if(!renderer||renderer.sharedMaterials.Length!=1||!renderer.sharedMaterial)continue;
                Material material=renderer.sharedMaterial;
                // The water markers are a WaterfallTrigger and a StatusEmitter on the along-spline
                // template; the lava markers (fx) are a MeshCollider and a CollisionModifier on
                // the extruder.
                bool water=river.spawnAlongSpline&&river.spawnAlongSpline.GetComponent<WaterfallTrigger>()&&river.spawnAlongSpline.GetComponent<StatusEmitter>();
                bool fx=extruder.GetComponent<MeshCollider>()&&extruder.GetComponent<CollisionModifier>();
                // Water needs the water markers and no lava markers, and Lava needs the reverse; a
                // river carrying both sets, or neither, is skipped for either kind.
                if(Kind==JALLETIXNativeResolverKind.Water?!water||fx:!fx||water)continue;
                // After the kind matches, a broken graph throws instead of being skipped: the end
                // rock must sit under the river, the extruder must be its own container, and no
                // PhotonView or Rigidbody may appear anywhere under the river.
                if(!river.endRock||!TransformOwnership.Contains(river.transform,river.endRock.transform)||!extruder.Container||extruder.Container.transform!=extruder.transform||river.GetComponentsInChildren<PhotonView>(true).Length>0||river.GetComponentsInChildren<Rigidbody>(true).Length>0)
                    throw new InvalidOperationException("PEAK's native flow provider has an incomplete or network-owned graph.");
                // A second qualifying river throws, so the result never depends on traversal
                // order.
                if(result!=null)throw new InvalidOperationException($"PEAK has multiple canonical {Kind} flow prefab recipes.");
                result=new(Kind,river,extruder,material,localLava,localWater);
            }
            // A null result from EffectiveProps means the spawner adds nothing to the search; a
            // destroyed or null entry in the prop list throws.
            foreach(PropSpawner spawner in root.GetComponentsInChildren<PropSpawner>(true)){GameObject[]?props=NativePrefabContracts.EffectiveProps(spawner);if(props!=null)foreach(GameObject prop in props)
                {if(!prop)throw new InvalidOperationException("PEAK's native flow candidate is missing.");if(visited.Add(prop))pending.Enqueue(prop);}}
        }return result??throw new InvalidOperationException($"PEAK's canonical {Kind} flow prefab recipe is missing.");
    }
    /// <summary>
    /// Byte-for-byte equality of the two fingerprints; any difference in any serialized field or in
    /// write order makes the recipes unequal.
    /// </summary>
    internal bool Matches(NativeFlowProvider Other)=>Fingerprint.AsSpan().SequenceEqual(Other.Fingerprint);
    internal void WriteManifest(BinaryWriter Writer)
    {
        // The length prefix lets a reader find where the fingerprint ends inside a larger
        // manifest.
        Writer.Write(Fingerprint.Length);
        Writer.Write(Fingerprint);
    }
    /// <summary>
    /// Each value must pass ManifestEncoding.CanEncode, or the whole fingerprint fails. It is
    /// stored as raw IEEE bits, except that any value equal to 0f is written as 0, so -0f and +0f
    /// encode the same; 1f, for example, is written as 0x3F800000.
    /// </summary>
    internal static void WriteScalars(BinaryWriter Writer,params float[] Values){foreach(float value in Values){if(!ManifestEncoding.CanEncode(value))throw new ArgumentException("A native flow scalar exceeds the synchronized numeric range.");Writer.Write(value==0f?0:BitConverter.SingleToInt32Bits(value));}}
    internal static void WriteContact(BinaryWriter Writer,CollisionModifier Contact)
    {
        // The status type and the other enums are written as their int values.
        Writer.Write(Contact.applyEffects);Writer.Write(Contact.applyPetrify);Writer.Write((int)Contact.statusType);
        WriteScalars(Writer,Contact.damage,Contact.cooldown,Contact.knockback,Contact.ragdolledKnockback,Contact.knockbackTowardsFwdVector);
        // The count is written before the mods so that a different number of mods changes the
        // layout as well as the values.
        Writer.Write(Contact.knockbackOnlyWhenStanding);Writer.Write(Contact.standable);Writer.Write(Contact.preventFallDamageIfKnockback);Writer.Write(Contact.additionalMods.Count);
        foreach(CollisionMod mod in Contact!.additionalMods){Writer.Write((int)mod.statusType);WriteScalars(Writer,mod.amount,mod.knockback);}
        Writer.Write(Contact.useBounceCoroutine);WriteScalars(Writer,Contact.superBouncePow,Contact.sinceGroundedOffset,Contact.bounceDotMinimum,Contact.staminaBackOnBounce);
    }
    internal static int WritePrefab(BinaryWriter Writer,GameObject? Prefab)
    {
        // An absent prefab writes only a false flag and returns 0; otherwise ValidateOutput
        // supplies the node count that is returned once every component has been written.
        Writer.Write(Prefab?true:false);if(!Prefab)return 0;int nodeCount=JalletixNativeFlowSettings.ValidateOutput(Prefab);Transform root=Prefab.transform;
        // The hierarchy hash and the particle graph hash are length-prefixed blobs; the particle
        // hash passes the prefab root and its full emitter list for both pairs of arguments.
        byte[] structure=DeterministicObjectIdentity.HashObjectHierarchy(root,"JALLETIX/NativeFlowOutputTemplate/v1");Writer.Write(structure.Length);Writer.Write(structure);
        ParticleSystem[] emitters=Prefab.GetComponentsInChildren<ParticleSystem>(true);byte[] particleGraph=VisualFingerprintWriter.HashParticleGraph(root,root,emitters,emitters);
        Writer.Write(particleGraph.Length);Writer.Write(particleGraph);
        // Every component on every child, including inactive ones, has to match a case; the first
        // matching case wins, so the case order matters.
        foreach(Component component in Prefab.GetComponentsInChildren<Component>(true))switch(component)
        {
            // These component types add no bytes of their own here; the hierarchy and particle
            // hashes above are the only record of them.
            case Transform or MeshFilter or MeshRenderer or ParticleSystem or ParticleSystemRenderer or IgnoreRenderersActive:break;
            // The mesh hash is written only when a shared mesh exists, and nothing marks its
            // absence.
            case MeshCollider collider:WriteCollider(Writer,collider);Writer.Write(collider.convex);Writer.Write((int)collider.cookingOptions);if(collider.sharedMesh)Writer.Write(VisualFingerprintWriter.HashSerializedObject(collider.sharedMesh,"JALLETIX/FlowColliderMesh/v1"));break;
            case CapsuleCollider collider:WriteCollider(Writer,collider);Writer.Write(collider.direction);ManifestEncoding.WriteVector(Writer,collider.center);WriteScalars(Writer,collider.radius,collider.height);break;
            case LODGroup group:ManifestEncoding.WriteVector(Writer,group.localReferencePoint);WriteScalars(Writer,group.size);Writer.Write((int)group.fadeMode);Writer.Write(group.animateCrossFading);
                LOD[] lods=group.GetLODs();Writer.Write(lods.Length);foreach(LOD lod in lods){WriteScalars(Writer,lod.screenRelativeTransitionHeight,lod.fadeTransitionWidth);Writer.Write(lod.renderers.Length);
                    // Renderers are recorded as paths relative to the prefab root; a null renderer
                    // or one outside the root throws.
                    foreach(Renderer renderer in lod.renderers){if(!renderer||!TransformOwnership.Contains(root,renderer.transform))throw new ArgumentException("A flow LOD renderer leaves its output prefab.");Writer.Write(DeterministicObjectIdentity.RelativeTypedComponentStructuralPath(renderer,root));}}break;
            case AudioSource audio:WriteAudio(Writer,audio);break;
            // The loop target has to exist inside the prefab and is written as a relative path
            // after its volume and pitch.
            case AudioLoop loop:if(!loop.loop||!TransformOwnership.Contains(root,loop.loop.transform))throw new ArgumentException("A flow audio loop leaves its output prefab.");WriteScalars(Writer,loop.volume,loop.pitch);Writer.Write(DeterministicObjectIdentity.RelativeTypedComponentStructuralPath(loop.loop,root));break;
            case WaterfallTrigger trigger:WriteScalars(Writer,trigger.force,trigger.drag,trigger.ragdollLength);Writer.Write(trigger.ragdoll);break;
            // Only an exact StatusEmitter reaches this case; a subclass goes on to the later cases
            // and, unless one of them matches, to the default throw. The emitter must be a Hot
            // status with amount ≤ 0, positive radius and tick time, and no overlap or zone
            // warning.
            case StatusEmitter emitter when emitter.GetType()==typeof(StatusEmitter):if(emitter.statusType!=CharacterAfflictions.STATUSTYPE.Hot||emitter.amount>0||emitter.radius<=0||emitter.tickTime<=0||emitter.preventOverlap||emitter.inZoneWarning)throw new InvalidOperationException("Water flow status needs native local cooling without overlap ownership.");Writer.Write((int)emitter.statusType);WriteScalars(Writer,emitter.amount,emitter.radius,emitter.outerFade,emitter.innerFade,emitter.minAmount,emitter.tickTime,emitter.extraWarningTime,emitter.randomStart);Writer.Write(emitter.inZoneWarning);Writer.Write(emitter.preventOverlap);Writer.Write(emitter.overlapIdentifier);break;
            // Only the pusher's SFX binding is checked for ownership; it is not written, and the
            // four timing and knockback values are.
            case WaterfallPusher pusher:if(!pusher.sfx||!TransformOwnership.Contains(root,pusher.sfx.transform))throw new ArgumentException("A waterfall SFX binding leaves its output prefab.");WriteScalars(Writer,pusher.fallTime,pusher.knockback,pusher.downwardKnockback,pusher.cooldown);break;
            // sfxs must be non-null with at most one entry; both the single sfx field and the
            // array entries are written, each with its own presence flag.
            case SFX_PlayOneShot sfx:if(sfx.sfxs==null||sfx.sfxs.Length>1)throw new InvalidOperationException("Flow SFX needs one native sound handle.");Writer.Write(sfx.playOnStart);Writer.Write(sfx.playOnEnable);Writer.Write(sfx.followTransform);Writer.Write(sfx.stopOnDisable);WriteSfx(Writer,sfx.sfx);Writer.Write(sfx.sfxs.Length);foreach(SFX_Instance instance in sfx.sfxs)WriteSfx(Writer,instance);break;
            case BakedVolumeLight light:Writer.Write((int)light.mode);ManifestEncoding.WriteColor(Writer,light.color);WriteScalars(Writer,light.intensity,light.radius,light.falloff,light.coneFalloff,light.coneSize);break;
            // Writes the enabled state, the baking output, color and shadow values, and the masks;
            // the cookie is hashed only when present, behind a flag.
            case Light light:Writer.Write(light.enabled);Writer.Write((int)light.type);LightBakingOutput baking=light.bakingOutput;Writer.Write((int)baking.lightmapBakeType);Writer.Write((int)baking.mixedLightingMode);Writer.Write(baking.isBaked);Writer.Write(baking.probeOcclusionLightIndex);Writer.Write(baking.occlusionMaskChannel);ManifestEncoding.WriteColor(Writer,light.color);WriteScalars(Writer,light.intensity,light.range,light.spotAngle,light.innerSpotAngle,light.bounceIntensity,light.shadowStrength,light.shadowBias,light.shadowNormalBias,light.shadowNearPlane,light.cookieSize2D.x,light.cookieSize2D.y,light.colorTemperature);Writer.Write(light.useColorTemperature);Writer.Write((int)light.shadows);Writer.Write((int)light.renderMode);Writer.Write(light.cullingMask);Writer.Write(light.renderingLayerMask);Writer.Write(light.cookie?true:false);if(light.cookie)Writer.Write(VisualFingerprintWriter.HashSerializedObject(light.cookie,"JALLETIX/NativeFlowLightCookie/v1"));break;
            // Any component type not listed above makes the whole capture fail instead of being
            // silently left out of the fingerprint.
            default:throw new InvalidOperationException("Native flow output component '"+component.GetType().Name+"' is unsupported.");
        }return nodeCount;
    }
    private static void WriteCollider(BinaryWriter Writer,Collider Collider)
    {
        // Layer overrides are written as raw mask values.
        Writer.Write(Collider.enabled);Writer.Write(Collider.isTrigger);WriteScalars(Writer,Collider.contactOffset);Writer.Write(Collider.includeLayers.value);Writer.Write(Collider.excludeLayers.value);
        // The physics material section is optional, and the presence flag is written even when the
        // material is absent.
        Writer.Write(Collider.layerOverridePriority);Writer.Write(Collider.providesContacts);PhysicsMaterial? material=Collider.sharedMaterial;Writer.Write(material?true:false);
        if(!material)return;WriteScalars(Writer,material.dynamicFriction,material.staticFriction,material.bounciness);Writer.Write((int)material.frictionCombine);Writer.Write((int)material.bounceCombine);
    }
    internal static void WriteAudio(BinaryWriter Writer,AudioSource Audio)
    {
        // The source's resource has to be exactly its clip, so a source driven by any other
        // resource is rejected before anything is written.
        if(!Audio.clip||Audio.resource!=Audio.clip)throw new InvalidOperationException("Native flow audio needs a direct clip resource.");BiomeAuthoringContract.WriteClip(Writer,Audio.clip);
        Writer.Write(Audio.enabled);Writer.Write(Audio.loop);Writer.Write(Audio.playOnAwake);Writer.Write(Audio.priority);Writer.Write(Audio.mute);Writer.Write(Audio.bypassEffects);
        Writer.Write(Audio.bypassListenerEffects);Writer.Write(Audio.bypassReverbZones);Writer.Write(Audio.ignoreListenerPause);Writer.Write(Audio.ignoreListenerVolume);
        Writer.Write(Audio.spatialize);Writer.Write(Audio.spatializePostEffects);Writer.Write((int)Audio.velocityUpdateMode);Writer.Write((int)Audio.rolloffMode);
        WriteScalars(Writer,Audio.volume,Audio.pitch,Audio.panStereo,Audio.spatialBlend,Audio.reverbZoneMix,Audio.dopplerLevel,Audio.spread,Audio.minDistance,Audio.maxDistance);
        // The mixer route is fingerprinted from the output group alone; default fills the second
        // argument, and the source name and "native flow" label are passed with it.
        AudioMixerRouteFingerprint route=AudioMixerRouteFingerprint.Create(Audio.outputAudioMixerGroup,default,Audio.name,"native flow");route.WriteManifest(Writer);
        // The four custom curves are written in a fixed order: rolloff, spatial blend, reverb zone
        // mix, then spread.
        NativeNetworkPrefabGraph.WriteCurve(Writer,Audio.GetCustomCurve(AudioSourceCurveType.CustomRolloff));NativeNetworkPrefabGraph.WriteCurve(Writer,Audio.GetCustomCurve(AudioSourceCurveType.SpatialBlend));
        NativeNetworkPrefabGraph.WriteCurve(Writer,Audio.GetCustomCurve(AudioSourceCurveType.ReverbZoneMix));NativeNetworkPrefabGraph.WriteCurve(Writer,Audio.GetCustomCurve(AudioSourceCurveType.Spread));
    }
    internal static void WriteSfx(BinaryWriter Writer,SFX_Instance? Sfx)
    {
        // A null SFX writes only a false flag. Otherwise the clip array must be non-empty with
        // every clip present, and settings must be non-null, before anything more is written.
        Writer.Write(Sfx?true:false);if(!Sfx)return;if(Sfx.clips==null||Sfx.clips.Length<=0||Sfx.settings==null)throw new ArgumentException("Flow SFX has no native audio payload.");
        foreach(AudioClip clip in Sfx.clips)if(!clip)throw new ArgumentException("Flow SFX contains a missing clip.");BiomeAuthoringContract.WriteClips(Writer,Sfx.clips);SFX_Settings settings=Sfx.settings;
        // The settings are written in a fixed order: the volume and pitch values with their
        // variations, spatial blend, Doppler level, range and cooldown, followed by the instance
        // limit.
        WriteScalars(Writer,settings.volume,settings.volume_Variation,settings.pitch,settings.pitch_Variation,settings.spatialBlend,settings.dopplerLevel,settings.range,settings.cooldown);Writer.Write(settings.maxInstances_NOT_IMPLEMENTED);
    }
}
