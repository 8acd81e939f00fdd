// Stands in for the game's class Peak.GloomSafeZone: the area around a gloom campfire where the gloom fog does not reach.
using System;
using UnityEngine;

namespace Peak
{
    public partial class GloomSafeZone : MonoBehaviour
    {
        public float radius = 15f;

        public bool Contains(Vector3 position)
        {
            return Vector3.Distance(position, transform.position) <= radius;
        }
    }
}
