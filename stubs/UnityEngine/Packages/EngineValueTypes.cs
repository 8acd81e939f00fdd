// Stand-in for three UnityEngine types only the package stand-ins carry: RectOffset (padding on
// four sides) and TextAnchor (where children align) for the UI layout groups, and
// RenderTextureDescriptor (a render target's size and format) for the render pipeline's camera data.
using System;

namespace UnityEngine
{
    [Serializable]
    public class RectOffset
    {
        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; set; }
        public int height { get; set; }
    }
}
