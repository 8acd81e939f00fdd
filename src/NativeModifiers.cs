using System;
using UnityEngine;

namespace JALLETIX.Library
{
    // Opts a biome into host native modifiers. It must occur once on the biome
    // prefab root; a disabled component declares no modifiers. Toggles only.
    [DisallowMultipleComponent]
    [AddComponentMenu("JALLETIX/Effects/NativeModifiers")]
    public sealed class NativeModifiers : MonoBehaviour
    {
        public bool NightCold;
        public bool MesaHeatstroke;

        public static (bool NightCold, bool MesaHeatstroke) Capture(Transform Root)
        {
            if (!Root) throw new ArgumentNullException(nameof(Root));
            // Includes inactive children, so a copy on a disabled child is still rejected as
            // misplaced.
            var Instances = Root.GetComponentsInChildren<NativeModifiers>(true);
            if (Instances.Length == 0) return default;
            // The root must also carry CustomSegmentRuntime.
            if (Instances.Length != 1 || Instances[0].transform != Root ||
                !Root.GetComponent<CustomSegmentRuntime>())
                throw new ArgumentException(
                    "NativeModifiers must occur once on the biome prefab root.", nameof(Root));
            // A disabled component yields both toggles false, the same as having none.
            return Instances[0].enabled ? (Instances[0].NightCold, Instances[0].MesaHeatstroke)
                                      : default;
        }
    }
}
