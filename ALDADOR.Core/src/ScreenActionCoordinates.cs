using System;

namespace ALDADOR.Core;

public static class ScreenActionCoordinates
{
    /// <summary>
    /// Convert an absolute coordinate inside a monitor or virtual-desktop
    /// rectangle to Microsoft's normalized absolute pointer range
    /// [0, 65535].
    /// </summary>
    public static int Normalize(int coordinate, int origin, int length)
    {
        long value = (long)coordinate - origin;
        if (length <= 0 || value < 0 || value >= length)
            throw new ArgumentOutOfRangeException(nameof(coordinate));

        // This maps the pixel centre, e.g. value 0 and length 1920 give 17, and the last pixel
        // gives 65518.
        return (int)((value * 2 + 1) * 65536L / (2L * length));
    }
}
