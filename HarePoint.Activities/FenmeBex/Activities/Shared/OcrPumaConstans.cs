using System;

namespace FenmeBex.Activities.Shared
{
    public static class OcrPumaConstans
    {
        public const int MaxFileSize = 150 * 1024 * 1024; // 150 Mb
        /// <summary>
        /// Base64 turns 150 MB into about 200 MB.
        /// </summary>
        public const int MaxStringLength = 500 * 1024 * 1024; // Extra space for Base64 coding and SOAP headers
        public static readonly TimeSpan SendTimeout = new TimeSpan(0, 15, 0);
    }
}
