/*
 * Embeds JALLETIX map state in PEAK's quicksave, validates it when the save is read, and restores
 * per-run amulet consumption and host campfire state when play resumes. Writing goes through
 * WriteQuicksave, which SaveNow calls in place of File.WriteAllText. WriteQuicksave appends a
 * "jalletix" member to PEAK's JSON and commits the file under a named mutex. Reading goes through
 * ReadQuicksave, which checks every metadata field against the save version and the local
 * configuration and then publishes the result on Map.Ingress. The static RejectedRestoredQuicksave
 * flag links the read, load and Continue paths: a marked rejection makes
 * ClearRejectedQuicksaveState drop all loaded data. Harmony patches at the end of the file
 * redirect PEAK's save, load, luggage, segment and campfire calls into these methods.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Peak;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using UnityEngine;
using UnityEngine.UI;

namespace JALLETIX.Library;

internal sealed partial class MapQuicksave
{
    /// <summary>
    /// Maps an occurrence owner's slot index to the one amulet source key consumed in that slot.
    /// The constructor seeds it from a parsed save, and AddConsumedAmulet refuses a second,
    /// different key for a slot.
    /// </summary>
    private readonly Dictionary<int, string> ConsumedAmuletSources;
    /// <summary>
    /// Number of leading slots already scanned by BindAmuletSources, so a later call with a longer
    /// array scans only the new tail. ReleaseState sets it back to zero.
    /// </summary>
    private int BoundAmuletSlots;
    /// <summary>
    /// Length of the longest key in AllowedAmuletSources. AdoptConsumedAmuletSources rejects any
    /// longer key before the dictionary lookup.
    /// </summary>
    private int MaximumAmuletKeyLength;
    /// <summary>
    /// Set only by ValidateRestoredHostCampfire during an active restore. While it is null, the
    /// forwarding members below return null, -1 or false, and MarkConsumed and Advance do nothing.
    /// </summary>
    private HostCampfireRestoration RestoredHostCampfire;
    /// <summary>
    /// Scene name that TryLocalSceneCompatibility requires, compared ordinally, whenever the save
    /// is active or the native base map needs local processing.
    /// </summary>
    internal const string ProcessingSceneName = "WilIsland";
    /// <summary>
    /// From this metadata version on, Hooked records must carry prop interaction state. Earlier
    /// versions must not carry it and get empty defaults.
    /// </summary>
    internal const int PropIntentMetadataVersion = 28;
    /// <summary>
    /// Version stamped by WriteQuicksave. ReadQuicksave raises every older accepted version to this
    /// value in memory after converting its biome configuration and layout identity.
    /// </summary>
    private const int CurrentQuicksaveMetadataVersion = 29;
    private const string NativeProcessingMismatch =
        "the native quicksave cannot restore the current map processing configuration.";
    /// <summary>
    /// The "Local\" prefix places the named mutex in the session namespace, so quicksave commits
    /// from processes in the same session are serialized.
    /// </summary>
    private const string QuicksaveCommitMutexName = "Local\\Contoso.JALLETIX.Library.Quicksave.Commit";
    /// <summary>
    /// Shared by the read, load, Continue and abort paths. ReadQuicksave sets ReadFailure first and
    /// clears it only on success, so any exception on the way leaves a mark.
    /// ClearRejectedQuicksaveState does nothing while this is null.
    /// </summary>
    private static QuicksaveRejection? RejectedRestoredQuicksave;
    /// <summary>
    /// Every source key the bound layout allows, mapped to the slot index of the occurrence that
    /// owns it. Ordinal comparison makes keys match by exact characters. TryAdd keeps the first
    /// owner of a repeated key.
    /// </summary>
    private readonly Dictionary<string, int> AllowedAmuletSources = new(StringComparer.Ordinal);
    /// <summary>
    /// Links each placed generator component to the single key enrolled for it.
    /// ApplyAmuletConsumption uses it to find the key of an amulet item from its parent generator.
    /// </summary>
    private readonly Dictionary<PropSpawner_AmuletStatues, string> PlacedAmuletSources = new();
    /// <summary>
    /// Links each live collectible to its source key. Entries whose Unity object has been destroyed
    /// are pruned at the start of ApplyAmuletConsumption.
    /// </summary>
    private readonly Dictionary<FakeItem, string> AmuletSources = new();
    /// <summary>
    /// Holds, for each occurrence owner in slot order, its longest binding key. It is exposed only
    /// through the copy made by CaptureMaximumAmuletSnapshot.
    /// </summary>
    private readonly List<string> MaximumAmuletSnapshot = new();

    /// <summary>
    /// -1 means no save is pending. Otherwise it holds the slot after the completed campfire.
    /// PrepareCampfireQuicksave sets it, and CancelCampfireQuicksave and ReleaseState reset it.
    /// </summary>
    internal int PendingCampfireSaveTarget { get; set; } = -1;

    /// <summary>
    /// A saved run must already have ParsedAmuletConsumption, which only ReadQuicksave fills, so a
    /// layout that was never validated throws here. The dictionary is a new copy, so later
    /// consumption does not change the loaded save object.
    /// </summary>
    internal MapQuicksave(QuicksaveLayout Saved = null)
    {
        ConsumedAmuletSources = Saved == null ? new() : new(Saved.ParsedAmuletConsumption ?? throw
            new InvalidOperationException("The saved amulet source state was not parsed before run construction."));
    }
    /// <summary>
    /// Registers keys incrementally. For example, a first call with three slots scans 0 to 2, and a
    /// later call with five scans only 3 and 4. Only an occurrence's owner slot (BatchIndex equal
    /// to Index) registers keys, built from the owner's index and StableId and from the bindings of
    /// every slot in the occurrence. The saved consumption is checked once, after the first scan.
    /// </summary>
    internal void BindAmuletSources(MapSlot[] Slots)
    {
        // An unchanged slot count means there are no new slots to scan, and the saved-state check
        // has already run.
        if (BoundAmuletSlots == Slots.Length)
            return;
        // Records whether this is the first binding since construction or ReleaseState, so the
        // saved consumption check runs only once.
        bool untouched = BoundAmuletSlots == 0;
        for (int slotIndex = BoundAmuletSlots; slotIndex < Slots.Length; slotIndex++)
        {
            MapSlot owner = Slots[slotIndex];
            // Non-owner slots are skipped because their bindings are gathered through the owner's
            // Occurrence.Slots and keyed to the owner's index.
            if (owner.Occurrence.BatchIndex != owner.Index)
                continue;
            string longestKey = null;
            foreach (MapSlot rootSlot in owner.Occurrence.Slots)
            {
                foreach (string binding in rootSlot.Source.AmuletSourceBindings)
                {
                    // Every root slot's binding is combined with the owner's identity, so all keys
                    // of one occurrence share the same slot prefix.
                    string key = AmuletSourceKey(owner, binding);
                    AllowedAmuletSources.TryAdd(key, owner.Index);
                    // Tracks the global maximum across all occurrences. The per-occurrence longest
                    // key is tracked separately below.
                    MaximumAmuletKeyLength = Math.Max(MaximumAmuletKeyLength, key.Length);
                    // The strict comparison keeps the first key found when two keys have the same
                    // length.
                    if (longestKey == null || key.Length > longestKey.Length)
                        longestKey = key;
                }
            }
            if (longestKey != null)
                MaximumAmuletSnapshot.Add(longestKey);
        }
        // The scan end is recorded before the saved-state check, so a rejection below still leaves
        // these slots counted as bound.
        BoundAmuletSlots = Slots.Length;
        if (!untouched)
            return;
        // Each saved entry must name an allowed key whose owner is exactly the saved slot. For
        // example, a key allowed for slot 3 but saved under slot 4 rejects the restore through
        // RejectQuicksave, which marks IncompatibleConfiguration.
        foreach (KeyValuePair<int, string> saved in ConsumedAmuletSources)
            if (!AllowedAmuletSources.TryGetValue(saved.Value, out int bound) || bound != saved.Key)
                throw RejectQuicksave("a consumed amulet source does not belong to this layout.");
    }

    /// <summary>
    /// Returns a new array, so callers cannot change the stored snapshot.
    /// </summary>
    internal string[] CaptureMaximumAmuletSnapshot() =>
        MaximumAmuletSnapshot.ToArray();

    /// <summary>
    /// The key is eight uppercase hex digits of the owner index, a colon, the StableId, a newline
    /// and the binding. For example, owner index 26 gives the prefix "0000001A:".
    /// ValidAmuletSourceKey checks this shape when reading saved keys.
    /// </summary>
    private static string AmuletSourceKey(MapSlot Owner, string Binding) =>
        Owner.Index.ToString("X8", CultureInfo.InvariantCulture) + ":"
        + Owner.Source.StableId + "\n" + Binding;

    /// <summary>
    /// Records which logical key a placed generator stands for. Enrolling the same generator again
    /// with the same key does nothing, and a different key throws, so one generator never stands
    /// for two sources.
    /// </summary>
    internal void EnrollAmuletSource(
        MapSlot Owner,
        PropSpawner_AmuletStatues Generator,
        string Binding)
    {
        // The key is built exactly as BindAmuletSources builds it, so it can later be found in
        // AllowedAmuletSources.
        string key = AmuletSourceKey(Owner, Binding);
        if (PlacedAmuletSources.TryGetValue(Generator, out string current))
        {
            if (current != key)
                throw new InvalidOperationException(
                    "A placed amulet generator received different logical source bindings.");
            return;
        }
        PlacedAmuletSources.Add(Generator, key);
    }

    /// <summary>
    /// Prunes destroyed entries, then links each amulet item to its generator's enrolled key. That
    /// key must be allowed and may publish only one collectible. A picked-up item records
    /// consumption. An untouched item whose key matches the saved consumption for its owner slot is
    /// picked up visibly to restore the saved state.
    /// </summary>
    internal void ApplyAmuletConsumption(FakeItem[] Items, MapSlot[] Slots)
    {
        List<FakeItem> destroyed = new();
        // Unity's bool operator makes destroyed objects test false. They are gathered first
        // because removing from a Dictionary while enumerating it throws.
        foreach (KeyValuePair<FakeItem, string> source in AmuletSources)
            if (source.Key == null || !source.Key)
                destroyed.Add(source.Key);
        foreach (FakeItem item in destroyed)
            AmuletSources.Remove(item);

        foreach (FakeItem item in Items)
        {
            PropSpawner_AmuletStatues generator =
                item.GetComponentInParent<PropSpawner_AmuletStatues>(true);
            // Items with no amulet generator above them are not amulet collectibles here.
            if (!generator)
                continue;
            // An unenrolled generator is tolerated only outside every live slot's container.
            // Inside a live slot it means the binding was never enrolled, and that throws.
            if (!PlacedAmuletSources.TryGetValue(generator, out string key))
            {
                foreach (MapSlot slot in Slots)
                    if (!slot.Released && slot.Container
                        && TransformOwnership.Contains(slot.Container, generator.transform))
                        throw new InvalidOperationException(
                            "A generated amulet has no enrolled logical source binding.");
                continue;
            }
            // The enrolled key must have been registered by BindAmuletSources. Its owner slot
            // index is needed to look up saved consumption.
            if (!AllowedAmuletSources.TryGetValue(key, out int slotIndex))
                throw new InvalidOperationException(
                    "A generated amulet has no sealed logical source binding.");
            // The same key tracked under another item means the source published a second
            // collectible.
            foreach (KeyValuePair<FakeItem, string> tracked in AmuletSources)
                if (tracked.Key != item && tracked.Value == key)
                    throw new InvalidOperationException(
                        "An amulet source published more than one collectible.");
            // The indexer assigns rather than adds, so applying the same item again updates the
            // entry without throwing.
            AmuletSources[item] = key;
            // Picking up visibly fires AmuletPickupPatch. AddConsumedAmulet then returns false for
            // the already-recorded key, so restoring saved state queues no network message.
            if (item.pickedUp)
                AddConsumedAmulet(key);
            else if (ConsumedAmuletSources.TryGetValue(slotIndex, out string consumed)
                && consumed == key)
                item.PickUpVisibly();
        }
    }

    /// <summary>
    /// Runs after every FakeItem.PickUpVisibly call. With no current run, the null-conditional call
    /// does nothing.
    /// </summary>
    [HarmonyPatch(typeof(FakeItem), nameof(FakeItem.PickUpVisibly))]
    private static class AmuletPickupPatch
    {
        private static void Postfix(FakeItem __instance) =>
            Map.CurrentRun?.Quicksave.RecordAmuletPickup(__instance);
    }

    /// <summary>
    /// Only tracked amulets count. The network batch is queued only when AddConsumedAmulet records
    /// a new entry, so repeats and restore replays queue nothing.
    /// </summary>
    private void RecordAmuletPickup(FakeItem Item)
    {
        if (AmuletSources.TryGetValue(Item, out string key) && AddConsumedAmulet(key))
            Map.CurrentRun.Network.ViewBatches.QueueAmuletConsumption();
    }

    /// <summary>
    /// Looks up the owner slot with the indexer, so an unknown key throws KeyNotFoundException.
    /// Returns true only for a new slot entry and false when the same key is already recorded. A
    /// different key for that slot throws, keeping one consumed source per slot.
    /// </summary>
    private bool AddConsumedAmulet(string Key)
    {
        int slotIndex = AllowedAmuletSources[Key];
        if (ConsumedAmuletSources.TryGetValue(slotIndex, out string existing))
        {
            if (existing != Key)
                throw new InvalidOperationException(
                    "An occurrence changed its consumed amulet source binding.");
            return false;
        }
        ConsumedAmuletSources.Add(slotIndex, Key);
        return true;
    }

    /// <summary>
    /// First records any tracked item that was picked up but not yet recorded, then returns the
    /// keys in ordinal order. AdoptConsumedAmuletSources requires exactly this strictly increasing
    /// order.
    /// </summary>
    internal string[] CaptureConsumedAmuletSources()
    {
        foreach (KeyValuePair<FakeItem, string> source in AmuletSources)
            if (source.Key && source.Key.pickedUp)
                AddConsumedAmulet(source.Value);
        string[] keys = new string[ConsumedAmuletSources.Count];
        ConsumedAmuletSources.Values.CopyTo(keys, 0);
        Array.Sort(keys, StringComparer.Ordinal);
        return keys;
    }

    /// <summary>
    /// Checks the whole array before changing anything, so a rejected array leaves the state
    /// unchanged. It then records every key and visibly picks up each tracked, untouched
    /// collectible whose key is now consumed.
    /// </summary>
    internal void AdoptConsumedAmuletSources(string[] Keys)
    {
        // An array over 254 keys is refused before any per-key work.
        if (Keys.Length > 254)
            throw new InvalidOperationException(
                "The synchronized amulet source count exceeds the layout capacity.");
        string previous = null;
        HashSet<int> keySlots = new();
        foreach (string key in Keys)
        {
            // A key fails if it is null, longer than any bound key, not allowed, in a slot already
            // used by this array, different from that slot's recorded key, or not ordinally
            // greater than the previous key. For example, "0000000A:..." followed by
            // "00000003:..." fails, because 'A' sorts after '3'.
            if (key == null || key.Length > MaximumAmuletKeyLength
                || !AllowedAmuletSources.TryGetValue(key, out int slot)
                || !keySlots.Add(slot)
                || (ConsumedAmuletSources.TryGetValue(slot, out string existing)
                    && existing != key)
                || (previous != null && StringComparer.Ordinal.Compare(previous, key) >= 0))
                throw new InvalidOperationException(
                    "The synchronized amulet source state has an unknown or noncanonical binding.");
            previous = key;
        }
        // Validated keys matching existing entries return false here and are skipped without
        // error.
        foreach (string key in Keys)
            AddConsumedAmulet(key);
        // PickUpVisibly triggers the pickup postfix, but AddConsumedAmulet now returns false, so
        // nothing is queued again.
        foreach (KeyValuePair<FakeItem, string> source in AmuletSources)
            if (source.Key && !source.Key.pickedUp
                && ConsumedAmuletSources.TryGetValue(AllowedAmuletSources[source.Value],
                    out string key) && key == source.Value)
                source.Key.PickUpVisibly();
    }

    /// <summary>
    /// Checks shape and slot range only, not membership, because it runs during file reading before
    /// any layout is bound. After the newline, the payload must start with "authored:" or "native:"
    /// and then hold whole nine-character groups.
    /// </summary>
    private static bool ValidAmuletSourceKey(string Key, int SlotCount, out int Slot)
    {
        Slot = -1;
        // The length floor ensures Key[8] exists. Hex parsing into int turns values from 80000000
        // upward into negatives, which the Slot < 0 test rejects. Slot must also be below the
        // saved slot count.
        if (Key == null || Key.Length < 20 || Key[8] != ':'
            || !int.TryParse(Key.AsSpan(0, 8),
                NumberStyles.HexNumber, CultureInfo.InvariantCulture, out Slot)
            || Slot < 0 || Slot >= SlotCount)
            return false;
        // The search starts after the colon, so the segment id is the text between the colon and
        // the first newline, and that text must parse as a SegmentId.
        int separator = Key.IndexOf('\n', 9);
        if (separator < 0 || !SegmentId.TryParse(Key[9..separator], out _))
            return false;
        ReadOnlySpan<char> payload = Key.AsSpan(separator + 1);
        if (payload.StartsWith("authored:".AsSpan(), StringComparison.Ordinal))
            payload = payload[9..];
        else if (payload.StartsWith("native:".AsSpan(), StringComparison.Ordinal))
            payload = payload[7..];
        else
            return false;
        // The payload must be a non-empty multiple of nine characters. For example, 18 characters
        // are eight hex digits, '/', '#' and eight hex digits.
        if (payload.Length < 9 || payload.Length % 9 != 0)
            return false;
        // Every group but the last must be eight uppercase hex digits followed by '/'. The last
        // must be '#' followed by eight uppercase hex digits.
        for (int index = 0; index < payload.Length - 9; index += 9)
            if (payload[index + 8] != '/' || !IsHex(payload.Slice(index, 8)))
                return false;
        return payload[^9] == '#' && IsHex(payload[^8..]);
    }

    /// <summary>
    /// Clears all per-run amulet and campfire state, including both counters. The next
    /// BindAmuletSources call therefore scans from slot zero and runs the saved check against the
    /// now-empty consumption.
    /// </summary>
    internal void ReleaseState()
    {
        PendingCampfireSaveTarget = -1;
        RestoredHostCampfire = null;
        AmuletSources.Clear();
        PlacedAmuletSources.Clear();
        ConsumedAmuletSources.Clear();
        AllowedAmuletSources.Clear();
        MaximumAmuletSnapshot.Clear();
        BoundAmuletSlots = 0;
        MaximumAmuletKeyLength = 0;
    }
    /// <summary>
    /// Computed from the resolved run configuration. Any non-default layout option, or a biome set
    /// that forces a native variation, requires publishing a layout.
    /// </summary>
    internal static bool RuntimeLayoutPublicationRequired(ResolvedRunConfiguration Configuration) =>
        LayoutPublicationRequired(Configuration.Layout.SelectedLayoutId,
            Configuration.Layout.IsLibraryBase, Configuration.Layout.ReplaceGenerated,
            Configuration.Layout.OrderEnabled, Configuration.Layout.Generative,
            Configuration.Layout.Infinite, Configuration.Terminal.PeakAtEnd)
        || Configuration.Biomes.HasForcedNativeVariation;

    /// <summary>
    /// Processing is needed whenever a layout is published, or when the native base map alone
    /// requires it for this configuration.
    /// </summary>
    internal static bool RuntimeMapProcessingRequired(ResolvedRunConfiguration Configuration) =>
        RuntimeLayoutPublicationRequired(Configuration)
        || NativeBaseMap.RequiresProcessing(Configuration);

    /// <summary>
    /// Compares a save's active flag with whether the current settings would publish a layout, then
    /// checks the scene. If the save is active, or the native base map needs local processing, the
    /// saved scene must be ProcessingSceneName. A missing scene name fails first.
    /// </summary>
    private static bool TryLocalSceneCompatibility(
        CapturedLayoutSelection Selection, bool SavedActive,
        string SceneName, out string Failure,
        BiomeLayoutConfigSnapshot SavedBiomes = null)
    {
        if (string.IsNullOrEmpty(SceneName))
        {
            Failure = "the saved scene name is unavailable.";
            return false;
        }
        // When a saved biome snapshot is passed, its forced-variation flag replaces the local
        // biome settings.
        bool layoutActive = LocalLayoutPublicationRequired(Selection, SavedBiomes);
        if (SavedActive != layoutActive)
        {
            // The message names which side differs. An active save with an inactive local setup is
            // reported as a disabled layout, and the reverse as a native-layout save.
            Failure = SavedActive
                ? "the saved layout is disabled. Restore its configuration before using Continue."
                : "the save uses the native layout. Restore compatible layout settings before using Continue.";
            return false;
        }
        if (SavedActive || NativeBaseMap.RequiresLocalProcessing())
        {
            if (!string.Equals(SceneName, ProcessingSceneName, StringComparison.Ordinal))
            {
                Failure = SavedActive
                    ? "the saved JALLETIX map scene is not WilIsland."
                    : NativeProcessingMismatch;
                return false;
            }
        }

        // The out parameter must be assigned on every path, so success reports an empty message.
        Failure = string.Empty;
        return true;
    }

    /// <summary>
    /// Takes the layout id, Library Base and order from the selection, and generation, infinite,
    /// replacement and terminal settings from the current configuration.
    /// </summary>
    private static bool LocalLayoutPublicationRequired(
        CapturedLayoutSelection Selection, BiomeLayoutConfigSnapshot SavedBiomes = null) =>
        LayoutPublicationRequired(Selection.Id, Selection.IsLibraryBase,
            FileManager.ReplaceGenerated.Value, Selection.DoOrder,
            FileManager.GenerativeMap.Value, FileManager.InfiniteMap.Value,
            FileManager.PeakAtEnd.Value)
        || (SavedBiomes?.HasForcedNativeVariation ?? HasLocalForcedNativeVariation());

    /// <summary>
    /// "Random" forces nothing. "Pattern" forces a variation only when its pattern text is not
    /// blank, so an empty or whitespace-only pattern forces nothing. Any other value forces a
    /// variation.
    /// </summary>
    private static bool HasLocalForcedNativeVariation()
    {
        foreach (KeyValuePair<string, ConfigEntry<string>> variation in FileManager.NativeVariations)
        {
            if (variation.Value.Value == "Random")
                continue;
            if (variation.Value.Value != "Pattern"
                || !string.IsNullOrWhiteSpace(
                    FileManager.NativeVariationPatterns[variation.Key].Value))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Any single condition is enough. The registry's default-modification check is global and does
    /// not depend on the arguments.
    /// </summary>
    private static bool LayoutPublicationRequired(LayoutId SelectedLayout,
        bool IsLibraryBase, bool ReplaceGenerated, bool OrderEnabled, bool Generative,
        bool Infinite, bool PeakAtEnd) =>
        LayoutRegistry.HasDefaultModification() || IsLibraryBase || !SelectedLayout.IsDefault
        || ReplaceGenerated || OrderEnabled || Generative || Infinite
        || PeakAtEnd;

    /// <summary>
    /// While continuing an active JALLETIX save, the saved seed wins, but it must match any non-empty
    /// configured seed. Otherwise non-empty text is hashed, and empty text draws a random seed.
    /// </summary>
    internal static int ResolveConfiguredSeed(string value)
    {
        // Only a loaded save in an active mode fixes the seed. An inactive-mode save falls through
        // to the configured or random seed.
        if (Peak.Quicksave.ShouldUseSaveData)
        {
            QuicksaveLayout saved = Map.Ingress.LoadedQuicksaveLayout;
            if (saved != null && ActiveQuicksaveMode(saved.mode))
            {
                // A configured seed that hashes to a different value rejects the restore and marks
                // IncompatibleConfiguration. An empty configured seed accepts any saved seed.
                if (!SeedMatchesConfiguration(saved.seed, value))
                    throw RejectQuicksave("the saved and current map seeds differ.");
                return saved.seed;
            }
        }
        if (!string.IsNullOrEmpty(value))
            return SeedFromText(value);
        byte[] data = new byte[4];
        using RandomNumberGenerator generator = RandomNumberGenerator.Create();
        generator.GetBytes(data);
        // The four random bytes form a big-endian int, so the result may be negative. For example,
        // 0x80 00 00 01 gives int.MinValue + 1.
        return (data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3];
    }

    /// <summary>
    /// Compares against the current configured seed text.
    /// </summary>
    private static bool SeedMatchesConfiguration(int seed) =>
        SeedMatchesConfiguration(seed, FileManager.Seed.Value);

    private static bool SeedMatchesConfiguration(int seed, string value) =>
        string.IsNullOrEmpty(value) || seed == SeedFromText(value);

    /// <summary>
    /// Hashes the strict UTF-8 bytes with SHA-256 and reads the first four digest bytes as a
    /// big-endian int, so equal text always gives the same seed. The strict encoder throws on
    /// unpaired surrogates instead of replacing them.
    /// </summary>
    internal static int SeedFromText(string value)
    {
        using SHA256 digest = SHA256.Create();
        byte[] bytes = digest.ComputeHash(StrictSeedUtf8.GetBytes(value));
        return (bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3];
    }

    // PEAK's campfire Light_Rpc/Extinguish_Rpc sends are photonView RPCs without
    // explicit RPC flags. Returning to the Airport loads an unrelated scene before
    // the next join, so a still-buffered base-camp campfire message can be replayed
    // after the player has moved elsewhere. Clear only the two cached campfire RPC types.
    internal static bool ClearBufferedCampfireRpcs()
    {
        // Offline play or no room means nothing can be buffered, which counts as success.
        if (PhotonNetwork.OfflineMode || PhotonNetwork.CurrentRoom == null)
            return true;
        // Only the master client attempts removal. Any other client reports failure without
        // trying.
        if (!PhotonNetwork.IsMasterClient)
            return false;

        // Both removals run as separate statements, so the second is attempted even when the first
        // reports false.
        bool lit = PhotonNetwork.RemoveBufferedRPCs(0, "Light_Rpc");
        bool extinguished = PhotonNetwork.RemoveBufferedRPCs(0, "Extinguish_Rpc");
        // Sends the removals immediately when either succeeded, instead of waiting for the next
        // network tick.
        if (lit || extinguished)
            PhotonNetwork.SendAllOutgoingCommands();
        // Success requires both removals. CampfireRpcCachePatch throws when this is false.
        return lit && extinguished;
    }

    /// <summary>
    /// True for any JALLETIX-backed save being restored, including inactive-mode ones. The Active
    /// variant also requires an active layout mode.
    /// </summary>
    internal static bool RestoringJalletixQuicksave() => Peak.Quicksave.ShouldUseSaveData
        && Map.Ingress.LoadedQuicksaveLayout != null;

    /// <summary>
    /// Adds the requirement that the loaded save uses the layout, generative or infinite mode.
    /// </summary>
    internal static bool RestoringActiveJalletixQuicksave() => RestoringJalletixQuicksave()
        && ActiveQuicksaveMode(Map.Ingress.LoadedQuicksaveLayout.mode);

    /// <summary>
    /// Only active restores are checked. The base checkpoint is resolved from the saved reached
    /// segment and the saved Peak checkpoint states, and failure rejects the restore. The stored
    /// restoration starts in AwaitingSpawn, the enum's default.
    /// </summary>
    internal void ValidateRestoredHostCampfire()
    {
        if (!RestoringActiveJalletixQuicksave())
            return;

        Peak.Quicksave.RunProgress save = Peak.Quicksave.SavedRun;
        int baseIndex = SpawnTrackerTransaction.SpawnReadinessIndex(save.biomeReached);
        if (!SpawnTrackerTransaction.TryResolveBaseCheckpoint(baseIndex,
            Map.Ingress.LoadedQuicksaveLayout.peakCheckpointStates,
            out int campfireSlot, out GameObject root, out global::Campfire campfire))
            throw RejectQuicksave($"logical segment {save.biomeReached} has no prior campfire root for the restored host spawn.");
        // The constructor takes the campfire slot as CampfireSlot and the readiness index of the
        // reached segment as TargetSlot.
        RestoredHostCampfire = new(campfireSlot, baseIndex, root, campfire);
    }

    /// <summary>
    /// Reports both slots only while the restoration is awaiting its spawn or retained. A released
    /// or missing restoration gives -1 for both.
    /// </summary>
    internal bool TryGetRetainedRestoredHostSlots(out int CampfireSlot, out int TargetSlot)
    {
        if (RestoredHostCampfire?.Retained == true)
        {
            CampfireSlot = RestoredHostCampfire.CampfireSlot;
            TargetSlot = RestoredHostCampfire.TargetSlot;
            return true;
        }
        CampfireSlot = TargetSlot = -1;
        return false;
    }

    /// <summary>
    /// Refinds the campfire under the checkpoint root if the cached component has been destroyed.
    /// </summary>
    internal global::Campfire ResolveRestoredHostCampfire() =>
        RestoredHostCampfire?.ResolveCampfire();

    internal int? RetainedRestoredHostCampfireSlot =>
        RestoredHostCampfire?.Retained == true ? RestoredHostCampfire.CampfireSlot : null;

    internal global::Campfire RetainedRestoredHostCampfire =>
        RestoredHostCampfire?.Retained == true ? RestoredHostCampfire.Campfire : null;

    /// <summary>
    /// Moves AwaitingSpawn to Retained. In any other state it does nothing.
    /// </summary>
    internal void MarkRestoredHostCampfireConsumed() =>
        RestoredHostCampfire?.MarkConsumed();

    /// <summary>
    /// Releases a retained restoration once the current slot differs from the target. Before
    /// MarkRestoredHostCampfireConsumed it has no effect, so the order of the two calls matters.
    /// </summary>
    internal void AdvanceRestoredHostCampfireRetention(int CurrentSlot) =>
        RestoredHostCampfire?.Advance(CurrentSlot);

    /// <summary>
    /// Requires ValidateRestoredHostCampfire to have run. It marks the save incompatible and clears
    /// the loaded state. The finally block aborts lazy generation for the campfire slot with the
    /// rejection as cause, even if clearing throws.
    /// </summary>
    internal void AbortRestoredHostCampfire(string Problem)
    {
        if (RestoredHostCampfire is not { } restoration)
            throw new InvalidOperationException("The restored host campfire was not validated before map activation.");
        InvalidDataException rejection = new(
            $"JALLETIX Library rejected the quicksave: target slot {restoration.TargetSlot} {Problem}");
        RejectedRestoredQuicksave = QuicksaveRejection.IncompatibleConfiguration;
        try
        {
            ClearRejectedQuicksaveState();
        }
        finally
        {
            LazySlotGenerator.AbortLazyGeneration(restoration.CampfireSlot,
                "Quicksave map restoration failed", rejection);
        }
    }

    /// <summary>
    /// Exact, case-sensitive strings. "inactive" and any unknown mode count as not active.
    /// </summary>
    private static bool ActiveQuicksaveMode(string mode) =>
        mode == "layout" || mode == "generative" || mode == "infinite";

    /// <summary>
    /// Applies to any JALLETIX restore, active or inactive, and a different rebuilt slot count
    /// rejects it.
    /// </summary>
    internal static void ValidateQuicksaveSlotCount(int SlotCount)
    {
        if (!RestoringJalletixQuicksave() || Map.Ingress.LoadedQuicksaveLayout.slotCount == SlotCount)
            return;
        throw RejectQuicksave(
            $"the rebuilt logical slot count {SlotCount} does not match {Map.Ingress.LoadedQuicksaveLayout.slotCount} saved slots.");
    }

    /// <summary>
    /// Requires an active run, the completed index equal to Map.Index, a successor slot, and
    /// neither slot released. For example, with 5 slots, completing 2 sets the target to 3, and
    /// repeating the call returns. While 3 is pending, completing 3 would set 4 and throws.
    /// </summary>
    internal static void PrepareCampfireQuicksave(int completedIndex)
    {
        MapRun run = Map.CurrentRun;
        if (run?.Active != true || completedIndex < 0
            || completedIndex >= Map.Slots.Length - 1 || completedIndex != Map.Index
            || Map.Slots[completedIndex].Released || Map.Slots[completedIndex + 1].Released)
            throw new InvalidOperationException("The campfire quicksave was prepared outside its map transition.");

        int pendingTarget = completedIndex + 1;
        if (run.Quicksave.PendingCampfireSaveTarget == pendingTarget)
            return;
        if (run.Quicksave.PendingCampfireSaveTarget >= 0)
            throw new InvalidOperationException("A map run already has a pending campfire quicksave.");
        run.Quicksave.PendingCampfireSaveTarget = pendingTarget;
    }

    /// <summary>
    /// Silently ignores calls that do not match. It clears only when the pending target is exactly
    /// completedIndex + 1.
    /// </summary>
    internal static void CancelCampfireQuicksave(int completedIndex)
    {
        MapRun run = Map.CurrentRun;
        if (run?.Active != true || completedIndex < 0 || completedIndex >= Map.Slots.Length - 1
            || completedIndex != Map.Index
            || run.Quicksave.PendingCampfireSaveTarget != completedIndex + 1)
            return;
        run.Quicksave.PendingCampfireSaveTarget = -1;
    }

    /// <summary>
    /// Inactive restores have revision 0 and are not compared.
    /// </summary>
    internal static void ValidateQuicksaveLayoutRevision(int Revision)
    {
        if (!RestoringActiveJalletixQuicksave())
            return;

        QuicksaveLayout save = Map.Ingress.LoadedQuicksaveLayout;
        if (save.layoutRevision != Revision)
            throw RejectQuicksave(
                $"the rebuilt layout revision {Revision} does not match saved revision {save.layoutRevision}.");
    }

    /// <summary>
    /// Returns the exception instead of throwing it, so callers write throw RejectQuicksave(...).
    /// WriteQuicksave passes MarkRestoredSave false, so a failed write does not mark the loaded
    /// save for clearing.
    /// </summary>
    internal static InvalidDataException RejectQuicksave(
        string Message,
        bool MarkRestoredSave = true,
        QuicksaveRejection Rejection = QuicksaveRejection.IncompatibleConfiguration)
    {
        if (MarkRestoredSave)
            RejectedRestoredQuicksave = Rejection;
        return new InvalidDataException("JALLETIX Library rejected the quicksave: " + Message);
    }

    /// <summary>
    /// Acts only when a rejection is marked. It then drops PEAK's loaded data and the JALLETIX metadata,
    /// so nothing continues from the rejected save.
    /// </summary>
    internal static void ClearRejectedQuicksaveState()
    {
        if (!RejectedRestoredQuicksave.HasValue)
            return;
        // The flag is cleared first, so a second call finds nothing to clear.
        RejectedRestoredQuicksave = null;
        Peak.Quicksave.ShouldUseSaveData = false;
        Peak.Quicksave._loadedData = default;
        Peak.Quicksave._hasLoadedData = false;
        Map.Ingress.LoadedQuicksaveLayout = null;
        Map.Ingress.LoadedQuicksaveSceneName = null;
    }

    /// <summary>
    /// Stands in for TryLoadSave's LoadSaveData call. NativeResult is the delegate the original
    /// call received. CallerResult comes from TryLoadSave's first argument, which
    /// QuicksaveReadResultPatch's prefix set to a QuicksaveReadNotification's NativeResult, so the
    /// cast below expects that notification as the delegate's target.
    /// </summary>
    private static void LoadCompatibleQuicksave(Action<bool> NativeResult,
        Action<bool> CallerResult)
    {
        Peak.Quicksave.LoadSaveData(success =>
        {
            // An incompatible or unreadable save goes through Reject, which clears the loaded
            // state and reports false once. Any other state clears the flag and passes the load
            // result on unchanged.
            if (RejectedRestoredQuicksave is QuicksaveRejection.IncompatibleConfiguration
                or QuicksaveRejection.ReadFailure)
            {
                ((QuicksaveReadNotification)CallerResult.Target).Reject();
                return;
            }
            RejectedRestoredQuicksave = null;
            NativeResult(success);
        });
    }

    /// <summary>
    /// Replaces File.WriteAllText in SaveNow and takes the same parameters. Without biome state,
    /// PEAK's text is written unchanged, with no "jalletix" member.
    /// </summary>
    private static void WriteQuicksave(string path, string contents)
    {
        // An active map must have a resolved configuration. With no active map there is none, and
        // mode becomes "inactive".
        ResolvedRunConfiguration configuration = Map.Active
            ? Map.CurrentRun?.Configuration
                ?? throw new InvalidOperationException("The active map run has no resolved configuration.")
            : null;
        // With no run, the biomes currently being resolved are used. If neither exists, PEAK's
        // text is written without metadata.
        BiomeLayoutConfigSnapshot biomes = configuration?.Biomes
            ?? RunConfigurationResolution.CurrentBiomes;
        if (biomes != null)
        {
            MapHandler handler = Zorro.Core.Singleton<MapHandler>.Instance;
            bool active = Map.Active;
            string layoutIdentity = configuration != null
                ? QuicksaveLayoutIdentity.RuntimeLayoutIdentity(configuration) : string.Empty;
            // Uses the live slot count when active, otherwise the handler's segment count,
            // otherwise 0. A result of 0, or anything over 255, is refused without marking a
            // loaded save.
            int slotCount = active ? Map.Slots.Length
                : handler && handler.segments != null ? handler.segments.Length : 0;
            if (slotCount is < 1 or > 255)
                throw RejectQuicksave(
                    $"the logical slot count {slotCount} is invalid.", MarkRestoredSave: false);
            // An inactive save still carries checkpoint arrays sized to the slot count, because
            // ReadQuicksave requires both arrays to be exactly that long.
            PeakQuicksaveState peakState = active
                ? Map.CurrentRun.Peak.CaptureQuicksaveState()
                : PeakQuicksaveState.Empty(slotCount);
            // Filled through the out argument only when a run is active. Otherwise it stays empty.
            int[] retiredHookedGeneration = Array.Empty<int>();
            // One clock value feeds both the Hooked and the world-interaction captures, so they
            // record the same moment.
            double presentationClock = active ? Map.CurrentRun.PresentationClock : 0D;
            HookedGenerationSave[] hookedGeneration = active
                ? Map.CurrentRun.HookedGeneration
                    .CaptureQuicksave(presentationClock, out retiredHookedGeneration)
                : Array.Empty<HookedGenerationSave>();
            // Maps Generative and Infinite to their own modes and every other configured mode to
            // "layout". orderEnabled is true only for Ordered. Inactive saves get revision 0, seed
            // 0, the default layout id and no run state, which the reader requires.
            QuicksaveLayout save = new QuicksaveLayout
            {
                version = CurrentQuicksaveMetadataVersion,
                layoutIdentity = layoutIdentity,
                biomeConfiguration = biomes.Serialized,
                layoutId = configuration?.Layout.SelectedLayoutId.Value ?? LayoutId.Default.Value,
                libraryBase = configuration?.Layout.IsLibraryBase ?? false,
                layoutRevision = active ? Map.LayoutRevision : 0,
                seed = active ? FeatureGeneration.MapSeed() : 0,
                slotCount = slotCount,
                mode = configuration == null ? "inactive"
                    : configuration.Mode == MapLayoutMode.Generative ? "generative"
                    : configuration.Mode == MapLayoutMode.Infinite ? "infinite" : "layout",
                orderEnabled = configuration?.Mode == MapLayoutMode.Ordered,
                peakCheckpointStates = peakState.States,
                peakCheckpointOutputs = peakState.Outputs,
                consumedAmuletSources = active ? Map.CurrentRun.Quicksave.CaptureConsumedAmuletSources()
                    : Array.Empty<string>(),
                consumedZombieSources = active
                    ? Map.CurrentRun.NativeSpawns.CaptureConsumedZombieSources()
                    : Array.Empty<string>(),
                hookedGeneration = hookedGeneration,
                retiredHookedGeneration = retiredHookedGeneration,
                worldInteractions = active
                    ? Map.CurrentRun.WorldInteractions
                        .CaptureQuicksave(presentationClock)
                    : Array.Empty<WorldInteractionSave>(),
            };
            MemoryStream buffer = new();
            try
            {
                // DataContractJsonSerializer writes UTF-8 JSON to the stream, so the bytes can be
                // decoded as UTF-8 below.
                new DataContractJsonSerializer(typeof(QuicksaveLayout)).WriteObject(buffer, save);
                // GetBuffer returns the whole backing array, which may be longer than the data, so
                // only Length bytes are decoded. The checked cast throws instead of wrapping on a
                // huge buffer.
                string payload = Encoding.UTF8.GetString(
                    buffer.GetBuffer(), 0, checked((int)buffer.Length));
                // The "jalletix" member goes before PEAK's final closing brace, and any trailing
                // whitespace is kept: {"run":{...}}\n becomes {"run":{...},"jalletix":{...}}\n.
                int objectEnd = contents.Length - 1;
                // Steps back over trailing whitespace to find PEAK's last significant character.
                while (objectEnd >= 0 && char.IsWhiteSpace(contents[objectEnd]))
                    objectEnd--;
                // If the text is empty or does not end in '}', the member cannot be inserted, so
                // the write is refused without marking.
                if (objectEnd < 0 || contents[objectEnd] != '}')
                    throw RejectQuicksave("PEAK produced malformed JSON.", MarkRestoredSave: false);
                contents = contents[..objectEnd] + ",\"jalletix\":" + payload + "}" + contents[(objectEnd + 1)..];
            }
            finally
            {
                buffer?.Dispose();
            }
        }
        // The temporary file sits beside the target, where File.Replace and File.Move can work.
        // Its leading dot and random GUID keep concurrent writers from sharing a name.
        string fullPath = Path.GetFullPath(path);
        string pending = Path.Combine(Path.GetDirectoryName(fullPath),
            $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            // Replace swaps in a complete PEAK+JALLETIX save before any previous copy is deleted.
            File.WriteAllText(pending, contents);
            using Mutex writeLock = new(false, QuicksaveCommitMutexName);
            bool locked = false;
            try
            {
                // AbandonedMutexException means the previous owner ended while holding the mutex.
                // The wait still grants ownership, so the commit goes ahead.
                try { locked = writeLock.WaitOne(TimeSpan.FromSeconds(5)); }
                catch (AbandonedMutexException) { locked = true; }
                if (!locked)
                    throw new IOException("Timed out after five seconds waiting to commit the quicksave.");
                // Replace swaps the complete file over an existing save, and Move is used when
                // there is none. Either way the temporary file is consumed.
                if (File.Exists(fullPath))
                    File.Replace(pending, fullPath, null);
                else
                    File.Move(pending, fullPath);
            }
            finally
            {
                // Releases only a mutex this thread acquired. Releasing one it does not own would
                // throw.
                if (locked)
                    writeLock.ReleaseMutex();
            }
        }
        finally
        {
            // Runs on every path. After a successful commit the temporary file is gone, and
            // File.Delete does not throw for a missing file.
            File.Delete(pending);
        }
    }

    /// <summary>
    /// Builds the selection from the saved id, order and Library Base flags with the current
    /// LayoutOrder. The saved biome snapshot is parsed once and cached in ParsedBiomes. The stored
    /// layout identity must then match this selection, seed and biomes.
    /// </summary>
    private static bool TryResolveSavedLayoutSelection(QuicksaveLayout Saved,
        LayoutId LayoutIdValue, out CapturedLayoutSelection Selection)
    {
        Selection = TerminalLayoutSelection.Resolve(
            LayoutIdValue, FileManager.LayoutOrder.Value, Saved.orderEnabled,
            Saved.libraryBase);
        // The cache means a snapshot parsed or upgraded during ReadQuicksave is reused, not parsed
        // again.
        if (Saved.ParsedBiomes == null
            && !CustomBiomeConfigRegistry.TryParseSnapshot(Saved.biomeConfiguration,
                out Saved.ParsedBiomes, false))
            return false;
        return QuicksaveLayoutIdentity.Matches(Saved.layoutIdentity, Selection,
            Saved.seed, Saved.ParsedBiomes);
    }

    /// <summary>
    /// All three equalities must hold. For example, a "layout" save with orderEnabled true matches
    /// only a local Ordered mode, and a "generative" save matches only a local Generative mode.
    /// </summary>
    private static bool SavedModeMatchesLocal(QuicksaveLayout Saved,
        CapturedLayoutSelection Selection)
    {
        MapLayoutMode local = QuicksaveLayoutIdentity.LocalMode(Selection.Id, Selection.DoOrder);
        return Saved.orderEnabled == (local == MapLayoutMode.Ordered)
            && (Saved.mode == "generative") == (local == MapLayoutMode.Generative)
            && (Saved.mode == "infinite") == (local == MapLayoutMode.Infinite);
    }

    /// <summary>
    /// Marks InvalidSave rather than IncompatibleConfiguration, so LoadCompatibleQuicksave passes
    /// the load result through instead of calling Reject.
    /// </summary>
    private static InvalidDataException InvalidQuicksave(string Message) =>
        RejectQuicksave(Message, true, QuicksaveRejection.InvalidSave);

    /// <summary>
    /// Reads the game's quicksave file through ReadQuicksave and parses the checked text as the game's
    /// save data. A failure is logged and returns false; ReadQuicksave has already marked it.
    /// </summary>
    internal static bool TryReadQuicksave(out Peak.Quicksave.SaveData Data)
    {
        Data = default;
        try
        {
            // ReadQuicksave returns the file text unchanged, so Unity's JsonUtility parses PEAK's
            // own fields and skips the extra member.
            Data = JsonUtility.FromJson<Peak.Quicksave.SaveData>(ReadQuicksave(Peak.Quicksave.FilePath));
            return true;
        }
        catch (Exception error)
        {
            Plugin.JALLETIXLog.LogError(error.Message);
            return false;
        }
    }

    /// <summary>
    /// Sets ReadFailure and drops the previous metadata before touching the file, so any exception
    /// leaves the save marked. Only serializer and XML errors are turned into InvalidSave. Anything
    /// else, such as IO errors, propagates with ReadFailure still set.
    /// </summary>
    private static string ReadQuicksave(string PathValue)
    {
        RejectedRestoredQuicksave = QuicksaveRejection.ReadFailure;
        Map.Ingress.LoadedQuicksaveLayout = null;
        Map.Ingress.LoadedQuicksaveSceneName = null;
        string result = File.ReadAllText(PathValue);
        QuicksaveEnvelope envelope;
        try
        {
            using MemoryStream stream = new(Encoding.UTF8.GetBytes(result), false);
            envelope = (QuicksaveEnvelope)new DataContractJsonSerializer(
                typeof(QuicksaveEnvelope)).ReadObject(stream);
        }
        catch (Exception error) when (error is SerializationException or XmlException)
        {
            throw InvalidQuicksave(
                "metadata is malformed (" + error.GetType().Name + ").");
        }

        // A null envelope and a missing "run" member are both reported as malformed run metadata.
        if (envelope == null)
            throw InvalidQuicksave("the saved run metadata is missing or malformed.");
        QuicksaveRun run = envelope.run
            ?? throw InvalidQuicksave("the saved run metadata is missing or malformed.");
        string levelName = run.levelName;

        // JalletixMissing means the "jalletix" member was absent. An explicit null reaches the else branch
        // and is rejected as malformed.
        if (envelope.JalletixMissing)
        {
            // A save without metadata is judged as the default layout with the current order
            // settings and no Library Base. Only the scene check can reject it.
            CapturedLayoutSelection native = TerminalLayoutSelection.Resolve(
                LayoutId.Default, FileManager.LayoutOrder.Value,
                FileManager.DoOrder.Value, false);
            if (!TryLocalSceneCompatibility(native, false,
                       levelName, out string nativeFailure))
                throw RejectQuicksave(nativeFailure);

            // Only the scene name is published. With no layout, TryCaptureQuicksaveLayoutSelection
            // later takes its native branch.
            Map.Ingress.LoadedQuicksaveSceneName = levelName;
            RejectedRestoredQuicksave = null;
            return result;
        }
        else
        {
            // Reaching here means the member was present, so an explicit null is malformed.
            QuicksaveLayout save = envelope.jalletix
                ?? throw InvalidQuicksave("JALLETIX metadata is malformed.");
            // Version 22 predates consumed-amulet persistence.
            if (save.version == 22)
            {
                if (save.consumedAmuletSources != null)
                    throw RejectQuicksave(
                        "metadata version 22 cannot contain consumed amulet source state.");
                save.consumedAmuletSources = Array.Empty<string>();
            }
            else if (save.version != 23
                && save.version != 24
                && save.version != 25
                && save.version != 26
                && save.version != 27
                && save.version != PropIntentMetadataVersion
                && save.version != CurrentQuicksaveMetadataVersion)
                throw RejectQuicksave($"metadata version {save.version} is unsupported.");

            // World interactions were added in version 27. Earlier saves must not carry any and
            // get an empty array, while later ones must have the array.
            if (save.version < 27)
            {
                if (save.worldInteractions is { Length: > 0 })
                    throw InvalidQuicksave(
                        "the saved metadata version cannot contain world interaction state.");
                save.worldInteractions = Array.Empty<WorldInteractionSave>();
            }
            else if (save.worldInteractions == null)
            {
                throw InvalidQuicksave("world interaction state is missing.");
            }
            // Each interaction needs a unique ordinal key, a kind of 0 or 1, and a payload of 1 to
            // 32767 bytes. Its size is measured as a serialized Photon value and summed with a
            // checked add, and the total may not exceed 262144 bytes.
            HashSet<string> interactionKeys = new(StringComparer.Ordinal);
            int interactionReservedBytes = 0;
            foreach (WorldInteractionSave interaction in save.worldInteractions)
            {
                if (interaction == null || string.IsNullOrEmpty(interaction.key)
                    || interaction.kind > 1
                    || interaction.payload is not { Length: > 0 }
                    || interaction.payload.Length > 32767
                    || !interactionKeys.Add(interaction.key))
                    throw InvalidQuicksave("world interaction state is malformed or duplicated.");
                // The measured size is kept in the non-serialized ReservedBytes field, so it is
                // not measured again.
                interaction.ReservedBytes = GeneratedRpcDeferral.SerializePhotonValue(
                    new object[] { interaction.key, interaction.kind, interaction.payload }).Length;
                interactionReservedBytes = checked(interactionReservedBytes + interaction.ReservedBytes);
                if (interactionReservedBytes > 262144)
                    throw InvalidQuicksave("world interaction state exceeds the synchronized capacity.");
            }
            // Version 22 has already been given an empty array, so null here is a missing field in
            // a newer save.
            if (save.consumedAmuletSources == null)
                throw RejectQuicksave("the save has no consumed amulet source state.");
            // The reached segment must decode to a slot below the saved count or equal segment 6.
            // The slot count itself must lie between 1 and 255.
            Segment reached = (Segment)(byte)run.biomeReached;
            bool reachedSaved = (NavigationRoles.TryDecode(reached, out int reachedSlot)
                    && reachedSlot < save.slotCount)
                || reached == (Segment)6;
            if (save.slotCount is < 1 or > 255 || !reachedSaved)
                throw InvalidQuicksave(
                    $"logical segment {run.biomeReached} is outside {save.slotCount} saved slots.");
            // The 254-key limit matches AdoptConsumedAmuletSources, so a save that passes here
            // also fits that synchronization path.
            if (save.consumedAmuletSources.Length > 254)
                throw InvalidQuicksave(
                    "the consumed amulet source count exceeds the layout capacity.");
            // Each key must have a valid shape and a slot not used by an earlier key. The
            // resulting dictionary is what the MapQuicksave constructor copies.
            Dictionary<int, string> amuletConsumption = new();
            foreach (string key in save.consumedAmuletSources)
                if (!ValidAmuletSourceKey(key, save.slotCount, out int slot)
                    || !amuletConsumption.TryAdd(slot, key))
                    throw InvalidQuicksave("the consumed amulet source state is malformed.");
            save.ParsedAmuletConsumption = amuletConsumption;
            // Zombie markers were added in version 25. Earlier saves must not carry them, and
            // later ones must.
            if (save.version < 25)
            {
                if (save.consumedZombieSources != null)
                    throw RejectQuicksave("the saved metadata version cannot contain zombie marker state.");
                save.consumedZombieSources = Array.Empty<string>();
            }
            else if (save.consumedZombieSources == null)
            {
                throw RejectQuicksave("the save has no consumed zombie marker state.");
            }
            if (save.consumedZombieSources.Length > 32767)
                throw InvalidQuicksave("the consumed zombie markers exceed the synchronized source capacity.");
            HashSet<string> zombieConsumption = new(StringComparer.Ordinal);
            string previousZombie = null;
            // Each key must be valid for the slot count and ordinally greater than the one before
            // it, so the set below never sees a duplicate.
            foreach (string key in save.consumedZombieSources)
            {
                if (!NativeSpawnAdmission.ValidZombieSourceKey(key, save.slotCount)
                    || (previousZombie != null
                        && StringComparer.Ordinal.Compare(previousZombie, key) >= 0))
                    throw InvalidQuicksave("the consumed zombie marker state is malformed.");
                zombieConsumption.Add(key);
                previousZombie = key;
            }
            save.ParsedZombieConsumption = zombieConsumption;
            // The markers are measured as the Photon value they are synchronized in, together with
            // a GUID string, the revision and the seed. The total may not exceed 32767 bytes.
            int zombieReservedBytes = GeneratedRpcDeferral.SerializePhotonValue(
                new object[]
                {
                    Guid.Empty.ToString("N"),
                    save.layoutRevision,
                    save.seed,
                    save.consumedZombieSources,
                }).Length;
            if (zombieReservedBytes > 32767)
                throw InvalidQuicksave("the consumed zombie markers exceed the synchronized source capacity.");
            // Before version 25, both Hooked members must still hold the OnDeserializing
            // sentinels, which proves they were absent. From 25 on, they must be present and not
            // null.
            if (save.version < 25)
            {
                if (save.hookedGeneration != QuicksaveLayout.MissingHookedGeneration)
                    throw RejectQuicksave("legacy metadata cannot contain Hooked generation state.");
                if (save.retiredHookedGeneration != QuicksaveLayout.MissingRetiredHookedGeneration)
                    throw RejectQuicksave("legacy metadata cannot contain Hooked retirement state.");
                save.hookedGeneration = Array.Empty<HookedGenerationSave>();
                save.retiredHookedGeneration = Array.Empty<int>();
            }
            else
            {
                if (save.hookedGeneration == null || save.hookedGeneration == QuicksaveLayout.MissingHookedGeneration)
                    throw RejectQuicksave("the save has no Hooked generation state.");
                if (save.retiredHookedGeneration == null
                    || save.retiredHookedGeneration == QuicksaveLayout.MissingRetiredHookedGeneration)
                    throw RejectQuicksave("the save has no Hooked retirement state.");
            }
            // Active and retired Hooked occurrences together may not outnumber the slots.
            if (save.hookedGeneration.Length + save.retiredHookedGeneration.Length > save.slotCount)
                throw InvalidQuicksave("the Hooked occurrence count exceeds the saved slots.");
            int previousRetiredHooked = -1;
            // Retired indices must be strictly increasing and below the slot count. This sorted
            // order is what the Array.BinarySearch check below relies on.
            foreach (int retired in save.retiredHookedGeneration)
            {
                if ((retired <= previousRetiredHooked)
                    || retired >= save.slotCount)
                    throw InvalidQuicksave("the Hooked retirement identities are malformed.");
                previousRetiredHooked = retired;
            }
            int previousHooked = -1;
            int desiredHookedActions = 0;
            int fogHookedTargets = 0;
            int sourceHookedTargets = 0;
            int propHookedIntents = 0;
            HashSet<string> hookedTrackerIds = new(StringComparer.Ordinal);
            // Gathers each record into the shape it is synchronized in, so the whole ledger can be
            // measured after the loop.
            object[] hookedPayload = new object[save.hookedGeneration.Length];
            for (int hookedIndex = 0; hookedIndex < save.hookedGeneration.Length; hookedIndex++)
            {
                HookedGenerationSave hooked = save.hookedGeneration[hookedIndex];
                // Request indices must be strictly increasing and below the slot count. desired
                // may hold at most 256 entries, and committed and trackerIds must have the same
                // length as desired. consumed may hold at most 32 entries.
                if (hooked == null || hooked.requestIndex <= previousHooked
                    || hooked.requestIndex >= save.slotCount
                    || hooked.desired == null || hooked.desired.Length > 256
                    || hooked.committed == null
                    || hooked.committed.Length != hooked.desired.Length
                    || hooked.consumed == null
                    || hooked.consumed.Length > 32
                    || hooked.trackerIds == null
                    || hooked.trackerIds.Length != hooked.desired.Length)
                    throw InvalidQuicksave("the Hooked generation record is malformed.");
                previousHooked = hooked.requestIndex;
                // Totals run across all records and are checked against 256 after each record.
                desiredHookedActions += hooked.desired.Length;
                // Fog state was added in version 26. Legacy records must not carry it and must
                // have a generation target. Newer records need the flag and both arrays within
                // their limits.
                if (save.version < 26)
                {
                    if (hooked.desired.Length == 0
                        || hooked.fogConsumed != null || hooked.fogTargets != null
                        || hooked.fogInitialized.HasValue
                        || hooked.sourceConsumed != null || hooked.sourceTargets != null
                        || hooked.sourceInitialized.HasValue)
                        throw InvalidQuicksave(
                            "legacy Hooked metadata contains world presentation state or has no generation target.");
                    hooked.fogConsumed = Array.Empty<byte>();
                    hooked.fogTargets = Array.Empty<byte>();
                    hooked.fogInitialized = false;
                }
                else if (!hooked.fogInitialized.HasValue
                    || hooked.fogConsumed == null || hooked.fogConsumed.Length > 32
                    || hooked.fogTargets == null || hooked.fogTargets.Length > 256)
                    throw InvalidQuicksave("the fog action or target state is missing or exceeds its capacity.");

                // Native source state is optional in every version. If all three members are
                // absent they get empty defaults, but if any is present all three are required
                // within their limits.
                if (hooked.sourceConsumed == null && hooked.sourceTargets == null
                    && !hooked.sourceInitialized.HasValue)
                {
                    hooked.sourceConsumed = Array.Empty<byte>();
                    hooked.sourceTargets = Array.Empty<byte>();
                    hooked.sourceInitialized = false;
                }
                else if (!hooked.sourceInitialized.HasValue
                    || hooked.sourceConsumed == null || hooked.sourceConsumed.Length > 32
                    || hooked.sourceTargets == null || hooked.sourceTargets.Length > 256)
                    throw InvalidQuicksave("the native source action or target state is missing or exceeds its capacity.");

                // Prop interaction state follows the same rule as fog, with
                // PropIntentMetadataVersion as the dividing version.
                if (save.version < PropIntentMetadataVersion)
                {
                    if (hooked.interactionConsumed != null || hooked.propIntents != null
                        || hooked.interactionInitialized.HasValue)
                        throw InvalidQuicksave("legacy Hooked metadata contains prop interaction intent.");
                    hooked.interactionConsumed = Array.Empty<byte>();
                    hooked.propIntents = Array.Empty<PropIntentSave>();
                    hooked.interactionInitialized = false;
                }
                else if (!hooked.interactionInitialized.HasValue
                    || hooked.interactionConsumed == null || hooked.interactionConsumed.Length > 32
                    || hooked.propIntents == null || hooked.propIntents.Length > 256)
                    throw InvalidQuicksave("the prop interaction action or intent state is missing or exceeds its capacity.");
                // Every intent needs a payload. Non-empty payloads are passed to
                // PropInteractionIntent.Decode and the result is discarded. Empty payloads are
                // kept as they are.
                object[] hookedPayloads = new object[hooked.propIntents.Length];
                for (int requestIndex = 0; requestIndex < hooked.propIntents.Length; requestIndex++)
                {
                    PropIntentSave value = hooked.propIntents[requestIndex];
                    if (value == null || value.payload == null)
                        throw InvalidQuicksave("the prop intent payload is missing.");
                    byte[] payload = value.payload;
                    if (payload.Length != 0)
                        PropInteractionIntent.Decode(payload);
                    hookedPayloads[requestIndex] = payload;
                }
                propHookedIntents += hooked.propIntents.Length;
                // A record must have at least one generation, fog, source or prop target.
                if (hooked.desired.Length == 0 && hooked.fogTargets.Length == 0
                    && hooked.sourceTargets.Length == 0 && hooked.propIntents.Length == 0)
                    throw InvalidQuicksave("a world record has no generation or presentation target.");
                fogHookedTargets += hooked.fogTargets.Length;
                // Fog and native source target values above 2 are refused.
                if (hooked.fogTargets.Any(target => target > 2))
                    throw InvalidQuicksave("the fog target state is invalid.");
                sourceHookedTargets += hooked.sourceTargets.Length;
                if (hooked.sourceTargets.Any(target => target > 2))
                    throw InvalidQuicksave("the native source target state is invalid.");
                // The search is valid because the retired indices were checked to be strictly
                // increasing.
                if (Array.BinarySearch(save.retiredHookedGeneration, hooked.requestIndex) >= 0)
                    throw InvalidQuicksave("a Hooked occurrence is both active and retired.");
                // An initialized record must have actions, and a dormant one may hold only zero
                // actions. The same rule applies to the fog, source and prop interaction flags
                // below.
                if (hooked.initialized && hooked.consumed.Length == 0)
                    throw InvalidQuicksave("the initialized Hooked record has no generation actions.");
                if (!hooked.initialized && hooked.consumed.Any(action => action != 0))
                    throw InvalidQuicksave("a dormant Hooked record has consumed actions.");
                if (hooked.fogInitialized == true && hooked.fogConsumed.Length == 0)
                    throw InvalidQuicksave("the initialized fog record has no fog actions.");
                if (hooked.fogInitialized == false && hooked.fogConsumed.Any(action => action != 0))
                    throw InvalidQuicksave("a dormant world record has consumed fog actions.");
                if (hooked.sourceInitialized == true && hooked.sourceConsumed.Length == 0)
                    throw InvalidQuicksave("the initialized native source record has no source actions.");
                // A dormant source record must also have all-zero targets, and a dormant prop
                // record only empty intent payloads.
                if (hooked.sourceInitialized == false)
                {
                    if (hooked.sourceConsumed.Any(action => action != 0))
                        throw InvalidQuicksave("a dormant world record has consumed native source actions.");
                    if (hooked.sourceTargets.Any(target => target != 0))
                        throw InvalidQuicksave("a dormant world record has native source commands.");
                }
                if (hooked.interactionInitialized == true && hooked.interactionConsumed.Length == 0)
                    throw InvalidQuicksave("the initialized prop interaction record has no actions.");
                if (hooked.interactionInitialized == false)
                {
                    if (hooked.interactionConsumed.Any(action => action != 0))
                        throw InvalidQuicksave("a dormant world record has consumed prop interaction actions.");
                    if (hooked.propIntents.Any(p => p.payload.Length != 0))
                        throw InvalidQuicksave("a dormant world record has retained prop intent.");
                }
                // Checks the running total across records. For example, records with 200 and 57
                // desired actions reach 257 and fail on the second record.
                if (desiredHookedActions + fogHookedTargets + sourceHookedTargets
                    + propHookedIntents > 256)
                    throw InvalidQuicksave("the world target capacity is exceeded.");
                for (int requestIndex = 0; requestIndex < hooked.desired.Length; requestIndex++)
                {
                    // Committed must be non-negative and desired may exceed it by at most 256. The
                    // difference is computed in long so extreme values cannot overflow. For
                    // example, desired 300 with committed 40 gives 260 and is refused.
                    if (hooked.committed[requestIndex] < 0
                        || hooked.desired[requestIndex] < hooked.committed[requestIndex]
                        || (long)hooked.desired[requestIndex] - hooked.committed[requestIndex]
                            > 256)
                        throw InvalidQuicksave("the Hooked generation revisions are invalid.");
                    string[] identities = hooked.trackerIds[requestIndex]?.ids
                        ?? throw InvalidQuicksave("the Hooked tracker inventory is missing.");
                    // hookedTrackerIds is shared by every record, so the tracker identity check
                    // sees identities across the whole save.
                    string identityFailure = HookedPropGeneration.TrackerIdentityFailure(
                        identities, hooked.committed[requestIndex], hookedTrackerIds);
                    if (identityFailure != null)
                        throw InvalidQuicksave(identityFailure);
                }
                // Every entry is known to be non-null here, because the loop above read the ids of
                // each index and the lengths are equal.
                object[] trackerPayloads = new object[hooked.trackerIds.Length];
                for (int requestIndex = 0; requestIndex < trackerPayloads.Length; requestIndex++)
                    trackerPayloads[requestIndex] = hooked.trackerIds[requestIndex].ids;
                hookedPayload[hookedIndex] = new object[]
                {
                    hooked.requestIndex, hooked.desired, hooked.committed, hooked.consumed,
                    hooked.initialized, trackerPayloads,
                    hooked.fogConsumed,
                    hooked.fogTargets,
                    hooked.fogInitialized.Value,
                    hooked.sourceConsumed,
                    hooked.sourceTargets,
                    hooked.sourceInitialized.Value,
                    hooked.interactionConsumed,
                    hookedPayloads,
                    hooked.interactionInitialized.Value,
                };
            }
            // The whole Hooked ledger, measured as one Photon value, may not exceed 32767 bytes.
            int hookedReservedBytes = GeneratedRpcDeferral.SerializePhotonValue(hookedPayload).Length;
            if (hookedReservedBytes > 32767)
                throw InvalidQuicksave("the Hooked generation ledger exceeds its synchronized payload capacity.");

            bool active = ActiveQuicksaveMode(save.mode);
            bool generativeMode = save.mode == "generative";
            bool infiniteMode = save.mode == "infinite";
            bool inactiveMode = save.mode == "inactive";
            // An inactive save must carry no interaction, amulet, zombie or Hooked state, because
            // WriteQuicksave writes none for it.
            if (inactiveMode && save.worldInteractions.Length != 0)
                throw InvalidQuicksave("an inactive layout cannot contain world interaction state.");
            if (inactiveMode && save.consumedAmuletSources.Length != 0)
                throw InvalidQuicksave("an inactive layout cannot contain consumed amulet sources.");
            if (inactiveMode && zombieConsumption.Count != 0)
                throw InvalidQuicksave("an inactive layout cannot contain consumed zombie markers.");
            if (inactiveMode && (save.hookedGeneration.Length != 0
                || save.retiredHookedGeneration.Length != 0))
                throw InvalidQuicksave("an inactive layout cannot contain Hooked generation or retirement state.");
            // Any mode other than the three active modes and "inactive" is refused.
            if (!active && !inactiveMode)
                throw InvalidQuicksave(
                    $"layout mode '{save.mode}' is malformed.");
            if (!LayoutId.TryParse(save.layoutId, out LayoutId layoutId))
                throw InvalidQuicksave(
                    $"layout ID '{save.layoutId}' is malformed.");
            // Order requires an active, non-generative, non-infinite mode, and a named layout
            // requires order. Library Base requires an active save with the default id and order.
            // An inactive save must use the default id.
            if (!active && save.orderEnabled
                || (save.orderEnabled && (generativeMode || infiniteMode))
                || (!layoutId.IsDefault && !save.orderEnabled))
                throw InvalidQuicksave("the saved effective layout mode is malformed.");
            if (save.libraryBase && (!active || !layoutId.IsDefault || !save.orderEnabled))
                throw InvalidQuicksave("the saved Library Base selection is malformed.");
            if (!active && !layoutId.IsDefault)
                throw InvalidQuicksave(
                    $"inactive layout metadata cannot carry named layout '{layoutId}'.");

            bool sawPeakCheckpointState = false;
            // Both checkpoint arrays must be exactly one byte per saved slot.
            if (save.peakCheckpointStates == null || save.peakCheckpointStates.Length != save.slotCount)
                throw InvalidQuicksave(
                    "the Peak checkpoint state does not match the saved logical slot count.");
            if (save.peakCheckpointOutputs == null || save.peakCheckpointOutputs.Length != save.slotCount)
                throw InvalidQuicksave(
                    "the Peak checkpoint outputs do not match the saved logical slot count.");
            for (int index = 0; index < save.slotCount; index++)
            {
                byte state = save.peakCheckpointStates[index];
                byte outputs = save.peakCheckpointOutputs[index];
                if (!PeakSuccessorRuntime.ValidQuicksaveState(state))
                    throw InvalidQuicksave(
                        $"the Peak checkpoint state contains invalid value {state}.");
                if (!PeakSuccessorRuntime.ValidQuicksaveOutputs(outputs))
                    throw InvalidQuicksave(
                        $"the Peak checkpoint outputs contain invalid value {outputs}.");
                // Outputs need a fixture state. Before version 24 they also need a lit campfire.
                if (outputs != 0 && state == 0)
                    throw InvalidQuicksave(
                        "Peak checkpoint outputs require a fixture.");
                if (outputs != 0 && save.version < 24
                    && !PeakSuccessorRuntime.QuicksaveCampfireLit(state))
                    throw InvalidQuicksave(
                        "Legacy Peak checkpoint outputs require a lit campfire.");
                // Records whether any slot carries checkpoint data, because an inactive save must
                // carry none.
                sawPeakCheckpointState |= state != 0 || outputs != 0;
            }
            // Inactive saves need an empty identity, revision 0, seed 0 and no checkpoint data.
            // Active saves need a non-empty identity and a non-zero revision.
            if (!active && (save.layoutIdentity != string.Empty
                || save.layoutRevision != 0 || save.seed != 0 || sawPeakCheckpointState)
                || active && (string.IsNullOrEmpty(save.layoutIdentity)
                    || save.layoutRevision == 0))
                throw InvalidQuicksave("the layout metadata fields are malformed.");
            // Older saves have their biome configuration reparsed in legacy mode and reserialized.
            // Active saves also get an upgraded spatial identity. The version is then raised, so
            // later code sees only current metadata with ParsedBiomes set.
            if (save.version < CurrentQuicksaveMetadataVersion)
            {
                if (!CustomBiomeConfigRegistry.TryParseSnapshot(
                           save.biomeConfiguration, out BiomeLayoutConfigSnapshot legacy,
                           true))
                    throw RejectQuicksave("the saved biome configuration is malformed.");
                save.ParsedBiomes = legacy;
                save.biomeConfiguration = legacy.Serialized;
                if (active)
                {
                    if (!QuicksaveLayoutIdentity.TryUpgradeSpatialIdentity(
                            save.layoutIdentity, out string upgraded))
                        throw RejectQuicksave("the saved layout identity is malformed.");
                    save.layoutIdentity = upgraded;
                }
                save.version = CurrentQuicksaveMetadataVersion;
            }
            // The active checks run in order: named layout availability, identity against the
            // current selection, scene, effective mode, and seed.
            if (active)
            {
                if (!layoutId.IsDefault && !LayoutRegistry.TryGet(layoutId, out _))
                    throw RejectQuicksave(
                        $"named layout '{layoutId}' is unavailable.");
                if (!TryResolveSavedLayoutSelection(save, layoutId, out CapturedLayoutSelection selection))
                    throw RejectQuicksave(layoutId.IsDefault
                        ? "the saved layout configuration does not match the current configuration."
                        : $"named layout '{layoutId}' or its map configuration changed.");
                if (!TryLocalSceneCompatibility(selection, true,
                           levelName, out string failure,
                           save.ParsedBiomes))
                    throw RejectQuicksave(failure);
                if (!SavedModeMatchesLocal(save, selection))
                    throw RejectQuicksave(
                        "the saved and current effective layout modes differ.");
                if (!SeedMatchesConfiguration(save.seed))
                    throw RejectQuicksave("the saved and current map seeds differ.");
            }
            else
            {
                // An inactive save is checked against the scene only. The biome snapshot is parsed
                // here if no upgrade already filled it.
                CapturedLayoutSelection selection = TerminalLayoutSelection.Resolve(
                    layoutId, FileManager.LayoutOrder.Value, save.orderEnabled,
                    save.libraryBase);
                BiomeLayoutConfigSnapshot biomes = save.ParsedBiomes;
                if (biomes == null
                    && !CustomBiomeConfigRegistry.TryParseSnapshot(save.biomeConfiguration,
                        out biomes, false))
                    throw RejectQuicksave("the saved biome configuration is malformed.");
                save.ParsedBiomes = biomes;
                if (!TryLocalSceneCompatibility(selection, false,
                        levelName, out string inactiveFailure, biomes))
                    throw RejectQuicksave(inactiveFailure);
            }
            // Nothing is published until every check has passed, so a rejection leaves both
            // Ingress fields null.
            Map.Ingress.LoadedQuicksaveSceneName = levelName;
            Map.Ingress.LoadedQuicksaveLayout = save;
            RejectedRestoredQuicksave = null;
            return result;
        }
    }

    /// <summary>
    /// Repeats the compatibility checks at Continue time, because the configuration may have
    /// changed since the file was read. It fails when no validated data exists. A native save is
    /// checked against the default selection, and a JALLETIX save against its saved selection.
    /// </summary>
    internal static bool TryCaptureQuicksaveLayoutSelection(out CapturedLayoutSelection Selection,
        out string Failure)
    {
        Selection = default;
        QuicksaveLayout save = Map.Ingress.LoadedQuicksaveLayout;
        string sceneName = Map.Ingress.LoadedQuicksaveSceneName;
        if (save == null && sceneName == null)
        {
            Failure = "validated quicksave metadata is unavailable.";
            return false;
        }
        if (save == null)
        {
            Selection = TerminalLayoutSelection.Resolve(
                LayoutId.Default, FileManager.LayoutOrder.Value,
                FileManager.DoOrder.Value, false);
            if (!TryLocalSceneCompatibility(Selection, false,
                       sceneName, out Failure))
                return false;
            Failure = string.Empty;
            return true;
        }
        // The constructor is used directly, since ReadQuicksave already proved the id parses.
        LayoutId layoutId = new(save.layoutId);
        if (!layoutId.IsDefault && !LayoutRegistry.TryGet(layoutId, out _))
        {
            Failure = $"named layout '{layoutId}' is unavailable.";
            return false;
        }
        if (ActiveQuicksaveMode(save.mode))
        {
            if (!TryResolveSavedLayoutSelection(save, layoutId, out Selection)
                || !SavedModeMatchesLocal(save, Selection)
                || !SeedMatchesConfiguration(save.seed))
            {
                Failure = layoutId.IsDefault
                    ? "the layout configuration changed after validation."
                    : $"named layout '{layoutId}' or its map configuration changed after validation.";
                return false;
            }
            if (!TryLocalSceneCompatibility(Selection, true,
                       sceneName, out Failure, save.ParsedBiomes))
                return false;
        }
        else
        {
            Selection = TerminalLayoutSelection.Resolve(layoutId,
                FileManager.LayoutOrder.Value, save.orderEnabled, save.libraryBase);
            if (!TryLocalSceneCompatibility(Selection, false,
                   sceneName, out Failure, save.ParsedBiomes))
                return false;
        }
        Failure = string.Empty;
        return true;
    }

    /// <summary>
    /// Stands in for the luggage lookup in the RunProgress constructor. While an active map has a
    /// published layout it returns no luggage. Otherwise it goes through GetBaseCampLuggage, which
    /// BaseCampLuggagePatch also intercepts.
    /// </summary>
    private static Luggage[] GetBaseCampLuggageForQuicksave(Segment SegmentValue)
    {
        if (!Map.Active || !Map.HasPublishedLayout)
            return MapHandler.GetBaseCampLuggage(SegmentValue);
        return Array.Empty<Luggage>();
    }

    /// <summary>
    /// Yields ground items within 40 units of the current base checkpoint root, the square root of
    /// the 1600 squared-distance limit. It yields nothing if the checkpoint cannot be resolved.
    /// Being an iterator, it resolves the checkpoint only when enumeration starts.
    /// </summary>
    private static IEnumerable<Item> ItemsAroundCheckpoint()
    {
        if (!SpawnTrackerTransaction.TryResolveBaseCheckpoint(Map.Index, null,
                out _, out GameObject root, out _))
            yield break;
        Vector3 position = root.transform.position;
        foreach (Item item in Item.ALL_ITEMS)
            if (item && item.itemState == ItemState.Ground
                && (item.transform.position - position).sqrMagnitude <= 1600f)
                yield return item;
    }

    /// <summary>
    /// The encoder writes no byte order mark and throws on invalid input instead of substituting
    /// characters.
    /// </summary>
    private static readonly UTF8Encoding StrictSeedUtf8 = new(false, true);

    /// <summary>
    /// Accepts only digits and uppercase A to F, matching the "X8" format. An empty span returns
    /// true.
    /// </summary>
    internal static bool IsHex(ReadOnlySpan<char> Value)
    {
        foreach (char character in Value)
            if ((character < '0' || character > '9')
                && (character < 'A' || character > 'F'))
                return false;
        return true;
    }

    /// <summary>
    /// Tracks one restored host campfire. It moves from AwaitingSpawn to Retained when MarkConsumed
    /// is called, then to Released once Advance sees a slot other than the target.
    /// </summary>
    private sealed class HostCampfireRestoration
    {
        internal HostCampfireRestoration(int CampfireSlot, int TargetSlot,
            GameObject CheckpointRoot, global::Campfire Campfire)
        {
            this.CampfireSlot = CampfireSlot;
            this.TargetSlot = TargetSlot;
            this.CheckpointRoot = CheckpointRoot;
            this.Campfire = Campfire;
        }

        internal int CampfireSlot { get; }
        internal int TargetSlot { get; }
        internal GameObject CheckpointRoot { get; }
        internal global::Campfire Campfire { get; private set; }
        /// <summary>
        /// True both while awaiting the spawn and while retained.
        /// </summary>
        internal bool Retained => State != RetentionState.Released;
        private RetentionState State { get; set; }

        /// <summary>
        /// Uses Unity's bool operator, so a destroyed campfire is looked up again among the root's
        /// children, including inactive ones. It returns null once the root itself is gone.
        /// </summary>
        internal global::Campfire ResolveCampfire()
        {
            if (this.Campfire)
                return this.Campfire;
            if (!CheckpointRoot)
                return null;
            this.Campfire = CheckpointRoot.GetComponentInChildren<global::Campfire>(true);
            return this.Campfire;
        }

        internal void MarkConsumed()
        {
            if (State == RetentionState.AwaitingSpawn)
                State = RetentionState.Retained;
        }

        internal void Advance(int CurrentSlot)
        {
            if (State == RetentionState.Retained && CurrentSlot != TargetSlot)
                State = RetentionState.Released;
        }

        /// <summary>
        /// AwaitingSpawn is the default value, so a new restoration starts there without being
        /// assigned.
        /// </summary>
        private enum RetentionState : byte
        {
            AwaitingSpawn,
            Retained,
            Released
        }
    }

    /// <summary>
    /// PEAK's root object. The serializer ignores members other than "run" and "jalletix".
    /// </summary>
    [Serializable]
    [DataContract]
    private sealed class QuicksaveEnvelope
    {
        [SerializeField]
        [DataMember(Name = "jalletix")]
        internal QuicksaveLayout jalletix;

        [SerializeField]
        [DataMember(Name = "run", IsRequired = true)]
        internal QuicksaveRun run;

        /// <summary>
        /// Runs before member data is read, so the sentinel survives only when "jalletix" is absent.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext Context) =>
            jalletix = MissingJalletix;

        /// <summary>
        /// Compares by reference against the private sentinel, so an explicit null or a real object
        /// is never mistaken for an absent member.
        /// </summary>
        internal bool JalletixMissing => ReferenceEquals(jalletix, MissingJalletix);

        /// <summary>
        /// Shared by every envelope and never published, because ReadQuicksave checks
        /// JalletixMissing before it uses the member.
        /// </summary>
        private static readonly QuicksaveLayout MissingJalletix = new();
    }

    [Serializable]
    [DataContract]
    internal sealed class QuicksaveLayout
    {
        [SerializeField]
        [DataMember(Name = "version", IsRequired = true)]
        internal int version;

        /// <summary>
        /// Not serialized. It is filled during reading or upgrading so the snapshot is parsed only
        /// once.
        /// </summary>
        [NonSerialized]
        internal BiomeLayoutConfigSnapshot ParsedBiomes;

        [SerializeField]
        [DataMember(Name = "libraryBase", IsRequired = true)]
        internal bool libraryBase;

        [SerializeField]
        [DataMember(Name = "layoutRevision", IsRequired = true)]
        internal int layoutRevision;

        [SerializeField]
        [DataMember(Name = "seed", IsRequired = true)]
        internal int seed;

        [SerializeField]
        [DataMember(Name = "slotCount", IsRequired = true)]
        internal int slotCount;

        [SerializeField]
        [DataMember(Name = "orderEnabled", IsRequired = true)]
        internal bool orderEnabled;

        /// <summary>
        /// Optional members are not required by the serializer. ReadQuicksave decides for each
        /// version whether they must be present.
        /// </summary>
        [SerializeField]
        [DataMember(Name = "consumedAmuletSources")]
        internal string[] consumedAmuletSources;

        /// <summary>
        /// Filled by ReadQuicksave and required by the MapQuicksave constructor.
        /// </summary>
        [NonSerialized]
        internal Dictionary<int, string> ParsedAmuletConsumption;

        [SerializeField]
        [DataMember(Name = "consumedZombieSources")]
        internal string[] consumedZombieSources;

        [NonSerialized]
        internal HashSet<string> ParsedZombieConsumption;

        [SerializeField]
        [DataMember(Name = "hookedGeneration")]
        internal HookedGenerationSave[] hookedGeneration;

        [SerializeField]
        [DataMember(Name = "retiredHookedGeneration")]
        internal int[] retiredHookedGeneration;

        [SerializeField]
        [DataMember(Name = "worldInteractions")]
        internal WorldInteractionSave[] worldInteractions;

        /// <summary>
        /// The serializer leaves absent members untouched, so the sentinels show which Hooked
        /// members were missing, as opposed to explicitly null.
        /// </summary>
        [OnDeserializing]
        private void PrepareHookedGeneration(StreamingContext Context)
        {
            hookedGeneration = MissingHookedGeneration;
            retiredHookedGeneration = MissingRetiredHookedGeneration;
        }

        [SerializeField]
        [DataMember(Name = "layoutIdentity", IsRequired = true)]
        internal string layoutIdentity = string.Empty;

        [SerializeField]
        [DataMember(Name = "biomeConfiguration", IsRequired = true)]
        internal string biomeConfiguration = string.Empty;

        [SerializeField]
        [DataMember(Name = "layoutId", IsRequired = true)]
        internal string layoutId = string.Empty;

        [SerializeField]
        [DataMember(Name = "mode", IsRequired = true)]
        internal string mode = string.Empty;

        [SerializeField]
        [DataMember(Name = "peakCheckpointStates", IsRequired = true)]
        internal byte[] peakCheckpointStates = Array.Empty<byte>();

        [SerializeField]
        [DataMember(Name = "peakCheckpointOutputs", IsRequired = true)]
        internal byte[] peakCheckpointOutputs = Array.Empty<byte>();

        /// <summary>
        /// One-element arrays compared only by reference. They are never written, because
        /// ReadQuicksave replaces or rejects them.
        /// </summary>
        internal static readonly HookedGenerationSave[] MissingHookedGeneration = new HookedGenerationSave[1];
        internal static readonly int[] MissingRetiredHookedGeneration = new int[1];
    }

    [Serializable]
    [DataContract]
    internal sealed class WorldInteractionSave
    {
        [SerializeField]
        [DataMember(Name = "kind", IsRequired = true)]
        internal byte kind;

        /// <summary>
        /// Computed by ReadQuicksave from the Photon-serialized key, kind and payload.
        /// </summary>
        [NonSerialized]
        internal int ReservedBytes;

        [SerializeField]
        [DataMember(Name = "key", IsRequired = true)]
        internal string key = string.Empty;

        [SerializeField]
        [DataMember(Name = "payload", IsRequired = true)]
        internal byte[] payload = Array.Empty<byte>();
    }

    [Serializable]
    [DataContract]
    internal sealed class HookedGenerationSave
    {
        [SerializeField]
        [DataMember(Name = "requestIndex", IsRequired = true)]
        internal int requestIndex;

        [SerializeField]
        [DataMember(Name = "initialized", IsRequired = true)]
        internal bool initialized;

        [SerializeField]
        [DataMember(Name = "fogConsumed")]
        internal byte[] fogConsumed;

        [SerializeField]
        [DataMember(Name = "fogTargets")]
        internal byte[] fogTargets;

        [SerializeField]
        [DataMember(Name = "fogInitialized")]
        internal bool? fogInitialized;

        [SerializeField]
        [DataMember(Name = "sourceConsumed")]
        internal byte[] sourceConsumed;

        [SerializeField]
        [DataMember(Name = "sourceTargets")]
        internal byte[] sourceTargets;

        [SerializeField]
        [DataMember(Name = "sourceInitialized")]
        internal bool? sourceInitialized;

        [SerializeField]
        [DataMember(Name = "interactionConsumed")]
        internal byte[] interactionConsumed;

        [SerializeField]
        [DataMember(Name = "propIntents")]
        internal PropIntentSave[] propIntents;

        [SerializeField]
        [DataMember(Name = "interactionInitialized")]
        internal bool? interactionInitialized;

        [SerializeField]
        [DataMember(Name = "desired", IsRequired = true)]
        internal int[] desired = Array.Empty<int>();

        [SerializeField]
        [DataMember(Name = "committed", IsRequired = true)]
        internal int[] committed = Array.Empty<int>();

        [SerializeField]
        [DataMember(Name = "consumed", IsRequired = true)]
        internal byte[] consumed = Array.Empty<byte>();

        [SerializeField]
        [DataMember(Name = "trackerIds", IsRequired = true)]
        internal HookedTrackerIdsSave[] trackerIds = Array.Empty<HookedTrackerIdsSave>();
    }

    [Serializable]
    [DataContract]
    internal sealed class PropIntentSave
    {
        [SerializeField]
        [DataMember(Name = "payload", IsRequired = true)]
        internal byte[] payload = Array.Empty<byte>();
    }

    [Serializable]
    [DataContract]
    internal sealed class HookedTrackerIdsSave
    {
        [SerializeField]
        [DataMember(Name = "ids", IsRequired = true)]
        internal string[] ids = Array.Empty<string>();
    }

    [Serializable]
    [DataContract]
    private sealed class QuicksaveRun
    {
        /// <summary>
        /// The -1 default survives only if the member is absent, and IsRequired makes the
        /// serializer refuse an absent member.
        /// </summary>
        [SerializeField]
        [DataMember(Name = "biomeReached", IsRequired = true)]
        internal int biomeReached = -1;

        [SerializeField]
        [DataMember(Name = "levelName", IsRequired = true)]
        internal string levelName = string.Empty;
    }

    /// <summary>
    /// Wraps TryLoadSave's callback so it runs at most once, whether the native result or Reject
    /// reaches it first.
    /// </summary>
    private sealed class QuicksaveReadNotification
    {
        private readonly Action<bool> Caller;
        private bool Notified;

        internal QuicksaveReadNotification(Action<bool> Caller) =>
            this.Caller = Caller;

        /// <summary>
        /// Any later result is ignored once the caller has been notified.
        /// </summary>
        internal void NativeResult(bool Success)
        {
            if (Notified)
                return;
            Notified = true;
            Caller?.Invoke(Success);
        }

        internal void Reject()
        {
            // Clears the rejected save before reporting failure, so the caller never sees
            // half-cleared state.
            ClearRejectedQuicksaveState();
            NativeResult(false);
        }
    }

    /// <summary>
    /// Redirects the RunProgress constructor's base-camp luggage call to
    /// GetBaseCampLuggageForQuicksave. Exactly one call must be found, otherwise patching throws
    /// instead of applying a partial change.
    /// </summary>
    [HarmonyPatch(typeof(Peak.Quicksave.RunProgress), MethodType.Constructor,
        typeof(Guid), typeof(string), typeof(Segment), typeof(bool))]
    private static class LuggageConstructorPatch
    {
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo native = AccessTools.Method(typeof(MapHandler),
                nameof(MapHandler.GetBaseCampLuggage));
            MethodInfo persistent = AccessTools.Method(typeof(MapQuicksave),
                nameof(GetBaseCampLuggageForQuicksave));
            int rewrites = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(native))
                {
                    // The opcode is set to Call because the replacement is static. The stack
                    // effect is unchanged: one Segment in, one luggage array out.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = persistent;
                    rewrites++;
                }
                yield return instruction;
            }
            if (rewrites != 1)
                throw new MissingMethodException(
                    $"Peak.Quicksave.RunProgress's base-camp luggage call was found {rewrites} times.");
        }
    }

    /// <summary>
    /// Patches ReconnectData.CreateFromCharacter and RunProgress.Create. Both have their
    /// current-segment call redirected to Map.LogicalSegment. The reconnect method's 1300 height
    /// constant is replaced by Map.ReconnectHeightLimit. In Create, the Scout Statue spent check is
    /// replaced by a constant false.
    /// </summary>
    [HarmonyPatch]
    private static class PersistencePatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.DeclaredMethod(typeof(ReconnectData),
                    nameof(ReconnectData.CreateFromCharacter))
                ?? throw new MissingMethodException("ReconnectData.CreateFromCharacter was not found.");
            yield return AccessTools.DeclaredMethod(typeof(Peak.Quicksave.RunProgress),
                    nameof(Peak.Quicksave.RunProgress.Create), Type.EmptyTypes)
                ?? throw new MissingMethodException("Peak.Quicksave.RunProgress.Create was not found.");
        }

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> codes = new(instructions);
            MethodInfo currentSegment = MapTransitionAdapter.Instance.GetCurrentSegment;
            // Creating a delegate is a way to get the MethodInfo of the static
            // MapHandler-to-Segment method that takes the getter's place.
            MethodInfo logicalSegment = new Func<MapHandler, Segment>(Map.LogicalSegment).Method;
            MethodInfo heightLimit = new Func<float>(Map.ReconnectHeightLimit).Method;
            MethodInfo previousStatue = AccessTools.PropertyGetter(typeof(MapHandler), "PreviousScoutStatue")
                ?? throw new MissingMethodException("MapHandler.PreviousScoutStatue getter was not found.");
            MethodInfo spent = AccessTools.PropertyGetter(typeof(RespawnChest), "IsSpent")
                ?? throw new MissingMethodException("RespawnChest.IsSpent getter was not found.");
            // Reconnect-only and Create-only rewrites are chosen by the patched method's declaring
            // type.
            bool reconnect = __originalMethod.DeclaringType == typeof(ReconnectData);
            bool segmentRewritten = false;
            bool heightRewritten = false;
            bool statueRewritten = false;
            for (int index = 0; index < codes.Count; index++)
            {
                CodeInstruction instruction = codes[index];
                if (instruction.Calls(currentSegment))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = logicalSegment;
                    segmentRewritten = true;
                    continue;
                }
                // Replacing the float load with a call to a parameterless float method leaves the
                // stack unchanged.
                if (reconnect && instruction.opcode == OpCodes.Ldc_R4
                    && instruction.operand is float height && height == 1300f)
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = heightLimit;
                    heightRewritten = true;
                    continue;
                }
                // Matches the statue getter immediately followed by IsSpent. A second match throws
                // AmbiguousMatchException instead of rewriting more.
                if (!reconnect && index + 1 < codes.Count
                    && instruction.Calls(previousStatue) && codes[index + 1].Calls(spent))
                {
                    if (statueRewritten)
                        throw new AmbiguousMatchException(
                            "Peak.Quicksave.RunProgress.Create's unused Scout Statue state was ambiguous.");
                    // The getter becomes a Nop and IsSpent becomes a load of the constant 0, so
                    // the pair pushes false in place of the spent flag.
                    instruction.opcode = OpCodes.Nop;
                    instruction.operand = null;
                    codes[index + 1].opcode = OpCodes.Ldc_I4_0;
                    codes[index + 1].operand = null;
                    statueRewritten = true;
                }
            }
            // Every expected rewrite must have happened for its method. Otherwise patching fails
            // with MissingMethodException.
            if (!segmentRewritten)
                throw new MissingMethodException("The persisted map segment getter was not found.");
            if (reconnect && !heightRewritten)
                throw new MissingMethodException("ReconnectData's upper map-height guard was not found.");
            if (!reconnect && !statueRewritten)
                throw new MissingMethodException(
                    "Peak.Quicksave.RunProgress.Create's unused Scout Statue state was not found.");
            return codes;
        }
    }

    /// <summary>
    /// Sends SaveNow's single File.WriteAllText(string, string) call to WriteQuicksave, which takes
    /// the same arguments. Any other count of matches throws.
    /// </summary>
    [HarmonyPatch(typeof(Peak.Quicksave), nameof(Peak.Quicksave.SaveNow))]
    private static class QuicksaveIoPatch
    {
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo native = AccessTools.Method(typeof(File), nameof(File.WriteAllText),
                new Type[] { typeof(string), typeof(string) });
            MethodInfo persisted = AccessTools.Method(typeof(MapQuicksave),
                nameof(WriteQuicksave));
            int rewrites = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(native))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = persisted;
                    rewrites++;
                }
                yield return instruction;
            }
            if (rewrites != 1)
                throw new MissingMethodException(
                    $"PEAK's quicksave SaveNow file operation was found {rewrites} times.");
        }
    }

    /// <summary>
    /// Replaces LoadSaveData completely: returning false skips the original. The callback receives
    /// true only when a file exists and TryReadQuicksave parsed it. On success the parsed data goes
    /// into PEAK's loaded-data fields.
    /// </summary>
    [HarmonyPatch(typeof(Peak.Quicksave), nameof(Peak.Quicksave.LoadSaveData))]
    private static class QuicksaveLoadPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Action<bool> onLoaded)
        {
            bool success = false;
            if (Peak.Quicksave.Exists && MapQuicksave.TryReadQuicksave(out Peak.Quicksave.SaveData data))
            {
                Peak.Quicksave._loadedData = data;
                Peak.Quicksave._hasLoadedData = true;
                success = true;
            }
            onLoaded?.Invoke(success);
            return false;
        }
    }

    /// <summary>
    /// The prefix wraps onLoaded in a QuicksaveReadNotification. The transpiler loads the first
    /// argument and sends the LoadSaveData call to LoadCompatibleQuicksave. That method therefore
    /// receives the original callback plus the wrapped one.
    /// </summary>
    [HarmonyPatch(typeof(Peak.Quicksave), nameof(Peak.Quicksave.TryLoadSave))]
    private static class QuicksaveReadResultPatch
    {
        [HarmonyPrefix]
        private static void Prefix(ref Action<bool> onLoaded)
        {
            QuicksaveReadNotification notification = new(onLoaded);
            onLoaded = notification.NativeResult;
        }

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> Instructions)
        {
            MethodInfo loader = AccessTools.Method(typeof(Peak.Quicksave),
                nameof(Peak.Quicksave.LoadSaveData));
            MethodInfo compatibility = AccessTools.Method(typeof(MapQuicksave),
                nameof(LoadCompatibleQuicksave));
            int replacements = 0;
            foreach (CodeInstruction instruction in Instructions)
            {
                if (!instruction.Calls(loader))
                {
                    yield return instruction;
                    continue;
                }
                // Move any label on the loader call to the inserted argument load.
                yield return new CodeInstruction(OpCodes.Ldarg_0)
                    .MoveLabelsFrom(instruction);
                instruction.opcode = OpCodes.Call;
                instruction.operand = compatibility;
                replacements++;
                yield return instruction;
            }
            // Exactly one loader call must be replaced, otherwise patching throws.
            if (replacements != 1)
                throw new MissingMethodException(
                    $"PEAK's TryLoadSave loader was found {replacements} times.");
        }
    }

    /// <summary>
    /// Re-checks compatibility before Continue. On failure it logs the rejection, which also marks
    /// the save incompatible, then clears the loaded state and disables the button. Returning false
    /// skips PEAK's Continue.
    /// </summary>
    [HarmonyPatch(typeof(MainMenuMainPage), nameof(MainMenuMainPage.ContinueFromQuicksaveClicked))]
    private static class QuicksaveContinuePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Button ___m_continueButton)
        {
            if (TryCaptureQuicksaveLayoutSelection(out _, out string failure))
                return true;
            Plugin.JALLETIXLog.LogError(RejectQuicksave(failure).Message);
            MapQuicksave.ClearRejectedQuicksaveState();
            if (___m_continueButton)
                ___m_continueButton.interactable = false;
            return false;
        }
    }

    /// <summary>
    /// For an active map, carries unmaterialized Hooked histories into the result. It then rebuilds
    /// the open luggage list from the reached segment's base-camp luggage, keeping only open
    /// luggage that has a PhotonView.
    /// </summary>
    [HarmonyPatch(typeof(Peak.Quicksave.RunProgress), nameof(Peak.Quicksave.RunProgress.Create))]
    private static class LuggageSavePatch
    {
        [HarmonyPostfix]
        private static void Postfix(ref Peak.Quicksave.RunProgress __result)
        {
            if (!Map.Active)
                return;
            Map.CurrentRun.HookedGeneration.CarryUnmaterializedHistories(ref __result);
            List<int> openLuggageViewIds = __result.openLuggageViewIds;
            openLuggageViewIds.Clear();
            foreach (Luggage luggage in MapHandler.GetBaseCampLuggage(__result.biomeReached))
                if (luggage.IsOpen && luggage.TryGetComponent(out PhotonView view))
                    openLuggageViewIds.Add(view.ViewID);
        }
    }

    /// <summary>
    /// With a published layout, returns the luggage under the segment's base checkpoint root,
    /// including inactive children, or an empty array. It never falls back to PEAK's own lookup.
    /// </summary>
    [HarmonyPatch(typeof(MapHandler), nameof(MapHandler.GetBaseCampLuggage))]
    private static class BaseCampLuggagePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Segment segment, ref Luggage[] __result)
        {
            if (!Map.HasPublishedLayout)
                return true;
            // Never turn an unavailable layout state back into a native read
            // of an unrelated scene's global luggage instances.
            __result = SpawnTrackerTransaction.TryResolveBaseCheckpoint(
                SpawnTrackerTransaction.SpawnReadinessIndex(segment),
                null, out _, out GameObject root, out _)
                    ? root.GetComponentsInChildren<Luggage>(true)
                    : Array.Empty<Luggage>();
            return false;
        }
    }

    /// <summary>
    /// With a published layout, returns ItemsAroundCheckpoint instead of PEAK's campfire item
    /// search.
    /// </summary>
    [HarmonyPatch(typeof(MapHandler), nameof(MapHandler.ItemsAroundCampfire), MethodType.Getter)]
    private static class CheckpointItemsPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ref IEnumerable<Item> __result)
        {
            if (!Map.HasPublishedLayout)
                return true;
            __result = ItemsAroundCheckpoint();
            return false;
        }
    }

    /// <summary>
    /// The first positional argument is the scene name and the second a flag. Clearing runs only
    /// for an active map when the flag is set, the scene is "Airport", and this client is the
    /// online master in a room. Any incomplete clearing throws.
    /// </summary>
    [HarmonyPatch(typeof(LoadingScreenHandler), nameof(LoadingScreenHandler.LoadSceneProcess))]
    private static class CampfireRpcCachePatch
    {
        [HarmonyPrefix]
        private static void Prefix(string __0, bool __1)
        {
            if (!Map.Active || !__1 || !string.Equals(__0, "Airport", StringComparison.Ordinal)
                || PhotonNetwork.OfflineMode || !PhotonNetwork.IsMasterClient
                || PhotonNetwork.CurrentRoom == null)
                return;
            if (!MapQuicksave.ClearBufferedCampfireRpcs())
                throw new InvalidOperationException("JALLETIX Library could not clear PEAK's buffered campfire RPC state before returning to the Airport.");
        }
    }

    /// <summary>
    /// LoadCompatibleQuicksave sends IncompatibleConfiguration and ReadFailure through Reject.
    /// InvalidSave and an unmarked state pass the load result through.
    /// </summary>
    internal enum QuicksaveRejection : byte
    {
        IncompatibleConfiguration,
        ReadFailure,
        InvalidSave
    }
}
