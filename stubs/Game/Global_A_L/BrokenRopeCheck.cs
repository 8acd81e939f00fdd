// Stands in for the game's class BrokenRopeCheck: marks a rope fixture whose rope can be found broken.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class BrokenRopeCheck : MonoBehaviour
{
}
