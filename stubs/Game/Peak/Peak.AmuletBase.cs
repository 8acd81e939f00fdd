// Stands in for the game's class Peak.AmuletBase: an amulet item, identified by which of the four it is.
using System;
using UnityEngine;

namespace Peak
{
    public partial class AmuletBase : MonoBehaviour
    {
        public int amuletIndex;
    }
}
