/*
 * Spawner authoring that holds the content kind, entry list, zone size, count range and chance,
 * and hands itself to JalletixNativeSpawnerSelection.Capture when captured.
 */
namespace JALLETIX.Library;

using UnityEngine;

[AddComponentMenu("JALLETIX/Spawning/Content Spawner")]
[DisallowMultipleComponent]
public sealed class JalletixContentSpawnerAuthoring : JalletixNativeSpawnerAuthoring
{
    public JalletixContentKind Kind;
    public JalletixNativeSpawnEntry[] Content = System.Array.Empty<JalletixNativeSpawnEntry>();
    public Vector3 ZoneSize = new Vector3(10f, 10f, 10f);
    [Min(0f)]
    public int MinimumCount = 1;
    [Min(1f)]
    public int MaximumCount = 5;
    [Range(0f, 1f)]
    public float Chance = 1f;

    public override JalletixNativeSpawnerSelection Capture()
    {
        return JalletixNativeSpawnerSelection.Capture(this);
    }

    private void OnDrawGizmosSelected()
    {
        Matrix4x4 Previous = Gizmos.matrix;
        Gizmos.matrix = transform.localToWorldMatrix;
        // The box is drawn in local space and shifted down by half its height, so its top face
        // sits at the origin; with the default height of 10 it spans local y from -10 to 0.
        Gizmos.DrawWireCube(Vector3.down * ZoneSize.y * 0.5f, ZoneSize);
        Gizmos.matrix = Previous;
    }
}
