/*
 * WCF service contract for recognition: SetRecognize passes recognition options, Recognize sends a
 * stream and gets a string back, and GetExceptionMessage returns a message string.
 */
using System.ServiceModel;
using System.IO;

namespace HarePoint.Activities.Shared
{
    [ServiceContract]
    public interface IOcrPuma
    {

        [OperationContract]
        void SetRecognize(int Language, int DocumentType, bool IsDetectPictures, bool IsDetectTables, bool IsKeepFormatting);

        [OperationContract]
        string Recognize(Stream stream);

        [OperationContract]
        string GetExceptionMessage();
    }
}
