/*
 * Component marking a segment connection point with a serialized kind and connector; its
 * registered flag is runtime-only, set by Freeze and cleared by Unfreeze.
 */
using UnityEngine;

namespace JALLETIX.Library;

[DisallowMultipleComponent]
public sealed class SegmentPort : MonoBehaviour
{
    [SerializeField] private SegmentPortKind kind;
    [SerializeField] private string connector = "";
    private bool registered;

    public SegmentPortKind Kind => kind;
    public string Connector => connector;
    internal bool Registered => registered;

    internal void Freeze()
    {
        registered = true;
    }

    internal void Unfreeze()
    {
        registered = false;
    }
}
