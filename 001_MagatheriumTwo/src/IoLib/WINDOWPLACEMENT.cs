/*
 * The Win32 WINDOWPLACEMENT structure (GetWindowPlacement / SetWindowPlacement) with its POINT and
 * RECT, laid out as Win32 declares them and serializable, so SettingData can keep the main
 * window's placement in the settings file.
 */
using System;
using System.Runtime.InteropServices;

namespace IoLib
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct WINDOWPLACEMENT
    {
        public int length;
        public int flags;
        public int showCmd;
        public POINT minPosition;
        public POINT maxPosition;
        public RECT normalPosition;
    }
}
