// Stands in for Unity's Matrix4x4 (UnityEngine): only the members MimeLin calls. What they make is handed to
// command buffers that draw nothing, so it holds no values.
namespace UnityEngine
{
    public struct Matrix4x4
    {
        public static Matrix4x4 identity => new Matrix4x4();

        public static Matrix4x4 Ortho(float left, float right, float bottom, float top, float zNear, float zFar) => new Matrix4x4();
    }
}
