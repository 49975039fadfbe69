/*
 * Accepts upload requests, asks an FTS web service for per-file storage settings, and turns each
 * accepted request into a transfer description file that is moved into tdfHandler's queue folder
 * for the background upload loop. The constructor starts a worker thread that builds s3ft and
 * tdfHandler, subscribes to their progress, state, idle, loaded and before-upload callbacks, and
 * then runs tdfHandler.UploadFiles until Stop calls StopWatching and joins it. The pause, resume,
 * rename and delete calls run on the caller's thread and change the descriptions held by s3ft
 * while holding tdfHandler.lockAccess. The callbacks pass events on to UI delegates set through
 * the properties, report completion or cancellation back to the FTS service, and refresh AWS
 * credentials before an upload whose credentials expire within two hours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO;
using Blueberry.TDFHandler;
using Blueberry.S3FileTransfer;
using FTS;
using System.Xml;

namespace FTSUploadAgent
{
    /// <summary>
    /// Runs all uploads on one dedicated thread, which creates s3ft and tdfHandler and then blocks
    /// in tdfHandler.UploadFiles. Until s3ft is assigned on that thread, every public method only
    /// logs and returns -2 or null; those that use tdfHandler do so until it is assigned too.
    /// </summary>
    class S3TransferEngine
    {
        #region Native Methods

        /// <summary>
        /// Bit flags for MoveFileEx. Only MOVEFILE_DELAY_UNTIL_REBOOT is used here, when DeleteFile
        /// cannot remove a source file at once.
        /// </summary>
        [Flags]
        internal enum MoveFileFlags : int
        {
            MOVEFILE_REPLACE_EXISTING = 0x00000001,
            MOVEFILE_COPY_ALLOWED = 0x00000002,
            MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004,
            MOVEFILE_WRITE_THROUGH = 0x00000008,
        }

        /// <summary>
        /// Local application data folder where AddFileToUpload writes each new TDF file before
        /// moving it into the queue. The constructor creates it if it is missing.
        /// </summary>
        string tempFolder;
        /// <summary>
        /// Roaming application data folder that is passed to the TDFHandler constructor.
        /// </summary>
        string workingFolder;
        /// <summary>
        /// Starts unset and is set by the worker thread once s3ft and tdfHandler exist. The same
        /// object is also the lock that guards loaded and onLoadedEvent.
        /// </summary>
        ManualResetEvent startedEvent;

        /// <summary>
        /// Win32 MoveFileEx. With a null destination and MOVEFILE_DELAY_UNTIL_REBOOT, it registers
        /// the existing file for deletion at the next restart instead of moving it.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileEx(string lpExistingFileName, 
            string lpNewFileName, MoveFileFlags dwFlags);

        #endregion

        /// <summary>
        /// These callback types are raised from inside the s3ft and tdfHandler callbacks below, not
        /// from the thread that assigned them.
        /// </summary>
        public delegate void OnIdleEvent();
        public delegate void OnLoadedEvent();
        public delegate void ProgressPartEvent(Part part);
        public delegate void StateChangeEvent(TransferDescription td);

        Thread mainThread = null;
        /// <summary>
        /// Assigned only on the worker thread. Until then every public method treats the engine as
        /// not ready.
        /// </summary>
        public S3FileTransfer s3ft = null;
        public TDFHandler tdfHandler = null;

        /// <summary>
        /// Single-subscriber delegates set through the properties below. A null field means the
        /// matching callback passes nothing on.
        /// </summary>
        ProgressPartEvent progressPartEvent = null;
        StateChangeEvent stateChangeEvent = null;
        OnIdleEvent onIdleEvent = null;
        OnLoadedEvent onLoadedEvent = null;
        /// <summary>
        /// Becomes true when tdfHandler reports that loading is done. It is read and written under
        /// the startedEvent lock together with onLoadedEvent.
        /// </summary>
        bool loaded = false;

        /// <summary>
        /// Returns as soon as the worker thread starts, without waiting for it. A caller that uses
        /// the engine at once may still see s3ft and tdfHandler as null and get -2 or null back.
        /// </summary>
        public S3TransferEngine()
        {
            Log.Info(MethodBase.GetCurrentMethod(), "Created");

            workingFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Blueberry\FTSUploadAgent");
            tempFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Temp\FTSUploadAgentTemp");

            // Needed because AddFileToUpload writes TDF files here before moving them into the
            // queue.
            if (!Directory.Exists(tempFolder)) Directory.CreateDirectory(tempFolder);

            startedEvent = new ManualResetEvent(false);

            try
            {
                // All engine objects are created on this thread, and the thread then stays inside
                // UploadFiles for the life of the engine.
                mainThread = new Thread(MainTransferEngineThread);
                mainThread.Name = "Main Transfer Engine";

                Log.Info(MethodBase.GetCurrentMethod(), "Before starting main thread");
                mainThread.Start();
            }
            catch (ThreadAbortException e)
            {
                Log.Error(MethodBase.GetCurrentMethod(), "Failed creating MainTransferEngineThread");
                Log.Exception(MethodBase.GetCurrentMethod(), e);

                mainThread = null;
                throw;
            }
        }

        /// <summary>
        /// Blocks until the worker thread has created its objects. It then stops tdfHandler from
        /// watching and waits for the worker thread to finish.
        /// </summary>
        public void Stop()
        {
            Log.Info(MethodBase.GetCurrentMethod(), "Enter");

            // Without this wait, a Stop that came right after construction could read tdfHandler
            // as null and return while the worker thread goes on starting.
            startedEvent.WaitOne();

            //we check if handler is null in order to have enough time to create Transfer Description
            if (tdfHandler != null)
            {
                Log.Info(MethodBase.GetCurrentMethod(), "tdfHandler != null");

                tdfHandler.StopWatching();
                if (mainThread != null) mainThread.Join();
            }

            Log.Info(MethodBase.GetCurrentMethod(), "Exit");
        }
            
        /// <summary>
        /// Return codes: -2 when the engine is not ready, -1 for an empty reply or an unreadable
        /// ResultCode, the service's own non-zero ResultCode as given, 101 for any Agent other than
        /// AmazonS3, and 0 once the TDF is queued.
        /// </summary>
        public int AddFileToUpload(string file, string node, string fileTitle, string userName, string userPassword, string ftsWebServiceURL,
            string metadata, bool deleteOnComplete, bool DeleteTDFOnComplete, int Shared, string Type, string SubType, string Guid)
        {
            if (s3ft == null || tdfHandler == null)
            {
                Log.Error(MethodBase.GetCurrentMethod(), "s3ft == null || tdfHandler == null");
                return -2;
            }

            Log.Info(MethodBase.GetCurrentMethod(), "File: {0}", file);

            // A new client is built for each request from the URL and credentials passed in. The
            // same values are stored in the TDF for later complete, cancel and refresh calls.
            FTSClient ftsClient = new FTSClient(ftsWebServiceURL);
            ftsClient.SetLoginDetails(userName, userPassword);
            // node is passed by ref, so any value the service writes back replaces the caller's
            // node. That value is the one stored in the TDF.
            string result = ftsClient.StartUploadFile(ref node, file, metadata);
            Log.Info(MethodBase.GetCurrentMethod(), "StartUploadFile returned {0} characters", result != null ? result.Length : 0);

            if (result != null && result.Length > 0)
            {
                //parse xml and find all parameters
                XmlDocument doc = new XmlDocument();
                // Stops the reply's DTD or external references from being fetched while the XML is
                // loaded.
                doc.XmlResolver = null;
                doc.LoadXml(result);
                // Every setting is read as the InnerText of a child of the root Settings element.
                // A missing child gives an empty string.
                XmlNode settings = doc.SelectSingleNode("Settings");

                string resultCodeStr = settings.SelectSingleNode("ResultCode") != null ? settings.SelectSingleNode("ResultCode").InnerText : "";
                int resultCode;
                // A missing ResultCode yields an empty string, which fails to parse and becomes
                // -1. The method then returns -1 through the non-zero branch below.
                if (!Int32.TryParse(resultCodeStr, out resultCode))
                {
                    Log.Error(MethodBase.GetCurrentMethod(), "Cannot read ResultCode: '{0}'", resultCodeStr);
                    resultCode = -1;
                }

                if (resultCode == 0)
                {
                    // The reply is only used when its Agent is exactly AmazonS3. Any other value,
                    // including an empty one, is reported as unsupported.
                    string Agent = settings.SelectSingleNode("Agent") != null ? settings.SelectSingleNode("Agent").InnerText : "";

                    if (Agent == "AmazonS3")
                    {
                        //AmazonS3
                        string Bucket = settings.SelectSingleNode("Bucket") != null ? settings.SelectSingleNode("Bucket").InnerText : "";
                        //one of the US = US Standard, USW1 = US West (Oregon), USW2 = US West (N. California), EU = EU (Ireland), APS1 = Asia Pacific (Singapore)
                        //APN1 = Asia Pacific (Tokyo), SAE1 = South America (Sao Paulo)
                        string Region = settings.SelectSingleNode("Region") != null ? settings.SelectSingleNode("Region").InnerText : "";
                        // An unknown region code gives an empty string, the same as when no Region
                        // element is present.
                        if (Region.Length > 0) Region = GetS3RegionURL(Region);

                        string Key = settings.SelectSingleNode("Key") != null ? settings.SelectSingleNode("Key").InnerText : "";
                        string AWSAccessKey = settings.SelectSingleNode("AWSAccessKey") != null ? settings.SelectSingleNode("AWSAccessKey").InnerText : "";
                        string AWSSecretKey = settings.SelectSingleNode("AWSSecretKey") != null ? settings.SelectSingleNode("AWSSecretKey").InnerText : "";
                        string AWSAccessToken = settings.SelectSingleNode("AccessToken") != null ? settings.SelectSingleNode("AccessToken").InnerText : "";
                        string AWSExpiration = settings.SelectSingleNode("Expiration") != null ? settings.SelectSingleNode("Expiration").InnerText : "";
                        DateTime awsExpiration;
                        try
                        {
                            // The "u" pattern expects the universal sortable form: date, a space,
                            // the time, and a trailing Z.
                            awsExpiration = DateTime.ParseExact(AWSExpiration, "u", System.Globalization.CultureInfo.InvariantCulture);
                        }
                        catch (Exception e)
                        {
                            Log.Error(MethodBase.GetCurrentMethod(), "AWSExpiration cannot be parsed: {0}", AWSExpiration);
                            Log.Exception(MethodBase.GetCurrentMethod(), e);
                            // The fallback is 24 hours from now. Since OnHandlerBeforeUploadEvent
                            // refreshes credentials once fewer than two hours remain, a refresh is
                            // first tried about 22 hours later.
                            awsExpiration = DateTime.UtcNow + new TimeSpan(24, 0, 0);
                        }

                        string FileURL = settings.SelectSingleNode("FileURL") != null ? settings.SelectSingleNode("FileURL").InnerText : "";

                        //we add file to transfer descriptions
                        Log.Info(MethodBase.GetCurrentMethod(), "Add file to descriptions");
                        DateTime dtNow = DateTime.Now;
                        // The name is "TDF_", the sortable local time with colons turned into
                        // hyphens, a hyphen, three-digit milliseconds and ".txt". For example,
                        // 14:05:09.007 gives a name ending in T14-05-09-007.txt.
                        string filePath = Path.Combine(tempFolder, String.Format("{0}_{1}-{2}{3}", "TDF", dtNow.ToString("s").Replace(":", "-"), dtNow.Millisecond.ToString("D03"), ".txt"));
                        // Copies s3ft's current IsMultiClient and ChunkSizeInParts into the
                        // description, so later changes to s3ft do not affect this file.
                        TransferDescription.CreateTDF(filePath, file, fileTitle, FileURL, Bucket, Key, s3ft.IsMultiClient, s3ft.ChunkSizeInParts, node, userName, userPassword, ftsWebServiceURL,
                            Region, AWSAccessKey, AWSSecretKey, AWSAccessToken, awsExpiration, deleteOnComplete, DeleteTDFOnComplete, Shared, Type, SubType, Guid);
                        // The TDF is written fully in tempFolder before it is moved, so a partly
                        // written file never appears in queueFolder. ForceExecution is then called
                        // on the handler.
                        TDFHandler.MoveFile(filePath, tdfHandler.queueFolder);
                        tdfHandler.ForceExecution();
                        Log.Info(MethodBase.GetCurrentMethod(), "File successfully added");

                        return 0;
                    }
                    else
                    {
                        Log.Error(MethodBase.GetCurrentMethod(), "Unsupported upload agent: {0}", Agent);
                        return 101;
                    }
                }
                else
                {
                    Log.Error(MethodBase.GetCurrentMethod(), "resultCode: {0}", resultCode);
                    return resultCode;
                }
            }
            else
            {
                Log.Error(MethodBase.GetCurrentMethod(), "StartUploadFile returned empty settings");
                return -1;
            }
        }

        /// <summary>
        /// Returns null when the engine is not ready, when no description matches, or when aborting
        /// an active upload fails. Otherwise it returns the description it removed from s3ft's list
        /// and from disk.
        /// </summary>
        public TransferDescription DeleteFile(string file)
        {
            if (s3ft == null || tdfHandler == null)
            {
                Log.Error(MethodBase.GetCurrentMethod(), "s3ft == null || tdfHandler == null");
                return null;
            }

            Log.Info(MethodBase.GetCurrentMethod(), "Enter");

            TransferDescription td;
            // True for every state except Uploaded, so queued, failed and in-progress uploads are
            // all reported to the FTS service as cancelled.
            bool notify = false;

            // Pause, resume, rename and delete all look up the description while holding
            // tdfHandler.lockAccess, and each calls ForceExecution before the lookup. Finished
            // descriptions are searched only when no active one matches.
            lock (tdfHandler.lockAccess)
            {
                tdfHandler.ForceExecution();

                td = s3ft.TransferDescriptions.FindSource(file);
                if (td == null) td = s3ft.TransferDescriptions.FindSourceFinished(file);
                if (td != null)
                {
                    if (td.State != TransferDescription.TransferStates.Uploaded) notify = true;
                    if (td.State == TransferDescription.TransferStates.Uploading ||
                        td.State == TransferDescription.TransferStates.UploadRetrying ||
                        td.State == TransferDescription.TransferStates.UploadingPaused)
                    {
                        // If the abort fails, nothing is removed and the caller gets null even
                        // though a description matched.
                        if (!s3ft.AbortUpload(td)) return null;
                        // The source file is only removed for uploads that were active, and only
                        // when the description asks for deletion on success.
                        if (td.DeleteTransferredFileOnSuccess && File.Exists(td.Source))
                        {
                            try
                            {
                                File.Delete(td.Source);
                            }
                            catch (Exception e)
                            {
                                // Used when the source cannot be deleted now. The file is
                                // scheduled for deletion at the next restart instead.
                                MoveFileEx(td.Source, null, MoveFileFlags.MOVEFILE_DELAY_UNTIL_REBOOT);
                            }
                        }
                    }
                    try
                    {
                        // The description leaves the in-memory list before its file is deleted. A
                        // failure here is logged, and the method still returns td.
                        s3ft.TransferDescriptions.Remove(td);
                        File.Delete(td.DescriptionFile);
                    }
                    catch (Exception e)
                    {
                        Log.Error(MethodBase.GetCurrentMethod(), "Delete file failed");
                        Log.Exception(MethodBase.GetCurrentMethod(), e);
                    }
                }
            }

            // The web service call runs after lockAccess is released, so other callers waiting on
            // the lock do not also wait on the network.
            if (notify)
            {
                Log.Info(MethodBase.GetCurrentMethod(), "Cancel uploading");

                //we notify the FTS system
                try
                {
                    FTSClient ftsClient = new FTSClient(td.FTSWebServiceURL);
                    ftsClient.SetLoginDetails(td.AppUserName, td.AppUserPassword);
                    // Uses the node, URL and credentials stored in the description, not any values
                    // from the caller.
                    ftsClient.CancelUploadFile(td.FTSNode);
                }
                catch (Exception e)
                {
                    Log.Error(MethodBase.GetCurrentMethod(), "Cancelling upload failed");
                    Log.Exception(MethodBase.GetCurrentMethod(), e);
                }
            }

            Log.Info(MethodBase.GetCurrentMethod(), "Exit td {0}", td != null ? "True" : "False");
            return td;
        }

        /// <summary>
        /// Only a description in the Uploading state is paused. A matching description in any other
        /// state is returned unchanged, and an exception is logged while td still holds what was
        /// found.
        /// </summary>
        public TransferDescription PauseFile(string file)
        {
            if (s3ft == null || tdfHandler == null)
            {
                Log.Error(MethodBase.GetCurrentMethod(), "s3ft == null || tdfHandler == null");
                return null;
            }

            Log.Info(MethodBase.GetCurrentMethod(), "Enter");

            TransferDescription td = null;

            try
            {
                lock (tdfHandler.lockAccess)
                {
                    tdfHandler.ForceExecution();

                    td = s3ft.TransferDescriptions.FindSource(file);
                    if (td == null) td = s3ft.TransferDescriptions.FindSourceFinished(file);
                    if (td != null)
                    {
                        // Paused, retrying, queued or finished uploads are left as they are.
                        if (td.State == TransferDescription.TransferStates.Uploading) s3ft.PauseUpload(td);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(MethodBase.GetCurrentMethod(), "Pause file failed");
                Log.Exception(MethodBase.GetCurrentMethod(), e);
            }

            Log.Info(MethodBase.GetCurrentMethod(), "Exit td {0}", td != null ? "True" : "False");
            return td;
        }

        /// <summary>
        /// Acts only on UploadingPaused descriptions. Other matches are returned unchanged.
        /// </summary>
        public TransferDescription ResumeFile(string file)
        {
            if (s3ft == null || tdfHandler == null)
            {
                Log.Error(MethodBase.GetCurrentMethod(), "s3ft == null || tdfHandler == null");
                return null;
            }

            Log.Info(MethodBase.GetCurrentMethod(), "Enter");

            TransferDescription td = null;

            try
            {
                lock (tdfHandler.lockAccess)
                {
                    tdfHandler.ForceExecution();

                    td = s3ft.TransferDescriptions.FindSource(file);
                    if (td == null) td = s3ft.TransferDescriptions.FindSourceFinished(file);
                    if (td != null)
                    {
                        if (td.State == TransferDescription.TransferStates.UploadingPaused)
                        {
                            // A paused description that still has an upload thread is resumed in
                            // place. One with no thread is requeued instead: it is removed from
                            // s3ft's list and its description file is moved into queueFolder.
                            if (td.uploadThread != null) s3ft.ResumeUpload(td);
                            else
                            {
                                s3ft.TransferDescriptions.Remove(td);
                                TDFHandler.MoveFile(td.DescriptionFile, tdfHandler.queueFolder);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(MethodBase.GetCurrentMethod(), "Resume file failed");
                Log.Exception(MethodBase.GetCurrentMethod(), e);
            }

            Log.Info(MethodBase.GetCurrentMethod(), "Exit td {0}", td != null ? "True" : "False");
            return td;
        }

        /// <summary>
        /// Changes the title both in memory and in the description file, whatever the transfer
        /// state.
        /// </summary>
        public TransferDescription SetFileTitle(string file, string fileTitle)
        {
            if (s3ft == null || tdfHandler == null)
            {
                Log.Error(MethodBase.GetCurrentMethod(), "s3ft == null || tdfHandler == null");
                return null;
            }

            Log.Info(MethodBase.GetCurrentMethod(), "Enter");

            TransferDescription td = null;

            try
            {
                lock (tdfHandler.lockAccess)
                {
                    tdfHandler.ForceExecution();

                    td = s3ft.TransferDescriptions.FindSource(file);
                    if (td == null) td = s3ft.TransferDescriptions.FindSourceFinished(file);
                    if (td != null)
                    {
                        td.FileTitle = fileTitle;
                        td.UpdateTitleInFile();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(MethodBase.GetCurrentMethod(), "SetFileTitle failed");
                Log.Exception(MethodBase.GetCurrentMethod(), e);
            }

            Log.Info(MethodBase.GetCurrentMethod(), "Exit td {0}", td != null ? "True" : "False");
            return td;
        }

        /// <summary>
        /// Returns null when s3ft is missing, and an empty list when nothing matches. Unlike the
        /// methods that change descriptions, it neither takes lockAccess nor calls ForceExecution.
        /// </summary>
        public List<TransferDescription> GetAllFiles()
        {
            if (s3ft == null)
            {
                Log.Error(MethodBase.GetCurrentMethod(), "s3ft == null");
                return null;
            }

            List<TransferDescription> tds = new List<TransferDescription>();

            foreach (var td in s3ft.TransferDescriptions)
            {
                // UploadFailed and any other state not listed here are left out of the result.
                if (td.State == TransferDescription.TransferStates.DescriptionLoaded ||
                    td.State == TransferDescription.TransferStates.Uploaded ||
                    td.State == TransferDescription.TransferStates.Uploading ||
                    td.State == TransferDescription.TransferStates.UploadRetrying ||
                    td.State == TransferDescription.TransferStates.UploadingPaused)
                {
                    tds.Add(td);
                }
            }

            return tds;
        }

        /// <summary>
        /// Returns the first description whose Source matches under an ordinal, case-insensitive
        /// comparison, whatever its state. It returns null when the engine is not ready or nothing
        /// matches.
        /// </summary>
        public TransferDescription GetFileDescription(string file)
        {
            if (s3ft == null)
            {
                Log.Error(MethodBase.GetCurrentMethod(), "s3ft == null");
                return null;
            }

            foreach (var td in s3ft.TransferDescriptions)
            {
                if (td.Source != null && td.Source.Equals(file, StringComparison.OrdinalIgnoreCase)) return td;
            }

            return null;
        }

        //one of the US = US Standard, USW1 = US West (Oregon), USW2 = US West (N. California), EU = EU (Ireland), APS1 = Asia Pacific (Singapore)
        //APN1 = Asia Pacific (Tokyo), SAE1 = South America (Sao Paulo)
        static string GetS3RegionURL(string region)
        {
            // Codes are matched exactly and with case. Any code not listed here maps to an empty
            // string.
            if (region == "US") return "s3.amazonaws.com";
            if (region == "USW1") return "s3-us-west-2.amazonaws.com";
            if (region == "USW2") return "s3-us-west-1.amazonaws.com";
            if (region == "EU") return "s3-eu-west-1.amazonaws.com";
            if (region == "APS1") return "s3-ap-southeast-1.amazonaws.com";
            if (region == "APN1") return "s3-ap-northeast-1.amazonaws.com";
            if (region == "SAE1") return "s3-sa-east-1.amazonaws.com";
            return "";
        }
    
        /// <summary>
        /// Runs for the life of the engine. An exception from building the objects or from
        /// UploadFiles is logged and ends the thread, and the public fields keep whatever had been
        /// assigned.
        /// </summary>
        void MainTransferEngineThread()
        {
            Log.Info(MethodBase.GetCurrentMethod(), "Enter");

            try
            {
                //we create object instances
                s3ft = new S3FileTransfer();
                s3ft.MachineId = "";
                // Subscribed before UploadFiles starts, so no progress or state change from the
                // first upload is missed.
                s3ft.UploadPartProgress_Event += UploadPartProgressEvent;
                s3ft.UploadStateChange_Event += UploadStateChangeEvent;

                tdfHandler = new TDFHandler(workingFolder, 5000, true);
                tdfHandler.OnIdle_Event += OnHandlerIdleEvent;
                tdfHandler.OnLoaded_Event += OnHandlerLoadedEvent;
                tdfHandler.OnBeforeUpload_Event += OnHandlerBeforeUploadEvent;

                // Set only after s3ft and tdfHandler exist and their events are wired, and before
                // the blocking UploadFiles call. Stop waits on this event before it reads
                // tdfHandler.
                startedEvent.Set();

                //main cycle
                tdfHandler.UploadFiles(s3ft);
            }
            catch (Exception ex)
            {
                Log.Exception(MethodBase.GetCurrentMethod(), ex);
            }

            Log.Info(MethodBase.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Speed and remaining time are only recalculated when a progress subscriber exists. A null
        /// part is ignored.
        /// </summary>
        private void UploadPartProgressEvent(Part part)
        {
            if (progressPartEvent != null)
            {
                if (part != null)
                {
                    part.td.UpdateSpeedAndSecondsRemain();
                    progressPartEvent(part);
                }
            }
        }

        /// <summary>
        /// The out result goes back to s3ft: 0 by default, the service's CompleteUploadFile code,
        /// or -2 when the call throws.
        /// </summary>
        void UploadStateChangeEvent(TransferDescription td, out int result)
        {
            //default result
            result = 0;

            //we notify the FTS system when upload is completed or failed
            if (td.State == TransferDescription.TransferStates.Uploaded || td.State == TransferDescription.TransferStates.UploadFailed)
            {
                try
                {
                    FTSClient ftsClient = new FTSClient(td.FTSWebServiceURL);
                    ftsClient.SetLoginDetails(td.AppUserName, td.AppUserPassword);
                    // CompleteUploadFile is called for failed uploads as well as finished ones.
                    result = ftsClient.CompleteUploadFile(td.FTSNode);
                    if (result != 0)
                    {
                        Log.Error(MethodBase.GetCurrentMethod(), "ftsClient.CompleteUploadFile failed with error {0}", result);
                        // A non-zero completion code is followed by a cancel call. A failing
                        // cancel is only logged, and result keeps the completion code.
                        int res = ftsClient.CancelUploadFile(td.FTSNode);
                        if (res != 0)
                        {
                            Log.Error(MethodBase.GetCurrentMethod(), "ftsClient.CancelUploadFile failed with error {0}", res);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error(MethodBase.GetCurrentMethod(), "Complete upload failed");
                    Log.Exception(MethodBase.GetCurrentMethod(), e);
                    result = -2;
                }
            }

            //pass event to UI
            if (stateChangeEvent != null) stateChangeEvent(td);
        }

        /// <summary>
        /// Assigning replaces any earlier delegate rather than adding to it. The same holds for the
        /// other event properties.
        /// </summary>
        public ProgressPartEvent ProgressPart_Event
        {
            get { return progressPartEvent; }
            set { progressPartEvent = value; }
        }

        public StateChangeEvent StateChange_Event
        {
            get { return stateChangeEvent; }
            set { stateChangeEvent = value; }
        }

        void OnHandlerIdleEvent()
        {
            if (onIdleEvent != null) onIdleEvent();
        }

        public OnIdleEvent OnIdle_Event
        {
            get { return onIdleEvent; }
            set { onIdleEvent = value; }
        }

        /// <summary>
        /// The flag is set and the handler read under one lock, and the handler is called outside
        /// it. Together with the OnLoaded_Event setter, this means that for one load event the
        /// handler runs exactly once, whichever side comes second.
        /// </summary>
        void OnHandlerLoadedEvent()
        {
            OnLoadedEvent handler;
            lock (startedEvent)
            {
                loaded = true;
                handler = onLoadedEvent;
            }
            if (handler != null) handler();
        }

        /// <summary>
        /// Returns true at once while at least two hours of credentials remain. For example, an
        /// expiry 90 minutes away triggers a refresh, while one 3 hours away does not.
        /// </summary>
        bool OnHandlerBeforeUploadEvent(TransferDescription td)
        {
            if ((td.AWSExpiration - DateTime.UtcNow) < TimeSpan.FromHours(2))
            {
                //update awsSecretKey / awsAccessKey / awsAccessToken / expiration
                bool success = false;
                try
                {
                    Log.Info(MethodBase.GetCurrentMethod(), "File {0}", td.Source);

                    FTSClient ftsClient = new FTSClient(td.FTSWebServiceURL);
                    ftsClient.SetLoginDetails(td.AppUserName, td.AppUserPassword);
                    // Asks the service for fresh settings for the stored node. The reply is parsed
                    // the same way as the reply in AddFileToUpload.
                    string result = ftsClient.UpdateUploadFileSettings(td.FTSNode);

                    Log.Info(MethodBase.GetCurrentMethod(), "UpdateUploadFileSettings returned {0} characters", result != null ? result.Length : 0);

                    if (result != null && result.Length > 0)
                    {
                        //parse xml and find all parameters
                        XmlDocument doc = new XmlDocument();
                        doc.XmlResolver = null;
                        doc.LoadXml(result);
                        XmlNode settings = doc.SelectSingleNode("Settings");

                        string resultCodeStr = settings.SelectSingleNode("ResultCode") != null ? settings.SelectSingleNode("ResultCode").InnerText : "";
                        int resultCode;
                        // A missing or unreadable ResultCode counts as -1 and is logged below as a
                        // failed refresh.
                        if (!Int32.TryParse(resultCodeStr, out resultCode)) resultCode = -1;
                        if (resultCode == 0)
                        {
                            string Agent = settings.SelectSingleNode("Agent") != null ? settings.SelectSingleNode("Agent").InnerText : "";

                            if (Agent == "AmazonS3")
                            {
                                string AWSAccessKey = settings.SelectSingleNode("AWSAccessKey") != null ? settings.SelectSingleNode("AWSAccessKey").InnerText : "";
                                string AWSSecretKey = settings.SelectSingleNode("AWSSecretKey") != null ? settings.SelectSingleNode("AWSSecretKey").InnerText : "";
                                string AWSAccessToken = settings.SelectSingleNode("AccessToken") != null ? settings.SelectSingleNode("AccessToken").InnerText : "";
                                string AWSExpiration = settings.SelectSingleNode("Expiration") != null ? settings.SelectSingleNode("Expiration").InnerText : "";
                                DateTime awsExpiration;
                                try
                                {
                                    awsExpiration = DateTime.ParseExact(AWSExpiration, "u", System.Globalization.CultureInfo.InvariantCulture);
                                }
                                catch (Exception e)
                                {
                                    Log.Error(MethodBase.GetCurrentMethod(), "AWSExpiration cannot be parsed: {0}", AWSExpiration);
                                    Log.Exception(MethodBase.GetCurrentMethod(), e);
                                    // An expiry that cannot be parsed becomes 24 hours from now,
                                    // so the next check on this description passes without a
                                    // refresh.
                                    awsExpiration = DateTime.UtcNow + new TimeSpan(24, 0, 0);
                                }

                                Log.Info(MethodBase.GetCurrentMethod(), "Update s3client");
                                td.AWSAccessKey = AWSAccessKey;
                                td.AWSSecretKey = AWSSecretKey;
                                td.AWSAccessToken = AWSAccessToken;
                                td.AWSExpiration = awsExpiration;
                                // The new credentials are applied to the description's S3 client
                                // and also written to its file, so they are still there after the
                                // description is reloaded.
                                td.UpdateS3Client();
                                td.UpdateAWSDataInFile();
                                Log.Info(MethodBase.GetCurrentMethod(), "s3client updated");

                                success = true;
                            }
                            else Log.Error(MethodBase.GetCurrentMethod(), "UpdateUploadFileSettings unsupported upload agent");
                        }
                        else Log.Error(MethodBase.GetCurrentMethod(), "UpdateUploadFileSettings returned result code {0}", resultCode);
                    }
                    else Log.Error(MethodBase.GetCurrentMethod(), "UpdateUploadFileSettings returned empty settings");

                }
                catch (Exception e)
                {
                    Log.Error(MethodBase.GetCurrentMethod(), "UpdateUploadFileSettings failed");
                    Log.Exception(MethodBase.GetCurrentMethod(), e);
                }

                // Any failed refresh deletes the upload through DeleteFile, which aborts it,
                // removes its description, and reports the cancellation to the FTS service.
                if (!success) DeleteFile(td.Source);

                return success;
            }

            return true;
        }

        /// <summary>
        /// The main thread may load the queue before the form subscribes: a handler set after
        /// loading is called at once.
        /// </summary>
        public OnLoadedEvent OnLoaded_Event
        {
            get { return onLoadedEvent; }
            // The handler is called outside the lock, on the setting thread. This happens only
            // when a non-null value is assigned after loading has been reported.
            set
            {
                bool late;
                lock (startedEvent)
                {
                    onLoadedEvent = value;
                    late = loaded;
                }
                if (late && value != null) value();
            }
        }
    }
}
