// Stands in for the game's class Peak.StatusFieldGloom: the gloom's fog field, which hurts scouts standing in it.
using System;
using UnityEngine;

namespace Peak
{
    public partial class StatusFieldGloom : MonoBehaviour
    {
        public float radius = 50f;
        public float statusPerSecond = 0.01f;
    }
}
