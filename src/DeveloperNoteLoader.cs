/*
 * Downloads a developer note over HTTP at most once and publishes either its text or a readable
 * failure message. Start moves a three-step state from Ready to Loading to Finished, and the
 * static Request and Operation fields hold the in-flight download until Complete or Shutdown takes
 * and clears them. A nested download handler copies the body into a fixed buffer, rejects
 * oversized bodies and decodes strict UTF-8. Every outcome goes through Publish, which stores
 * Result and then raises ResultAvailable.
 */
using System;
using BepInEx;
using UnityEngine;
using UnityEngine.Networking;

namespace JALLETIX.Library
{
    internal static class DeveloperNoteLoader
    {
        private const string LoadingText = "Loading the Lorvalor Foundation developer note...";
        private const string DisabledText = "Developer note fetching is disabled. Enable JALLETIX / Get Note and restart PEAK to fetch it.";
        private const string Url = "https://notes.example/Games/Mods/PEAK/JALLETIX/DeveloperNote.md";
        /// <summary>
        /// Sizes the handler's fixed buffer, so a body of exactly 32768 bytes is accepted and 32769
        /// bytes is rejected.
        /// </summary>
        private const int ByteLimit = 32768;
        private const int TimeoutSeconds = 10;

        /// <summary>
        /// Request and Operation are set only while a download is in flight; whichever of Complete
        /// or Shutdown runs first nulls them, so only that path disposes the request.
        /// </summary>
        private static UnityWebRequest Request;
        private static UnityWebRequestAsyncOperation Operation;
        /// <summary>
        /// Nothing sets State back to Ready, so once Finished, later Start calls do nothing for the
        /// rest of the process.
        /// </summary>
        private static DeveloperNoteRequestState State;
        internal static string Result { get; private set; }
        /// <summary>
        /// Subscribers may get the loading text first and then the final text; Shutdown drops all
        /// of them.
        /// </summary>
        internal static event Action<string> ResultAvailable;

        private enum DeveloperNoteRequestState
        {
            Ready,
            Loading,
            Finished
        }

        internal static void Start(bool Enabled)
        {
            if (State != DeveloperNoteRequestState.Ready)
                return;

            // A disabled start still finishes the state, so enabling it later has no effect until
            // the process restarts.
            if (!Enabled)
            {
                Finish(DisabledText);
                return;
            }

            State = DeveloperNoteRequestState.Loading;
            BoundedTextDownloadHandler DownloadHandler = new BoundedTextDownloadHandler(ByteLimit);
            UnityWebRequest DeveloperNoteRequest = null;
            try
            {
                // redirectLimit 0 means a redirect is not followed, and the request gives up after
                // TimeoutSeconds.
                DeveloperNoteRequest = new UnityWebRequest(Url, UnityWebRequest.kHttpVerbGET, DownloadHandler, null)
                {
                    redirectLimit = 0,
                    timeout = TimeoutSeconds
                };
                UnityWebRequestAsyncOperation RequestOperation = DeveloperNoteRequest.SendWebRequest();
                Request = DeveloperNoteRequest;
                Operation = RequestOperation;
                // The handler is attached only after both fields are stored, because Complete
                // matches the finished operation against Operation.
                RequestOperation.completed += Complete;
            }
            catch (Exception Exception) when (Exception is UnityException || Exception is InvalidOperationException)
            {
                // If the exception came from subscribing, Operation is already set and must be
                // unhooked; otherwise it is still null.
                UnityWebRequestAsyncOperation FailedOperation = Operation;
                if (FailedOperation != null)
                    FailedOperation.completed -= Complete;
                Operation = null;
                Request = null;
                // The handler is disposed on its own only when no request was built to own it.
                if (DeveloperNoteRequest == null)
                    DownloadHandler.Dispose();
                else
                    DeveloperNoteRequest.Dispose();

                Fail("Developer note request could not start. Check the network connection.");
                return;
            }

            // If Complete already ran during subscription and finished the state, the loading text
            // is skipped so it cannot overwrite the final result.
            if (State == DeveloperNoteRequestState.Loading)
                Publish(LoadingText);
        }

        /// <summary>
        /// Safe to call in any state: it unhooks the callback, aborts a request that is still
        /// running and disposes it.
        /// </summary>
        internal static void Shutdown()
        {
            UnityWebRequestAsyncOperation CurrentOperation = Operation;
            UnityWebRequest CurrentRequest = Request;
            bool WasLoading = State == DeveloperNoteRequestState.Loading;
            Operation = null;
            Request = null;
            // Subscribers are cleared before Result changes, so the stop message is stored without
            // raising any event.
            ResultAvailable = null;

            if (WasLoading)
            {
                Result = "JALLETIX stopped before the developer note finished loading.";
                State = DeveloperNoteRequestState.Finished;
            }

            if (CurrentOperation != null)
                CurrentOperation.completed -= Complete;

            if (CurrentRequest == null)
                return;

            try
            {
                if (!CurrentRequest.isDone)
                    CurrentRequest.Abort();
            }
            finally
            {
                CurrentRequest.Dispose();
            }
        }

        /// <summary>
        /// Runs when the download ends; a stale operation, or a callback after Shutdown, fails the
        /// identity check and is ignored.
        /// </summary>
        private static void Complete(AsyncOperation CompletedOperation)
        {
            if (State != DeveloperNoteRequestState.Loading || Operation == null || !ReferenceEquals(Operation, CompletedOperation))
                return;

            Operation.completed -= Complete;
            Operation = null;
            UnityWebRequest CurrentRequest = Request ?? throw new InvalidOperationException("The active developer-note request is unavailable.");
            Request = null;
            try
            {
                // The cast holds because Start always builds the request with this handler type.
                BoundedTextDownloadHandler DownloadHandler = (BoundedTextDownloadHandler)CurrentRequest.downloadHandler;
                // Checked first because a rejected chunk aborts the download, which would
                // otherwise show up as a generic non-success result.
                if (DownloadHandler.LimitExceeded)
                {
                    Fail($"Developer note exceeds {ByteLimit} bytes. Reduce the published note size.");
                    return;
                }
                if (CurrentRequest.result == UnityWebRequest.Result.ConnectionError)
                {
                    Fail("Developer note server could not be reached. Check the network connection.");
                    return;
                }
                if (CurrentRequest.result == UnityWebRequest.Result.ProtocolError)
                {
                    Fail($"Developer note server returned HTTP {CurrentRequest.responseCode}. Check the published note URL.");
                    return;
                }
                if (CurrentRequest.result != UnityWebRequest.Result.Success)
                {
                    Fail("Developer note response could not be read. Check the published note data.");
                    return;
                }

                if (!DownloadHandler.TryGetText(out string Text))
                {
                    Fail("Developer note is not valid UTF-8 text. Publish a UTF-8 encoded note.");
                    return;
                }
                // A body of only whitespace counts as empty.
                if (string.IsNullOrWhiteSpace(Text))
                {
                    Fail("Developer note is empty. Publish note content.");
                    return;
                }

                Finish(Text);
            }
            finally
            {
                // The request is disposed on every path, including early failure returns.
                CurrentRequest.Dispose();
            }
        }

        /// <summary>
        /// Failures are logged as warnings and then shown to subscribers like any other final text.
        /// </summary>
        private static void Fail(string Text)
        {
            Plugin.JALLETIXLog.LogWarning(Text);
            Finish(Text);
        }

        private static void Finish(string Text)
        {
            State = DeveloperNoteRequestState.Finished;
            Publish(Text);
        }

        private static void Publish(string Text)
        {
            Result = Text;
            ResultAvailable?.Invoke(Text);
        }

        /// <summary>
        /// Accumulates the response body in a buffer allocated once at ByteLimit, receiving data
        /// through a separate 4096-byte scratch buffer.
        /// </summary>
        private sealed class BoundedTextDownloadHandler : DownloadHandlerScript
        {
            private const int ReceiveBufferSize = 4096;
            /// <summary>
            /// The second argument makes GetString throw on invalid byte sequences instead of
            /// substituting replacement characters.
            /// </summary>
            private static readonly System.Text.UTF8Encoding Utf8 = new System.Text.UTF8Encoding(false, true);
            private readonly byte[] Content;
            private int Length;
            internal bool LimitExceeded { get; private set; }

            internal BoundedTextDownloadHandler(int ByteLimit) : base(new byte[ReceiveBufferSize])
            {
                Content = new byte[ByteLimit];
            }

            /// <summary>
            /// A declared Content-Length above the limit marks the body oversized before any data
            /// arrives.
            /// </summary>
            protected override void ReceiveContentLengthHeader(ulong ContentLength)
            {
                LimitExceeded = ContentLength > (ulong)Content.Length;
            }

            protected override bool ReceiveData(byte[] Data, int DataLength)
            {
                // Returning false stops the download. Example: with 30000 bytes stored, a
                // 4096-byte chunk exceeds the 2768 bytes left, so it is rejected.
                if (LimitExceeded || DataLength > Content.Length - Length)
                {
                    LimitExceeded = true;
                    return false;
                }
                if (DataLength == 0)
                    return true;

                Buffer.BlockCopy(Data, 0, Content, Length, DataLength);
                Length += DataLength;
                return true;
            }

            internal bool TryGetText(out string Text)
            {
                try
                {
                    // Only the bytes received so far are decoded, not the whole buffer.
                    Text = Utf8.GetString(Content, 0, Length);
                    return true;
                }
                catch (System.Text.DecoderFallbackException)
                {
                    Text = string.Empty;
                    return false;
                }
            }
        }
    }
}
