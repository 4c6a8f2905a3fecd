/*
 * Holds a rectangle as four integer edge coordinates: left, top, right, bottom.
 */
namespace AppLib
{
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
