// Stand-in for the universal render pipeline (UnityEngine.Rendering.Universal): the renderer with
// its pass queue, render passes and their events, the per-camera rendering data and frame data,
// and the additional light data component.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering.Universal
{
    public enum RenderPassEvent
    {
        BeforeRendering = 0,
        BeforeRenderingShadows = 50,
        AfterRenderingShadows = 100,
        BeforeRenderingPrePasses = 150,
        AfterRenderingPrePasses = 200,
        BeforeRenderingOpaques = 250,
        AfterRenderingOpaques = 300,
        BeforeRenderingSkybox = 350,
        AfterRenderingSkybox = 400,
        BeforeRenderingTransparents = 450,
        AfterRenderingTransparents = 500,
        BeforeRenderingPostProcessing = 550,
        AfterRenderingPostProcessing = 600,
        AfterRendering = 1000
    }

    [Flags]
    public enum ScriptableRenderPassInput
    {
        None = 0,
        Depth = 1,
        Normal = 2,
        Color = 4,
        Motion = 8
    }

    public struct CameraData
    {
        public Camera camera;
    }

    /// <summary>What one camera's rendering works from.</summary>
    public struct RenderingData
    {
        public CameraData cameraData;
    }

    public abstract class ScriptableRenderPass
    {
        public RenderPassEvent renderPassEvent { get; set; }

        public bool requiresIntermediateTexture { get; set; }

        internal ScriptableRenderPassInput m_Input;

        public void ConfigureInput(ScriptableRenderPassInput passInput)
        {
            m_Input = passInput;
        }

        public virtual void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
        {
        }
    }

    /// <summary>Renders one camera with its own passes and any enqueued for it.</summary>
    public class ScriptableRenderer
    {
        internal readonly List<ScriptableRenderPass> m_OwnPasses = new List<ScriptableRenderPass>();
        internal readonly List<ScriptableRenderPass> m_ActiveRenderPassQueue = new List<ScriptableRenderPass>();

        public void EnqueuePass(ScriptableRenderPass pass)
        {
            if (pass != null)
                m_ActiveRenderPassQueue.Add(pass);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void AddRenderPasses(ref RenderingData renderingData)
        {
            foreach (ScriptableRenderPass pass in m_OwnPasses)
                EnqueuePass(pass);
        }

    }

    public class UniversalCameraData : ContextItem
    {
        public Camera camera;

        public RenderTextureDescriptor cameraTargetDescriptor;

        internal Matrix4x4 m_ViewMatrix = Matrix4x4.identity;
        internal Matrix4x4 m_ProjectionMatrix = Matrix4x4.identity;

        /// <summary>
        /// The view index is ignored, and both matrices stay identity unless they are set through
        /// the internal fields. URP returns the camera's matrices, per view in XR.
        /// </summary>
        public Matrix4x4 GetViewMatrix(int viewIndex = 0) => m_ViewMatrix;

        public Matrix4x4 GetProjectionMatrix(int viewIndex = 0) => m_ProjectionMatrix;
    }

    public class UniversalResourceData : ContextItem
    {
        public bool isActiveTargetBackBuffer { get; set; }

        public TextureHandle activeColorTexture => cameraColor;

        public TextureHandle cameraColor { get; set; }

        public TextureHandle cameraDepthTexture { get; set; }
    }

    /// <summary>The pipeline's extra settings kept beside a Light.</summary>
    public class UniversalAdditionalLightData : MonoBehaviour
    {
    }
}
