// Stands in for Unity's Vector4 (UnityEngine): only the members MimeLin calls.
namespace UnityEngine
{
    public struct Vector4
    {
        public Vector4(float x, float y, float z, float w) { }

        public static Vector4 zero => new Vector4(0f, 0f, 0f, 0f);
    }
}
