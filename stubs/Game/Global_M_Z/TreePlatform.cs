// Stands in for the game's class TreePlatform: a platform in a tree, linked to the platforms vines connect it to.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class TreePlatform : MonoBehaviour
{
    public List<TreePlatform> connectedPlatforms = new List<TreePlatform>();
}
