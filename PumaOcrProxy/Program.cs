/*
 * Hosts one shared OcrPumaService over net.tcp for as long as another process holds a named mutex.
 * Main opens the endpoint, releases the start semaphore so the waiting side knows it may connect,
 * then blocks on the mutex until its owner lets go or exits. Recognize uses the options last given
 * to SetRecognize, which default to language 0 and no formatting if it was never called. An empty
 * result is meant to be followed by GetExceptionMessage.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.Threading;
using System.Xml;
using FenmeBex.Activities.Shared;
using HarePoint.Activities.Shared;
using Puma.Net;

namespace HarePoint.Activities.PumaOcrProxy
{
    /// <summary>
    /// The 32-bit proxy that OcrImageCuneiForm starts with a service name: it hosts the OCR engine
    /// on net.tcp://127.0.0.1/HarePoint/&lt;name&gt;, signals the semaphore Global\se&lt;name&gt;
    /// once open, and closes when the action lets go of the mutex Global\mu&lt;name&gt;.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Main throws here if no service name is passed.
            string serviceName = args[0];
            // OpenExisting throws unless the starting process has already created the semaphore;
            // the mutex below has the same rule.
            using (Semaphore started = Semaphore.OpenExisting(@"Global\se" + serviceName))
            using (var host = new ServiceHost(new OcrPumaService()))
            {
                // Streamed transfer lets Recognize take the image as a Stream, and OcrPumaConstans
                // sets the size, timeout and string limits.
                var binding = new NetTcpBinding(SecurityMode.None)
                {
                    MaxReceivedMessageSize = OcrPumaConstans.MaxFileSize,
                    TransferMode = TransferMode.Streamed,
                    SendTimeout = OcrPumaConstans.SendTimeout,
                    ReaderQuotas = new XmlDictionaryReaderQuotas { MaxStringContentLength = OcrPumaConstans.MaxStringLength }
                };
                host.AddServiceEndpoint(typeof(IOcrPuma), binding, "net.tcp://127.0.0.1/HarePoint/" + serviceName);
                host.Open();
                // The release comes only after Open, so the signal means the endpoint already
                // accepts calls.
                started.Release();
                using (Mutex running = Mutex.OpenExisting(@"Global\mu" + serviceName))
                {
                    try
                    {
                        // An abandoned mutex still passes ownership to this thread, so shutdown
                        // goes on when the owner dies.
                        running.WaitOne();
                    }
                    catch (AbandonedMutexException)
                    {
                    }
                    // WaitOne took ownership on both paths, so it is handed back before the host
                    // closes.
                    running.ReleaseMutex();
                }
                host.Close();
            }
            return 0;
        }
    }

    /// <summary>
    /// Keeps the options that SetRecognize gives and recognizes each image with them. An error is
    /// kept for GetExceptionMessage instead of faulting the channel.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class OcrPumaService : IOcrPuma
    {
        /// <summary>
        /// With a single service instance, these fields are shared by every call and client.
        /// </summary>
        private int _language;
        private bool _keepFormatting;
        private string _exceptionMessage = string.Empty;

        public void SetRecognize(int Language, int DocumentType, bool IsDetectPictures, bool IsDetectTables, bool IsKeepFormatting)
        {
            _language = Language;
            _keepFormatting = IsKeepFormatting;
        }

        public string Recognize(Stream stream)
        {
            // The message is cleared first, so it never outlives the call that set it.
            _exceptionMessage = string.Empty;
            string imageFile = Path.GetTempFileName();
            try
            {
                using (FileStream file = File.Create(imageFile))
                    stream.CopyTo(file);
                using (var page = new PumaPage(imageFile) { Language = (PumaLanguage)_language, PreserveFormatting = _keepFormatting })
                    return page.RecognizeToString();
            }
            catch (Exception ex)
            {
                // The error comes back as an empty result plus this message, so the channel does
                // not fault.
                _exceptionMessage = ex.Message;
                return string.Empty;
            }
            finally
            {
                // This runs on success and on failure, so the temporary image never stays behind.
                File.Delete(imageFile);
            }
        }

        public string GetExceptionMessage()
        {
            return _exceptionMessage;
        }
    }
}
