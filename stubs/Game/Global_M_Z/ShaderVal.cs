// Stands in for the game's class ShaderVal; only the members the plug-in uses, written from how it uses them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

[Serializable]
public partial class ShaderVal
{
}
