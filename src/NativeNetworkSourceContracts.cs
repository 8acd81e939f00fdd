/*
 * Captures reference copies of several native game assets (a tumbleweed spawner policy, an NPC
 * mushroom zombie marker, a condor and a caldera eruption) from ordinary segments held by a
 * NativeSegmentCatalog, and throws InvalidOperationException when their component, network or
 * setting graph differs from what the code expects. Each source turns what it relies on into a
 * fingerprint byte array from NativeNetworkPrefabGraph.Fingerprint, using a versioned label and
 * extra fields, and WriteManifest emits it length-prefixed. NoSpawnContract instead binds authored
 * no-prop-spawn markers to their enabled colliders and re-checks that coverage on the template, on
 * stable runtime copies or on generated copies. Capture must run before Prefab, Copy or
 * WriteManifest are used, and a condor source owns a hidden clone that Release destroys.
 */
using System;
using System.IO;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;

namespace JALLETIX.Library;

internal sealed class NativeTumbleweedSource
{
	private readonly byte[] Fingerprint;
	private readonly float Minimum;
	private readonly float Maximum;
	private readonly float Exponent;
	private readonly RunSettings.SETTINGTYPE Setting;
	internal GameObject Prefab { get; }
	/// <summary>
	/// The rate fields are assigned before Fingerprint is called because the delegate reads them.
	/// The delegate also reads the TumbleWeed and RemoveAfterSeconds components without null
	/// checks. It relies on Capture having required both on the resource, which every accepted
	/// spawner's objToSpawn must equal.
	/// </summary>
	private NativeTumbleweedSource(NetworkedObjectSpawner Source, RunSettings.SETTINGTYPE Setting)
	{
		Prefab = Source.objToSpawn;
		Minimum = Source.minRate;
		Maximum = Source.maxRate;
		Exponent = Source.randomPow;
		this.Setting = Setting;
		Fingerprint = NativeNetworkPrefabGraph.Fingerprint(
			Prefab,
			"JALLETIX/NativeTumbleweed/v1",
			delegate(BinaryWriter Writer)
			{
				ManifestEncoding.WriteScalar(Writer, Minimum);
				ManifestEncoding.WriteScalar(Writer, Maximum);
				ManifestEncoding.WriteScalar(Writer, Exponent);
				Writer.Write((int)Setting);
				TumbleWeed Component = Prefab.GetComponent<TumbleWeed>();
				ManifestEncoding.WriteScalar(Writer, Component.rollForce);
				ManifestEncoding.WriteScalar(Writer, Component.collisionForce);
				ManifestEncoding.WriteScalar(Writer, Component.powerMultiplier);
				Writer.Write(Component.testFullPower);
				RemoveAfterSeconds Lifetime = Prefab.GetComponent<RemoveAfterSeconds>();
				ManifestEncoding.WriteScalar(Writer, Lifetime.seconds);
				Writer.Write(Lifetime.shrink);
				Writer.Write(Lifetime.photonRemove);
			});
	}
	internal static NativeTumbleweedSource Capture(NativeSegmentCatalog Catalog)
	{
		// The lookup path is relative to the Mesa segment parent. If the path is missing, Source
		// stays null and the combined check below throws.
		Transform OrdinaryRoot = Catalog.RequireOrdinary("Mesa").SegmentParent.transform;
		Transform Tumblers = OrdinaryRoot.Find("Platteau/Props/Tumblers");
		NetworkedObjectSpawner Source = null;
		GameObject Native = NativeNetworkPrefabGraph.Resource("tumbleweed");
		if (Tumblers)
		{
			// Every spawner under Tumblers is checked, including inactive ones. The last one is
			// kept, but all must share minRate, maxRate, randomPow and spawnOffset, so the choice
			// does not matter. For example, two spawners with minRate 10 and 12 throw on the
			// second.
			foreach (NetworkedObjectSpawner Candidate in Tumblers.GetComponentsInChildren<NetworkedObjectSpawner>(true))
			{
				DisableBasedOnRunSettings CandidateSetting = Candidate.GetComponent<DisableBasedOnRunSettings>();
				if (!CandidateSetting || CandidateSetting.disableIfSettingDisabled != RunSettings.SETTINGTYPE.TumbleWeeds || Candidate.objToSpawn != Native || Candidate.minRate <= 0f || Candidate.maxRate < Candidate.minRate || Candidate.randomPow <= 0f)
				{
					throw new InvalidOperationException("PEAK's native Tumbleweed source has an invalid resource or timer policy.");
				}
				if (Source && (Source.minRate != Candidate.minRate || Source.maxRate != Candidate.maxRate || Source.randomPow != Candidate.randomPow || Source.spawnOffset != Candidate.spawnOffset))
				{
					throw new InvalidOperationException("PEAK's native Tumbleweed sources have different timer or offset policies.");
				}
				Source = Candidate;
			}
		}
		PhotonView View = Native.GetComponent<PhotonView>();
		RemoveAfterSeconds Lifetime = Native.GetComponent<RemoveAfterSeconds>();
		Rigidbody Motion = Native.GetComponent<Rigidbody>();
		SphereCollider Collider = Native.GetComponent<SphereCollider>();
		// The resource must have exactly one PhotonView with Fixed ownership, the rigidbody sync
		// and cleanup components, a positive lifetime that removes through Photon, and a
		// non-kinematic Rigidbody with an enabled, non-trigger SphereCollider.
		if (!Source || !View || View.OwnershipTransfer != OwnershipOption.Fixed || Native.GetComponentsInChildren<PhotonView>(true).Length != 1 || !Native.GetComponent<TumbleWeed>() || !Native.GetComponent<PhotonRigidbodyView>() || !Native.GetComponent<Peak.PhotonCleanupHelper>() || !Lifetime || Lifetime.seconds <= 0f || !Lifetime.photonRemove || !Motion || Motion.isKinematic || !Collider || !Collider.enabled || Collider.isTrigger)
		{
			throw new InvalidOperationException("PEAK's native Tumbleweed has an incomplete physics, network or lifetime graph.");
		}
		return new NativeTumbleweedSource(Source, RunSettings.SETTINGTYPE.TumbleWeeds);
	}
	/// <summary>
	/// Overwrites only the prefab, the three rate fields and the run-setting gate on the target.
	/// Every other field on either component keeps its value.
	/// </summary>
	internal void Copy(NetworkedObjectSpawner Target, DisableBasedOnRunSettings TargetSetting)
	{
		Target.objToSpawn = Prefab;
		Target.minRate = Minimum;
		Target.maxRate = Maximum;
		Target.randomPow = Exponent;
		TargetSetting.disableIfSettingDisabled = Setting;
	}
	/// <summary>
	/// The Int32 length prefix lets a reader split consecutive fingerprints in one manifest stream.
	/// </summary>
	internal void WriteManifest(BinaryWriter Writer)
	{
		Writer.Write(Fingerprint.Length);
		Writer.Write(Fingerprint);
	}
}

internal sealed class NativeZombieSource
{
	private readonly byte[] Fingerprint;
	internal GameObject Prefab { get; }
	/// <summary>
	/// The fingerprint is taken over the zombie prefab referenced by the marker's
	/// MushroomZombieSpawner, not over the marker itself, so changes to the zombie's tuning alter
	/// the manifest.
	/// </summary>
	private NativeZombieSource(GameObject Prefab)
	{
		this.Prefab = Prefab;
		MushroomZombie Zombie = Prefab.GetComponent<MushroomZombieSpawner>().mushroomZombiePrefab;
		Fingerprint = NativeNetworkPrefabGraph.Fingerprint(Zombie.gameObject, "JALLETIX/NativeZombie/v1", delegate(BinaryWriter Writer)
		{
			Writer.Write(Zombie.isNPCZombie);
			ManifestEncoding.WriteScalar(Writer, 0.333f);
			ManifestEncoding.WriteScalar(Writer, Zombie.distanceToEnable);
			ManifestEncoding.WriteScalar(Writer, Zombie.reachForce);
			ManifestEncoding.WriteScalar(Writer, Zombie.zombieSprintDistance);
			ManifestEncoding.WriteScalar(Writer, Zombie.lookAngleBeforeWakeup);
			ManifestEncoding.WriteScalar(Writer, Zombie.distanceBeforeWakeup);
			ManifestEncoding.WriteScalar(Writer, Zombie.initialWakeUpTime);
			ManifestEncoding.WriteScalar(Writer, Zombie.distanceBeforeChase);
			ManifestEncoding.WriteScalar(Writer, Zombie.chaseTimeBeforeSprint);
			ManifestEncoding.WriteScalar(Writer, Zombie.zombieLungeDistance);
			ManifestEncoding.WriteScalar(Writer, Zombie.lungeTime);
			ManifestEncoding.WriteScalar(Writer, Zombie.lungeRecoveryTime);
			ManifestEncoding.WriteScalar(Writer, Zombie.biteStunTime);
			ManifestEncoding.WriteScalar(Writer, Zombie.biteInitialInjury);
			ManifestEncoding.WriteScalar(Writer, Zombie.biteInitialSpores);
			ManifestEncoding.WriteScalar(Writer, Zombie.biteDelayBeforeSpores);
			ManifestEncoding.WriteScalar(Writer, Zombie.biteSporesPerSecond);
			ManifestEncoding.WriteScalar(Writer, Zombie.totalBiteSporesTime);
			ManifestEncoding.WriteScalar(Writer, Zombie.lifetime);
			// Both ends of the grow-time range are written as separate scalars.
			ManifestEncoding.WriteScalar(Writer, Zombie.minMaxMushroomGrowTime.x);
			ManifestEncoding.WriteScalar(Writer, Zombie.minMaxMushroomGrowTime.y);
		});
	}
	internal static NativeZombieSource Capture(NativeSegmentCatalog Catalog)
	{
		Transform OrdinaryRoot = Catalog.RequireOrdinary("Roots").SegmentParent.transform;
		Transform Container = OrdinaryRoot.Find("PlateauProps/Zombie Spawners");
		PropSpawner Spawner = Container ? Container.GetComponent<PropSpawner>() : null;
		GameObject[] Props = Spawner ? NativePrefabContracts.EffectiveProps(Spawner) : null;
		GameObject Source = null;
		if (Props != null)
		{
			// A null entry throws. Repeated entries are accepted only when they are the same
			// marker object, so two different objects carrying MushroomZombieSpawner throw.
			foreach (GameObject Candidate in Props)
			{
				if (!Candidate)
				{
					throw new InvalidOperationException("PEAK's native zombie source has a missing candidate.");
				}
				if (Candidate.GetComponent<MushroomZombieSpawner>())
				{
					if (Source && Source != Candidate)
					{
						throw new InvalidOperationException("PEAK's native candidate graph has distinct NPC zombie markers.");
					}
					Source = Candidate;
				}
			}
		}
		MushroomZombieSpawner Spawn = Source ? Source.GetComponent<MushroomZombieSpawner>() : null;
		MushroomZombie Zombie = Spawn ? Spawn.mushroomZombiePrefab : null;
		// The marker itself must carry no PhotonView. The zombie it points to must be the loaded
		// MushroomZombie resource, flagged as an NPC, with Character, CharacterSyncer and exactly
		// two PhotonViews in its hierarchy.
		if (!Spawn || !Zombie || !Zombie.isNPCZombie || Zombie.gameObject.name != "MushroomZombie" || Zombie.gameObject != NativeNetworkPrefabGraph.Resource("MushroomZombie") || Source.GetComponentsInChildren<PhotonView>(true).Length != 0 || !Zombie.GetComponent<Character>() || !Zombie.GetComponent<CharacterSyncer>() || Zombie.GetComponentsInChildren<PhotonView>(true).Length != 2)
		{
			throw new InvalidOperationException("PEAK's native NPC zombie marker has an incomplete Character or Photon graph.");
		}
		NativeNetworkPrefabGraph.RequireSkin(Zombie.gameObject, 120);
		return new NativeZombieSource(Source);
	}
	internal void WriteManifest(BinaryWriter Writer)
	{
		Writer.Write(Fingerprint.Length);
		Writer.Write(Fingerprint);
	}
}

internal sealed class NativeCondorSource
{
	/// <summary>
	/// An inactive root parent for the clone, so the clone stays inactive in the hierarchy and its
	/// components do not start running.
	/// </summary>
	private readonly GameObject Holder;
	private readonly byte[] Fingerprint;
	internal GameObject Prefab { get; }
	internal NativeEntitySkinDescriptor SkinDescriptor { get; }
	private NativeCondorSource(GameObject Source)
	{
		Holder = new GameObject("__JALLETIX_CondorTemplate");
		Holder.SetActive(false);
		try
		{
			// Instantiate appends a clone suffix to the name, so the source name is restored on
			// the next line.
			Prefab = UnityEngine.Object.Instantiate(Source, Holder.transform, false);
			Prefab.name = Source.name;
			SkinDescriptor = NativeEntitySkinDescriptor.Capture(Prefab);
			Condor Bird = Source.GetComponent<Condor>();
			// Fingerprinting reads the scene Condor rather than the clone. The dragToPoint socket
			// is recorded as a path relative to the condor root.
			Fingerprint = NativeNetworkPrefabGraph.Fingerprint(Source, "JALLETIX/NativeCondor/v1", delegate(BinaryWriter Writer)
			{
				ManifestEncoding.WriteScalar(Writer, Bird.radius);
				ManifestEncoding.WriteScalar(Writer, Bird.loopDuration);
				ManifestEncoding.WriteScalar(Writer, Bird.noiseStrength);
				Writer.Write(Bird.seed);
				ManifestEncoding.WriteScalar(Writer, Bird.extraDrag);
				ManifestEncoding.WriteScalar(Writer, Bird.grabForce);
				ManifestEncoding.WriteScalar(Writer, Bird.swoopTime);
				ManifestEncoding.WriteScalar(Writer, Bird.scanCharacterSuccessDistance);
				ManifestEncoding.WriteScalar(Writer, Bird.headGrabMult);
				ManifestEncoding.WriteScalar(Writer, Bird.bodyGrabMult);
				ManifestEncoding.WriteScalar(Writer, Bird.carryTime);
				ManifestEncoding.WriteScalar(Writer, Bird.moveToNestSpeed);
				ManifestEncoding.WriteScalar(Writer, Bird.nestDropHeight);
				ManifestEncoding.WriteScalar(Writer, Bird.nestDropDistance);
				ManifestEncoding.WriteScalar(Writer, Bird.returnToLoopDistance);
				ManifestEncoding.WriteScalar(Writer, Bird.letGoForceFalloffTime);
				NativeNetworkPrefabGraph.WriteCurve(Writer, Bird.swoopCurve);
				Writer.Write(DeterministicObjectIdentity.RelativeComponentStructuralPath(Bird.dragToPoint, Source.transform));
			});
			PhotonCloneIdentity.Reset(Prefab);
			// Capture requires the nest to be a sibling of the condor, so it lies outside the
			// clone. Clearing the field stops the template from pointing into the native segment.
			Prefab.GetComponent<Condor>().nest = null;
		}
		catch
		{
			UnityEngine.Object.DestroyImmediate(Holder);
			throw;
		}
	}
	/// <summary>
	/// Destroys the holder and, with it, the cloned Prefab. The Prefab is unusable after this call.
	/// </summary>
	internal void Release()
	{
		UnityEngine.Object.DestroyImmediate(Holder);
	}
	internal static NativeCondorSource Capture(NativeSegmentCatalog Catalog)
	{
		Transform OrdinaryRoot = Catalog.RequireOrdinary("Caldera").SegmentParent.transform;
		Transform CondorTransform = OrdinaryRoot.Find("Rocks/UltraTall/LavaPillar_ExtraTall/Condor");
		Condor Source = CondorTransform ? CondorTransform.GetComponent<Condor>() : null;
		DisableBasedOnRunSettings Setting = CondorTransform ? CondorTransform.GetComponent<DisableBasedOnRunSettings>() : null;
		// Requires the view, body, animator with a controller, a sibling nest, drag and carry
		// sockets inside the condor hierarchy with a capsule carry collider, and a Condor
		// run-setting gate.
		if (!Source || !Source.view || !Source.rb || !Source.anim || !Source.anim.runtimeAnimatorController || !Source.nest || Source.nest.transform.parent != CondorTransform.parent || !Source.dragToPoint || !TransformOwnership.Contains(CondorTransform, Source.dragToPoint) || !Source.carryTrigger || !TransformOwnership.Contains(CondorTransform, Source.carryTrigger.transform) || !Source.carryTrigger.GetComponent<CapsuleCollider>() || !Setting || Setting.disableIfSettingDisabled != RunSettings.SETTINGTYPE.Condor)
		{
			throw new InvalidOperationException("PEAK's native Condor profile has an incomplete body, socket, nest or setting graph.");
		}
		NativeNetworkPrefabGraph.RequireSkin(CondorTransform.gameObject, 54);
		return new NativeCondorSource(CondorTransform.gameObject);
	}
	internal void WriteManifest(BinaryWriter Writer)
	{
		Writer.Write(Fingerprint.Length);
		Writer.Write(Fingerprint);
	}
}

internal sealed class NativeEruptionSource
{
	private readonly byte[] Fingerprint;
	internal GameObject Prefab { get; }
	private NativeEruptionSource(GameObject Prefab)
	{
		this.Prefab = Prefab;
		Fingerprint = NativeNetworkPrefabGraph.Fingerprint(Prefab, "JALLETIX/NativeEruption/v1", delegate(BinaryWriter Writer)
		{
			RemoveAfterSeconds RemoveAfter = Prefab.GetComponent<RemoveAfterSeconds>();
			// A missing RemoveAfterSeconds is written as 0 rather than throwing.
			ManifestEncoding.WriteScalar(Writer, RemoveAfter ? RemoveAfter.seconds : 0f);
			// Emitters in inactive children are included. The count prefix keeps differently sized
			// emitter lists from producing the same bytes.
			StatusEmitter[] Emitters = Prefab.GetComponentsInChildren<StatusEmitter>(true);
			Writer.Write(Emitters.Length);
			foreach (StatusEmitter Emitter in Emitters)
			{
				Writer.Write((int)Emitter.statusType);
				ManifestEncoding.WriteScalar(Writer, Emitter.amount);
				ManifestEncoding.WriteScalar(Writer, Emitter.radius);
			}
		});
	}
	internal static NativeEruptionSource Capture(NativeSegmentCatalog Catalog)
	{
		// Searches the segment's Container rather than its SegmentParent.
		Transform OrdinaryRoot = Catalog.RequireOrdinary("Caldera").Container;
		EruptionSpawner[] Spawners = OrdinaryRoot ? OrdinaryRoot.GetComponentsInChildren<EruptionSpawner>(true) : Array.Empty<EruptionSpawner>();
		// Exactly one spawner is required in the whole container. It needs at least two children
		// and an eruption prefab with no PhotonView anywhere below it.
		if (Spawners.Length != 1 || !Spawners[0].eruption || Spawners[0].transform.childCount < 2 || Spawners[0].eruption.GetComponentInChildren<PhotonView>(true))
		{
			throw new InvalidOperationException("PEAK's native caldera eruption source is missing or changed.");
		}
		return new NativeEruptionSource(Spawners[0].eruption);
	}
	internal void WriteManifest(BinaryWriter Writer)
	{
		Writer.Write(Fingerprint.Length);
		Writer.Write(Fingerprint);
	}
}

internal sealed class NoSpawnContract
{
	private readonly AuthoringBindingOwner Owner;
	private readonly ComponentBinding<JALLETIXNoPropSpawn> Component;
	private readonly ComponentBinding<Collider>[] Colliders;
	private NoSpawnContract(AuthoringBindingOwner Owner, ComponentBinding<JALLETIXNoPropSpawn> Component, ComponentBinding<Collider>[] Colliders)
	{
		this.Owner = Owner;
		this.Component = Component;
		this.Colliders = Colliders;
	}
	internal bool Generated { get { return Owner.Generated; } }
	/// <summary>
	/// Each marker object must hold a single marker component. Its enabled colliders, including
	/// those in inactive children, are bound in GetComponentsInChildren order: one pass sizes the
	/// array and a second fills it. Validation runs with Argument true, so failures surface as
	/// ArgumentException on the Template parameter.
	/// </summary>
	internal static NoSpawnContract[] CreateAll(Transform Template, BiomeId Id, AuthoringCandidateGraph Graph)
	{
		var Markers = AuthoringBindingOwner.GraphComponents<JALLETIXNoPropSpawn>(Template, Id, Graph, "no-prop-spawn marker");
		NoSpawnContract[] Contracts = new NoSpawnContract[Markers.Count];
		for (int Index = 0; Index < Contracts.Length; Index++)
		{
			var Entry = Markers[Index];
			JALLETIXNoPropSpawn Marker = Entry.Source;
			if (Marker.GetComponents<JALLETIXNoPropSpawn>().Length != 1) throw Invalid(Id, Marker, true);
			Collider[] Enabled = Marker.GetComponentsInChildren<Collider>(true);
			int Count = 0;
			foreach (Collider Candidate in Enabled) if (Candidate && Candidate.enabled) Count++;
			var Bindings = new ComponentBinding<Collider>[Count];
			int Cursor = 0;
			foreach (Collider Candidate in Enabled) if (Candidate && Candidate.enabled) Bindings[Cursor++] = ComponentBinding<Collider>.Create(Entry.Owner.BindingRoot, Candidate);
			var Contract = new NoSpawnContract(Entry.Owner, ComponentBinding<JALLETIXNoPropSpawn>.Create(Entry.Owner.BindingRoot, Marker), Bindings);
			Contract.ValidateResolved(Entry.Owner.BindingRoot, Marker, Enabled, false, Id, true);
			Contracts[Index] = Contract;
		}
		return Contracts;
	}
	/// <summary>
	/// Re-checks the owner and every binding against the template, then compares the marker's
	/// current colliders with the stored Source objects without resolving them.
	/// </summary>
	internal void Validate(Transform Template, BiomeId Id, AuthoringCandidateGraph Graph)
	{
		Owner.Validate(Template, Graph, Component.Source.transform, Id, "no-prop-spawn marker");
		Component.Validate(Owner.BindingRoot, Id, "no-prop-spawn marker");
		foreach (var Binding in Colliders) Binding.Validate(Owner.BindingRoot, Id, "no-prop-spawn Collider");
		JALLETIXNoPropSpawn Marker = Component.Source;
		ValidateResolved(Owner.BindingRoot, Marker, Marker.GetComponentsInChildren<Collider>(true), false, Id, false);
	}
	/// <summary>
	/// Resolves the marker and each collider binding under the runtime root, so the comparison is
	/// made against runtime objects.
	/// </summary>
	internal void ValidateStableRuntime(Transform RuntimeRoot, BiomeId Id)
	{
		JALLETIXNoPropSpawn Marker = Component.Resolve(RuntimeRoot, Id, "no-prop-spawn marker");
		ValidateResolved(RuntimeRoot, Marker, Marker.GetComponentsInChildren<Collider>(true), true, Id, false);
	}
	/// <summary>
	/// Returns false only when the source does not match this contract's generated binding. A match
	/// with changed collider coverage throws instead.
	/// </summary>
	internal bool TryValidateGenerated(JALLETIXNoPropSpawn Source, BiomeId Id)
	{
		Transform Runtime;
		if (!Component.TryMatchGenerated(Owner, Source, Id, "generated no-prop-spawn marker", out Runtime)) return false;
		ValidateResolved(Runtime, Source, Source.GetComponentsInChildren<Collider>(true), true, Id, false);
		return true;
	}
	/// <summary>
	/// Writes the owner, the marker binding, the collider count and then each collider binding, in
	/// that order.
	/// </summary>
	internal void WriteManifest(BinaryWriter Writer)
	{
		Owner.WriteManifest(Writer);
		Component.WriteManifest(Writer);
		Writer.Write(Colliders.Length);
		foreach (var Binding in Colliders) Binding.WriteManifest(Writer);
	}
	/// <summary>
	/// The comparison is ordered and skips null or disabled colliders. With two stored bindings, a
	/// third enabled collider makes Index reach 2 and throws inside the loop, and a single enabled
	/// collider leaves Index at 1 and throws after it. A disabled marker, zero bindings or a
	/// PropSpawner on the path also throws.
	/// </summary>
	private void ValidateResolved(Transform BindingRoot, JALLETIXNoPropSpawn Source, Collider[] Current, bool ResolveBindings, BiomeId Id, bool Argument)
	{
		if (!Source.enabled || Colliders.Length == 0 || TransformOwnership.HasPropSpawnerInPath(BindingRoot, Source.transform)) throw Invalid(Id, Source, Argument);
		int Index = 0;
		foreach (Collider Candidate in Current)
		{
			if (!Candidate || !Candidate.enabled) continue;
			if (Index >= Colliders.Length) throw Invalid(Id, Source, Argument);
			Collider Expected = ResolveBindings ? Colliders[Index].Resolve(BindingRoot, Id, "no-prop-spawn Collider") : Colliders[Index].Source;
			if (Candidate != Expected || !Expected.enabled || !TransformOwnership.Contains(Source.transform, Expected.transform)) throw Invalid(Id, Source, Argument);
			Index++;
		}
		if (Index != Colliders.Length) throw Invalid(Id, Source, Argument);
	}
	/// <summary>
	/// Argument selects between ArgumentException, used when contracts are created, and
	/// InvalidOperationException, used for later changes.
	/// </summary>
	private static Exception Invalid(BiomeId Id, JALLETIXNoPropSpawn Source, bool Argument)
	{
		return Argument
			? new ArgumentException(string.Format("Biome '{0}' no-prop-spawn marker '{1}' has invalid enabled Collider coverage.", Id, Source.name), "Template")
			: new InvalidOperationException(string.Format("Biome '{0}' no-prop-spawn marker '{1}' changed its enabled Collider coverage.", Id, Source.name));
	}
}
