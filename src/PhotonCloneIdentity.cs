/*
 * Zeroes identity fields on PhotonViews: Reset clears all four on every view under a root,
 * including inactive ones; DetachLocalView clears only the view ID and marks the view removed from
 * the local list; IsBatchOrigin reports views with neither a scene nor an instantiation ID.
 */
using Photon.Pun;
using UnityEngine;

namespace JALLETIX.Library;

internal static class PhotonCloneIdentity
{
    internal static bool IsBatchOrigin(PhotonView View)
    {
        return View.sceneViewId == 0 && View.InstantiationId == 0;
    }

    internal static void Reset(GameObject Root)
    {
        foreach (PhotonView View in Root.GetComponentsInChildren<PhotonView>(true))
        {
            View.sceneViewId = 0;
            View.InstantiationId = 0;
            View.viewIdField = 0;
            View.removedFromLocalViewList = false;
        }
    }

    internal static void DetachLocalView(PhotonView View)
    {
        View.viewIdField = 0;
        View.removedFromLocalViewList = true;
    }
}
