using System.IO;
using FreeImageAPI;

namespace HarePoint.Activities.Shared
{
    /// <summary>
    /// Base of the image actions: FreeImage reads the stream to tell its format.
    /// </summary>
    public abstract class ImageActivityBase : ActivityBase
    {
        public static FREE_IMAGE_FORMAT GetImageFormat(Stream stream)
        {
            return FreeImage.GetFileTypeFromStream(stream);
        }

        public static bool IsFileFormatSupported(Stream stream)
        {
            return GetImageFormat(stream) != FREE_IMAGE_FORMAT.FIF_UNKNOWN;
        }
    }
}
