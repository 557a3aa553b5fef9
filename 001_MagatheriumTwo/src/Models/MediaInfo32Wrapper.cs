/*
 * Wraps one session of the 32-bit MediaInfo32.dll behind IMediaInfoWrapper, holding the handle
 * from MediaInfo_New until Dispose deletes it. Each public method forwards to a P/Invoke entry
 * point in NativeMethods, widening enum and int arguments to native ints and copying the returned
 * character pointer into a managed string. On Windows, strings pass as UTF-16 through the plain
 * entry points. Elsewhere the MediaInfoA_ entry points are used, with strings the wrapper copies
 * into unmanaged ANSI buffers and frees after each call. A file is analysed by calling Open and
 * then reading values with Get or Inform.
 */
using System;
using System.Runtime.InteropServices;
using EvlaNix;

namespace MagatheriumTwo.Models
{
    internal class MediaInfo32Wrapper : IMediaInfoWrapper, System.IDisposable
    {
        private bool disposedValue;
        /// <summary>
        /// Native session handle from MediaInfo_New; every call passes it, and only Dispose deletes
        /// it, so Close followed by Open reuses the same session.
        /// </summary>
        private nint Handle;
        /// <summary>
        /// Set once in the constructor; it selects the ANSI entry points for every call that
        /// carries a string.
        /// </summary>
        private bool MustUseAnsi;
        public MediaInfo32Wrapper()
        {
            // P/Invoke loads MediaInfo32.dll on this first call, so a library that is missing or
            // has the wrong bitness throws here, out of the constructor.
            this.Handle = MediaInfo32Wrapper.NativeMethods.MediaInfo_New();
            // Any OS version text without "Windows" switches to ANSI marshalling; on Windows the
            // text contains it, so UTF-16 is used.
            if (System.Environment.OSVersion.ToString().IndexOf("Windows") == -1)
            {
                this.MustUseAnsi = true;
                return;
            }
            this.MustUseAnsi = false;
        }

        ~MediaInfo32Wrapper()
        {
            // Deletes the native session when Dispose was never called.
            this.Dispose(false);
        }

        public void Close()
        {
            MediaInfo32Wrapper.NativeMethods.MediaInfo_Close(this.Handle);
        }

        public int Count_Get(StreamKind StreamKind, int StreamNumber)
        {
            // The enum and the stream number are widened to native ints to match the native
            // signature; the native count is narrowed back to int.
            return (int)MediaInfo32Wrapper.NativeMethods.MediaInfo_Count_Get(this.Handle, (System.IntPtr)((int)StreamKind), (System.IntPtr)StreamNumber);
        }

        public int Count_Get(StreamKind StreamKind)
        {
            // A stream number of -1 asks for the count of the whole stream kind rather than of one
            // stream.
            return this.Count_Get(StreamKind, -1);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Looks a parameter up by name. In ANSI mode the name is copied into an unmanaged buffer
        /// for the call and freed once the result has been copied into a managed string; in UTF-16
        /// mode the runtime marshals the string directly, as the LPWStr attribute declares.
        /// </summary>
        public string Get(StreamKind StreamKind, int StreamNumber, string Parameter, InfoKind KindOfInfo, InfoKind KindOfSearch)
        {
            if (!this.MustUseAnsi)
            {
                return Marshal.PtrToStringUni(MediaInfo32Wrapper.NativeMethods.MediaInfo_Get(this.Handle, (System.IntPtr)((int)StreamKind), (System.IntPtr)StreamNumber, Parameter, (System.IntPtr)((int)KindOfInfo), (System.IntPtr)((int)KindOfSearch)));
            }
            nint parameterPtr = Marshal.StringToHGlobalAnsi(Parameter);
            string value = Marshal.PtrToStringAnsi(MediaInfo32Wrapper.NativeMethods.MediaInfoA_Get(this.Handle, (System.IntPtr)((int)StreamKind), (System.IntPtr)StreamNumber, parameterPtr, (System.IntPtr)((int)KindOfInfo), (System.IntPtr)((int)KindOfSearch)));
            Marshal.FreeHGlobal(parameterPtr);
            return value;
        }

        /// <summary>
        /// Looks a parameter up by index instead of by name; MediaInfoData builds its name tables
        /// with this overload and reads every value through it.
        /// </summary>
        public string Get(StreamKind StreamKind, int StreamNumber, int Parameter, InfoKind KindOfInfo)
        {
            if (!this.MustUseAnsi)
            {
                return Marshal.PtrToStringUni(MediaInfo32Wrapper.NativeMethods.MediaInfo_GetI(this.Handle, (System.IntPtr)((int)StreamKind), (System.IntPtr)StreamNumber, (System.IntPtr)Parameter, (System.IntPtr)((int)KindOfInfo)));
            }
            return Marshal.PtrToStringAnsi(MediaInfo32Wrapper.NativeMethods.MediaInfoA_GetI(this.Handle, (System.IntPtr)((int)StreamKind), (System.IntPtr)StreamNumber, (System.IntPtr)Parameter, (System.IntPtr)((int)KindOfInfo)));
        }

        public string Get(StreamKind StreamKind, int StreamNumber, string Parameter, InfoKind KindOfInfo)
        {
            return this.Get(StreamKind, StreamNumber, Parameter, KindOfInfo, InfoKind.Name);
        }

        /// <summary>
        /// With no kinds given, the value comes back as text and the parameter is matched by name.
        /// </summary>
        public string Get(StreamKind StreamKind, int StreamNumber, string Parameter)
        {
            return this.Get(StreamKind, StreamNumber, Parameter, InfoKind.Text, InfoKind.Name);
        }

        public string Get(StreamKind StreamKind, int StreamNumber, int Parameter)
        {
            return this.Get(StreamKind, StreamNumber, Parameter, InfoKind.Text);
        }

        public string Inform()
        {
            if (!this.MustUseAnsi)
            {
                // Passes 0 for the reserved argument and returns the report for the open file as
                // one string.
                return Marshal.PtrToStringUni(MediaInfo32Wrapper.NativeMethods.MediaInfo_Inform(this.Handle, (System.IntPtr)0));
            }
            return Marshal.PtrToStringAnsi(MediaInfo32Wrapper.NativeMethods.MediaInfoA_Inform(this.Handle, (System.IntPtr)0));
        }

        /// <summary>
        /// Returns the native result narrowed to int; MediaInfoData ignores it and goes by the
        /// values later Get calls return.
        /// </summary>
        public int Open(string FileName)
        {
            if (!this.MustUseAnsi)
            {
                return (int)MediaInfo32Wrapper.NativeMethods.MediaInfo_Open(this.Handle, FileName);
            }
            nint fileNamePtr = Marshal.StringToHGlobalAnsi(FileName);
            int result = (int)MediaInfo32Wrapper.NativeMethods.MediaInfoA_Open(this.Handle, fileNamePtr);
            Marshal.FreeHGlobal(fileNamePtr);
            return result;
        }

        /// <summary>
        /// The buffer calls feed a file from memory instead of a path. Open_Buffer_Init takes the
        /// size and offset, Open_Buffer_Continue is called for each chunk with its pointer and
        /// length, Open_Buffer_Continue_GoTo_Get is consulted between chunks, and
        /// Open_Buffer_Finalize ends the run. They always use the plain entry points, whatever
        /// MustUseAnsi says.
        /// </summary>
        public int Open_Buffer_Continue(nint Buffer, nint Buffer_Size)
        {
            return (int)MediaInfo32Wrapper.NativeMethods.MediaInfo_Open_Buffer_Continue(this.Handle, Buffer, Buffer_Size);
        }

        public long Open_Buffer_Continue_GoTo_Get()
        {
            return MediaInfo32Wrapper.NativeMethods.MediaInfo_Open_Buffer_Continue_GoTo_Get(this.Handle);
        }

        public int Open_Buffer_Finalize()
        {
            return (int)MediaInfo32Wrapper.NativeMethods.MediaInfo_Open_Buffer_Finalize(this.Handle);
        }

        public int Open_Buffer_Init(long File_Size, long File_Offset)
        {
            return (int)MediaInfo32Wrapper.NativeMethods.MediaInfo_Open_Buffer_Init(this.Handle, File_Size, File_Offset);
        }

        /// <summary>
        /// Sets or queries a library option; in ANSI mode each of the two strings gets its own
        /// unmanaged buffer, and both are freed after the result is copied.
        /// </summary>
        public string Option(string Option, string Value)
        {
            if (!this.MustUseAnsi)
            {
                return Marshal.PtrToStringUni(MediaInfo32Wrapper.NativeMethods.MediaInfo_Option(this.Handle, Option, Value));
            }
            nint optionPtr = Marshal.StringToHGlobalAnsi(Option);
            nint valuePtr = Marshal.StringToHGlobalAnsi(Value);
            string result = Marshal.PtrToStringAnsi(MediaInfo32Wrapper.NativeMethods.MediaInfoA_Option(this.Handle, optionPtr, valuePtr));
            Marshal.FreeHGlobal(optionPtr);
            Marshal.FreeHGlobal(valuePtr);
            return result;
        }

        public string Option(string Option_)
        {
            // When only the option name is given, an empty value is passed.
            return this.Option(Option_, "");
        }

        public int State_Get()
        {
            return (int)MediaInfo32Wrapper.NativeMethods.MediaInfo_State_Get(this.Handle);
        }
        /// <summary>
        /// Deletes the native session once; disposedValue blocks a second delete, and
        /// GC.SuppressFinalize in Dispose keeps the finalizer from running afterwards.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                MediaInfo32Wrapper.NativeMethods.MediaInfo_Delete(this.Handle);
                this.disposedValue = true;
            }
        }
        /// <summary>
        /// P/Invoke declarations for MediaInfo32.dll. The plain entry points take UTF-16 strings
        /// marshalled by the runtime through LPWStr, while the MediaInfoA_ entry points take raw
        /// pointers to ANSI buffers that the caller allocates and frees. Every returned string is a
        /// native pointer, which the wrapper copies with PtrToStringUni or PtrToStringAnsi.
        /// </summary>
        private static class NativeMethods
        {
            [DllImport("MediaInfo32.dll", EntryPoint = "MediaInfo_Close")]
            internal static extern void MediaInfo_Close(nint Handle);

            [DllImport("MediaInfo32.dll", EntryPoint = "MediaInfo_Count_Get")]
            internal static extern nint MediaInfo_Count_Get(nint Handle, nint StreamKind, nint StreamNumber);

            [DllImport("MediaInfo32.dll", EntryPoint = "MediaInfo_Delete")]
            internal static extern void MediaInfo_Delete(nint Handle);

            /// <summary>
            /// Stream kind, stream number and both info kinds are declared nint, so they are
            /// pointer-sized in the call.
            /// </summary>
            [DllImport("MediaInfo32.dll", EntryPoint = "MediaInfo_Get")]
            internal static extern nint MediaInfo_Get(nint Handle, nint StreamKind, nint StreamNumber, [MarshalAs(UnmanagedType.LPWStr)] string Parameter, nint KindOfInfo, nint KindOfSearch);

            [DllImport("MediaInfo32.dll", EntryPoint = "MediaInfo_GetI")]
            internal static extern nint MediaInfo_GetI(nint Handle, nint StreamKind, nint StreamNumber, nint Parameter, nint KindOfInfo);

            [DllImport("MediaInfo32.dll", EntryPoint = "MediaInfo_Inform")]
            internal static extern nint MediaInfo_Inform(nint Handle, nint Reserved);

            [DllImport("MediaInfo32.dll", EntryPoint = "MediaInfo_New")]
            internal static extern nint MediaInfo_New();

            [DllImport("MediaInfo32.dll", EntryPoint = "MediaInfo_Open")]
            internal static extern nint MediaInfo_Open(nint Handle, [MarshalAs(UnmanagedType.LPWStr)] string FileName);

            [DllImport("MediaInfo32.dll", EntryPoint = "MediaInfo_Open_Buffer_Continue")]
            internal static extern nint MediaInfo_Open_Buffer_Continue(nint Handle, nint Buffer, nint Buffer_Size);

            /// <summary>
            /// Declared long rather than nint, so the returned offset is 64 bits wide in any
            /// process.
            /// </summary>
            [DllImport("MediaInfo32.dll", EntryPoint = "MediaInfo_Open_Buffer_Continue_GoTo_Get")]
            internal static extern long MediaInfo_Open_Buffer_Continue_GoTo_Get(nint Handle);

            [DllImport("MediaInfo32.dll", EntryPoint = "MediaInfo_Open_Buffer_Finalize")]
            internal static extern nint MediaInfo_Open_Buffer_Finalize(nint Handle);

            [DllImport("MediaInfo32.dll", EntryPoint = "MediaInfo_Open_Buffer_Init")]
            internal static extern nint MediaInfo_Open_Buffer_Init(nint Handle, long File_Size, long File_Offset);

            [DllImport("MediaInfo32.dll", EntryPoint = "MediaInfo_Option")]
            internal static extern nint MediaInfo_Option(nint Handle, [MarshalAs(UnmanagedType.LPWStr)] string Option, [MarshalAs(UnmanagedType.LPWStr)] string Value);

            [DllImport("MediaInfo32.dll", EntryPoint = "MediaInfo_State_Get")]
            internal static extern nint MediaInfo_State_Get(nint Handle);

            [DllImport("MediaInfo32.dll", EntryPoint = "MediaInfoA_Get")]
            internal static extern nint MediaInfoA_Get(nint Handle, nint StreamKind, nint StreamNumber, nint Parameter, nint KindOfInfo, nint KindOfSearch);

            [DllImport("MediaInfo32.dll", EntryPoint = "MediaInfoA_GetI")]
            internal static extern nint MediaInfoA_GetI(nint Handle, nint StreamKind, nint StreamNumber, nint Parameter, nint KindOfInfo);

            [DllImport("MediaInfo32.dll", EntryPoint = "MediaInfoA_Inform")]
            internal static extern nint MediaInfoA_Inform(nint Handle, nint Reserved);

            [DllImport("MediaInfo32.dll", EntryPoint = "MediaInfoA_Open")]
            internal static extern nint MediaInfoA_Open(nint Handle, nint FileName);

            [DllImport("MediaInfo32.dll", EntryPoint = "MediaInfoA_Open")]
            internal static extern nint MediaInfoA_Open(nint Handle, long File_Size, long File_Offset);

            [DllImport("MediaInfo32.dll", EntryPoint = "MediaInfoA_Open_Buffer_Continue")]
            internal static extern nint MediaInfoA_Open_Buffer_Continue(nint Handle, long File_Size, byte[] Buffer, nint Buffer_Size);

            [DllImport("MediaInfo32.dll", EntryPoint = "MediaInfoA_Open_Buffer_Continue_GoTo_Get")]
            internal static extern long MediaInfoA_Open_Buffer_Continue_GoTo_Get(nint Handle);

            [DllImport("MediaInfo32.dll", EntryPoint = "MediaInfoA_Open_Buffer_Finalize")]
            internal static extern nint MediaInfoA_Open_Buffer_Finalize(nint Handle);

            [DllImport("MediaInfo32.dll", EntryPoint = "MediaInfoA_Option")]
            internal static extern nint MediaInfoA_Option(nint Handle, nint Option, nint Value);
        }
    }
}
