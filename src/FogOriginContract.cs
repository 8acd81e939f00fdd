/*
 * Decides whether a FogSphereOrigin matches the fog-wall template shape by checking its component
 * state and the named markers in its hierarchy.
 */
using UnityEngine;

namespace JALLETIX.Library
{
    internal static class FogOriginContract
    {
        internal static bool IsNativeTemplate(FogSphereOrigin Candidate, bool DisablesFog)
        {
            if (!Candidate || !Candidate.enabled
                || !Candidate.gameObject.activeSelf
                || Candidate.disableFog != DisablesFog
                || Candidate.gameObject.GetComponents<FogSphereOrigin>().Length != 1)
                return false;
            // The search includes inactive children and the candidate's own transform. Exactly one
            // Fogwall_Next and one Fogwall_Prev are required, and a second of either fails at
            // once.
            var hasNext = false;
            var hasPrevious = false;
            foreach (Transform child in Candidate.GetComponentsInChildren<Transform>(includeInactive: true))
            {
                if (child.name == "Fogwall_Next")
                {
                    if (hasNext)
                        return false;
                    hasNext = true;
                }
                else if (child.name == "Fogwall_Prev")
                {
                    if (hasPrevious)
                        return false;
                    hasPrevious = true;
                }
            }
            return hasNext && hasPrevious;
        }
    }
}
