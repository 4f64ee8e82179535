/*
 * Declares the user32 SystemParametersInfo call and the RECT layout it fills when called with
 * SPI_GETWORKAREA to read the screen work area.
 */
using System.Runtime.InteropServices;

namespace RalbeTra
{
    public static class Win32
    {
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref RECT pvParam, uint fWinIni);

        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        public const uint SPI_GETWORKAREA = 48;
    }
}
