// Stands in for the game's class PeakHandler: the summit's end sequence, with its cutscene branches, the scoutmaster and the flare box.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

using Zorro.Core;

public partial class PeakHandler : Singleton<PeakHandler>
{
    public GameObject endCutscene;
    public GameObject endCutsceneFinal;
    public GameObject endCutsceneFinalSpecialDay;
    public GameObject normalSpecialDay;
    public GameObject peakSequence;
    public GameObject scoutmaster;
    public GameObject flareBox;
    public bool isSpecialDay;

    // Shows the peak again (its segment parent's container) and the cutscene branch that fits the day.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrepareEndCutscene()
    {
        Singleton<MapHandler>.Instance.segments[3].segmentParent.transform.parent.gameObject.SetActive(true);
        bool final = Ascents.shouldSpawnFlare == false;
        if (endCutscene != null)
            endCutscene.SetActive(!final);
        if (endCutsceneFinal != null)
            endCutsceneFinal.SetActive(final && !isSpecialDay);
        if (endCutsceneFinalSpecialDay != null)
            endCutsceneFinalSpecialDay.SetActive(final && isSpecialDay);
        if (normalSpecialDay != null)
            normalSpecialDay.SetActive(!isSpecialDay);
    }
}
