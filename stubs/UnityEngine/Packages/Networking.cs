// Stand-in for UnityEngine.Networking: web requests with their download handlers. No request
// leaves this machine: sending one completes it at once as a connection error.
using System;

namespace UnityEngine.Networking
{
    public abstract class UploadHandler : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class DownloadHandler : IDisposable
    {
        internal bool m_Disposed;

        public void Dispose()
        {
            m_Disposed = true;
        }
    }

    /// <summary>A download handler whose subclass receives the body in chunks through a preallocated buffer.</summary>
    public class DownloadHandlerScript : DownloadHandler
    {
        internal readonly byte[] m_Buffer;

        public DownloadHandlerScript()
        {
        }

        public DownloadHandlerScript(byte[] preallocatedBuffer)
        {
            m_Buffer = preallocatedBuffer;
        }

        protected virtual bool ReceiveData(byte[] data, int dataLength) => true;

        protected virtual void ReceiveContentLengthHeader(ulong contentLength)
        {
        }

        protected virtual void CompleteContent()
        {
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";

        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4
        }

        private bool m_Sent;
        private bool m_Disposed;

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public int redirectLimit { get; set; } = 32;
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }

        /// <summary>The stand-in makes no network connection, so the request ends as a connection error.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Disposed)
                throw new ObjectDisposedException(nameof(UnityWebRequest));
            if (m_Sent)
                throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be changed");
            m_Sent = true;
            var operation = new UnityWebRequestAsyncOperation { webRequest = this };
            // Unlike Unity, where a sent request runs on and finishes in a later frame, this stub
            // sets the result before it returns the operation. So isDone is already true, and the
            // error is already set, when the caller first looks.
            Finish(Result.ConnectionError, "Cannot connect to destination host");
            operation.progress = 1f;
            operation.Complete();
            return operation;
        }

        public void Abort()
        {
            if (!isDone)
                Finish(Result.ConnectionError, "Request aborted");
        }

        private void Finish(Result outcome, string message)
        {
            result = outcome;
            error = message;
            responseCode = 0;
            isDone = true;
        }

        public void Dispose()
        {
            m_Disposed = true;
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
        }
    }
}
