/*
 * Captures structural fingerprints of native weather zones, the Roots spore emitter and the Water
 * and Lava flow providers from a NativeSegmentCatalog, and publishes them as one static batch that
 * later code copies onto translated objects. BeginSeal creates a Seal. Each Prepare call captures
 * the kinds selected by a bit mask into a Batch, reusing earlier captures kept in the seal's
 * inventory. Commit checks that batch against what is already committed and merges it in. Complete
 * checks that the union of committed masks equals the expected mask, freezes the seal and returns
 * a copy that CompleteSeal stores; the static accessors throw until that store happens, and Clear
 * removes it again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JALLETIX.Library;

/// <summary>
/// Cache of PEAK's structural native weather-source prefabs. The catalog preserves
/// their fingerprints together with the SporeCloud and flow providers.
/// </summary>
internal static partial class NativeResolverSourceCatalog
{
	/// <summary>
	/// Two-stage collector: Prepare fills the inventory and returns a Batch without touching
	/// committed state, and only Commit changes the committed dictionaries, spore and mask; once
	/// Complete succeeds, every further call throws.
	/// </summary>
	internal sealed class Seal
	{
		private readonly NativeSegmentCatalog Catalog;
		/// <summary>
		/// Inventory dictionaries and InventorySpore cache captures across Prepare calls, so a kind
		/// requested again returns the same fingerprint instance instead of being rescanned.
		/// </summary>
		private readonly Dictionary<JALLETIXNativeResolverKind, WeatherFingerprint> InventoryWeather = new();
		/// <summary>
		/// Committed dictionaries and CommittedSpore hold only what Commit accepted; for each kind
		/// the first committed entry wins.
		/// </summary>
		private readonly Dictionary<JALLETIXNativeResolverKind, WeatherFingerprint> CommittedWeather = new();
		private readonly Dictionary<JALLETIXNativeResolverKind, NativeFlowProvider> InventoryFlows = new();
		private readonly Dictionary<JALLETIXNativeResolverKind, NativeFlowProvider> CommittedFlows = new();
		private SporeFingerprint InventorySpore;
		private SporeFingerprint CommittedSpore;
		/// <summary>
		/// Bitwise union of the masks of every committed batch, compared exactly with the expected
		/// mask in Complete.
		/// </summary>
		private int RequiredMask;
		private bool Completed;

		/// <summary>
		/// Prepare rejects any requested mask with a bit outside this value.
		/// </summary>
		internal const int SupportedMask = 126;

		internal Seal(NativeSegmentCatalog Catalog)
		{
			this.Catalog = Catalog ?? throw new ArgumentNullException(nameof(Catalog));
		}

		/// <summary>
		/// Returns the shared Batch.Empty for mask 0. Otherwise it captures or reuses only the
		/// kinds whose bit is set and packages them with the requested mask.
		/// </summary>
		internal Batch Prepare(int RequestedMask)
		{
			if (Completed) {
				throw new InvalidOperationException("The native-resolver source seal is complete.");
			}
			if ((RequestedMask & ~SupportedMask) != 0) {
				throw new InvalidOperationException($"Native-resolver source mask '{RequestedMask}' is not supported.");
			}
			if (RequestedMask == 0) {
				return Batch.Empty;
			}

			Dictionary<JALLETIXNativeResolverKind, WeatherFingerprint> PreparedWeather = new();
			Dictionary<JALLETIXNativeResolverKind, NativeFlowProvider> PreparedFlows = new();
			Dictionary<JALLETIXNativeResolverKind, WeatherFingerprint> CapturedWeather = new();
			void AddFlow(JALLETIXNativeResolverKind Kind)
			{
				// A kind not in the mask is skipped, so it is not captured, not cached and not in
				// the batch.
				if (!IsRequired(Kind)) {
					return;
				}
				// Flow captures go straight into the inventory, unlike weather captures, which are
				// staged.
				if (!InventoryFlows.TryGetValue(Kind, out NativeFlowProvider Flow)) {
					Flow = NativeFlowProvider.Capture(Catalog, Kind);
					InventoryFlows.Add(Kind, Flow);
				}
				PreparedFlows.Add(Kind, Flow);
			}
			void AddWeather(JALLETIXNativeResolverKind Kind, string SourceName)
			{
				if (!IsRequired(Kind)) {
					return;
				}
				if (!InventoryWeather.TryGetValue(Kind, out WeatherFingerprint Fingerprint)) {
					Fingerprint = FindWeather(Catalog.RequireOrdinary(SourceName), Kind);
					// New weather captures are staged here and added to the inventory only after
					// all weather and spore work has succeeded, so an exception from a later
					// FindWeather or FindSporeCloud leaves the weather inventory unchanged.
					CapturedWeather.Add(Kind, Fingerprint);
				}
				PreparedWeather.Add(Kind, Fingerprint);
			}
			bool IsRequired(JALLETIXNativeResolverKind Kind)
			{
				// Bit index is the enum value of the kind; a kind whose value is 3 tests bit 8.
				return (RequestedMask & (1 << (byte)Kind)) != 0;
			}

			// Each weather kind is looked up in one fixed ordinary segment; RequiredSetting maps
			// the same kind to the run setting the zone must carry.
			AddWeather(JALLETIXNativeResolverKind.Rain, "Tropics");
			AddWeather(JALLETIXNativeResolverKind.Wind, "Roots");
			AddWeather(JALLETIXNativeResolverKind.Snow, "Alpine");
			SporeFingerprint NewSpore = null;
			SporeFingerprint PreparedSpore = null;
			// PreparedSpore reuses the cached spore when one exists; NewSpore stays null unless a
			// fresh capture happened in this call.
			if (IsRequired(JALLETIXNativeResolverKind.SporeCloud)) {
				PreparedSpore = InventorySpore;
				if (PreparedSpore == null) {
					PreparedSpore = FindSporeCloud();
					NewSpore = PreparedSpore;
				}
			}
			// Fills the cache only from a fresh capture, so a mask without the SporeCloud bit
			// leaves it null.
			if (InventorySpore == null) {
				InventorySpore = NewSpore;
			}

			foreach (KeyValuePair<JALLETIXNativeResolverKind, WeatherFingerprint> Entry in CapturedWeather) {
				InventoryWeather.Add(Entry.Key, Entry.Value);
			}
			// Flows are taken last, after the weather and spore inventory updates.
			AddFlow(JALLETIXNativeResolverKind.Water);
			AddFlow(JALLETIXNativeResolverKind.Lava);
			return new Batch(PreparedWeather, PreparedSpore, RequestedMask, PreparedFlows);
		}

		/// <summary>
		/// Weather and spore compatibility are checked before any committed state is written, so a
		/// mismatch there throws with committed weather, spore and mask unchanged.
		/// </summary>
		internal void Commit(Batch PreparedBatch)
		{
			if (PreparedBatch == null) {
				throw new ArgumentNullException(nameof(PreparedBatch));
			}
			if (Completed) {
				throw new InvalidOperationException("The native-resolver source seal is complete.");
			}
			PreparedBatch.ValidateCompatible(CommittedWeather, CommittedSpore);
			PreparedBatch.CopyMissingTo(CommittedWeather, ref CommittedSpore);
			PreparedBatch.CommitFlows(CommittedFlows);
			// Example: committing batches with masks 2 and 4 leaves 6, which a later Complete(6)
			// accepts.
			RequiredMask |= PreparedBatch.RequiredMask;
		}

		/// <summary>
		/// The mask must match exactly; a missing or extra bit throws and leaves the seal open. The
		/// returned batch gets new dictionaries, so it shares no dictionary instance with the seal.
		/// </summary>
		internal Batch Complete(int ExpectedMask)
		{
			if (Completed) {
				throw new InvalidOperationException("The native-resolver source seal is already complete.");
			}
			if (RequiredMask != ExpectedMask) {
				throw new InvalidOperationException($"The retained native-resolver source mask is {RequiredMask}, expected {ExpectedMask}.");
			}
			Completed = true;
			return new Batch(
				new Dictionary<JALLETIXNativeResolverKind, WeatherFingerprint>(CommittedWeather),
				CommittedSpore,
				RequiredMask,
				new Dictionary<JALLETIXNativeResolverKind, NativeFlowProvider>(CommittedFlows)
			);
		}

		/// <summary>
		/// Searches the whole container, inactive children included, for WindChillZones whose run
		/// setting matches the kind; zero matches and more than one match both throw, so the result
		/// is unique.
		/// </summary>
		private static WeatherFingerprint FindWeather(NativeOrdinarySegmentSource Source, JALLETIXNativeResolverKind Kind)
		{
			RunSettings.SETTINGTYPE Expected = WeatherFingerprint.RequiredSetting(Kind);
			WindChillZone Match = null;
			foreach (WindChillZone Candidate in Source.Container.GetComponentsInChildren<WindChillZone>(true)) {
				// The Unity bool test skips destroyed components as well as null ones.
				if (Candidate && Candidate.disableIfSettingDisabled == Expected) {
					if (Match) {
						throw new InvalidOperationException($"PEAK's native {Source.Id} source has multiple {Kind} weather matches.");
					}
					Match = Candidate;
				}
			}
			if (!Match) {
				throw new InvalidOperationException($"PEAK's native {Source.Id} source has no {Kind} weather match.");
			}
			return WeatherFingerprint.Capture(Match, Kind);
		}

		/// <summary>
		/// Breadth-first walk that starts at the Roots segment parent and follows every prefab a
		/// PropSpawner can place, then inspects each reached object's spore emitters. Visited keeps
		/// each prefab in the queue at most once, so cyclic prop references end. All qualifying
		/// emitters must carry equal fingerprints; the first one found is returned, and finding
		/// none throws.
		/// </summary>
		private SporeFingerprint FindSporeCloud()
		{
			GameObject Roots = Catalog.RequireOrdinary("Roots").SegmentParent;
			Queue<GameObject> Pending = new();
			HashSet<GameObject> Visited = new() { Roots };
			HashSet<WindAffectedStatusEmitter> SeenComponents = new();
			SporeFingerprint Result = null;
			Pending.Enqueue(Roots);
			while (Pending.Count > 0) {
				GameObject Inspect = Pending.Dequeue();
				foreach (WindAffectedStatusEmitter Emitter in Inspect.GetComponentsInChildren<WindAffectedStatusEmitter>(true)) {
					// Nested hierarchies can yield the same emitter from more than one inspected
					// object; SeenComponents processes it once.
					if (!Emitter || !SeenComponents.Add(Emitter)) {
						continue;
					}
					if (Emitter.statusType != CharacterAfflictions.STATUSTYPE.Spores) {
						continue;
					}
					WindAffectedStatusEmitter[] WindEmitters = Emitter.GetComponents<WindAffectedStatusEmitter>();
					DisableBasedOnRunSettings[] Disables = Emitter.GetComponents<DisableBasedOnRunSettings>();
					// Only an emitter that is alone of its type on its GameObject and has exactly
					// one DisableBasedOnRunSettings set to the hot-spores setting qualifies;
					// anything else is skipped, not rejected.
					if (WindEmitters.Length != 1 ||
						Disables.Length != 1 ||
						Disables[0].disableIfSettingDisabled != RunSettings.SETTINGTYPE.BiomeHot_DisableHotSpores) {
						continue;
					}
					SporeFingerprint Candidate = SporeFingerprint.Capture(Emitter, Disables[0]);
					if (Result != null && !Result.Matches(Candidate)) {
						throw new InvalidOperationException("PEAK's native Roots source has distinct SporeCloud fingerprints.");
					}
					Result ??= Candidate;
				}
				foreach (PropSpawner Spawner in Inspect.GetComponentsInChildren<PropSpawner>(true)) {
					GameObject[] Props = NativePrefabContracts.EffectiveProps(Spawner);
					// A spawner with no effective prop list contributes nothing; a list with a
					// missing entry throws instead.
					if (Props == null) {
						continue;
					}
					foreach (GameObject Prop in Props) {
						if (!Prop) {
							throw new InvalidOperationException("PEAK's Roots candidate graph contains a missing prefab.");
						}
						if (Visited.Add(Prop)) {
							Pending.Enqueue(Prop);
						}
					}
				}
			}
			return Result ?? throw new InvalidOperationException("PEAK's Roots source has no exact SporeCloud match.");
		}
	}

	/// <summary>
	/// Immutable set of captured sources plus the mask that requested them. Accessors throw for a
	/// kind that is absent instead of returning null.
	/// </summary>
	internal sealed class Batch
	{
		private readonly Dictionary<JALLETIXNativeResolverKind, WeatherFingerprint> WeatherSources;
		private readonly SporeFingerprint SporeCloudSource;
		private readonly Dictionary<JALLETIXNativeResolverKind, NativeFlowProvider> FlowSources;

		internal Batch(Dictionary<JALLETIXNativeResolverKind, WeatherFingerprint> WeatherSources, SporeFingerprint SporeCloudSource, int RequiredMask, Dictionary<JALLETIXNativeResolverKind, NativeFlowProvider> FlowSources = null)
		{
			this.WeatherSources = WeatherSources;
			this.SporeCloudSource = SporeCloudSource;
			this.RequiredMask = RequiredMask;
			// A null flow dictionary becomes empty, so Flow and CommitFlows never see null; the
			// weather dictionary is stored as passed.
			this.FlowSources = FlowSources ?? new Dictionary<JALLETIXNativeResolverKind, NativeFlowProvider>();
		}

		internal int RequiredMask { get; }

		internal WeatherFingerprint Weather(JALLETIXNativeResolverKind Kind)
		{
			if (!WeatherSources.TryGetValue(Kind, out WeatherFingerprint Fingerprint)) {
				throw new InvalidOperationException($"PEAK's native {Kind} source was not sealed.");
			}
			return Fingerprint;
		}

		internal SporeFingerprint SporeCloud()
		{
			return SporeCloudSource ?? throw new InvalidOperationException("PEAK's native SporeCloud source was not sealed.");
		}

		internal NativeFlowProvider Flow(JALLETIXNativeResolverKind Kind)
		{
			if (!FlowSources.TryGetValue(Kind, out NativeFlowProvider Flow)) {
				throw new InvalidOperationException($"PEAK's native {Kind} flow provider was not sealed.");
			}
			return Flow;
		}

		/// <summary>
		/// Adds flow kinds not yet committed and requires any kind already committed to match the
		/// new provider, else it throws.
		/// </summary>
		internal void CommitFlows(IDictionary<JALLETIXNativeResolverKind, NativeFlowProvider> Committed)
		{
			foreach (KeyValuePair<JALLETIXNativeResolverKind, NativeFlowProvider> Entry in FlowSources) {
				if (Committed.TryGetValue(Entry.Key, out NativeFlowProvider Existing)) {
					if (!Existing.Matches(Entry.Value)) {
						throw new InvalidOperationException($"PEAK's native {Entry.Key} flow provider changed during sealing.");
					}
				}
				else {
					Committed.Add(Entry.Key, Entry.Value);
				}
			}
		}

		/// <summary>
		/// Shared batch with no sources and mask 0; committing it changes nothing, and its
		/// accessors throw for every kind.
		/// </summary>
		internal static Batch Empty { get; } = new Batch(new Dictionary<JALLETIXNativeResolverKind, WeatherFingerprint>(), null, 0);

		/// <summary>
		/// Writes in a fixed order that does not depend on dictionary enumeration order: the
		/// weather count, each present weather kind as a byte tag followed by its fields in Rain,
		/// Wind, Snow order, a presence flag and body for the spore, then the flow count and Water
		/// before Lava without kind tags.
		/// </summary>
		internal void WriteManifest(BinaryWriter Writer)
		{
			Writer.Write(WeatherSources.Count);
			foreach (JALLETIXNativeResolverKind Kind in new[] { JALLETIXNativeResolverKind.Rain, JALLETIXNativeResolverKind.Wind, JALLETIXNativeResolverKind.Snow }) {
				if (WeatherSources.TryGetValue(Kind, out WeatherFingerprint Fingerprint)) {
					Writer.Write((byte)Kind);
					Fingerprint.WriteManifest(Writer);
				}
			}
			Writer.Write(SporeCloudSource != null);
			SporeCloudSource?.WriteManifest(Writer);
			Writer.Write(FlowSources.Count);
			if (FlowSources.TryGetValue(JALLETIXNativeResolverKind.Water, out NativeFlowProvider Water)) {
				Water.WriteManifest(Writer);
			}
			if (FlowSources.TryGetValue(JALLETIXNativeResolverKind.Lava, out NativeFlowProvider Lava)) {
				Lava.WriteManifest(Writer);
			}
		}

		/// <summary>
		/// Only kinds present on both sides are compared; a kind that is new to the committed set,
		/// or a null spore on either side, passes.
		/// </summary>
		internal void ValidateCompatible(
			IReadOnlyDictionary<JALLETIXNativeResolverKind, WeatherFingerprint> CommittedWeather,
			SporeFingerprint CommittedSpore)
		{
			foreach (KeyValuePair<JALLETIXNativeResolverKind, WeatherFingerprint> Entry in WeatherSources) {
				if (CommittedWeather.TryGetValue(Entry.Key, out WeatherFingerprint Existing) && !Existing.Matches(Entry.Value)) {
					throw new InvalidOperationException($"PEAK's live {Entry.Key} source changed during compatibility sealing.");
				}
			}
			if (SporeCloudSource != null && CommittedSpore != null && !CommittedSpore.Matches(SporeCloudSource)) {
				throw new InvalidOperationException("PEAK's live SporeCloud source changed during compatibility sealing.");
			}
		}

		/// <summary>
		/// Never replaces an existing entry; `??=` keeps an already committed spore even when this
		/// batch carries a different one.
		/// </summary>
		internal void CopyMissingTo(IDictionary<JALLETIXNativeResolverKind, WeatherFingerprint> CommittedWeather, ref SporeFingerprint CommittedSpore)
		{
			foreach (KeyValuePair<JALLETIXNativeResolverKind, WeatherFingerprint> Entry in WeatherSources) {
				if (!CommittedWeather.ContainsKey(Entry.Key)) {
					CommittedWeather.Add(Entry.Key, Entry.Value);
				}
			}
			CommittedSpore ??= SporeCloudSource;
		}
	}

	internal sealed partial class WeatherFingerprint
	{
		/// <summary>
		/// Snapshot of one WindChillZone's tuning fields plus its intensity curve's keys and wrap
		/// modes, kept so they can be compared, serialised and written back.
		/// </summary>
		private readonly float Stamina;
		private readonly Vector2 TimeOn, TimeOff;
		private readonly bool DebugEnabled;
		private readonly float LightLower, LightMargin;
		private readonly CharacterAfflictions.STATUSTYPE Status;
		private readonly float ForceRadius, ForceDelay, RagdollMultiplier;
		private readonly bool MovesItems;
		private readonly float StatusPerSecond, Force;
		private readonly bool Slippy;
		private readonly float ItemFactor;
		private readonly Keyframe[] Curve;
		private readonly WrapMode PreWrapMode, PostWrapMode;
		private readonly bool UseCurve, UseRaycast;
		private readonly float MaxRaycast, MinRaycast;
		private readonly RunSettings.SETTINGTYPE Setting;

		private WeatherFingerprint(WindChillZone Source, RunSettings.SETTINGTYPE Setting)
		{
			// A zone without an intensity curve throws before any field is read.
			AnimationCurve SourceCurve = Source.windIntensityCurve ?? throw new InvalidOperationException("PEAK's native weather source has no intensity curve.");
			Stamina = Source.grabStaminaMultiplierDuringWind;
			TimeOn = Source.windTimeRangeOn;
			TimeOff = Source.windTimeRangeOff;
			DebugEnabled = Source.debubEnable;
			LightLower = Source.lightVolumeSampleThreshold_lower;
			LightMargin = Source.lightVolumeSampleThreshold_margin;
			Status = Source.statusType;
			ForceRadius = Source.forceRadius;
			ForceDelay = Source.delayBeforeForce;
			RagdollMultiplier = Source.ragdolledWindForceMult;
			MovesItems = Source.windMovesItems;
			StatusPerSecond = Source.statusApplicationPerSecond;
			Force = Source.windForce;
			Slippy = Source.setSlippy;
			ItemFactor = Source.windItemFactor;
			Curve = SourceCurve.keys;
			PreWrapMode = SourceCurve.preWrapMode;
			PostWrapMode = SourceCurve.postWrapMode;
			UseCurve = Source.useIntensityCurve;
			UseRaycast = Source.useRaycast;
			MaxRaycast = Source.maxRaycastDistance;
			MinRaycast = Source.minRaycastDistance;
			this.Setting = Setting;
		}

		/// <summary>
		/// Rejects a destroyed zone, or one whose run setting differs from the one RequiredSetting
		/// gives for the kind; the stored setting is that expected value.
		/// </summary>
		internal static WeatherFingerprint Capture(WindChillZone Source, JALLETIXNativeResolverKind Kind)
		{
			if (!Source) {
				throw new InvalidOperationException($"PEAK's native {Kind} weather source was destroyed.");
			}
			RunSettings.SETTINGTYPE Expected = RequiredSetting(Kind);
			if (Source.disableIfSettingDisabled != Expected) {
				throw new InvalidOperationException($"PEAK's native {Kind} weather source has the wrong run setting.");
			}
			return new WeatherFingerprint(Source, Expected);
		}

		/// <summary>
		/// Writes every captured field back onto the target, including its run setting.
		/// </summary>
		internal void Copy(WindChillZone Target)
		{
			if (!Target) {
				throw new InvalidOperationException("A translated native-weather target was destroyed.");
			}
			Target.grabStaminaMultiplierDuringWind = Stamina;
			Target.windTimeRangeOn = TimeOn;
			Target.windTimeRangeOff = TimeOff;
			Target.debubEnable = DebugEnabled;
			Target.lightVolumeSampleThreshold_lower = LightLower;
			Target.lightVolumeSampleThreshold_margin = LightMargin;
			Target.statusType = Status;
			Target.forceRadius = ForceRadius;
			Target.delayBeforeForce = ForceDelay;
			Target.ragdolledWindForceMult = RagdollMultiplier;
			Target.windMovesItems = MovesItems;
			Target.statusApplicationPerSecond = StatusPerSecond;
			Target.windForce = Force;
			Target.setSlippy = Slippy;
			Target.windItemFactor = ItemFactor;
			// Each target gets a new AnimationCurve built from a clone of the stored key array, so
			// targets do not share a curve object or this fingerprint's keys.
			Target.windIntensityCurve = new AnimationCurve((Keyframe[])Curve.Clone()) { preWrapMode = PreWrapMode, postWrapMode = PostWrapMode };
			Target.useIntensityCurve = UseCurve;
			Target.useRaycast = UseRaycast;
			Target.maxRaycastDistance = MaxRaycast;
			Target.minRaycastDistance = MinRaycast;
			Target.disableIfSettingDisabled = Setting;
		}

		/// <summary>
		/// Only Rain, Wind and Snow have a setting; any other kind throws, which makes FindWeather
		/// and Capture reject non-weather kinds.
		/// </summary>
		internal static RunSettings.SETTINGTYPE RequiredSetting(JALLETIXNativeResolverKind Kind)
		{
			return Kind switch {
				JALLETIXNativeResolverKind.Rain => RunSettings.SETTINGTYPE.BiomeTropics_DisableRain,
				JALLETIXNativeResolverKind.Wind => RunSettings.SETTINGTYPE.BiomeRoots_DisableWind,
				JALLETIXNativeResolverKind.Snow => RunSettings.SETTINGTYPE.BiomeAlpine_DisableSnow,
				_ => throw new ArgumentOutOfRangeException(nameof(Kind))
			};
		}

		/// <summary>
		/// Same field order as the constructor; the curve is written as its key count followed by
		/// each key, and enums are written as int.
		/// </summary>
		internal void WriteManifest(BinaryWriter Writer)
		{
			Writer.Write(Stamina);
			WriteVector(Writer, TimeOn); WriteVector(Writer, TimeOff);
			Writer.Write(DebugEnabled); Writer.Write(LightLower); Writer.Write(LightMargin);
			Writer.Write((int)Status); Writer.Write(ForceRadius); Writer.Write(ForceDelay); Writer.Write(RagdollMultiplier);
			Writer.Write(MovesItems); Writer.Write(StatusPerSecond); Writer.Write(Force); Writer.Write(Slippy); Writer.Write(ItemFactor);
			Writer.Write(Curve.Length);
			foreach (Keyframe Key in Curve) {
				WriteKey(Writer, Key);
			}
			Writer.Write((int)PreWrapMode); Writer.Write((int)PostWrapMode);
			Writer.Write(UseCurve); Writer.Write(UseRaycast); Writer.Write(MaxRaycast); Writer.Write(MinRaycast);
			Writer.Write((int)Setting);
		}

		/// <summary>
		/// With float.Equals a field that is NaN on both sides counts as equal, which == would not
		/// allow. Curve lengths and keys are checked first, so a different key count fails before
		/// any scalar is compared.
		/// </summary>
		internal bool Matches(WeatherFingerprint Other)
		{
			// Uses float.Equals like the SporeCloud fingerprint, and compares every curve key.
			if (Other == null || Other.Curve.Length != Curve.Length) {
				return false;
			}
			for (int Index = 0; Index < Curve.Length; Index++) {
				if (!KeyMatches(Curve[Index], Other.Curve[Index])) {
					return false;
				}
			}
			return Other.Stamina.Equals(Stamina) && Other.TimeOn.Equals(TimeOn) && Other.TimeOff.Equals(TimeOff) &&
			       Other.DebugEnabled == DebugEnabled && Other.LightLower.Equals(LightLower) && Other.LightMargin.Equals(LightMargin) &&
			       Other.Status == Status && Other.ForceRadius.Equals(ForceRadius) && Other.ForceDelay.Equals(ForceDelay) &&
			       Other.RagdollMultiplier.Equals(RagdollMultiplier) && Other.MovesItems == MovesItems &&
			       Other.StatusPerSecond.Equals(StatusPerSecond) && Other.Force.Equals(Force) && Other.Slippy == Slippy &&
			       Other.ItemFactor.Equals(ItemFactor) && Other.PreWrapMode == PreWrapMode && Other.PostWrapMode == PostWrapMode &&
			       Other.UseCurve == UseCurve && Other.UseRaycast == UseRaycast && Other.MaxRaycast.Equals(MaxRaycast) &&
			       Other.MinRaycast.Equals(MinRaycast) && Other.Setting == Setting;
		}

		private static void WriteVector(BinaryWriter Writer, Vector2 Value) { Writer.Write(Value.x); Writer.Write(Value.y); }
		private static void WriteKey(BinaryWriter Writer, Keyframe Value)
		{
			Writer.Write(Value.time); Writer.Write(Value.value); Writer.Write(Value.inTangent); Writer.Write(Value.outTangent);
			Writer.Write(Value.inWeight); Writer.Write(Value.outWeight); Writer.Write((int)Value.weightedMode);
		}
		/// <summary>
		/// Two keyframes match only when all six float components and the weighted mode are equal.
		/// </summary>
		private static bool KeyMatches(Keyframe Left, Keyframe Right)
		{
			return Left.time.Equals(Right.time) && Left.value.Equals(Right.value) && Left.inTangent.Equals(Right.inTangent) &&
			       Left.outTangent.Equals(Right.outTangent) && Left.inWeight.Equals(Right.inWeight) && Left.outWeight.Equals(Right.outWeight) &&
			       Left.weightedMode == Right.weightedMode;
		}
	}

	/// <summary>
	/// Snapshot of a spore emitter's fields plus the run setting from its DisableBasedOnRunSettings
	/// component.
	/// </summary>
	internal sealed class SporeFingerprint
	{
		private readonly CharacterAfflictions.STATUSTYPE Status;
		private readonly float Amount, CapturedRadius, OuterFade, InnerFade, Minimum;
		private readonly bool Warning;
		private readonly float ExtraWarning, ExtraWindDisableTime, RandomStart;
		private readonly bool PreventOverlap;
		private readonly string OverlapIdentifier;
		private readonly RunSettings.SETTINGTYPE Setting;
		private readonly float TickTime;

		private SporeFingerprint(WindAffectedStatusEmitter Emitter, DisableBasedOnRunSettings Setting)
		{
			Status = Emitter.statusType;
			Amount = Emitter.amount; CapturedRadius = Emitter.radius; OuterFade = Emitter.outerFade;
			InnerFade = Emitter.innerFade; Minimum = Emitter.minAmount; Warning = Emitter.inZoneWarning;
			ExtraWarning = Emitter.extraWarningTime; ExtraWindDisableTime = Emitter.extraWindDisableTime;
			RandomStart = Emitter.randomStart; PreventOverlap = Emitter.preventOverlap;
			// A null overlap identifier throws, so Matches and WriteManifest always have a string
			// to use.
			OverlapIdentifier = Emitter.overlapIdentifier ?? throw new InvalidOperationException("PEAK's Roots SporeCloud source has no overlap identifier.");
			this.Setting = Setting.disableIfSettingDisabled; TickTime = Emitter.tickTime;
		}

		internal float Radius => CapturedRadius;

		/// <summary>
		/// Checks that both components exist, the status is Spores and the setting is the
		/// hot-spores one, then requires radius and tick time to be positive and finite; a radius
		/// of 0 or a tick time of infinity throws.
		/// </summary>
		internal static SporeFingerprint Capture(WindAffectedStatusEmitter Emitter, DisableBasedOnRunSettings Setting)
		{
			if (!Emitter || !Setting || Emitter.statusType != CharacterAfflictions.STATUSTYPE.Spores || Setting.disableIfSettingDisabled != RunSettings.SETTINGTYPE.BiomeHot_DisableHotSpores) {
				throw new InvalidOperationException("PEAK's Roots SporeCloud source has an invalid structural identity.");
			}
			SporeFingerprint Fingerprint = new(Emitter, Setting);
			if (!PositiveFinite(Fingerprint.CapturedRadius) || !PositiveFinite(Fingerprint.TickTime)) {
				throw new InvalidOperationException("PEAK's Roots SporeCloud source has an invalid radius or tick time.");
			}
			return Fingerprint;
		}

		/// <summary>
		/// Writes the emitter fields and the disable setting back; both targets must exist.
		/// </summary>
		internal void Copy(WindAffectedStatusEmitter Emitter, DisableBasedOnRunSettings Setting)
		{
			if (!Emitter || !Setting) {
				throw new InvalidOperationException("A translated SporeCloud target was destroyed.");
			}
			Emitter.statusType = Status; Emitter.amount = Amount; Emitter.radius = CapturedRadius; Emitter.outerFade = OuterFade;
			Emitter.innerFade = InnerFade; Emitter.minAmount = Minimum; Emitter.inZoneWarning = Warning;
			Emitter.extraWarningTime = ExtraWarning; Emitter.extraWindDisableTime = ExtraWindDisableTime;
			Emitter.randomStart = RandomStart; Emitter.preventOverlap = PreventOverlap; Emitter.overlapIdentifier = OverlapIdentifier;
			Emitter.tickTime = TickTime; Setting.disableIfSettingDisabled = this.Setting;
		}

		internal bool Matches(SporeFingerprint Other)
		{
			// The overlap identifier is compared ordinally, so case or culture differences count
			// as a mismatch.
			return Other != null && Other.Status == Status && Other.Amount.Equals(Amount) && Other.CapturedRadius.Equals(CapturedRadius) &&
			       Other.OuterFade.Equals(OuterFade) && Other.InnerFade.Equals(InnerFade) && Other.Minimum.Equals(Minimum) &&
			       Other.Warning == Warning && Other.ExtraWarning.Equals(ExtraWarning) && Other.ExtraWindDisableTime.Equals(ExtraWindDisableTime) &&
			       Other.RandomStart.Equals(RandomStart) && Other.PreventOverlap == PreventOverlap &&
			       string.Equals(Other.OverlapIdentifier, OverlapIdentifier, StringComparison.Ordinal) && Other.Setting == Setting && Other.TickTime.Equals(TickTime);
		}

		internal void WriteManifest(BinaryWriter Writer)
		{
			Writer.Write((int)Status); Writer.Write(Amount); Writer.Write(CapturedRadius); Writer.Write(OuterFade);
			Writer.Write(InnerFade); Writer.Write(Minimum); Writer.Write(Warning); Writer.Write(ExtraWarning);
			Writer.Write(ExtraWindDisableTime); Writer.Write(RandomStart); Writer.Write(PreventOverlap);
			// BinaryWriter writes the identifier length-prefixed, keeping the fields that follow
			// it aligned.
			Writer.Write(OverlapIdentifier); Writer.Write((int)Setting); Writer.Write(TickTime);
		}

		private static bool PositiveFinite(float Value) => Value > 0f && float.IsFinite(Value);
	}

	/// <summary>
	/// Null until CompleteSeal stores a completed batch and again after Clear; every reader goes
	/// through RequireSources.
	/// </summary>
	private static Batch Sources;

	internal static Seal BeginSeal(NativeSegmentCatalog Catalog)
	{
		return new Seal(Catalog);
	}

	/// <summary>
	/// Sources is replaced only when Complete succeeds; if Complete throws, the previous value is
	/// kept.
	/// </summary>
	internal static void CompleteSeal(Seal Seal, int ExpectedMask)
	{
		if (Seal == null) {
			throw new ArgumentNullException(nameof(Seal));
		}
		Sources = Seal.Complete(ExpectedMask);
	}

	internal static void Clear()
	{
		Sources = null;
	}

	/// <summary>
	/// Writes the sealed mask, then the manifest only when the mask is non-zero, so a batch sealed
	/// with mask 0 writes just one int; an unsealed catalog throws.
	/// </summary>
	internal static void WriteSourceFingerprint(BinaryWriter Writer)
	{
		if (Writer == null) {
			throw new ArgumentNullException(nameof(Writer));
		}
		Batch Current = RequireSources();
		Writer.Write(Current.RequiredMask);
		if (Current.RequiredMask != 0) {
			Current.WriteManifest(Writer);
		}
	}

	internal static void CopyWeather(JALLETIXNativeResolverKind Kind, WindChillZone Target)
	{
		RequireSources().Weather(Kind).Copy(Target);
	}

	/// <summary>
	/// Throws both when nothing is sealed and when the sealed batch has no spore.
	/// </summary>
	internal static float SporeCloudRadius => RequireSources().SporeCloud().Radius;
	internal static NativeFlowProvider Flow(JALLETIXNativeResolverKind Kind) => RequireSources().Flow(Kind);

	internal static void CopySporeCloud(WindAffectedStatusEmitter Emitter, DisableBasedOnRunSettings Setting)
	{
		RequireSources().SporeCloud().Copy(Emitter, Setting);
	}

	/// <summary>
	/// Single guard used by every static accessor.
	/// </summary>
	private static Batch RequireSources()
	{
		return Sources ?? throw new InvalidOperationException("The live PEAK native-resolver source catalog was not sealed.");
	}
}
