/*
 * Tracks the interactive props (breakable, swinging and vine authorings) of feature occurrences
 * and carries each one from binding to admission. Enroll builds one Entry per prop source. Each
 * Entry binds a runtime, reserves geometry budget and registers with the world interaction ledger.
 * Entries then wait in Pending until Admit or Tick finds that the prop is ready to be admitted and
 * that its state has caught up with any prop intent. Reconcile(Occurrence) puts entries back into
 * Pending, and Retire and Clear dispose entries and collect their cleanup failures.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace JALLETIX.Library;

internal sealed class PropInteractionInstances
{
	/// <summary>
	/// Owns one prop's bound runtime, its ledger registration and its geometry budget reservation.
	/// Released makes Dispose run only once.
	/// </summary>
	private sealed class Entry : IDisposable
	{
		internal readonly FeatureOccurrence Occurrence;

		internal readonly Component Source;

		internal readonly PropInteractionContract Contract;

		internal readonly PropInteractionRuntime Runtime;

		internal readonly WorldInteractionLedger.Registration Registration;

		private bool Released;

		internal Entry(PropInteractionInstances Owner, FeatureOccurrence Occurrence, PropInteractionContract Contract, BiomeId Biome, Component Source, Transform BindingRoot, IReadOnlyList<TreePlatform> Platforms, Transform ConnectionScope)
		{
			this.Occurrence = Occurrence;
			this.Source = Source;
			this.Contract = Contract;
			// The budget is reserved before binding: one vine mask slot when the contract needs
			// one, plus the contract's transform budget. The catch block below hands it back if
			// binding or registration fails.
			Occurrence.GeometryBudget.ReserveNativeOutput(this, Contract.RequiresVineMask != 0 ? 1 : 0, Contract.GeneratedTransformBudget);
			try
			{
				Runtime = Contract.Bind(BindingRoot, Biome, delegate(PropInteractionState State)
				{
					Registration.Request(State.Encode());
				}, () => Registration?.CanRequest == true && Owner.IntentApplied(this), delegate
				{
					// The runtime's readiness gate repeats the admission checks used by Admit and
					// Tick. Unlike those checks, it also requires that the entry has not been
					// released.
					if (Released || !Source.gameObject.activeInHierarchy || Registration?.Ready != true || !Owner.Run.PresentationClockReady || !Owner.Run.IsOccurrenceReady(Occurrence) || !Owner.Run.HookedGeneration.InteractionReady(Source.transform))
					{
						return false;
					}
					PhotonView view = Runtime?.NativeView;
					// A prop with no network view passes at once. A networked prop needs an
					// assigned positive ViewID and a ready batch origin.
					return (object)view == null || (view.ViewID > 0 && ViewBatchSynchronization.GeneratedBatchOriginReady(view, true));
				}, () => Owner.Run.PresentationClock, Platforms, ConnectionScope);
				// The key and the seed both come from the source and its occurrence. The ledger
				// entry and the starting state are therefore tied to that one prop.
				string key = Owner.Run.NativeSpawns.InteractionSourceKey(Source, Occurrence);
				int seed = NativeSpawnAdmission.InteractionSourceSeed(Occurrence, key);
				// This registration state uses clock 0. The birth factory below rebuilds the state
				// at the live presentation clock.
				PropInteractionState initial = Contract.InitialState(seed, 0.0);
				Registration = Owner.Run.WorldInteractions.Register(key, 0, initial.Encode(), delegate(byte[] Bytes, bool Replay)
				{
					var hooks = Runtime.Adopt(PropInteractionState.Decode(Bytes), Replay);
					// Hook feedback is emitted only for the occurrence currently being presented.
					// Adoptions for other occurrences update state silently.
					if (AuthoringRuntime.PresentationOccurrence?.Slot.Occurrence == Occurrence)
					{
						Observe(hooks.Break);
						Observe(hooks.Motion);
					}
				}, delegate(double Clock)
				{
					return Runtime.Current.EncodeCheckpoint(Clock);
				}, (byte[] Bytes, double Clock) => PropInteractionState.Restore(Bytes, Clock), delegate
				{
					// Returning null defers the birth state until generation reports that prop
					// intents are ready. The factory passes true to ApplyIntent, while Reconcile
					// passes false.
					if (!Owner.Run.HookedGeneration.PropIntentBirthReady)
					{
						return null;
					}
					double clock = Owner.Run.PresentationClock;
					PropInteractionState state = Contract.InitialState(seed, clock);
					if (Owner.Run.HookedGeneration.TryGetPropIntent(Occurrence, Contract, out var intent))
					{
						state = state.ApplyIntent(intent, Contract.Period, clock, true);
					}
					return state.Encode();
				});
			}
			catch
			{
				// Runtime is still null if Bind threw, and Registration is still unassigned if
				// Register threw. So only the runtime and the budget need undoing here.
				Runtime?.Dispose();
				Occurrence.GeometryBudget.ReleaseNativeOutput(this);
				throw;
			}
		}

		public void Dispose()
		{
			if (!Released)
			{
				Released = true;
				List<Exception> capturedFailures = null;
				// Failures are captured so that the runtime is disposed and the budget released
				// even if disposing the registration throws. The collected failures are passed on
				// only after all cleanup has run.
				CleanupOperations.Capture(ref capturedFailures, Registration.Dispose);
				CleanupOperations.Capture(ref capturedFailures, Runtime.Dispose);
				Occurrence.GeometryBudget.ReleaseNativeOutput(this);
				GeneratedGeometryBudget.ThrowFailures(capturedFailures);
			}
		}
	}

	private readonly MapRun Run;

	private readonly GamefeelHandler Feedback;

	/// <summary>
	/// Keyed by the source component's transform. Dictionary.Add throws if a second entry is
	/// enrolled for the same transform.
	/// </summary>
	private readonly Dictionary<Transform, Entry> Entries = new Dictionary<Transform, Entry>();

	/// <summary>
	/// Occurrences whose non-generated contracts are already bound, so that enrolling again does
	/// not rebind them.
	/// </summary>
	private readonly HashSet<FeatureOccurrence> FixedOccurrences = new HashSet<FeatureOccurrence>();

	/// <summary>
	/// Entries still waiting for admission or for intent reconciliation. Already-admitted entries
	/// come back here through Reconcile(Occurrence).
	/// </summary>
	private readonly HashSet<Entry> Pending = new HashSet<Entry>();

	/// <summary>
	/// Reusable scratch list, so that Tick can remove entries from Pending after it has finished
	/// enumerating it.
	/// </summary>
	private readonly List<Entry> Admissions = new List<Entry>();

	internal bool HasWork => Pending.Count != 0;

	internal bool HasPendingIntent
	{
		get
		{
			foreach (Entry item in Pending)
			{
				// True as soon as any ready pending entry holds an intent with a newer revision
				// than its current state.
				if (item.Registration.Ready && Run.HookedGeneration.TryGetPropIntent(item.Occurrence, item.Contract, out var value) && item.Runtime.Current.IntentRevision < value.Revision)
				{
					return true;
				}
			}
			return false;
		}
	}

	internal PropInteractionInstances(MapRun Run, GamefeelHandler Feedback)
	{
		this.Run = Run;
		this.Feedback = Feedback;
	}

	internal void Enroll(FeatureOccurrence Occurrence, IReadOnlyList<TreePlatform> Platforms = null, Transform ConnectionScope = null)
	{
		// Only the first slot with a custom resolution is processed. Both exits from that branch
		// break out of the loop, including the one taken when the biome has no contracts.
		foreach (MapSlot slot in Occurrence.Slots)
		{
			if (slot.CustomResolved != null)
			{
				if (!BiomeAuthoringCatalog.TryGet(slot.Source.Id, out var biome))
				{
					throw new InvalidOperationException("Custom occurrence lost its prop interaction contract.");
				}
				if (biome.PropInteractionContracts.Count == 0)
				{
					break;
				}
				Transform root = slot.CustomResolved.Root.Value;
				if (FixedOccurrences.Add(Occurrence))
				{
					foreach (PropInteractionContract propInteractionContract in biome.PropInteractionContracts)
					{
						if (!propInteractionContract.Generated)
						{
							Component component = propInteractionContract.ResolveSource(root);
							if (!component)
							{
								throw new InvalidOperationException("Fixed prop interaction lost its definition.");
							}
							Entry entry = new Entry(this, Occurrence, propInteractionContract, biome.Id, component, root, Platforms, ConnectionScope);
							Entries.Add(component.transform, entry);
							Pending.Add(entry);
						}
					}
				}
				// Inactive children are searched too. An authoring component that already has an
				// entry, for example a fixed source, is skipped.
				foreach (MonoBehaviour monoBehaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
				{
					if ((monoBehaviour is JalletixBreakablePropAuthoring || monoBehaviour is JalletixSwingingPropAuthoring || monoBehaviour is JalletixVineAuthoring) && !Entries.ContainsKey(monoBehaviour.transform))
					{
						bool flag = false;
						foreach (PropInteractionContract propInteractionContract2 in biome.PropInteractionContracts)
						{
							// The first contract that matches wins. An unmatched component is an
							// error only when the outer generation container owns it.
							if (propInteractionContract2.TryMatchGenerated(monoBehaviour, out var BindingRoot))
							{
								Component component2 = propInteractionContract2.ResolveSource(BindingRoot);
								Entry entry2 = new Entry(this, Occurrence, propInteractionContract2, biome.Id, component2, BindingRoot, Platforms, ConnectionScope);
								Entries.Add(component2.transform, entry2);
								Pending.Add(entry2);
								flag = true;
								break;
							}
						}
						if (!flag && Run.HookedGeneration.OwnedByOuter(Occurrence.Container, monoBehaviour.transform))
						{
							throw new InvalidOperationException("Generated prop interaction has no sealed candidate binding.");
						}
					}
				}
				break;
			}
		}
	}

	private bool Reconcile(Entry Entry)
	{
		if (!Entry.Registration.Ready || !Run.PresentationClockReady)
		{
			return false;
		}
		// A newer intent is pushed to the ledger only while requests are allowed. The method
		// reports success only once Current has reached that revision, which can take a later call
		// if the state is adopted afterwards.
		if (Run.HookedGeneration.TryGetPropIntent(Entry.Occurrence, Entry.Contract, out var value) && Entry.Runtime.Current.IntentRevision < value.Revision)
		{
			if (Entry.Registration.CanRequest)
			{
				PropInteractionState state = Entry.Runtime.Current.ApplyIntent(value, Entry.Contract.Period, Run.PresentationClock, false);
				Entry.Registration.Request(state.Encode());
			}
			return Entry.Runtime.Current.IntentRevision >= value.Revision;
		}
		return true;
	}

	/// <summary>
	/// Used by the Entry's can-request predicate. It compares revisions without sending any
	/// request.
	/// </summary>
	private bool IntentApplied(Entry Entry)
	{
		if (Run.HookedGeneration.TryGetPropIntent(Entry.Occurrence, Entry.Contract, out var value))
		{
			return Entry.Runtime.Current.IntentRevision >= value.Revision;
		}
		return true;
	}

	internal void Reconcile(FeatureOccurrence Occurrence)
	{
		foreach (Entry value in Entries.Values)
		{
			if (value.Occurrence == Occurrence)
			{
				// Pending is a set, so re-queuing an entry that is already pending has no effect.
				Pending.Add(value);
			}
		}
	}

	internal void Admit(FeatureOccurrence Occurrence, Transform Root = null)
	{
		if (Root != null)
		{
			foreach (Entry entry in Entries.Values)
			{
				// Reconcile runs before the ownership and readiness checks. So an entry that is
				// not admitted on this call may still have an intent request sent.
				if (entry.Occurrence != Occurrence || entry.Runtime.Admitted || !Reconcile(entry) || !TransformOwnership.Contains(Root, entry.Source.transform) || !Run.PresentationClockReady || !Run.IsOccurrenceReady(Occurrence) || !Run.HookedGeneration.InteractionReady(entry.Source.transform) || !entry.Source.gameObject.activeInHierarchy)
				{
					continue;
				}
				PhotonView view = entry.Runtime.NativeView;
				if ((object)view == null || (view.ViewID > 0 && ViewBatchSynchronization.GeneratedBatchOriginReady(view, true)))
				{
					entry.Runtime.Admit(Feedback);
					Pending.Remove(entry);
				}
			}
			return;
		}
		// With no Root given, entries are chosen by the outer container's ownership instead of by
		// being under Root.
		foreach (Entry entry in Entries.Values)
		{
			if (entry.Occurrence == Occurrence && !entry.Runtime.Admitted && Reconcile(entry) && Run.HookedGeneration.OwnedByOuter(Occurrence.Container, entry.Source.transform) && Run.PresentationClockReady && Run.IsOccurrenceReady(Occurrence) && Run.HookedGeneration.InteractionReady(entry.Source.transform) && entry.Source.gameObject.activeInHierarchy)
			{
				PhotonView view = entry.Runtime.NativeView;
				if ((object)view == null || (view.ViewID > 0 && ViewBatchSynchronization.GeneratedBatchOriginReady(view, true)))
				{
					entry.Runtime.Admit(Feedback);
					Pending.Remove(entry);
				}
			}
		}
	}

	internal void Tick()
	{
		if (!Run.PresentationClockReady || Pending.Count == 0)
		{
			return;
		}
		Admissions.Clear();
		PhotonView photonView;
		foreach (Entry item in Pending)
		{
			// An entry that is already admitted only needs its intent reconciled before it leaves
			// Pending. A new entry must also pass the same readiness and network view checks as
			// Admit.
			if (Reconcile(item) && (item.Runtime.Admitted || (Run.IsOccurrenceReady(item.Occurrence) && Run.HookedGeneration.InteractionReady(item.Source.transform) && item.Source.gameObject.activeInHierarchy && ((object)(photonView = item.Runtime.NativeView) == null || (photonView.ViewID > 0 && ViewBatchSynchronization.GeneratedBatchOriginReady(photonView, true))))))
			{
				Admissions.Add(item);
			}
		}
		foreach (Entry admission in Admissions)
		{
			if (!admission.Runtime.Admitted)
			{
				admission.Runtime.Admit(Feedback);
			}
			Pending.Remove(admission);
		}
		Admissions.Clear();
	}

	internal void Retire(GameObject Root)
	{
		List<Transform> list = new List<Transform>();
		List<Exception> capturedFailures = null;
		foreach (KeyValuePair<Transform, Entry> entry in Entries)
		{
			// An entry whose key transform has been destroyed counts as false under Unity's object
			// check. It is retired along with the entries under Root.
			if (!entry.Key || TransformOwnership.Contains(Root.transform, entry.Key))
			{
				CleanupOperations.Capture(ref capturedFailures, entry.Value.Dispose);
				list.Add(entry.Key);
				Pending.Remove(entry.Value);
			}
		}
		foreach (Transform item in list)
		{
			// Removal is deferred because removing keys while enumerating the dictionary would
			// throw.
			Entries.Remove(item);
		}
		// Pruning these occurrences lets a later Enroll bind their fixed contracts again.
		FixedOccurrences.RemoveWhere((FeatureOccurrence Occurrence) => !Occurrence.Container || TransformOwnership.Contains(Root.transform, Occurrence.Container));
		GeneratedGeometryBudget.ThrowFailures(capturedFailures);
	}

	internal void Clear()
	{
		List<Exception> capturedFailures = null;
		foreach (Entry value in Entries.Values)
		{
			CleanupOperations.Capture(ref capturedFailures, value.Dispose);
		}
		Entries.Clear();
		FixedOccurrences.Clear();
		Pending.Clear();
		GeneratedGeometryBudget.ThrowFailures(capturedFailures);
	}

	private static void Observe(string Hook)
	{
		// An empty hook name means no feedback, so nothing is emitted.
		if (Hook.Length != 0)
		{
			AuthoringRuntime.Emit(Hook);
			AuthoringRuntime.EmitStinger(Hook);
		}
	}
}
