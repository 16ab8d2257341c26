// Stands in for Unity Transport (Unity.Networking.Transport): the bits of Unity.Collections and Unity.Jobs that UnityNetworkTransport calls (NativeArray, JobHandle).
using System;

namespace Unity.Collections
{
    public enum Allocator
    {
        Persistent = 4,
    }

    public enum NativeArrayOptions
    {
        UninitializedMemory = 0,
    }

    /// <summary>A managed array, or a window on one (<see cref="GetSubArray"/> shares the storage).</summary>
    public struct NativeArray<T> : IDisposable where T : struct
    {
        internal T[] Array;
        internal int Offset;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options)
        {
            Array = new T[length];
            Offset = 0;
            Length = length;
        }

        public int Length { get; private set; }

        public bool IsCreated => Array != null;

        public NativeArray<T> GetSubArray(int start, int length)
        {
            if (start < 0 || length < 0 || start + length > Length)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }
            return new NativeArray<T> { Array = Array, Offset = Offset + start, Length = length };
        }

        public static void Copy(T[] src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
        {
            System.Array.Copy(src, srcIndex, dst.Array, dst.Offset + dstIndex, length);
        }

        public static void Copy(NativeArray<T> src, int srcIndex, T[] dst, int dstIndex, int length)
        {
            System.Array.Copy(src.Array, src.Offset + srcIndex, dst, dstIndex, length);
        }

        public void Dispose()
        {
            Array = null;
            Length = 0;
        }
    }
}

namespace Unity.Jobs
{
    /// <summary>Nothing runs in the background here: the work is done when the handle is returned.</summary>
    public struct JobHandle
    {
        public void Complete()
        {
        }
    }
}
