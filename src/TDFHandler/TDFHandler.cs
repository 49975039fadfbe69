/*
 * Runs the loop that turns description files into uploads. UploadFiles first loads the TDF_*.txt
 * files already in the working folder. It then repeatedly moves new ones in from the Queue
 * subfolder, starts each description still in DescriptionLoaded, and drops uploaded ones that ask
 * for it. Each pass holds lockAccess, which other code can take so that it doesn't change the list
 * or the folders in the middle of a pass. Between passes the loop sleeps for interval
 * milliseconds, or less if ForceExecution or StopWatching signals wakeEvent; StopWatching also
 * ends the loop, which then stops the listed uploads.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Blueberry.S3FileTransfer;
using FTSUploadAgent;

namespace Blueberry.TDFHandler
{
    /// <summary>
    /// Keeps the description files in the working folder and runs the main cycle: it takes up
    /// new descriptions from queueFolder, starts their uploads and drops finished ones.
    /// </summary>
    public class TDFHandler
    {
        public delegate void OnIdleEvent();
        public delegate void OnLoadedEvent();
        public delegate bool OnBeforeUploadEvent(TransferDescription td);

        public event OnIdleEvent OnIdle_Event;
        public event OnLoadedEvent OnLoaded_Event;
        public event OnBeforeUploadEvent OnBeforeUpload_Event;

        public const string DescriptionPattern = "TDF_*.txt";

        public string queueFolder;
        public object lockAccess = new object();

        string workingFolder;
        int interval;
        volatile bool watching;
        AutoResetEvent wakeEvent = new AutoResetEvent(false);

        public TDFHandler(string workingFolder, int interval, bool watching)
        {
            this.workingFolder = workingFolder;
            this.interval = interval;
            this.watching = watching;
            queueFolder = Path.Combine(workingFolder, "Queue");
            // Creating the queue folder also creates the working folder if it is missing, so the
            // first GetFiles calls don't throw.
            Directory.CreateDirectory(queueFolder);
        }

        /// <summary>
        /// Moves a file into a folder under its own name; the new path.
        /// </summary>
        public static string MoveFile(string file, string folder)
        {
            string target = Path.Combine(folder, Path.GetFileName(file));
            // File.Move throws if the target folder already holds a file of that name.
            File.Move(file, target);
            return target;
        }

        /// <summary>
        /// The main cycle: returns after StopWatching.
        /// </summary>
        public void UploadFiles(S3FileTransfer.S3FileTransfer s3ft)
        {
            lock (lockAccess)
            {
                foreach (string file in Directory.GetFiles(workingFolder, DescriptionPattern))
                {
                    var td = Load(file);
                    if (td == null) continue;
                    // An upload that was running when the agent ended is set back to
                    // DescriptionLoaded in memory, so the loop starts it afresh. Paused and
                    // finished states are kept.
                    if (td.State == TransferDescription.TransferStates.Uploading || td.State == TransferDescription.TransferStates.UploadRetrying)
                    {
                        td.State = TransferDescription.TransferStates.DescriptionLoaded;
                    }
                    s3ft.TransferDescriptions.Add(td);
                }
            }
            Log.Info(MethodBase.GetCurrentMethod(), "Loaded {0} descriptions from {1}", s3ft.TransferDescriptions.Count(), workingFolder);
            // Fires once, after the first load and before the first pass.
            if (OnLoaded_Event != null) OnLoaded_Event();

            while (watching)
            {
                lock (lockAccess)
                {
                    foreach (string file in Directory.GetFiles(queueFolder, DescriptionPattern))
                    {
                        // The file is moved before it is loaded, so a file that can't be loaded
                        // stays in the working folder and is only tried again at the next start.
                        var td = Load(MoveFile(file, workingFolder));
                        if (td == null) continue;
                        // A queued description always starts as new, whatever state its file
                        // holds.
                        td.State = TransferDescription.TransferStates.DescriptionLoaded;
                        s3ft.TransferDescriptions.Add(td);
                    }

                    foreach (var td in s3ft.TransferDescriptions)
                    {
                        // Checked for each description, so StopWatching doesn't have to wait for
                        // the rest of the list.
                        if (!watching) break;
                        // A handler that returns false keeps the description waiting; it is asked
                        // again on the next pass.
                        if (td.State == TransferDescription.TransferStates.DescriptionLoaded && (OnBeforeUpload_Event == null || OnBeforeUpload_Event(td)))
                        {
                            s3ft.StartUpload(td);
                        }
                        else if (td.State == TransferDescription.TransferStates.Uploaded && td.DeleteTDFOnSuccess)
                        {
                            Log.Info(MethodBase.GetCurrentMethod(), "Drop {0}", td.DescriptionFile);
                            // Removing while iterating works because the collection enumerates a
                            // copy.
                            s3ft.TransferDescriptions.Remove(td);
                            File.Delete(td.DescriptionFile);
                        }
                    }
                }

                // Idle means no description holds a thread reference. Upload and Retry clear it
                // before their final state, so finished uploads count as idle.
                if (!s3ft.TransferDescriptions.Any(td => td.uploadThread != null) && OnIdle_Event != null) OnIdle_Event();
                // An AutoResetEvent that was signalled during a pass makes this wait return at
                // once.
                wakeEvent.WaitOne(interval);
            }

            // The states stay as they are, so a paused upload is loaded as paused at the next
            // start.
            foreach (var td in s3ft.TransferDescriptions) s3ft.StopUpload(td);
            Log.Info(MethodBase.GetCurrentMethod(), "Stopped");
        }

        /// <summary>
        /// Wakes the cycle at once.
        /// </summary>
        public void ForceExecution()
        {
            wakeEvent.Set();
        }

        /// <summary>
        /// Ends the cycle and the running uploads; the description files stay.
        /// </summary>
        public void StopWatching()
        {
            watching = false;
            wakeEvent.Set();
        }

        static TransferDescription Load(string file)
        {
            try
            {
                return TransferDescription.Load(file);
            }
            catch (Exception e)
            {
                Log.Error(MethodBase.GetCurrentMethod(), "Cannot load {0}", file);
                Log.Exception(MethodBase.GetCurrentMethod(), e);
                return null;
            }
        }
    }
}
