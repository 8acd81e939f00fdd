/*
 * Makes Photon's ViewID allocator treat an ID as taken when the current run has retired it, as
 * well as when a live view holds it. A Harmony transpiler swaps each photonViewList ContainsKey
 * call in AllocateViewID for ViewIdUnavailable, which takes the same dictionary and ID from the
 * stack. The reflected field and methods are resolved when the type initialises, and a missing
 * member throws then.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;

namespace JALLETIX.Library;

[HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.AllocateViewID), new[] { typeof(int) })]
internal static class RetiredViewIdAllocationPatch {
    private static readonly FieldInfo PhotonViews = AccessTools.DeclaredField(typeof(PhotonNetwork), "photonViewList")
        ?? throw new MissingFieldException(typeof(PhotonNetwork).FullName, "photonViewList");
    private static readonly MethodInfo ContainsView = AccessTools.DeclaredMethod(
        typeof(NonAllocDictionary<int, PhotonView>), nameof(NonAllocDictionary<int, PhotonView>.ContainsKey), new[] { typeof(int) })
        ?? throw new MissingMethodException(PhotonViews.FieldType.FullName, nameof(NonAllocDictionary<int, PhotonView>.ContainsKey) + "(Int32)");
    private static readonly MethodInfo IsUnavailable = AccessTools.DeclaredMethod(
        typeof(RetiredViewIdAllocationPatch), nameof(ViewIdUnavailable), new[] { typeof(NonAllocDictionary<int, PhotonView>), typeof(int) })
        ?? throw new MissingMethodException(typeof(RetiredViewIdAllocationPatch).FullName, nameof(ViewIdUnavailable));

    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> Instructions) {
        List<CodeInstruction> Code = new(Instructions);
        int Replaced = 0;
        // The pattern is a load of photonViewList two instructions before the ContainsKey call.
        // Starting at 2 keeps I - 2 in range.
        for (int I = 2; I < Code.Count; I++) {
            if (!Code[I - 2].LoadsField(PhotonViews) || !Code[I].Calls(ContainsView)) continue;
            // A static call with (dictionary, id) parameters consumes the same two stack values
            // that the instance ContainsKey call did. The boolean result is left where the
            // original branch expects it.
            Code[I].opcode = OpCodes.Call;
            Code[I].operand = IsUnavailable;
            Replaced++;
        }
        // Patching fails loudly unless exactly two such checks were found. This keeps a changed
        // allocator from being half-patched.
        if (Replaced != 2) throw new InvalidOperationException($"Photon ViewID allocator contained {Replaced} supported availability branches instead of 2.");
        return Code;
    }

    // With no current run, the null-conditional yields null, and "== true" turns that into false.
    private static bool ViewIdUnavailable(NonAllocDictionary<int, PhotonView> Views, int Id)
        => Views.ContainsKey(Id) || Map.CurrentRun?.Retirement.RetiredViewIds.Contains(Id) == true;
}
