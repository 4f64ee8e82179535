/*
 * Declares a P/Invoke to user32's SystemParametersInfo and the RECT layout that the work-area
 * action fills.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace RalbeTra
{
    public static class Win32
    {
        public const uint SPI_GETWORKAREA = 48;

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref RECT pvParam, uint fWinIni);

        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
