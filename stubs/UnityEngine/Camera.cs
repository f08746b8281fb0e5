// Stand-in for UnityEngine.Camera: a camera's settings; Camera.main is whatever the host sets.
namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        /// <summary>The game's main camera, set by the host (null until then).</summary>
        public static Camera main { get; set; }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public bool orthographic { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;

        /// <summary>
        /// These four calls do nothing, whereas in Unity they make the aspect and matrices follow
        /// the screen and camera settings again.
        /// </summary>
        public void ResetAspect()
        {
        }

        public void ResetCullingMatrix()
        {
        }

        public void ResetProjectionMatrix()
        {
        }

        public void ResetWorldToCameraMatrix()
        {
        }
    }
}
