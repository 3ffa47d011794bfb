// Stand-in for assorted Unity UnityEngine types (plain, no engine): Debug (prints to Console.Out),
// Sprite, Font, FontStyle, TextAnchor and an in-memory ComputeBuffer.
using System;

namespace UnityEngine {
    public static class Debug {
        public static void Log(object message) => Console.Out.WriteLine("[Info   : Unity Log] " + (message ?? "Null"));
        public static void LogWarning(object message) => Console.Out.WriteLine("[Warning: Unity Log] " + (message ?? "Null"));
        public static void LogException(Exception exception) => Console.Out.WriteLine("[Error  : Unity Log] " + exception);
    }

    public class Sprite : Object {
        public Vector4 border { get; set; }
    }

    public class Font : Object { }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    // Keeps the uploaded elements boxed in its own store instead of GPU memory.
    public class ComputeBuffer {
        readonly object[] store;
        public ComputeBuffer(int count, int stride) {
            if (count < 0 || stride <= 0) throw new ArgumentException("count must be >= 0 and stride > 0");
            store = new object[count];
        }
        public void SetData(Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count) =>
            Array.Copy(data, managedBufferStartIndex, store, computeBufferStartIndex, count);
    }
}
