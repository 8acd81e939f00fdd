// Stands in for the game's class IgnoreRenderersActive: marks renderers that light and visibility passes leave alone.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class IgnoreRenderersActive : MonoBehaviour
{
}
