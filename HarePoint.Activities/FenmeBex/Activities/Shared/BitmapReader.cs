/*
 * Turns an image stream into a sequence of streams, one per image or frame. Formats that
 * System.Drawing opens are passed on whole, rewound. The FreeImage path handles TIFF and BMP when
 * FreeImage is present, and anything System.Drawing rejects; it re-encodes each frame as PNG into
 * its own memory stream. If System.Drawing fails and FreeImage is absent, the sequence is empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing.Imaging;

namespace FenmeBex.Activities.Shared 
{
    public static class BitmapReader
    {
        /// <summary>
        /// Lazy iterator: nothing runs until enumeration. Each stream is yielded at position 0.
        /// Each page stream is disposed when the caller advances, so consume it before moving on.
        /// </summary>
        public static IEnumerable<Stream> Read(Stream imageStream)
        {
            bool freeImageAvailable = IsFreeImageAvailable();

            System.Drawing.Bitmap bitmap = null;
            // Any constructor failure leaves bitmap null, which sends the stream to the FreeImage
            // path below.
            try
            {
                bitmap = new System.Drawing.Bitmap(imageStream);
            }
            catch
            {
            }

            // For example, a TIFF with FreeImage present fails this test and is split into frames,
            // while a JPEG passes through unchanged.
            if (bitmap != null
                && (!freeImageAvailable
                || (bitmap.RawFormat.Guid != ImageFormat.Tiff.Guid
                && bitmap.RawFormat.Guid != ImageFormat.Bmp.Guid)))
            {
                // The Bitmap constructor read the stream, so rewind before handing it on.
                bitmap.Dispose();
                imageStream.Position = 0;
                yield return imageStream;
            }
            else
            {
                bitmap?.Dispose();

                if (!IsFreeImageAvailable())
                {
                    yield break;
                }

                imageStream.Position = 0;

                using (FreeImageAPI.FreeImageBitmap freeImageBitmap = new FreeImageAPI.FreeImageBitmap(imageStream))
                {
                    // SelectActiveFrame changes which frame Save writes, so each loop pass encodes
                    // a different page.
                    for (int i = 0; i < freeImageBitmap.FrameCount; i++)
                    {
                        freeImageBitmap.SelectActiveFrame(i);
                        using (MemoryStream frameStream = new MemoryStream())
                        {
                            freeImageBitmap.Save(frameStream, FreeImageAPI.FREE_IMAGE_FORMAT.FIF_PNG);
                            frameStream.Position = 0;
                            yield return frameStream;
                        }
                    }
                }
            }
        }

        public static bool IsFreeImageAvailable()
        {
            // A null or empty version string counts as FreeImage being unavailable.
            var version = FreeImageAPI.FreeImage.GetVersion();
            if (string.IsNullOrEmpty(version))
            {
                return false;
            }

            return true;
        }
    }
}
