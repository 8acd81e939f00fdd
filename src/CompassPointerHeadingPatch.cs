/*
 * Rewrites CompassPointer.UpdateHeading so its only LookRotation call, whose result is assigned to
 * Transform.rotation, goes through a wrapper that keeps the needle's current rotation when the
 * forward vector is zero. The transpiler inserts ldarg.0 before the call so the pointer becomes
 * the wrapper's third argument.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace JALLETIX.Library;

[HarmonyPatch(typeof(CompassPointer), nameof(CompassPointer.UpdateHeading))]
internal static class CompassPointerHeadingPatch
{
    private static readonly MethodInfo NativeLookRotation = ((System.Func<Vector3, Vector3, Quaternion>)
        Quaternion.LookRotation).Method;
    private static readonly MethodInfo RotationSetter =
        AccessTools.PropertySetter(typeof(Transform), nameof(Transform.rotation)) ??
        throw new MissingMethodException(typeof(Transform).FullName, "rotation.set");

    /// <summary>
    /// A zero forward gives Quaternion.LookRotation no direction to face, so returning
    /// needle.rotation leaves the needle where it is.
    /// </summary>
    private static Quaternion LookRotation(Vector3 Forward, Vector3 Up, CompassPointer Pointer)
    {
        return Forward == Vector3.zero ? Pointer.needle.rotation : Quaternion.LookRotation(Forward, Up);
    }

    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> Instructions)
    {
        var Code = new List<CodeInstruction>(Instructions);
        var Replacement = ((System.Func<Vector3, Vector3, CompassPointer, Quaternion>)LookRotation).Method;
        var InvocationIndex = -1;
        CodeInstruction Load;

        // The Index + 1 bound lets the setter check look one instruction ahead. The loop keeps
        // scanning so that a second match is rejected.
        for (var Index = 0; Index + 1 < Code.Count; Index++)
        {
            if (!Code[Index].Calls(NativeLookRotation)) continue;
            if (InvocationIndex >= 0)
                throw new AmbiguousMatchException("CompassPointer.UpdateHeading's look rotation was ambiguous.");
            if (!Code[Index + 1].Calls(RotationSetter))
                throw new MissingMethodException("CompassPointer.UpdateHeading's look rotation assignment was not found.");
            InvocationIndex = Index;
        }
        if (InvocationIndex < 0)
            throw new MissingMethodException("CompassPointer.UpdateHeading's look rotation was not found.");

        // Labels and exception blocks move onto the inserted ldarg.0, so any branch that jumped to
        // the call now loads the pointer first.
        Load = new CodeInstruction(OpCodes.Ldarg_0);
        Load.labels.AddRange(Code[InvocationIndex].labels);
        Code[InvocationIndex].labels.Clear();
        Load.blocks.AddRange(Code[InvocationIndex].blocks);
        Code[InvocationIndex].blocks.Clear();
        Code.Insert(InvocationIndex, Load);
        Code[InvocationIndex + 1].opcode = OpCodes.Call;
        Code[InvocationIndex + 1].operand = Replacement;

        return Code;
    }
}
