/*
 * Finds the native vine and hanging-bridge providers, copies their model, network view and
 * warning-audio settings into immutable recipes, and rebuilds matching vines on caller-supplied
 * driver objects. The search starts at the "Beach" catalog entry and follows every prefab its prop
 * spawners can place. Seal delays that search until Prepare first needs a recipe, and a single
 * Inventory then serves both the vine and the bridge. Each Recipe builds a byte fingerprint as it
 * is constructed. Inventory rejects providers of one kind whose fingerprints differ, and the
 * manifest writers emit the fingerprints so prepared recipes can be compared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Photon.Pun;
using UnityEngine;

namespace JALLETIX.Library;

/// <summary>Complete retained bridge provider facts.</summary>
internal readonly struct PropBridgeResponse
{
	/// <summary>Retained warning duration.</summary>
	internal readonly float WarningSeconds;
	/// <summary>Retained feedback start distance.</summary>
	internal readonly float StartDistance;
	/// <summary>Retained idle shake amount.</summary>
	internal readonly float StartAmount;
	/// <summary>Retained climbing shake amount.</summary>
	internal readonly float ClimbingAmount;
	/// <summary>Retained hit interval.</summary>
	internal readonly float ClimbingInterval;
	/// <summary>Retained warning AudioSource clip.</summary>
	internal readonly AudioClip WarningClip;

	/// <summary>Creates immutable bridge facts.</summary>
	internal PropBridgeResponse(float WarningSeconds, AudioClip WarningClip, float StartDistance, float StartAmount, float ClimbingAmount, float ClimbingInterval)
	{
		this.WarningSeconds = WarningSeconds;
		this.WarningClip = WarningClip;
		this.StartDistance = StartDistance;
		this.StartAmount = StartAmount;
		this.ClimbingAmount = ClimbingAmount;
		this.ClimbingInterval = ClimbingInterval;
	}

	/// <summary>Whether shaking must be installed.</summary>
	internal bool NeedsFeedback
		=> StartAmount > 0f || ClimbingAmount > 0f;

	/// <summary>Serializes bridge facts.</summary>
	internal void WriteManifest(BinaryWriter Writer)
	{
		// This write order sets the manifest byte layout, and that layout feeds Recipe
		// fingerprints, so reordering it changes the fingerprint of every bridge.
		ManifestEncoding.WriteScalar(Writer, WarningSeconds);
		BiomeAuthoringContract.WriteClip(Writer, WarningClip);
		ManifestEncoding.WriteScalar(Writer, StartDistance);
		ManifestEncoding.WriteScalar(Writer, StartAmount);
		ManifestEncoding.WriteScalar(Writer, ClimbingAmount);
		ManifestEncoding.WriteScalar(Writer, ClimbingInterval);
	}
}

/// <summary>Complete copied recipes for the two native vine providers.</summary>
internal sealed class NativeVineRecipes
{
	/// <summary>Requests an ordinary vine recipe.</summary>
	internal const int VineMask = 1;
	/// <summary>Requests a hanging bridge recipe.</summary>
	internal const int BridgeMask = 2;
	/// <summary>
	/// Null when the mask given to Prepare did not include the matching bit.
	/// </summary>
	private readonly Recipe? Vine;
	private readonly Recipe? Bridge;

	private NativeVineRecipes(Recipe? Vine, Recipe? Bridge)
	{
		this.Vine = Vine;
		this.Bridge = Bridge;
	}
	/// <summary>Stages both original providers.</summary>
	internal static Seal BeginSeal(NativeSegmentCatalog Catalog)
		=> new(Catalog);
	/// <summary>Selects one complete copied recipe.</summary>
	internal Recipe Require(JalletixVineProfile Profile)
		=> Profile switch
		{
			JalletixVineProfile.Vine => Vine!,
			JalletixVineProfile.HangingBridge => Bridge!,
			_ => throw new InvalidOperationException("Prepared vine profile is unsupported."),
		};
	/// <summary>Serializes prepared recipes.</summary>
	internal void WriteManifest(BinaryWriter Writer)
	{
		// A presence flag comes before each recipe so a reader can tell which were prepared; for
		// example, mask 2 writes false, then true and the bridge fingerprint.
		Writer.Write(Vine is not null);
		Vine?.WriteManifest(Writer);
		Writer.Write(Bridge is not null);
		Bridge?.WriteManifest(Writer);
	}
	/// <summary>Shared source inventory for prepared recipe handles.</summary>
	internal sealed class Seal
	{
		private readonly Lazy<Recipe> Vine;
		private readonly Lazy<Recipe> Bridge;

		internal Seal(NativeSegmentCatalog Catalog)
		{
			// One shared Inventory feeds both lazy recipes, so the catalog is scanned at most
			// once. With LazyThreadSafetyMode.None an exception from a failed scan is cached and
			// rethrown on later reads, and these Lazy instances are not safe for concurrent first
			// use.
			var Sources = new Lazy<Inventory>(() => new Inventory(Catalog), LazyThreadSafetyMode.None);
			Vine = new Lazy<Recipe>(() => Sources.Value.Require(false), LazyThreadSafetyMode.None);
			Bridge = new Lazy<Recipe>(() => Sources.Value.Require(true), LazyThreadSafetyMode.None);
		}

		internal NativeVineRecipes Prepare(int Mask)
		{
			// Any bit other than 1 or 2 is rejected, so mask 4 throws. Mask 3 builds both recipes,
			// and mask 0 returns an instance with both null and never triggers a scan.
			if ((Mask & ~(VineMask | BridgeMask)) is not 0)
				throw new ArgumentException("Vine provider mask is unsupported.", nameof(Mask));
			return new NativeVineRecipes((Mask & VineMask) is not 0 ? Vine.Value : null, (Mask & BridgeMask) is not 0 ? Bridge.Value : null);
		}
	}
	/// <summary>Copies exactly the two retained component shapes in source order.</summary>
	private sealed class Inventory
	{
		/// <summary>
		/// Bridge is null for a plain vine that has no BreakableBridge component.
		/// </summary>
		private readonly List<(JungleVine Vine, BreakableBridge? Bridge)> Sources = [];

		internal Inventory(NativeSegmentCatalog Catalog)
		{
			// Seen stops a prefab from being queued twice when several spawners list it, and
			// Enqueued skips components already visited through another root.
			var Seen = new HashSet<GameObject>();
			var Pending = new Queue<GameObject>();

			void Enqueue(GameObject Root)
			{
				if (Seen.Add(Root))
				{
					Pending.Enqueue(Root);
				}
			}

			Enqueue(Catalog.RequireOrdinary("Beach").Container.gameObject);
			var Enqueued = new HashSet<Component>();
			while (Pending.TryDequeue(out var Root))
			{
				foreach (var Component in Root.GetComponentsInChildren<Component>(true))
				{
					if (!Enqueued.Add(Component)) continue;
					// A spawner's candidate prefabs join the breadth-first queue; a null candidate
					// list counts as empty, but a missing entry inside the list throws.
					if (Component is PropSpawner Spawner)
					{
						var Candidates = NativePrefabContracts.EffectiveProps(Spawner) ?? [];
						foreach (var Prefab in Candidates)
						{
							if (!Prefab)
								throw new InvalidOperationException("Native vine source contains a missing candidate.");
							Enqueue(Prefab);
						}
					}
					// Only components whose scene is invalid are kept, so sources come from prefab
					// assets rather than from live scene instances.
					if (Component is JungleVine Source && !Source.gameObject.scene.IsValid())
					{
						Sources.Add((Source, Source.GetComponent<BreakableBridge>()));
					}
				}
			}
		}
		/// <summary>Retains the only equal provider with the requested feature set.</summary>
		internal Recipe Require(bool IsBridge)
		{
			// A Recipe is built for every source of the requested kind, so one malformed provider
			// throws even if others are valid. For example, two bridge sources with equal
			// fingerprints return the first; differing fingerprints or no matching source throw.
			Recipe? Selected = null;
			foreach (var (Source, Bridge) in Sources)
			{
				// Unity's bool conversion is false for a null or destroyed BreakableBridge, which
				// splits the sources into plain vines and bridges.
				if ((bool)Bridge == IsBridge)
				{
					var Candidate = new Recipe(Source, Bridge);
					if (Selected is null)
					{
						Selected = Candidate;
					}
					else if (!Selected.Fingerprint.AsSpan().SequenceEqual(Candidate.Fingerprint))
					{
						throw new InvalidOperationException("Native vine providers have different retained recipes.");
					}
				}
			}
			return Selected ?? throw new InvalidOperationException("The requested native vine provider is unavailable.");
		}
	}
	/// <summary>Exact retained native model, behavior and presentation state.</summary>
	internal sealed class Recipe
	{
		private const int NativeSegments = 50;
		private readonly GameObject Model;
		private readonly float MeshLength;
		private readonly int VineType;
		private readonly string DisplayName;
		private readonly bool IsBridge;
		private readonly bool ConnectsPlatforms;
		private readonly JungleVine.ColliderType ColliderType;
		private readonly ViewSynchronization Synchronization;
		private readonly OwnershipOption Ownership;
		private readonly PhotonView.ObservableSearch ObservableSearch;
		private readonly (bool Position, bool Rotation, bool Scale, bool Local)? TransformSynchronization;
		private readonly AudioClip? WarningClip;
		private readonly PropBridgeResponse Response;
		private readonly AudioSource? WarningAudio;
		private readonly AnimationCurve? Rolloff;
		private readonly AnimationCurve? SpatialBlend;
		private readonly AnimationCurve? Reverb;
		private readonly AnimationCurve? Spread;
		/// <summary>
		/// The bytes written to the manifest, and the value Inventory compares to check that
		/// providers are equal.
		/// </summary>
		internal readonly byte[] Fingerprint;
		internal int GeneratedTransforms { get; }
		/// <summary>
		/// Yields 48 when the vine connects platforms and 50 otherwise.
		/// </summary>
		internal int GeneratedColliders => ConnectsPlatforms ? NativeSegments - 2 : NativeSegments;

		internal Recipe(JungleVine Source, BreakableBridge? Bridge)
		{
			var Root = Source.transform.Find("Mesh");
			var View = Source.GetComponent<PhotonView>();
			// A bridge must use Straight colliders and a plain vine Smooth ones; mesh length must
			// be positive and encodable, and the vine needs a "Mesh" child and a PhotonView.
			if (!Root || !View || !JalletixAuthoringValueContract.CanEncode(Source.meshLength) || Source.meshLength <= 0f || Source.colliderType != (Bridge ? JungleVine.ColliderType.Straight : JungleVine.ColliderType.Smooth))
				throw new InvalidOperationException("Native vine has an incomplete model, view or collider recipe.");
			var Renderers = Root.GetComponentsInChildren<MeshRenderer>(true);
			// Exactly one MeshRenderer with one material and a mesh is allowed, and it must also
			// be the first Renderer found anywhere under the source.
			if (Renderers.Length is not 1 || Renderers[0].sharedMaterials.Length is not 1 || !Renderers[0].sharedMaterial ||
				!Renderers[0].TryGetComponent<MeshFilter>(out var Filter) || !Filter.sharedMesh ||
				Source.GetComponentInChildren<Renderer>(true) != Renderers[0])
				throw new InvalidOperationException("Native vine needs one first controlled mesh renderer.");
			foreach (var Component in Root.GetComponentsInChildren<Component>(true))
			{
				// The model is later instantiated as is, so anything beyond transforms and mesh
				// display components would be copied into new vines.
				if (Component is not Transform and not MeshRenderer and not MeshFilter)
					throw new InvalidOperationException("Native vine display model contains gameplay components.");
				if (Component is Transform) GeneratedTransforms++;
			}
			// Adds 52 to the model's own transform count; a model with a single transform gives
			// 53.
			GeneratedTransforms += 53 - 1;
			if (View.ObservedComponents.Count > 1)
				throw new InvalidOperationException("Native vine view has multiple observers.");
			// At most one observer is allowed, and it must be a PhotonTransformView on the vine
			// root; its four flags are copied so Create can rebuild it.
			if (View.ObservedComponents.Count is 1)
			{
				if (View.ObservedComponents[0] is not PhotonTransformView Transform || Transform.gameObject != Source.gameObject)
					throw new InvalidOperationException("Native vine view has an unsupported observer.");
				TransformSynchronization = (Transform.m_SynchronizePosition, Transform.m_SynchronizeRotation, Transform.m_SynchronizeScale, Transform.m_UseLocal);
			}
			Model = Root.gameObject;
			MeshLength = Source.meshLength;
			VineType = Source.vineType;
			DisplayName = Source.displayName;
			IsBridge = Bridge;
			ConnectsPlatforms = Source.connectsPlatforms;
			ColliderType = Source.colliderType;
			Synchronization = View.Synchronization;
			Ownership = View.OwnershipTransfer;
			ObservableSearch = View.observableSearch;
			if (Bridge is not null)
			{
				// The bridge's fullMesh must sit inside the Mesh subtree, and fall time must be
				// positive and encodable.
				if (!Source.TryGetComponent<AudioSource>(out var Warning) || !Bridge.fullMesh || !TransformOwnership.Contains(Root, Bridge.fullMesh) || !JalletixAuthoringValueContract.CanEncode(Bridge.fallTime) || Bridge.fallTime <= 0f)
					throw new InvalidOperationException("Native bridge has an incomplete warning presentation.");
				WarningClip = Warning.clip;
				Response = new PropBridgeResponse(Bridge.fallTime, WarningClip, Bridge.startShakeDistance, Bridge.startShakeAmount, Bridge.climbingScreenShake, Bridge.screenShakeTickTime);
				WarningAudio = Warning;
				// Custom curves are captured here because Create rebuilds the AudioSource from
				// these copies.
				Rolloff = Warning.GetCustomCurve(AudioSourceCurveType.CustomRolloff);
				SpatialBlend = Warning.GetCustomCurve(AudioSourceCurveType.SpatialBlend);
				Reverb = Warning.GetCustomCurve(AudioSourceCurveType.ReverbZoneMix);
				Spread = Warning.GetCustomCurve(AudioSourceCurveType.Spread);
			}
			using (var Stream = new MemoryStream())
			using (var Writer = new BinaryWriter(Stream, System.Text.Encoding.UTF8, true))
			{
				// The version tag starts the fingerprint. Model, mesh and material are represented
				// by hashes, and bridge warning and audio data are appended only for bridges.
				Writer.Write("JALLETIX/NativeVine/v3");
				Writer.Write(IsBridge);
				Writer.Write(VineType);
				Writer.Write(DisplayName);
				Writer.Write(ConnectsPlatforms);
				Writer.Write((int)ColliderType);
				Writer.Write((int)Synchronization);
				Writer.Write((int)Ownership);
				Writer.Write((int)ObservableSearch);
				Writer.Write(TransformSynchronization.HasValue);
				// The four flags are written only when an observer exists, after the presence flag
				// above.
				if (TransformSynchronization is var (Position, Rotation, Scale, Local))
				{
					Writer.Write(Position);
					Writer.Write(Rotation);
					Writer.Write(Scale);
					Writer.Write(Local);
				}
				ManifestEncoding.WriteScalar(Writer, MeshLength);
				Writer.Write(DeterministicObjectIdentity.HashObjectHierarchy(Root, "JALLETIX/NativeVineModel/v1", null));
				Writer.Write(VisualFingerprintWriter.HashSerializedObject(Filter.sharedMesh, "JALLETIX/NativeVineMesh/v1"));
				Writer.Write(VisualFingerprintWriter.HashSerializedObject(Renderers[0].sharedMaterial, "JALLETIX/NativeVineMaterial/v1"));
				if (IsBridge)
				{
					Response.WriteManifest(Writer);
					NativeFlowProvider.WriteAudio(Writer, WarningAudio!);
				}
				Fingerprint = Stream.ToArray();
			}
		}
		/// <summary>Serializes the retained recipe fingerprint.</summary>
		internal void WriteManifest(BinaryWriter Writer)
		{
			// A length prefix lets a reader split consecutive fingerprints.
			Writer.Write(Fingerprint.Length);
			Writer.Write(Fingerprint);
		}
		/// <summary>Bridge shake and warning facts.</summary>
		internal PropBridgeResponse BridgeResponse => Response;
		/// <summary>Shares immutable graphs and creates private mutable renderer material.</summary>
		internal JungleVine Create(Transform Parent, JalletixPropInteractionDriver Driver, float Hang, float Offset, Vector2 BoxShape, Mesh? CustomMesh, float CustomLength, out Material Material)
		{
			// The driver's GameObject becomes the vine root and keeps its local transform under
			// the new parent.
			var Root = Driver.gameObject;
			Root.transform.SetParent(Parent, false);
			// The copy is named "Mesh", the same path the source constructor looks up.
			var Display = UnityEngine.Object.Instantiate(Model, Root.transform);
			Display.name = "Mesh";
			var Renderer = Display.GetComponentInChildren<MeshRenderer>(true);
			// A custom mesh replaces the shared mesh; when the filter sits on a child, that child
			// is reset so the mesh lines up with the display root.
			if (CustomMesh)
			{
				var Filter = Display.GetComponentInChildren<MeshFilter>(true);
				Filter.sharedMesh = CustomMesh;
				if (Filter.transform != Display.transform)
				{
					Filter.transform.localPosition = Vector3.zero;
					Filter.transform.localRotation = Quaternion.identity;
					Filter.transform.localScale = Vector3.one;
				}
			}
			var View = Root.AddComponent<PhotonView>();
			View.Synchronization = Synchronization;
			View.OwnershipTransfer = Ownership;
			View.observableSearch = ObservableSearch;
			// Capacity matches the at most one observer added below.
			View.ObservedComponents = new List<Component>(TransformSynchronization is null ? 0 : 1);
			if (TransformSynchronization is var (Position, Rotation, Scale, Local))
			{
				var Transform = Root.AddComponent<PhotonTransformView>();
				Transform.m_SynchronizePosition = Position;
				Transform.m_SynchronizeRotation = Rotation;
				Transform.m_SynchronizeScale = Scale;
				Transform.m_UseLocal = Local;
				View.ObservedComponents.Add(Transform);
			}
			var Vine = Root.AddComponent<JungleVine>();
			Vine.photonView = View;
			// A custom mesh brings its own length; otherwise the source mesh length is used.
			Vine.meshLength = CustomMesh ? CustomLength : MeshLength;
			Vine.vineType = VineType;
			Vine.displayName = DisplayName;
			Vine.connectsPlatforms = ConnectsPlatforms;
			Vine.colliderType = ColliderType;
			// Equal minimum and maximum fix the hang distance at exactly Hang.
			Vine.minDown = Vine.maxDown = Hang;
			Vine.colliderOffset = Offset;
			Vine.boxShape = BoxShape;
			Vine.bannedMaterial = [];
			if (IsBridge)
			{
				// The warning source is built from scratch, and each setting is copied from the
				// retained source AudioSource.
				var Warning = Root.AddComponent<AudioSource>();
				Warning.playOnAwake = false;
				Warning.loop = true;
				Warning.clip = WarningClip;
				var Source = WarningAudio!;
				Warning.priority = Source.priority;
				Warning.mute = Source.mute;
				Warning.bypassEffects = Source.bypassEffects;
				Warning.bypassListenerEffects = Source.bypassListenerEffects;
				Warning.bypassReverbZones = Source.bypassReverbZones;
				Warning.ignoreListenerPause = Source.ignoreListenerPause;
				Warning.ignoreListenerVolume = Source.ignoreListenerVolume;
				Warning.spatialize = Source.spatialize;
				Warning.spatializePostEffects = Source.spatializePostEffects;
				Warning.velocityUpdateMode = Source.velocityUpdateMode;
				Warning.rolloffMode = Source.rolloffMode;
				Warning.volume = Source.volume;
				Warning.pitch = Source.pitch;
				Warning.panStereo = Source.panStereo;
				Warning.spatialBlend = Source.spatialBlend;
				Warning.reverbZoneMix = Source.reverbZoneMix;
				Warning.dopplerLevel = Source.dopplerLevel;
				Warning.spread = Source.spread;
				Warning.minDistance = Source.minDistance;
				Warning.maxDistance = Source.maxDistance;
				Warning.outputAudioMixerGroup = Source.outputAudioMixerGroup;
				Warning.SetCustomCurve(AudioSourceCurveType.CustomRolloff, Rolloff);
				Warning.SetCustomCurve(AudioSourceCurveType.SpatialBlend, SpatialBlend);
				Warning.SetCustomCurve(AudioSourceCurveType.ReverbZoneMix, Reverb);
				Warning.SetCustomCurve(AudioSourceCurveType.Spread, Spread);
				// fullMesh points at the new display copy, break sounds stay empty, and fall time
				// comes from the retained response.
				var Breakable = Root.AddComponent<BreakableBridge>();
				Breakable.fullMesh = Display.transform;
				Breakable.breakSfx = [];
				Breakable.fallTime = Response.WarningSeconds;
				Driver.Bridge = Breakable;
				Driver.WarningAudio = Warning;
			}
			// The material is cloned for each vine so changes do not reach the shared source
			// material; the caller receives the clone through the out parameter.
			Material = new Material(Renderer.sharedMaterial);
			Renderer.sharedMaterial = Material;
			if (IsBridge)
			{
				// Bridge shader properties start from fixed values rather than whatever the source
				// material carried.
				Material.SetFloat("_AlphaClip", 0.01f);
				Material.SetFloat("_JitterAmount", 0f);
				Material.SetFloat("_BreakAmount", 0f);
			}
			return Vine;
		}
	}
}
