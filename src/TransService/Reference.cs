/*
 * Declares the WCF contract of the collection server's file service and a client proxy for it. A
 * caller streams a file in pieces through UploadFile at a byte offset, asks GetFileSize and
 * CheckFileHash about the partial or completed copy, and ends with CompleteUpload or DeleteFile.
 * FileServiceClient forwards each call to the channel that ClientBase builds from the binding and
 * address it is given.
 */
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace BelneLia.RALLAREX.ScheduleTimer.TransService
{
    /// <summary>
    /// The collection server's file service: partial uploads written at an offset, checked by
    /// hash and then completed.
    /// </summary>
    [ServiceContract(Namespace = "http://tempuri.org/", ConfigurationName = "TransService.IFileService")]
    public interface IFileService
    {
        /// <summary>
        /// The piece travels as a FileUploadMessage, so the name and offset go beside the streamed
        /// bytes rather than as ordinary parameters.
        /// </summary>
        [OperationContract]
        void UploadFile(FileUploadMessage request);

        /// <summary>Size of the partial or the completed file, -1 when there is none.</summary>
        [OperationContract]
        long GetFileSize(string fileName, bool isPartial);

        [OperationContract]
        bool CheckFileHash(string fileName, string hash, bool isPartial);

        /// <summary>Moves the partial file to the completed ones.</summary>
        [OperationContract]
        void CompleteUpload(string fileName);

        /// <summary>Removes the partial file.</summary>
        [OperationContract]
        void DeleteFile(string fileName);
    }

    /// <summary>
    /// Uses a message contract so the name and offset are SOAP headers and the stream is the only
    /// body member, which WCF requires for a streamed body.
    /// </summary>
    [MessageContract]
    public class FileUploadMessage
    {
        [MessageHeader(MustUnderstand = true)]
        public string FileName;

        /// <summary>
        /// The byte position in the partial file where this piece begins.
        /// </summary>
        [MessageHeader(MustUnderstand = true)]
        public long Offset;

        [MessageBodyMember(Order = 1)]
        public Stream FileByteStream;
    }

    public class FileServiceClient : ClientBase<IFileService>, IFileService
    {
        /// <summary>
        /// The binding and address come from the caller, so no endpoint section in the
        /// configuration file is needed.
        /// </summary>
        public FileServiceClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        /// <summary>
        /// Implemented explicitly so that callers holding an IFileService still reach it, while the
        /// class's public surface offers the three-argument overload below.
        /// </summary>
        void IFileService.UploadFile(FileUploadMessage request)
        {
            Channel.UploadFile(request);
        }

        public void UploadFile(string fileName, long offset, Stream fileByteStream)
        {
            // The stream is passed on without being closed here, so the caller keeps ownership and
            // must dispose of it.
            Channel.UploadFile(new FileUploadMessage { FileName = fileName, Offset = offset, FileByteStream = fileByteStream });
        }

        public long GetFileSize(string fileName, bool isPartial)
        {
            return Channel.GetFileSize(fileName, isPartial);
        }

        public bool CheckFileHash(string fileName, string hash, bool isPartial)
        {
            return Channel.CheckFileHash(fileName, hash, isPartial);
        }

        public void CompleteUpload(string fileName)
        {
            Channel.CompleteUpload(fileName);
        }

        public void DeleteFile(string fileName)
        {
            Channel.DeleteFile(fileName);
        }
    }
}
