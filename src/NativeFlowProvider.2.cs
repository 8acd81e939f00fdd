/*
 * Captures one canonical water or lava flow prefab recipe from the native segment catalog and
 * turns it into a byte fingerprint, so two captures can be compared and the bytes copied into a
 * manifest. Capture walks prefab hierarchies breadth-first from a segment parent, following each
 * PropSpawner's effective props, and hands the single LavaRiver that fits the requested kind to
 * the constructor. The constructor keeps the template references and serializes the river,
 * extrude, material, output prefab and local zone settings. WritePrefab serializes every component
 * of an output template and throws on any type it does not list, and all floats pass through
 * WriteScalars.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Splines;

namespace JALLETIX.Library;

// A parameter profile alone has no source of particle, audio, or collider
// resources. The WaterZone and LavaRiver are the canonical prefab recipes, and
// the manifest carries their complete deterministic output hierarchies.
internal sealed class NativeFlowProvider {
	/// <summary>
	/// Serialized capture bytes, built once at the end of the constructor; Matches compares them
	/// and WriteManifest copies them out with a length prefix.
	/// </summary>
	private readonly byte[] Fingerprint;
	internal readonly JALLETIXNativeResolverKind Kind;
	internal readonly Material Material;
	internal readonly Material ZoneMaterial;
	internal readonly GameObject EndRock;
	internal readonly GameObject Splash;
	internal readonly GameObject AlongSpline;
	internal readonly GameObject Light;
	internal readonly GameObject[] Details;
	/// <summary>
	/// Node counts come from JalletixNativeFlowSettings.ValidateOutput through WritePrefab; a
	/// missing template gives 0.
	/// </summary>
	internal readonly int EndRockNodes;
	internal readonly int SplashNodes;
	internal readonly int AlongSplineNodes;
	internal readonly int LightNodes;
	internal readonly int[] DetailNodes;
	internal readonly WaterfallPusher Pusher;
	internal readonly CollisionModifier Contact;
	private NativeFlowProvider( JALLETIXNativeResolverKind Kind, LavaRiver River,
			SplineExtrude Extrude, Material Material, Lava LocalLava, WaterZone LocalWater ) {
		this.Kind = Kind;
		this.Material = Material;
		// Capture passes a LocalWater only for Water and a LocalLava only for Lava, so
		// ZoneMaterial comes from whichever zone is present and stays null when neither is.
		if ( LocalWater ) {
			if ( !LocalWater.waterPlane || !LocalWater.waterPlane.sharedMaterial )
				throw new InvalidOperationException( "PEAK's WaterZone provider has no surface material." );
			ZoneMaterial = LocalWater.waterPlane.sharedMaterial;
		}
		if ( LocalLava ) {
			// The first MeshRenderer under the Lava object, inactive ones included, is taken as
			// the lava area surface.
			MeshRenderer Area = LocalLava.GetComponentInChildren<MeshRenderer>( true );
			if ( !Area || !Area.sharedMaterial )
				throw new InvalidOperationException( "PEAK's local Lava provider has no surface material." );
			ZoneMaterial = Area.sharedMaterial;
		}
		EndRock = River.endRock;
		Splash = River.splash;
		AlongSpline = River.spawnAlongSpline;
		// The array clone holds the same prefab references; DetailNodes is sized to match and is
		// filled by the write loop below.
		Details = ( GameObject[] )River.detailsAlongSpline.Clone();
		DetailNodes = new int[ Details.Length ];
		BakedVolumeLight[] Baked = River.GetComponentsInChildren<BakedVolumeLight>( true );
		// Only lights parented directly to the river count as the light template; a second one
		// throws, and none leaves Light null, which WritePrefab records as absent.
		for ( int I = 0; I < Baked.Length; I++ )
			if ( Baked[ I ].transform.parent == River.transform ) {
				if ( Light ) throw new InvalidOperationException(
					"The native flow provider has multiple light templates." );
				Light = Baked[ I ].gameObject;
			}
		Pusher = Splash ? Splash.GetComponentInChildren<WaterfallPusher>( true ) : null;
		Contact = Extrude.GetComponent<CollisionModifier>();
		using MemoryStream Writing = new( );
		using ( BinaryWriter Writer = new( Writing, System.Text.Encoding.UTF8, true ) ) {
			// The tag and kind lead the bytes, so a water capture and a lava capture differ from
			// the first fields on.
			Writer.Write( "JALLETIX/NativeFlowProvider/v2" );
			Writer.Write( ( byte )Kind );
			// From here the write order is the fingerprint layout; moving or inserting a field
			// changes every fingerprint and manifest produced.
			WriteScalars( Writer,
				River.spawnVel, River.gravity, River.wallStick, River.drag, River.timeStep,
				River.maxLength, River.prefDistancePerFrame );
			Writer.Write( River.maxSteps );
			Writer.Write( River.spawnLights );
			Writer.Write( River.stepsAlongSpline );
			WriteScalars( Writer, Extrude.Radius, Extrude.SegmentsPerUnit );
			Writer.Write( Extrude.Sides );
			Writer.Write( Extrude.Capped );
			Writer.Write( Extrude.RebuildOnSplineChange );
			Writer.Write( VisualFingerprintWriter.HashSerializedObject( Material,
				"JALLETIX/NativeFlowMaterial/v1" ) );
			EndRockNodes = WritePrefab( Writer, River.endRock );
			SplashNodes = WritePrefab( Writer, River.splash );
			AlongSplineNodes = WritePrefab( Writer, River.spawnAlongSpline );
			Writer.Write( Details.Length );
			for ( int I = 0; I < Details.Length; I++ )
				DetailNodes[ I ] = WritePrefab( Writer, Details[ I ] );
			LightNodes = WritePrefab( Writer, Light );
			// Each optional block is preceded by a presence flag, so an absent block and a present
			// block can't serialize to the same run of bytes.
			Writer.Write( Contact ? true : false );
			if ( Contact ) {
				Writer.Write( Contact.gameObject.layer );
				WriteContact( Writer, Contact );
			}
			Writer.Write( LocalLava ? true : false );
			if ( LocalLava ) {
				// Lava.Heat emits a native hazard status while its local
				// EnablerTrigger collider is performing entry or stay checks.
				// Keep the exact status inputs and local Area material phase.
				WriteScalars( Writer, LocalLava.heatRate, LocalLava.heat, LocalLava.height );
				Writer.Write( LocalLava.isKiln );
				Writer.Write( VisualFingerprintWriter.HashSerializedObject( ZoneMaterial,
					"JALLETIX/NativeLavaZoneMaterial/v1" ) );
			}
			Writer.Write( LocalWater ? true : false );
			if ( LocalWater ) {
				WriteScalars( Writer, LocalWater.movementModifierShallow,
					LocalWater.movementModifierDeep,
					LocalWater.movementModifierJumping,
					LocalWater.jumpMultiplier, LocalWater.animModShallow,
					LocalWater.animModDeep );
				Writer.Write( LocalWater.disableSprintJump );
				Writer.Write( VisualFingerprintWriter.HashSerializedObject( ZoneMaterial,
					"JALLETIX/NativeWaterZoneMaterial/v1" ) );
			}
		}
		Fingerprint = Writing.ToArray( );
	}
	/// <summary>
	/// Water rivers are searched under the Tropics segment and lava rivers under Caldera, while the
	/// canonical WaterZone is taken from Beach.
	/// </summary>
	internal static NativeFlowProvider Capture( NativeSegmentCatalog Catalog, JALLETIXNativeResolverKind Kind ) {
		NativeOrdinarySegmentSource Source = Catalog.RequireOrdinary(
			Kind == JALLETIXNativeResolverKind.Water ? "Tropics" : "Caldera" );
		// Queued stops a prefab reached through several spawners from being expanded twice, and
		// Rivers stops a river found under several roots from being judged twice.
		Queue<GameObject> Pending = new( );
		HashSet<GameObject> Queued = new( );
		HashSet<LavaRiver> Rivers = new( );
		Pending.Enqueue( Source.SegmentParent );
		Queued.Add( Source.SegmentParent );
		NativeFlowProvider Provider = null;
		Lava LocalLava = null;
		if ( Kind == JALLETIXNativeResolverKind.Lava )
			foreach ( Lava Local in Source.SegmentParent.GetComponentsInChildren<Lava>( true ) )
				// The component type also owns the public Heat execution entry.
				// A PropSpawner may retain a deterministic stateless clone.
				if ( Local.GetType( ) == typeof( Lava ) ) {
					if ( LocalLava ) throw new InvalidOperationException(
						"PEAK's Caldera source has multiple local Lava providers." );
					LocalLava = Local;
				}
		WaterZone LocalWater = null;
		if ( Kind == JALLETIXNativeResolverKind.Water )
			foreach ( WaterZone Local in Catalog.RequireOrdinary( "Beach" )
					.SegmentParent.GetComponentsInChildren<WaterZone>( true ) )
				// PoisonWaterAndCurrentZone wraps WaterZone without replacing
				// its concrete OnTriggerStay2D execution entry.
				if ( Local.GetType( ) == typeof( WaterZone ) ) {
					if ( LocalWater ) throw new InvalidOperationException(
						"PEAK's Beach source has multiple canonical WaterZone providers." );
					LocalWater = Local;
				}
		while ( Pending.Count > 0 ) {
			GameObject Prefab = Pending.Dequeue( );
			// Objects that belong to a valid scene are not searched for rivers, but their
			// PropSpawners below are still followed.
			foreach ( LavaRiver River in Prefab.scene.IsValid( ) ? Array.Empty<LavaRiver>( ) :
					Prefab.GetComponentsInChildren<LavaRiver>( true ) )
				if ( Rivers.Add( River ) ) {
					SplineExtrude[] Extrudes = River.GetComponentsInChildren<SplineExtrude>( true );
					// A river without exactly one extrude, or without a single-material surface
					// renderer, is not a candidate and is skipped silently.
					if ( Extrudes.Length != 1 ) continue;
					SplineExtrude Extrude = Extrudes[ 0 ];
					MeshRenderer Surface = Extrude.GetComponent<MeshRenderer>( );
					if ( !Surface || Surface.sharedMaterials.Length != 1
							|| !Surface.sharedMaterial ) continue;
					Material Material = Surface.sharedMaterial;
					// Water candidates need the waterfall pair and no contact collider, and lava
					// candidates need the reverse. For example, a river with MeshCollider and
					// CollisionModifier but no WaterfallTrigger gives Contact true and Waterfall
					// false, so it is accepted for Lava and skipped for Water.
					bool Waterfall = River.spawnAlongSpline
						&& River.spawnAlongSpline.GetComponent<WaterfallTrigger>( )
						&& River.spawnAlongSpline.GetComponent<StatusEmitter>( );
					bool Contact = Extrude.GetComponent<MeshCollider>( )
						&& Extrude.GetComponent<CollisionModifier>( );
					if ( Kind == JALLETIXNativeResolverKind.Water ? !Waterfall || Contact
							: !Contact || Waterfall ) continue;
					// Once a river passes classification, a missing end rock outside the river, an
					// extrude container elsewhere, or any PhotonView or Rigidbody throws instead
					// of skipping.
					if ( !River.endRock || !TransformOwnership.Contains (
								River.transform, River.endRock.transform )
							|| !Extrude.Container || Extrude.Container.transform
								!= Extrude.transform
							|| River.GetComponentsInChildren<PhotonView>( true ).Length != 0
							|| River.GetComponentsInChildren<Rigidbody>( true ).Length != 0 )
						throw new InvalidOperationException(
							"PEAK's native flow provider has an incomplete or network-owned graph." );
					// A second river that also passes every check makes the recipe ambiguous, so
					// capture fails rather than picking one.
					if ( Provider != null )
						throw new InvalidOperationException( string.Format(
							"PEAK has multiple canonical {0} flow prefab recipes.", Kind ) );
					Provider = new( Kind, River, Extrude, Material, LocalLava, LocalWater );
				}
			// Discover composition inside the analyzed native prefab hierarchy
			// only. Scene-role detector clones are not part of the native flow
			// provider, and following PathPoint.legs through a clone can walk
			// back into randomized route state.
			foreach ( PropSpawner Spawner in Prefab.GetComponentsInChildren<PropSpawner>( true ) ) {
				// The native constructor evaluates all four props at one seed;
				// only that selected prefab is semantic provider composition.
				GameObject[] Props = NativePrefabContracts.EffectiveProps( Spawner );
				// A spawner that yields no effective props adds nothing to the queue.
				if ( Props == null ) continue;
				foreach ( GameObject Child in Props ) {
					if ( !Child ) throw new InvalidOperationException(
						"PEAK's native flow candidate is missing." );
					if ( Queued.Add( Child ) ) Pending.Enqueue( Child );
				}
			}
		}
		// Capture fails when the whole walk finds no accepted river.
		return Provider ?? throw new InvalidOperationException( string.Format(
			"PEAK's canonical {0} flow prefab recipe is missing.", Kind ) );
	}
	/// <summary>
	/// Byte-for-byte equality of the two fingerprints, so any field difference or order difference
	/// means no match.
	/// </summary>
	internal bool Matches( NativeFlowProvider Other ) =>
		Fingerprint.AsSpan( ).SequenceEqual( Other.Fingerprint );
	internal void WriteManifest( BinaryWriter Writer ) {
		// The length prefix lets a reader find where the fingerprint bytes end.
		Writer.Write( Fingerprint.Length );
		Writer.Write( Fingerprint );
	}
	/// <summary>
	/// Each value is checked against ManifestEncoding's range before it is written, and the first
	/// value out of range throws.
	/// </summary>
	internal static void WriteScalars( BinaryWriter Writer, params float[ ] Values ) {
		foreach ( float Value in Values ) {
			if ( !ManifestEncoding.CanEncode( Value ) )
				throw new ArgumentException(
					"A native flow scalar exceeds the synchronized numeric range." );
			// Normalize -0 while preserving every nonzero float32 payload,
			// including negative lava heat.
			Writer.Write( Value == 0f ? 0 : BitConverter.SingleToInt32Bits( Value ) );
		}
	}
	internal static void WriteContact( BinaryWriter Writer, CollisionModifier Contact ) {
		Writer.Write( Contact.applyEffects );
		Writer.Write( Contact.applyPetrify );
		Writer.Write( ( int )Contact.statusType );
		WriteScalars( Writer, Contact.damage, Contact.cooldown, Contact.knockback,
			Contact.ragdolledKnockback, Contact.knockbackTowardsFwdVector );
		Writer.Write( Contact.knockbackOnlyWhenStanding );
		Writer.Write( Contact.standable );
		Writer.Write( Contact.preventFallDamageIfKnockback );
		// The modifier count is written first, so lists of different lengths never line up byte
		// for byte.
		Writer.Write( Contact.additionalMods.Count );
		foreach ( CollisionMod Modifier in Contact.additionalMods ) {
			Writer.Write( ( int )Modifier.statusType );
			WriteScalars( Writer, Modifier.amount, Modifier.knockback );
		}
		Writer.Write( Contact.useBounceCoroutine );
		WriteScalars( Writer, Contact.superBouncePow, Contact.sinceGroundedOffset,
			Contact.bounceDotMinimum, Contact.staminaBackOnBounce );
	}
	/// <summary>
	/// An absent prefab writes only false and returns 0. Otherwise it writes the hierarchy
	/// identity, the particle graph hash and then one record per component, in the order
	/// GetComponentsInChildren returns them.
	/// </summary>
	internal static int WritePrefab( BinaryWriter Writer, GameObject Prefab ) {
		Writer.Write( Prefab ? true : false );
		if ( !Prefab ) return 0;
		int Count = JalletixNativeFlowSettings.ValidateOutput( Prefab );
		Transform Output = Prefab.transform;
		byte[ ] Identity = DeterministicObjectIdentity.HashObjectHierarchy( Output,
			"JALLETIX/NativeFlowOutputTemplate/v1" );
		Writer.Write( Identity.Length );
		Writer.Write( Identity );
		ParticleSystem[ ] Particles = Prefab.GetComponentsInChildren<ParticleSystem>( true );
		byte[ ] ParticleGraph = VisualFingerprintWriter.HashParticleGraph( Output,
			Output, Particles, Particles );
		Writer.Write( ParticleGraph.Length );
		Writer.Write( ParticleGraph );
		foreach ( Component Child in Prefab.GetComponentsInChildren<Component>( true ) )
			switch ( Child ) {
				// Render/property components and explicitly authored particle
				// components are represented by the particle fingerprint.
				case Transform:
				case MeshFilter:
				case MeshRenderer:
				case ParticleSystem:
				case ParticleSystemRenderer:
				// Hide/show lifecycle settings change addresses only.
				case IgnoreRenderersActive: break;
				case MeshCollider Collider:
					WriteCollider( Writer, Collider );
					Writer.Write( Collider.convex );
					Writer.Write( ( int )Collider.cookingOptions );
					// The collider mesh hash is written only when a shared mesh is assigned.
					if ( Collider.sharedMesh ) Writer.Write(
						VisualFingerprintWriter.HashSerializedObject( Collider.sharedMesh,
							"JALLETIX/FlowColliderMesh/v1" ) );
					break;
				case CapsuleCollider Collider:
					WriteCollider( Writer, Collider );
					Writer.Write( Collider.direction );
					ManifestEncoding.WriteVector( Writer, Collider.center );
					WriteScalars( Writer, Collider.radius, Collider.height );
					break;
				case LODGroup Group:
					ManifestEncoding.WriteVector( Writer, Group.localReferencePoint );
					WriteScalars( Writer, Group.size );
					Writer.Write( ( int )Group.fadeMode );
					Writer.Write( Group.animateCrossFading );
					// Each LOD writes its transition values, then its renderer count, then each
					// renderer as a structural path relative to the output root, so every renderer
					// must sit inside that root.
					LOD[ ] Levels = Group.GetLODs( );
					Writer.Write( Levels.Length );
					foreach ( LOD Level in Levels ) {
						WriteScalars( Writer, Level.screenRelativeTransitionHeight,
							Level.fadeTransitionWidth );
						Writer.Write( Level.renderers.Length );
						foreach ( Renderer Renderer in Level.renderers ) {
							if ( !Renderer || !TransformOwnership.Contains(
									Output, Renderer.transform ) )
								throw new ArgumentException(
									"A flow LOD renderer leaves its output prefab." );
							Writer.Write( DeterministicObjectIdentity
								.RelativeTypedComponentStructuralPath(
								Renderer, Output ) );
						}
					}
					break;
				case AudioSource Audio: WriteAudio( Writer, Audio ); break;
				case AudioLoop Loop:
					// The looped source has to live inside the output template; it is recorded as
					// a relative path, and its own AudioSource settings come from the AudioSource
					// case.
					if ( !Loop.loop || !TransformOwnership.Contains( Output,
							Loop.loop.transform ) )
						throw new ArgumentException(
							"A flow audio loop leaves its output prefab." );
					WriteScalars( Writer, Loop.volume, Loop.pitch );
					Writer.Write( DeterministicObjectIdentity
						.RelativeTypedComponentStructuralPath( Loop.loop,
						Output ) );
					break;
				case WaterfallTrigger Trigger:
					WriteScalars( Writer, Trigger.force, Trigger.drag,
						Trigger.ragdollLength );
					Writer.Write( Trigger.ragdoll );
					break;
				case StatusEmitter Emitter:
					// Only the exact StatusEmitter type is accepted, not subclasses.
					if ( Emitter.GetType( ) != typeof( StatusEmitter ) )
						throw new InvalidOperationException( "Native flow output component '"
							+ Child.GetType( ).Name + "' is unsupported." );
					// Only cooling is allowed: a Hot status with amount ≤ 0, positive radius and
					// tick time, and no overlap or warning. For example, amount -0.1 with radius 2
					// passes, while amount 0.1 throws.
					if ( Emitter.statusType != CharacterAfflictions.STATUSTYPE.Hot
							|| Emitter.amount > 0f || Emitter.radius <= 0f
							|| Emitter.tickTime <= 0f || Emitter.preventOverlap
							|| Emitter.inZoneWarning )
						throw new InvalidOperationException(
							"Water flow status needs native local cooling without overlap ownership." );
					Writer.Write( ( int )Emitter.statusType );
					WriteScalars( Writer, Emitter.amount, Emitter.radius,
						Emitter.outerFade, Emitter.innerFade, Emitter.minAmount,
						Emitter.tickTime, Emitter.extraWarningTime, Emitter.randomStart );
					Writer.Write( Emitter.inZoneWarning );
					Writer.Write( Emitter.preventOverlap );
					Writer.Write( Emitter.overlapIdentifier );
					break;
				case WaterfallPusher Pusher:
					if ( !Pusher.sfx || !TransformOwnership.Contains( Output,
							Pusher.sfx.transform ) )
						throw new ArgumentException(
							"A waterfall SFX binding leaves its output prefab." );
					WriteScalars( Writer, Pusher.fallTime, Pusher.knockback,
						Pusher.downwardKnockback, Pusher.cooldown );
					break;
				case SFX_PlayOneShot Play:
					// sfxs must exist and hold at most one entry, so an empty array passes and is
					// written with count 0 after the single sfx.
					if ( Play.sfxs == null || Play.sfxs.Length > 1 )
						throw new InvalidOperationException(
							"Flow SFX needs one native sound handle." );
					Writer.Write( Play.playOnStart );
					Writer.Write( Play.playOnEnable );
					Writer.Write( Play.followTransform );
					Writer.Write( Play.stopOnDisable );
					WriteSfx( Writer, Play.sfx );
					Writer.Write( Play.sfxs.Length );
					foreach ( SFX_Instance Entry in Play.sfxs ) WriteSfx( Writer, Entry );
					break;
				// The baked volume light case records mode, color and shape scalars, and the
				// built-in Light case follows with its own settings.
				case BakedVolumeLight Volume:
					Writer.Write( ( int )Volume.mode );
					ManifestEncoding.WriteColor( Writer, Volume.color );
					WriteScalars( Writer, Volume.intensity, Volume.radius, Volume.falloff,
						Volume.coneFalloff, Volume.coneSize );
					break;
				case Light Light:
					Writer.Write( Light.enabled );
					Writer.Write( ( int )Light.type );
					// Lightmap bake results are written alongside the runtime settings, so the
					// same light baked differently fingerprints differently.
					LightBakingOutput Bake = Light.bakingOutput;
					Writer.Write( ( int )Bake.lightmapBakeType );
					Writer.Write( ( int )Bake.mixedLightingMode );
					Writer.Write( Bake.isBaked );
					Writer.Write( Bake.probeOcclusionLightIndex );
					Writer.Write( Bake.occlusionMaskChannel );
					ManifestEncoding.WriteColor( Writer, Light.color );
					WriteScalars( Writer, Light.intensity, Light.range, Light.spotAngle,
						Light.innerSpotAngle, Light.bounceIntensity, Light.shadowStrength,
						Light.shadowBias, Light.shadowNormalBias, Light.shadowNearPlane,
						Light.cookieSize2D.x, Light.cookieSize2D.y,
						Light.colorTemperature );
					Writer.Write( Light.useColorTemperature );
					// Light shadows materialize conditional shadow-resource,
					// shadow-map, and volume-shadow passes, so identity is flow
					// visual output rather than only a runtime shadow preference.
					Writer.Write( ( int )Light.shadows );
					Writer.Write( ( int )Light.renderMode );
					Writer.Write( Light.cullingMask );
					Writer.Write( Light.renderingLayerMask );
					Writer.Write( Light.cookie ? true : false );
					if ( Light.cookie ) Writer.Write(
						VisualFingerprintWriter.HashSerializedObject( Light.cookie,
							"JALLETIX/NativeFlowLightCookie/v1" ) );
					break;
				default: throw new InvalidOperationException( "Native flow output component '"
					+ Child.GetType( ).Name + "' is unsupported." );
			}
		return Count;
	}
	/// <summary>
	/// Shared by the mesh and capsule cases: common collider flags, the layer masks, and the
	/// physics material when one is assigned.
	/// </summary>
	private static void WriteCollider( BinaryWriter Writer, Collider Collider ) {
		Writer.Write( Collider.enabled );
		Writer.Write( Collider.isTrigger );
		WriteScalars( Writer, Collider.contactOffset );
		Writer.Write( Collider.includeLayers.value );
		Writer.Write( Collider.excludeLayers.value );
		Writer.Write( Collider.layerOverridePriority );
		Writer.Write( Collider.providesContacts );
		PhysicsMaterial Material = Collider.sharedMaterial;
		Writer.Write( Material ? true : false );
		// Without a physics material only the false flag is written.
		if ( !Material ) return;
		WriteScalars( Writer, Material.dynamicFriction, Material.staticFriction,
			Material.bounciness );
		Writer.Write( ( int )Material.frictionCombine );
		Writer.Write( ( int )Material.bounceCombine );
	}
	internal static void WriteAudio( BinaryWriter Writer, AudioSource Audio ) {
		// The clip must also be the source's resource, so a source that plays some other resource
		// type is rejected.
		if ( !Audio.clip || Audio.resource != Audio.clip )
			throw new InvalidOperationException( "Native flow audio needs a direct clip resource." );
		BiomeAuthoringContract.WriteClip( Writer, Audio.clip );
		Writer.Write( Audio.enabled );
		Writer.Write( Audio.loop );
		Writer.Write( Audio.playOnAwake );
		Writer.Write( Audio.priority );
		Writer.Write( Audio.mute );
		Writer.Write( Audio.bypassEffects );
		Writer.Write( Audio.bypassListenerEffects );
		Writer.Write( Audio.bypassReverbZones );
		Writer.Write( Audio.ignoreListenerPause );
		Writer.Write( Audio.ignoreListenerVolume );
		Writer.Write( Audio.spatialize );
		Writer.Write( Audio.spatializePostEffects );
		Writer.Write( ( int )Audio.velocityUpdateMode );
		Writer.Write( ( int )Audio.rolloffMode );
		WriteScalars( Writer, Audio.volume, Audio.pitch, Audio.panStereo, Audio.spatialBlend,
			Audio.reverbZoneMix, Audio.dopplerLevel, Audio.spread, Audio.minDistance, Audio.maxDistance );
		// The route fingerprint covers the mixer group output; the source name and a label are
		// also passed to its factory.
		AudioMixerRouteFingerprint Route = AudioMixerRouteFingerprint.Create(
			Audio.outputAudioMixerGroup, default, Audio.name, "native flow" );
		Route.WriteManifest( Writer );
		// Four custom curves are written in a fixed order: rolloff, spatial blend, reverb zone
		// mix, spread.
		NativeNetworkPrefabGraph.WriteCurve( Writer, Audio.GetCustomCurve(
			AudioSourceCurveType.CustomRolloff ) );
		NativeNetworkPrefabGraph.WriteCurve( Writer, Audio.GetCustomCurve(
			AudioSourceCurveType.SpatialBlend ) );
		NativeNetworkPrefabGraph.WriteCurve( Writer, Audio.GetCustomCurve(
			AudioSourceCurveType.ReverbZoneMix ) );
		NativeNetworkPrefabGraph.WriteCurve( Writer, Audio.GetCustomCurve(
			AudioSourceCurveType.Spread ) );
	}
	internal static void WriteSfx( BinaryWriter Writer, SFX_Instance Sfx ) {
		// A null SFX writes false and nothing else, so an empty slot still serializes to a fixed
		// form.
		Writer.Write( Sfx ? true : false );
		if ( !Sfx ) return;
		// A present SFX needs at least one clip, no null clips and settings, or it throws before
		// any clip data is written.
		if ( Sfx.clips is not { Length: > 0 } || Sfx.settings == null )
			throw new ArgumentException( "Flow SFX has no native audio payload." );
		foreach ( AudioClip Required in Sfx.clips ) if ( !Required )
			throw new ArgumentException( "Flow SFX contains a missing clip." );
		BiomeAuthoringContract.WriteClips( Writer, Sfx.clips );
		SFX_Settings Settings = Sfx.settings;
		WriteScalars( Writer, Settings.volume, Settings.volume_Variation, Settings.pitch,
			Settings.pitch_Variation, Settings.spatialBlend, Settings.dopplerLevel,
			Settings.range, Settings.cooldown );
		Writer.Write( Settings.maxInstances_NOT_IMPLEMENTED );
	}
}
