/*
 * Drives multipart uploads to S3, with one background thread for each TransferDescription. Control
 * calls on other threads steer that thread through fields on the description: resumeEvent holds
 * the thread between S3 calls, and stopRequested asks it to return. Each state change goes through
 * SetState, which saves the description file and then raises UploadStateChange_Event; each
 * finished part raises UploadPartProgress_Event. S3 calls in Upload go through Retry, and a null
 * result from Retry makes Upload return at once. TransferDescriptionCollection holds the
 * descriptions the handler works on, and its lookups split them by whether their state counts as
 * finished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Amazon.S3.Model;
using FTSUploadAgent;

namespace Blueberry.S3FileTransfer
{
    /// <summary>
    /// One part of a multipart upload, handed to UploadPartProgress_Event when it is sent.
    /// </summary>
    public class Part
    {
        public TransferDescription td;
        public int PartNumber;
        public long Size;
    }

    /// <summary>
    /// The listed descriptions. Enumerating gives a copy, so the list may change meanwhile.
    /// </summary>
    public class TransferDescriptionCollection : IEnumerable<TransferDescription>
    {
        /// <summary>
        /// Every access locks the list itself. Enumerating works on a snapshot, so the handler can
        /// call Add or Remove while it iterates.
        /// </summary>
        List<TransferDescription> items = new List<TransferDescription>();

        public void Add(TransferDescription td)
        {
            lock (items) items.Add(td);
        }

        public bool Remove(TransferDescription td)
        {
            lock (items) return items.Remove(td);
        }

        /// <summary>
        /// The unfinished description of this source, or null.
        /// </summary>
        public TransferDescription FindSource(string file)
        {
            return Find(file, false);
        }

        /// <summary>
        /// The finished (uploaded or failed) description of this source, or null.
        /// </summary>
        public TransferDescription FindSourceFinished(string file)
        {
            return Find(file, true);
        }

        TransferDescription Find(string file, bool finished)
        {
            foreach (var td in this)
            {
                // Uploaded, UploadFailed and WarningCannotStop count as finished. Because Uploaded
                // shares Done's value and UploadFailed shares Stopped's, those form names match
                // too.
                bool isFinished = td.State == TransferDescription.TransferStates.Uploaded || td.State == TransferDescription.TransferStates.UploadFailed ||
                                  td.State == TransferDescription.TransferStates.WarningCannotStop;
                // Paths are compared without regard to case. When a source is listed twice, the
                // first match in list order wins.
                if (isFinished == finished && String.Equals(td.Source, file, StringComparison.OrdinalIgnoreCase)) return td;
            }
            return null;
        }

        public IEnumerator<TransferDescription> GetEnumerator()
        {
            lock (items) return new List<TransferDescription>(items).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Uploads each description's source to S3 in parts, one thread per upload.
    /// </summary>
    public class S3FileTransfer
    {
        public delegate void UploadPartProgressEvent(Part part);
        /// <summary>
        /// Handlers set result. SetState only logs a non-zero result; it doesn't change the upload.
        /// </summary>
        public delegate void UploadStateChangeEvent(TransferDescription td, out int result);

        /// <summary>
        /// S3's smallest part, the last part aside.
        /// </summary>
        public const long MinPartSize = 5 * 1024 * 1024;

        public event UploadPartProgressEvent UploadPartProgress_Event;
        public event UploadStateChangeEvent UploadStateChange_Event;

        public string MachineId = "";
        public bool IsMultiClient = false;
        /// <summary>
        /// Part size in units of MinPartSize.
        /// </summary>
        public int ChunkSizeInParts = 1;
        /// <summary>
        /// Counts extra attempts. With 3, a failing call is tried 4 times before the upload fails.
        /// </summary>
        public int Retries = 3;
        public int RetryDelayMilliseconds = 1000;
        public TransferDescriptionCollection TransferDescriptions = new TransferDescriptionCollection();

        public void StartUpload(TransferDescription td)
        {
            // Both controls are reset first, so a description that was stopped or paused before
            // can start again with the gate open.
            td.stopRequested = false;
            td.resumeEvent.Set();
            td.uploadThread = new Thread(UploadThread);
            td.uploadThread.Name = "Upload " + Path.GetFileName(td.Source);
            td.uploadThread.IsBackground = true;
            // The Uploading state is saved and announced before the thread starts, so every state
            // the thread reports comes after it.
            SetState(td, TransferDescription.TransferStates.Uploading);
            td.uploadThread.Start(td);
        }

        public void PauseUpload(TransferDescription td)
        {
            // Closing the gate pauses the thread at its next CanGoOn, which is before the next
            // part or retry. A part that is already being sent finishes first.
            td.resumeEvent.Reset();
            SetState(td, TransferDescription.TransferStates.UploadingPaused);
        }

        public void ResumeUpload(TransferDescription td)
        {
            // The state is set before the gate opens, so the thread can't report a later state
            // ahead of Uploading.
            SetState(td, TransferDescription.TransferStates.Uploading);
            td.resumeEvent.Set();
        }

        /// <summary>
        /// Stops the upload's thread and aborts its multipart upload on S3; false when S3 refuses.
        /// </summary>
        public bool AbortUpload(TransferDescription td)
        {
            StopUpload(td);
            // Without an uploadId there is nothing on S3 to abort: none was started, or Upload
            // cleared it after completing.
            if (String.IsNullOrEmpty(td.uploadId)) return true;
            try
            {
                td.s3Client.AbortMultipartUpload(new AbortMultipartUploadRequest { BucketName = td.Bucket, Key = td.Key, UploadId = td.uploadId });
                td.uploadId = null;
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(MethodBase.GetCurrentMethod(), e);
                return false;
            }
        }

        /// <summary>
        /// Ends the upload's thread and leaves its state and description file as they are.
        /// </summary>
        public void StopUpload(TransferDescription td)
        {
            // The event is set after the flag, so a paused thread wakes, sees stopRequested in
            // CanGoOn and returns.
            td.stopRequested = true;
            td.resumeEvent.Set();
            Thread thread = td.uploadThread;
            // The join waits at most 30 seconds. It is skipped when StopUpload runs on the upload
            // thread itself, because joining that thread would block forever.
            if (thread != null && thread != Thread.CurrentThread) thread.Join(30000);
            td.uploadThread = null;
        }

        void SetState(TransferDescription td, TransferDescription.TransferStates state)
        {
            td.State = state;
            try
            {
                // A failed save is only logged, so the state and the event go ahead in memory even
                // when the file wasn't written.
                td.Save();
            }
            catch (Exception e)
            {
                Log.Exception(MethodBase.GetCurrentMethod(), e);
            }
            int result = 0;
            if (UploadStateChange_Event != null) UploadStateChange_Event(td, out result);
            if (result != 0) Log.Warning(MethodBase.GetCurrentMethod(), "State {0} of {1} answered {2}", state, td.Source, result);
        }

        /// <summary>
        /// Waits while the upload is paused; false when it is to stop.
        /// </summary>
        bool CanGoOn(TransferDescription td)
        {
            // Blocks while the gate is closed. StopUpload opens the gate, so a paused upload
            // returns false rather than waiting forever.
            td.resumeEvent.WaitOne();
            return !td.stopRequested;
        }

        void UploadThread(object tdObject)
        {
            var td = (TransferDescription)tdObject;
            try
            {
                Upload(td);
            }
            catch (Exception e)
            {
                Log.Exception(MethodBase.GetCurrentMethod(), e);
                // The thread reference is cleared before any final state is announced.
                td.uploadThread = null;
                // When the exception follows a stop request, the state stays as it is; otherwise
                // the upload is marked UploadFailed.
                if (!td.stopRequested) SetState(td, TransferDescription.TransferStates.UploadFailed);
            }
        }

        void Upload(TransferDescription td)
        {
            Log.Info(MethodBase.GetCurrentMethod(), "Upload {0} to {1}/{2}", td.Source, td.Bucket, td.Key);
            // The client is built on first use from the description's credentials and region.
            if (td.s3Client == null) td.UpdateS3Client();

            long size = new FileInfo(td.Source).Length;
            // Parts are whole multiples of MinPartSize. A ChunkSizeInParts of 0 or less counts as
            // 1.
            long partSize = MinPartSize * Math.Max(1, td.ChunkSizeInParts);
            td.SourceFileSize = size;
            // Each run starts a new multipart upload, so progress starts again from zero.
            td.lastCalculatedUploadedSize = 0;
            td.uploadId = Retry(td, () => td.s3Client.InitiateMultipartUpload(new InitiateMultipartUploadRequest { BucketName = td.Bucket, Key = td.Key }).UploadId);
            // When Retry gives up it has already set UploadFailed. After a stop, the state is left
            // unchanged.
            if (td.uploadId == null) return;

            var eTags = new List<PartETag>();
            // Ceiling division with at least one part. 12,000,000 bytes at 5,242,880 per part
            // gives 3 parts: 5,242,880, 5,242,880 and 1,514,240 bytes. An empty file still makes
            // one part of 0 bytes.
            int partCount = (int)Math.Max(1, (size + partSize - 1) / partSize);
            for (int n = 1; n <= partCount; n++)
            {
                if (!CanGoOn(td)) return;
                long offset = (n - 1) * partSize;
                var part = new Part { td = td, PartNumber = n, Size = Math.Min(partSize, size - offset) };
                var request = new UploadPartRequest { BucketName = td.Bucket, Key = td.Key, UploadId = td.uploadId, PartNumber = n, FilePath = td.Source, FilePosition = offset, PartSize = part.Size };
                // offset is a local of this loop pass, so each part's handler adds the bytes sent
                // so far to that part's own starting position.
                request.StreamTransferProgress += (sender, e) => td.lastCalculatedUploadedSize = offset + e.TransferredBytes;
                UploadPartResponse response = Retry(td, () => td.s3Client.UploadPart(request));
                if (response == null) return;
                eTags.Add(new PartETag(n, response.ETag));
                // Set again after the part succeeds, so the total is exact even if the progress
                // event didn't report the last bytes.
                td.lastCalculatedUploadedSize = offset + part.Size;
                if (UploadPartProgress_Event != null) UploadPartProgress_Event(part);
            }

            // A pause after the last part holds here before completing. A stop keeps uploadId, so
            // AbortUpload can still abort the uploaded parts.
            if (!CanGoOn(td)) return;
            if (Retry(td, () => td.s3Client.CompleteMultipartUpload(new CompleteMultipartUploadRequest { BucketName = td.Bucket, Key = td.Key, UploadId = td.uploadId, PartETags = eTags })) == null) return;
            // Clearing uploadId means a later AbortUpload finds nothing to abort.
            td.uploadId = null;
            td.CompleteDate = DateTime.UtcNow;
            // A failed delete is only logged, and the upload still counts as Uploaded.
            if (td.DeleteTransferredFileOnSuccess)
            {
                try
                {
                    File.Delete(td.Source);
                }
                catch (Exception e)
                {
                    Log.Exception(MethodBase.GetCurrentMethod(), e);
                }
            }
            // Cleared before the state change, so the handler's idle check sees no running thread
            // from here on.
            td.uploadThread = null;
            SetState(td, TransferDescription.TransferStates.Uploaded);
            Log.Info(MethodBase.GetCurrentMethod(), "Uploaded {0}", td.Source);
        }

        /// <summary>
        /// Makes one S3 call, retrying a failing one in state UploadRetrying; after the last retry
        /// the upload ends as UploadFailed. Null when it failed or is to stop.
        /// </summary>
        T Retry<T>(TransferDescription td, Func<T> call) where T : class
        {
            // attempt counts from 0. The loop ends only through one of its returns.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    T result = call();
                    // A success after failures moves the state back from UploadRetrying to
                    // Uploading.
                    if (td.State == TransferDescription.TransferStates.UploadRetrying) SetState(td, TransferDescription.TransferStates.Uploading);
                    return result;
                }
                catch (Exception e)
                {
                    // A failure during a stop returns null without logging, retrying or changing
                    // the state.
                    if (td.stopRequested) return null;
                    Log.Error(MethodBase.GetCurrentMethod(), "Attempt {0} for {1} failed: {2}", attempt + 1, td.Source, e.Message);
                    if (attempt >= Retries)
                    {
                        // The thread reference is cleared before UploadFailed is announced, as on
                        // Upload's success path.
                        td.uploadThread = null;
                        SetState(td, TransferDescription.TransferStates.UploadFailed);
                        return null;
                    }
                    SetState(td, TransferDescription.TransferStates.UploadRetrying);
                    Thread.Sleep(RetryDelayMilliseconds);
                    // After the delay, a pause holds here before the next attempt, and a stop
                    // returns null.
                    if (!CanGoOn(td)) return null;
                }
            }
        }
    }
}
