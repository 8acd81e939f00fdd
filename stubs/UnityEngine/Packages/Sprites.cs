// Stand-in for UnityEngine.Sprites: the transparent border of a sprite.
namespace UnityEngine.Sprites
{
    public static class DataUtility
    {
        /// <summary>
        /// The fully transparent border of the sprite's area of its texture, in pixels: left,
        /// bottom, right, top. A sprite with no readable texture, or nothing visible, has none.
        /// </summary>
        public static Vector4 GetPadding(Sprite sprite)
        {
            if (!sprite || !sprite.texture || !sprite.texture.isReadable)
                return Vector4.zero;
            Rect area = sprite.rect;
            int x0 = Mathf.RoundToInt(area.x), y0 = Mathf.RoundToInt(area.y);
            int width = Mathf.RoundToInt(area.width), height = Mathf.RoundToInt(area.height);
            if (width <= 0 || height <= 0)
                return Vector4.zero;
            Color[] pixels = sprite.texture.GetPixels(x0, y0, width, height);
            int minX = width, minY = height, maxX = -1, maxY = -1;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (pixels[y * width + x].a <= 0f)
                        continue;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            }
            if (maxX < 0)
                return Vector4.zero;
            return new Vector4(minX, minY, width - 1 - maxX, height - 1 - maxY);
        }
    }
}
