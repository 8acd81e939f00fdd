// Stands in for the game's pworld.Scripts.Extensions.ExtQuaternion: quaternion helpers used by the rope visuals.
using UnityEngine;

namespace pworld.Scripts.Extensions
{
    public static class ExtQuaternion
    {
        // A rotation whose up axis is exactly `up` and whose forward axis is as close to `forward` as that allows.
        public static Quaternion LookRotationPrioUp(Vector3 forward, Vector3 up)
        {
            if (up.sqrMagnitude < 1e-12f) return Quaternion.LookRotation(forward);
            up = up.normalized;
            Vector3 right = Vector3.Cross(up, forward);
            if (right.sqrMagnitude < 1e-12f) right = Vector3.Cross(up, Mathf.Abs(up.z) < 0.9f ? Vector3.forward : Vector3.right);
            Vector3 flatForward = Vector3.Cross(right.normalized, up);
            return Quaternion.LookRotation(flatForward, up);
        }

        public static Vector3 GetUp(Quaternion rotation) => rotation * Vector3.up;
    }
}
