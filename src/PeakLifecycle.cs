/*
 * Ties PEAK's native Peak lifecycle to the published map layout. PeakSlot and PublishedPeakHandler
 * locate the single slot carrying a Peak attachment, and PeakRespawnPosition takes the respawn
 * anchor from that slot or from the native map handler. BuildPublishedSegments assembles the
 * segment array with an optional original Void. Two Harmony patches route the end-cutscene
 * activation and ForceEnablePeak to ActivatePeakOwnerForEndCutscene whenever a layout is
 * published.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace JALLETIX.Library;

internal static class PeakLifecycle
{
  /// <summary>
  /// Scans every slot so that a second Peak attachment is reported rather than silently ignored;
  /// finding none also throws.
  /// </summary>
  internal static int PeakSlot()
  {
    var slot = -1;
    for (var index = 0; index < Map.Slots.Length; index++)
    {
      if (!Map.Slots[index].PeakAttachment) continue;
      if (slot >= 0)
        throw new InvalidOperationException(
            "The published map layout contains multiple Peak attachments.");
      slot = index;
    }
    if (slot < 0)
      throw new InvalidOperationException(
          "The published map layout contains no Peak attachment.");
    return slot;
  }

  /// <summary>
  /// Without a published layout the native map handler's Peak anchor is used; otherwise the anchor
  /// comes from the slot PeakSlot finds. The checks use Unity object truthiness, which also treats
  /// destroyed objects as missing.
  /// </summary>
  internal static UnityEngine.Vector3 PeakRespawnPosition()
  {
    var mapHandler = Zorro.Core.Singleton<MapHandler>.Instance;
    if (!mapHandler)
      throw new InvalidOperationException(
          "PEAK's map handler is unavailable during a Peak jump.");
    if (!Map.HasPublishedLayout)
    {
      if (!mapHandler.respawnThePeak)
        throw new InvalidOperationException(
            "PEAK's Peak respawn anchor is unavailable during a segment jump.");
      return mapHandler.respawnThePeak.position;
    }
    var respawn = Map.Slots[PeakSlot()].PeakRespawn;
    if (!respawn)
      throw new InvalidOperationException(
          "The Peak respawn anchor is unavailable during a segment jump.");
    return respawn.position;
  }

  /// <summary>
  /// Unlike PeakSlot, returns null when no slot has a Peak attachment. It throws only for more than
  /// one attachment or for an attachment without a PeakHandler.
  /// </summary>
  internal static PeakHandler? PublishedPeakHandler(
      IReadOnlyList<MapSlot> Slots)
  {
    PeakHandler? handler = null;
    foreach (var slot in Slots)
    {
      if (!slot.PeakAttachment) continue;
      if (handler)
        throw new InvalidOperationException(
            "The published map layout contains multiple Peak handlers.");
      handler = slot.PeakAttachment.GetComponent<PeakHandler>() ??
          throw new InvalidOperationException(
              "The Peak attachment lost its PeakHandler owner.");
    }
    return handler;
  }

  /// <summary>
  /// Checks the native segment list first: each entry must be either the original Void segment, at
  /// most once, or a member of the native catalog. Finding the Void must also agree with
  /// OriginalVoidInitialized. The result holds one segment per slot in slot order, plus the
  /// original Void at the end when publication is Retained. Example: five slots with Retained give
  /// six entries, with the Void at index 5.
  /// </summary>
  internal static MapHandler.MapSegment[] BuildPublishedSegments(
      IReadOnlyList<MapSlot> Slots,
      IReadOnlyList<MapHandler.MapSegment> NativeSegments,
      HashSet<MapHandler.MapSegment> NativeCatalogSegments,
      MapHandler.MapSegment OriginalVoidSegment,
      bool OriginalVoidInitialized,
      OriginalMapSources.VoidSegmentPublication VoidPublication)
  {
    var originalVoidFound = false;
    foreach (var segment in NativeSegments)
    {
      // The object cast forces a reference comparison rather than any overloaded equality.
      if ((object)segment == OriginalVoidSegment)
      {
        if (originalVoidFound)
          throw new InvalidOperationException(
              "PEAK's original VOID segment ownership is ambiguous.");
        originalVoidFound = true;
      }
      else if (!NativeCatalogSegments.Contains(segment))
      {
        throw new InvalidOperationException(
            "PEAK's original VOID segment ownership is ambiguous.");
      }
    }
    if (originalVoidFound != OriginalVoidInitialized)
      throw new InvalidOperationException(
          "PEAK's Void initialization state does not match its original VOID segment.");
    var includeOriginalVoid =
        VoidPublication == OriginalMapSources.VoidSegmentPublication.Retained;
    var segments = new MapHandler.MapSegment[Slots.Count +
        (includeOriginalVoid ? 1 : 0)];
    for (var index = 0; index < Slots.Count; index++)
      segments[index] = Slots[index].Segment;
    if (includeOriginalVoid)
      segments[Slots.Count] = OriginalVoidSegment;
    return segments;
  }

  /// <summary>
  /// Without a published layout, repeats the native activation the transpiler removes. With one, it
  /// hides the active slot's container when that slot's source is an unreleased
  /// NadirLayoutSegmentSource. It then activates every transform from the Peak attachment up to,
  /// but not including, the map handler, since an object stays inactive while any parent is
  /// inactive. If no slot has an attachment, the native PeakHandler's ancestor chain is activated
  /// instead.
  /// </summary>
  private static void ActivatePeakOwnerForEndCutscene()
  {
    var mapHandler = Zorro.Core.Singleton<MapHandler>.Instance;
    if (!mapHandler)
      throw new InvalidOperationException(
          "PEAK's map handler is unavailable during the end cutscene.");
    if (!Map.HasPublishedLayout)
    {
      mapHandler.segments[3].segmentParent.transform.parent.gameObject.SetActive(
          true);
      return;
    }

    var activeIndex = mapHandler.currentSegment;
    if (activeIndex >= 0 && activeIndex < Map.Slots.Length &&
        Map.Slots[activeIndex].Source is NadirLayoutSegmentSource &&
        !Map.Slots[activeIndex].Released &&
        Map.Slots[activeIndex].Container)
      Map.Slots[activeIndex].Container.gameObject.SetActive(false);

    for (var index = 0; index < Map.Slots.Length; index++)
    {
      if (!Map.Slots[index].PeakAttachment) continue;
      if (Map.Slots[index].Released || !Map.Slots[index].Container)
        throw new InvalidOperationException(
            "The published map layout has no live Peak owner.");
      for (var owner = Map.Slots[index].PeakAttachment;
          owner && owner != mapHandler.transform;
          owner = owner.parent)
        owner.gameObject.SetActive(true);
      // Only the first Peak slot is activated; the native fallback below runs only when no slot
      // has an attachment.
      return;
    }

    var nativeHandler = Zorro.Core.Singleton<PeakHandler>._instance ??
        throw new InvalidOperationException(
            "PEAK's native Peak handler is unavailable during the configured ending.");
    for (var owner = nativeHandler.transform;
        owner && owner != mapHandler.transform;
        owner = owner.parent)
      owner.gameObject.SetActive(true);
  }

  // Transfer ownership of PEAK's Caldera reveal command to JALLETIX's exact
  // configured Peak so every client publishes the same map hierarchy.
  internal static bool ReplaceNativeContainerActivation(
      List<CodeInstruction> Codes,
      bool Active,
      MethodInfo Replacement)
  {
    // Looks for exactly one ten-instruction sequence: the MapHandler singleton getter, its
    // segments field, element 3, segmentParent, transform, parent, gameObject, a boolean equal to
    // Active, and SetActive. A second match throws AmbiguousMatchException; no match returns
    // false.
    var adapter = MapTransitionAdapter.Instance;
    var site = -1;
    for (var index = 0; index + 9 < Codes.Count; index++)
    {
      if (!Codes[index].Calls(adapter.MapHandlerSingletonGetter) ||
          !Codes[index + 1].LoadsField(adapter.SegmentsField) ||
          !MapTransitionAdapter.LoadsInt(Codes[index + 2], 3) ||
          Codes[index + 3].opcode != System.Reflection.Emit.OpCodes.Ldelem_Ref ||
          !Codes[index + 4].Calls(adapter.SegmentParentGetter) ||
          !Codes[index + 5].Calls(adapter.GameObjectTransformGetter) ||
          !Codes[index + 6].Calls(adapter.TransformParentGetter) ||
          !Codes[index + 7].Calls(adapter.ComponentGameObjectGetter) ||
          !MapTransitionAdapter.LoadsBoolean(Codes[index + 8], out var activate) ||
          activate != Active ||
          !Codes[index + 9].Calls(adapter.GameObjectSetActive))
        continue;
      if (site >= 0)
        throw new AmbiguousMatchException(
            "PEAK's native Caldera-container activation site was ambiguous.");
      site = index;
    }
    if (site < 0) return false;
    // The removed sequence leaves the evaluation stack as it found it, so Replacement must be a
    // static, parameterless method returning void. The first instruction is edited in place, so
    // labels and exception blocks attached to it stay valid.
    Codes[site].opcode = System.Reflection.Emit.OpCodes.Call;
    Codes[site].operand = Replacement;
    Codes.RemoveRange(site + 1, 9);
    return true;
  }

  // Unchanged vanilla configurations keep native lifecycle behavior.
  [HarmonyPatch(typeof(PeakHandler), nameof(PeakHandler.PrepareEndCutscene))]
  private static class PeakEndCutscenePatch
  {
    /// <summary>
    /// A missing match throws MissingMethodException, so patching fails loudly instead of leaving
    /// the native activation in place.
    /// </summary>
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> Instructions)
    {
      var codes = new List<CodeInstruction>(Instructions);
      // The delegate yields the MethodInfo of the private static method without a name lookup.
      var replacement = ((Action)ActivatePeakOwnerForEndCutscene).Method;
      if (!ReplaceNativeContainerActivation(codes,
            true,
            replacement))
        throw new MissingMethodException(
            "PeakHandler.PrepareEndCutscene's native container activation was not found.");
      return codes;
    }
  }

  [HarmonyPatch(typeof(MapHandler), nameof(MapHandler.ForceEnablePeak))]
  private static class ForceEnablePeakPatch
  {
    /// <summary>
    /// Returning false skips the native ForceEnablePeak when a layout is published; otherwise the
    /// native method runs unchanged.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix()
    {
      if (!Map.HasPublishedLayout) return true;
      ActivatePeakOwnerForEndCutscene();
      return false;
    }
  }
}
