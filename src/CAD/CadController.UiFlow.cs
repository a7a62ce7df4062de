/*
 * Declares two private structs inside CadController: a point of two ints and a rectangle given by
 * its four edge coordinates.
 */
namespace PatrolSuite.CAD
{
    public sealed partial class CadController
    {
        private struct POINT
        {
            public int X;
            public int Y;
        }

        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
