// Stands in for Unity's Rect, RectInt and RectOffset (UnityEngine): only the members MimeLin calls.
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Rect : IEquatable<Rect>
    {
        private float _x;
        private float _y;
        private float _width;
        private float _height;

        public Rect(float x, float y, float width, float height)
        {
            _x = x;
            _y = y;
            _width = width;
            _height = height;
        }

        public float width => _width;
        public float height => _height;
        public float xMin => _x;
        public float xMax => _x + _width;
        public float yMin => _y;
        public float yMax => _y + _height;

        public static bool operator ==(Rect a, Rect b) => a.Equals(b);
        public static bool operator !=(Rect a, Rect b) => !a.Equals(b);

        public bool Equals(Rect other) =>
            _x.Equals(other._x) && _y.Equals(other._y) && _width.Equals(other._width) && _height.Equals(other._height);
        public override bool Equals(object other) => other is Rect rect && Equals(rect);
        public override int GetHashCode() =>
            _x.GetHashCode() ^ (_width.GetHashCode() << 2) ^ (_y.GetHashCode() >> 2) ^ (_height.GetHashCode() >> 1);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture,
            "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", _x, _y, _width, _height);
    }

    public struct RectInt
    {
        private int _x;
        private int _y;
        private int _width;
        private int _height;

        public RectInt(int xMin, int yMin, int width, int height)
        {
            _x = xMin;
            _y = yMin;
            _width = width;
            _height = height;
        }

        public int width => _width;
        public int height => _height;
        public int xMin => _x;
        public int xMax => _x + _width;
        public int yMin => _y;
        public int yMax => _y + _height;
    }

    public class RectOffset
    {
        /// <summary>
        /// The four offsets are discarded, while Unity's RectOffset keeps them as left, right, top
        /// and bottom.
        /// </summary>
        public RectOffset(int left, int right, int top, int bottom) { }
    }
}
