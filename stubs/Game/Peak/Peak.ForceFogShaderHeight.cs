// Stands in for the game's class Peak.ForceFogShaderHeight: holds the global fog height at its own level while the run is at its segment.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using Zorro.Core;

namespace Peak
{
    public partial class ForceFogShaderHeight : MonoBehaviour
    {
        public Segment segment = Segment.TheKiln;
        public float height;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            MapHandler handler = Singleton<MapHandler>.Instance;
            if (handler == null || handler.GetCurrentSegment() != segment)
                return;
            Shader.SetGlobalFloat("HeightFogHeight", transform.position.y + height);
        }
    }
}
