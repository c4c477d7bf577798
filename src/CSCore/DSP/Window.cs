using System.Linq.Expressions;
using CSCore.Utils;

namespace CSCore.DSP
{
    /// <summary>
    /// Represents a delegate to a window function.
    /// </summary>
    /// <param name="index">Sample index.</param>
    /// <param name="width">Width of the window function (full buffer length).</param>
    /// <returns>Returns the multiplier of the sample.</returns>
    public delegate float WindowFunction(int index, int width);
}
