// Stands in for the render pipeline hooks (UnityEngine.Rendering: GraphicsSettings, RenderPipelineAsset) and the
// Universal Render Pipeline (UnityEngine.Rendering.Universal): no pipeline is set, so the game takes its
// built-in path; a render request draws nothing.
namespace UnityEngine.Rendering
{
    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline => null;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale { get; set; } = 1f;
    }

    public static class UniversalRenderPipeline
    {
        public class SingleCameraRequest
        {
            public RenderTexture destination;
        }
    }
}
