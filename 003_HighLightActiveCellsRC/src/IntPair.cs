/*
 * A mutable pair of ints, laid out sequentially so X comes before Y when marshalled.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal sealed class IntPair
{
    public int X;
    public int Y;

    public IntPair(int x, int y)
    {
        this.X = x;
        this.Y = y;
    }
}
