// Stand-in for the FreeImage .NET wrapper (none is served): a thin wrapper over Debian's
// libfreeimage3, with the members that the OCR actions call.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace FreeImageAPI
{
    /// <summary>FreeImage's own format numbers.</summary>
    public enum FREE_IMAGE_FORMAT
    {
        /// <summary>
        /// Only these formats are named here, while FreeImage defines many more; a format without a
        /// name here still comes back from the detection calls as its bare number.
        /// </summary>
        FIF_UNKNOWN = -1, FIF_BMP = 0, FIF_ICO = 1, FIF_JPEG = 2, FIF_PNG = 13, FIF_TIFF = 18, FIF_GIF = 25
    }

    public static class FreeImage
    {
        internal const string Lib = "libfreeimage.so.3";

        [DllImport(Lib, EntryPoint = "FreeImage_GetVersion")]
        private static extern IntPtr GetVersionPointer();

        [DllImport(Lib)]
        internal static extern IntPtr FreeImage_OpenMemory(IntPtr data, uint size);

        [DllImport(Lib)]
        internal static extern void FreeImage_CloseMemory(IntPtr memory);

        [DllImport(Lib)]
        internal static extern FREE_IMAGE_FORMAT FreeImage_GetFileTypeFromMemory(IntPtr memory, int size);

        [DllImport(Lib)]
        internal static extern IntPtr FreeImage_LoadFromMemory(FREE_IMAGE_FORMAT format, IntPtr memory, int flags);

        [DllImport(Lib)]
        internal static extern IntPtr FreeImage_LoadMultiBitmapFromMemory(FREE_IMAGE_FORMAT format, IntPtr memory, int flags);

        [DllImport(Lib)]
        internal static extern bool FreeImage_CloseMultiBitmap(IntPtr bitmap, int flags);

        [DllImport(Lib)]
        internal static extern void FreeImage_Unload(IntPtr dib);

        [DllImport(Lib)]
        internal static extern int FreeImage_GetPageCount(IntPtr bitmap);

        [DllImport(Lib)]
        internal static extern IntPtr FreeImage_LockPage(IntPtr bitmap, int page);

        [DllImport(Lib)]
        internal static extern void FreeImage_UnlockPage(IntPtr bitmap, IntPtr page, bool changed);

        [DllImport(Lib)]
        internal static extern bool FreeImage_SaveToMemory(FREE_IMAGE_FORMAT format, IntPtr dib, IntPtr memory, int flags);

        [DllImport(Lib)]
        internal static extern bool FreeImage_AcquireMemory(IntPtr memory, ref IntPtr data, ref uint size);

        public static string GetVersion()
        {
            return Marshal.PtrToStringAnsi(GetVersionPointer());
        }

        /// <summary>The format of the stream's image, read from its position; the position is kept.</summary>
        public static FREE_IMAGE_FORMAT GetFileTypeFromStream(Stream stream)
        {
            long position = stream.Position;
            using (var memory = new ImageMemory(stream))
            {
                stream.Position = position;
                return FreeImage_GetFileTypeFromMemory(memory.Handle, 0);
            }
        }
    }

    /// <summary>A stream's bytes pinned and opened as FreeImage memory.</summary>
    internal sealed class ImageMemory : IDisposable
    {
        private GCHandle _bytes;

        public ImageMemory(Stream stream)
        {
            var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            byte[] bytes = buffer.ToArray();
            _bytes = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            Handle = FreeImage.FreeImage_OpenMemory(_bytes.AddrOfPinnedObject(), (uint)bytes.Length);
        }

        public IntPtr Handle { get; }

        public void Dispose()
        {
            FreeImage.FreeImage_CloseMemory(Handle);
            _bytes.Free();
        }
    }

    /// <summary>An image of one or more frames (pages of a TIFF), read from a stream.</summary>
    public class FreeImageBitmap : IDisposable
    {
        private readonly ImageMemory _memory;
        private readonly IntPtr _multiPage;
        private IntPtr _frame;
        private int _frameIndex;

        public FreeImageBitmap(Stream stream)
        {
            _memory = new ImageMemory(stream);
            FREE_IMAGE_FORMAT format = FreeImage.FreeImage_GetFileTypeFromMemory(_memory.Handle, 0);
            if (format == FREE_IMAGE_FORMAT.FIF_UNKNOWN)
                throw new BadImageFormatException("FreeImage cannot read this image.");
            if (format == FREE_IMAGE_FORMAT.FIF_TIFF || format == FREE_IMAGE_FORMAT.FIF_GIF || format == FREE_IMAGE_FORMAT.FIF_ICO)
            {
                _multiPage = FreeImage.FreeImage_LoadMultiBitmapFromMemory(format, _memory.Handle, 0);
                FrameCount = FreeImage.FreeImage_GetPageCount(_multiPage);
                SelectActiveFrame(0);
            }
            else
            {
                _frame = FreeImage.FreeImage_LoadFromMemory(format, _memory.Handle, 0);
                FrameCount = 1;
            }
            if (_frame == IntPtr.Zero)
                throw new BadImageFormatException("FreeImage cannot decode this image.");
        }

        public int FrameCount { get; }

        public void SelectActiveFrame(int frameIndex)
        {
            if (_multiPage == IntPtr.Zero)
                return;
            if (_frame != IntPtr.Zero)
                FreeImage.FreeImage_UnlockPage(_multiPage, _frame, false);
            _frameIndex = frameIndex;
            _frame = FreeImage.FreeImage_LockPage(_multiPage, frameIndex);
        }

        /// <summary>Releases the decoded image and the pinned copy of its bytes.</summary>
        public void Dispose()
        {
            if (_multiPage != IntPtr.Zero)
            {
                if (_frame != IntPtr.Zero)
                    FreeImage.FreeImage_UnlockPage(_multiPage, _frame, false);
                FreeImage.FreeImage_CloseMultiBitmap(_multiPage, 0);
            }
            else if (_frame != IntPtr.Zero)
                FreeImage.FreeImage_Unload(_frame);
            _frame = IntPtr.Zero;
            _memory.Dispose();
        }

        public void Save(Stream stream, FREE_IMAGE_FORMAT format)
        {
            IntPtr memory = FreeImage.FreeImage_OpenMemory(IntPtr.Zero, 0);
            try
            {
                if (!FreeImage.FreeImage_SaveToMemory(format, _frame, memory, 0))
                    throw new InvalidOperationException("FreeImage cannot save frame " + _frameIndex + " as " + format);
                IntPtr data = IntPtr.Zero;
                uint size = 0;
                FreeImage.FreeImage_AcquireMemory(memory, ref data, ref size);
                var bytes = new byte[size];
                Marshal.Copy(data, bytes, 0, bytes.Length);
                stream.Write(bytes, 0, bytes.Length);
            }
            finally
            {
                FreeImage.FreeImage_CloseMemory(memory);
            }
        }
    }
}
