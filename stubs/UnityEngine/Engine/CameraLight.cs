// Stand-in for Unity's Camera, Light (with its baking output) and Flare: settings held as data; the camera's
// projection is worked out from its field of view, aspect and clip planes.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }
    public enum LightmapBakeType { Realtime = 4, Baked = 2, Mixed = 1 }
    public enum MixedLightingMode { IndirectOnly = 0, Shadowmask = 2, Subtractive = 1 }

    public struct LightBakingOutput
    {
        public int probeOcclusionLightIndex;
        public int occlusionMaskChannel;
        public LightmapBakeType lightmapBakeType;
        public MixedLightingMode mixedLightingMode;
        public bool isBaked;
    }

    public sealed class Flare : Object
    {
        [Serializable]
        public class FlareElement
        {
            public int imageIndex;
            public float position;
            public float size;
            public Color color;
            public bool useLightColor;
            public bool rotate;
            public bool zoom;
            public bool fade;
        }
        public Texture texture { get; set; }
        public int textureLayout { get; set; }
        public bool useFog { get; set; } = true;
        public FlareElement[] elements { get; set; } = Array.Empty<FlareElement>();
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
        public float intensity { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public LightShadowResolution shadowResolution { get; set; } = LightShadowResolution.FromQualitySettings;
        public int shadowCustomResolution { get; set; } = -1;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public float shadowNearPlane { get; set; } = 0.2f;
        public int cullingMask { get; set; } = -1;
        public int renderingLayerMask { get; set; } = 1;
        public LightRenderMode renderMode { get; set; }
        public Flare flare { get; set; }
        public Texture cookie { get; set; }
        public Vector2 cookieSize2D { get; set; } = new Vector2(10f, 10f);
        public LightBakingOutput bakingOutput { get; set; } = new LightBakingOutput
        {
            lightmapBakeType = LightmapBakeType.Realtime,
            probeOcclusionLightIndex = -1,
            occlusionMaskChannel = -1,
        };
    }

    public class Camera : Behaviour
    {

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        /// <summary>
        /// pixelWidth and pixelHeight are settable with fixed defaults in this stub, unlike Unity,
        /// where they are read-only and follow the screen or target texture.
        /// </summary>
        public int pixelWidth { get; set; } = 1920;
        public int pixelHeight { get; set; } = 1080;
        /// <summary>
        /// aspect is always derived from the pixel size here and cannot be set, unlike Unity, where
        /// it can be assigned and holds until ResetAspect.
        /// </summary>
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

        // The enabled camera tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (var camera in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (camera.isActiveAndEnabled && camera.CompareTag("MainCamera")) return camera;
                return null;
            }
        }

        /// <summary>
        /// Read-only in this stub, unlike Unity, where the projection can be assigned and then
        /// stays fixed until ResetProjectionMatrix.
        /// </summary>
        public Matrix4x4 projectionMatrix
        {
            get
            {
                var m = new Matrix4x4();
                float near = nearClipPlane, far = farClipPlane;
                if (orthographic)
                {
                    float halfHeight = orthographicSize, halfWidth = orthographicSize * aspect;
                    m.m00 = 1f / halfWidth; m.m11 = 1f / halfHeight;
                    m.m22 = -2f / (far - near); m.m23 = -(far + near) / (far - near); m.m33 = 1f;
                }
                else
                {
                    float focal = 1f / (float)Math.Tan(fieldOfView * Math.PI / 360.0);
                    m.m00 = focal / aspect; m.m11 = focal;
                    m.m22 = -(far + near) / (far - near); m.m23 = -2f * far * near / (far - near); m.m32 = -1f;
                }
                return m;
            }
        }
    }
}
