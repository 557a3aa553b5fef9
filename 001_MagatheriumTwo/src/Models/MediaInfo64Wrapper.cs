/*
 * The 64-bit twin of MediaInfo32Wrapper: one session of the MediaInfo library under its standard
 * DLL name, MediaInfo.dll, used by MediaInfoData in a 64-bit process, with the members of
 * IMediaInfoWrapper. The handle from MediaInfo_New lives until Dispose. On Windows strings pass as
 * UTF-16 through the plain entry points; elsewhere the MediaInfoA_ entry points are used.
 */
using System;
using System.Runtime.InteropServices;
using EvlaNix;

namespace MagatheriumTwo.Models
{
    internal class MediaInfo64Wrapper : IMediaInfoWrapper, System.IDisposable
    {
        private bool disposedValue;
        private nint Handle;
        private bool MustUseAnsi;

        public MediaInfo64Wrapper()
        {
            // MediaInfo.dll is loaded on this first call; a missing library throws here.
            this.Handle = NativeMethods.MediaInfo_New();
            this.MustUseAnsi = System.Environment.OSVersion.ToString().IndexOf("Windows") == -1;
        }

        ~MediaInfo64Wrapper()
        {
            this.Dispose(false);
        }

        public void Close()
        {
            NativeMethods.MediaInfo_Close(this.Handle);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        public string Get(StreamKind StreamKind, int StreamNumber, int Parameter, InfoKind KindOfInfo)
        {
            if (!this.MustUseAnsi)
            {
                return Marshal.PtrToStringUni(NativeMethods.MediaInfo_GetI(this.Handle, (System.IntPtr)((int)StreamKind), (System.IntPtr)StreamNumber, (System.IntPtr)Parameter, (System.IntPtr)((int)KindOfInfo)));
            }
            return Marshal.PtrToStringAnsi(NativeMethods.MediaInfoA_GetI(this.Handle, (System.IntPtr)((int)StreamKind), (System.IntPtr)StreamNumber, (System.IntPtr)Parameter, (System.IntPtr)((int)KindOfInfo)));
        }

        public int Open(string FileName)
        {
            if (!this.MustUseAnsi)
            {
                return (int)NativeMethods.MediaInfo_Open(this.Handle, FileName);
            }
            nint fileNamePtr = Marshal.StringToHGlobalAnsi(FileName);
            int result = (int)NativeMethods.MediaInfoA_Open(this.Handle, fileNamePtr);
            Marshal.FreeHGlobal(fileNamePtr);
            return result;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                NativeMethods.MediaInfo_Delete(this.Handle);
                this.disposedValue = true;
            }
        }

        /// <summary>
        /// P/Invoke declarations for MediaInfo.dll (pointer-sized arguments, as the library declares them).
        /// </summary>
        private static class NativeMethods
        {
            const string Dll = "MediaInfo.dll";

            [DllImport(Dll)]
            internal static extern void MediaInfo_Close(nint Handle);

            [DllImport(Dll)]
            internal static extern void MediaInfo_Delete(nint Handle);

            [DllImport(Dll)]
            internal static extern nint MediaInfo_GetI(nint Handle, nint StreamKind, nint StreamNumber, nint Parameter, nint KindOfInfo);

            [DllImport(Dll)]
            internal static extern nint MediaInfo_New();

            [DllImport(Dll)]
            internal static extern nint MediaInfo_Open(nint Handle, [MarshalAs(UnmanagedType.LPWStr)] string FileName);

            [DllImport(Dll)]
            internal static extern nint MediaInfoA_GetI(nint Handle, nint StreamKind, nint StreamNumber, nint Parameter, nint KindOfInfo);

            [DllImport(Dll)]
            internal static extern nint MediaInfoA_Open(nint Handle, nint FileName);
        }
    }
}
