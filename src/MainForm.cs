/*
 * Runs as a hidden window that relays file uploads between client applications and an
 * S3TransferEngine. Clients register by sending a custom message carrying their process id and
 * window handle. Commands then arrive as WM_COPYDATA whose dwData names the command and whose
 * string is an XML Settings document; WndProc passes each one to the engine. Engine callbacks for
 * load, progress, state change and idle send each file's status back to every registered client as
 * WM_COPYDATA XML built from xmlFormat. Every handler that touches s3Clients locks it. The form
 * closes itself when the last client unregisters, or on an idle check that finds every client and
 * the starter process gone.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using System.Windows.Forms;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using Blueberry.S3FileTransfer;

namespace FTSUploadAgent
{
    public partial class MainForm : Form
    {
        #region WinAPI

        // The WM_COPYDATA message is used to pass data between applications
        [DllImport("User32.dll")]
        public static extern Int32 SendMessage(Int32 hWnd, Int32 Msg, Int32 wParam, ref COPYDATASTRUCT lParam);

        // This struct is sent within the WM_COPYDATA message
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct COPYDATASTRUCT
        {
            /// <summary>
            /// Carries the command or notification code (a WM_S3UA_* value) as a number, not a
            /// pointer; WndProc switches on it and SendMessageToClient fills it.
            /// </summary>
            public IntPtr dwData;
            /// <summary>
            /// Byte length of lpData including the terminating null; SendMessageToClient computes
            /// it as (characters + 1) * 2.
            /// </summary>
            public Int32 cbData;
            /// <summary>
            /// Marshalled as a null-terminated UTF-16 string, which is why the byte count doubles
            /// the character count.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpData;
        }

        /// <summary>
        /// Flags for SendMessageTimeout; only SMTO_ABORTIFHUNG combined with SMTO_ERRORONEXIT is
        /// used in this class.
        /// </summary>
        public uint SMTO_ABORTIFHUNG = 2;
        public uint SMTO_BLOCK = 1;
        public uint SMTO_NORMAL = 0;
        public uint SMTO_NOTIMEOUTIFNOTHUNG = 8;
        public uint SMTO_ERRORONEXIT = 0x20;
        /// <summary>
        /// SetLastError lets SendMessageToClient read error 1460 after a zero return and log it as
        /// a timeout.
        /// </summary>
        [DllImport("User32.dll", SetLastError = true)]
        public static extern int SendMessageTimeout(Int32 hWnd, Int32 Msg, Int32 wParam, ref COPYDATASTRUCT lParam, uint fuFlags, uint uTimeout, out UIntPtr lpdwResult);
        /// <summary>
        /// Used only to post the registered notice to the launching window, without waiting for it
        /// to process the message.
        /// </summary>
        [DllImport("User32.dll")]
        public static extern Int32 PostMessage(Int32 hWnd, Int32 Msg, Int32 wParam, Int32 lParam);

        /// <summary>
        /// Lets the listed messages through the window's User Interface Privilege Isolation message
        /// filter, so processes at a lower integrity level can send them to this window.
        /// </summary>
        [DllImport("user32", SetLastError=true)]
        public static extern bool ChangeWindowMessageFilterEx(IntPtr hWnd, uint msg, ChangeWindowMessageFilterExAction action, ref CHANGEFILTERSTRUCT changeInfo);

        /// <summary>
        /// size must hold the struct's byte size before the call; info receives the outcome as a
        /// MessageFilterInfo.
        /// </summary>
        public struct CHANGEFILTERSTRUCT
        {
            public uint size;
            public MessageFilterInfo info;
        }

        /// <summary>
        /// Outcome values written back into CHANGEFILTERSTRUCT.info.
        /// </summary>
        public enum MessageFilterInfo : uint
        {
            None = 0,
            AlreadyAllowed = 1,
            AlreadyDisAllowed = 2,
            AllowedHigher = 3
        };

        /// <summary>
        /// Action argument for ChangeWindowMessageFilterEx; the constructor only uses Allow.
        /// </summary>
        public enum ChangeWindowMessageFilterExAction : uint
        {
            Reset = 0,
            Allow = 1,
            DisAllow = 2
        };

        /// <summary>
        /// Custom messages sit above WM_USER: commands start at offset 1000 and notifications at
        /// offset 2000.
        /// </summary>
        const int WM_USER = 0x0400;
        // The WM_COPYDATA message is sent to pass data to another process
        const int WM_COPYDATA = 0x004A;

        /// <summary>
        /// WndProc treats WParam as the client's process id, which is used for duplicate checks,
        /// unregistering and idle liveness checks.
        /// </summary>
        const int WM_S3UA_REGISTER_APP     = (WM_USER + 1000); // will be sent to FTS_UPLOAD_AGENT_HWND with LParam = HWND
        const int WM_S3UA_UNREGISTER_APP   = (WM_USER + 1001); // will be sent to FTS_UPLOAD_AGENT_HWND with LParam = HWND
        /// <summary>
        /// Besides the codes listed, WndProc answers -101 when the engine step throws, -102 for an
        /// unknown dwData, and otherwise returns the engine's AddFileToUpload result.
        /// </summary>
        const int WM_S3UA_ADD_FILE         = (WM_USER + 1002); // will be sent with WM_COPYDATA request to FTS_UPLOAD_AGENT_HWND with XML data
                                                               // will return -100 if problem with XML data
                                                               // will return -103 if wParam is not the window of a registered client
        const int WM_S3UA_REMOVE_FILE      = (WM_USER + 1003);
        /// <summary>
        /// Like ADD_FILE, these arrive as the dwData of WM_COPYDATA with a Settings document
        /// holding a File element; UPDATE_FILE also needs FileTitle.
        /// </summary>
        const int WM_S3UA_PAUSE_FILE       = (WM_USER + 1004);
        const int WM_S3UA_RESUME_FILE      = (WM_USER + 1005);
        const int WM_S3UA_UPDATE_FILE      = (WM_USER + 1006);

        /// <summary>
        /// REMOVED, STATUS and PROGRESS travel as dwData inside WM_COPYDATA with xmlFormat data.
        /// BEGIN_UPDATE and END_UPDATE are sent as bare messages around a full replay.
        /// APP_REGISTERED is posted to the launcher with WParam set to this window's handle.
        /// </summary>
        const int WM_S3UA_NOTIFY_FILE_REMOVED   = (WM_USER + 2001); // will be sent to registered clients with XML data
        const int WM_S3UA_NOTIFY_FILE_STATUS    = (WM_USER + 2002);
        const int WM_S3UA_NOTIFY_FILE_PROGRESS  = (WM_USER + 2003);
        const int WM_S3UA_NOTIFY_APP_REGISTERED = (WM_USER + 2004);
        const int WM_S3UA_NOTIFY_FILE_BEGIN_UPDATE = (WM_USER + 2005);
        const int WM_S3UA_NOTIFY_FILE_END_UPDATE = (WM_USER + 2006);

        /// <summary>
        /// Written into the Status element; a Locked or unmapped transfer state is reported as 0.
        /// </summary>
        const int FILE_UPLOAD_STATUS_QUEUED = 1;
        const int FILE_UPLOAD_STATUS_INPROGRESS = 2;
        const int FILE_UPLOAD_STATUS_COMPLETED = 3;
        const int FILE_UPLOAD_STATUS_FAILED = 4;
        const int FILE_UPLOAD_STATUS_PAUSED = 5;

        /// <summary>
        /// The placeholders {0} to {14} line up with the String.Format arguments in
        /// SendMessageToClient, which escapes the text fields; FileDate and CompleteDate carry
        /// Windows FILETIME numbers.
        /// </summary>
        const string xmlFormat = "<?xml version='1.0'?>\n" +
"<Settings>\n" +
"<File>{0}</File>\n" +
"<FileTitle>{1}</FileTitle>\n" +
"<FileDate>{2}</FileDate>\n" +
"<CompleteDate>{3}</CompleteDate>\n" +
"<Status>{4}</Status>\n" +
"<Progress>{5}</Progress>\n" +
"<Size>{6}</Size>\n" +
"<UploadedSize>{7}</UploadedSize>\n" +
"<UploadSpeed>{8}</UploadSpeed>\n" +
"<SecondsRemain>{9}</SecondsRemain>\n" +
"<FileURL>{10}</FileURL>\n" +
"<Shared>{11}</Shared>\n" +
"<Type>{12}</Type>\n" +
"<SubType>{13}</SubType>\n" +
"<Guid>{14}</Guid>\n" +
"</Settings>";

        #endregion

        /// <summary>
        /// Created in the constructor after the command line is parsed and before its four events
        /// are subscribed.
        /// </summary>
        private S3TransferEngine transferEngine = null;

        /// <summary>
        /// Registered clients, matched by ProcessId on register and unregister and by HWnd on
        /// WM_COPYDATA; ScheduleRemove reads the list on its own thread, so access is guarded by
        /// lock(s3Clients).
        /// </summary>
        private List<S3Client> s3Clients;
        /// <summary>
        /// Set by OnLoadedEvent. Before that, a new registration gets no replay, and OnLoadedEvent
        /// later replays the files to every client then registered.
        /// </summary>
        private bool bLoaded = false;

        /// <summary>
        /// Holds only the most recently started removal thread; each call to RemoveFileBySource
        /// replaces it.
        /// </summary>
        private System.Threading.Thread scheduleRemoveThread = null;
        /// <summary>
        /// Process id from the /p: argument, checked by OnIdleEvent once no clients remain; it
        /// stays zero unless both /p: and /w: were given.
        /// </summary>
        private IntPtr starterProcessId = IntPtr.Zero;

        /// <summary>
        /// Reading Handle creates the window handle, which the message filter calls and the posted
        /// registered notice need.
        /// </summary>
        public MainForm(string[] args)
        {
            Log.Info(MethodInfo.GetCurrentMethod(), "Enter");
            // Kept hidden; OnVisibleChanged resets Visible to false whenever it changes.
            this.Visible = false;

            WindowState = FormWindowState.Minimized;
            ShowInTaskbar = false;

            Text = "FTSUploadAgent Hidden Form";
            Log.Info(MethodInfo.GetCurrentMethod(), "HWND is 0x{0}", Handle.ToString("X8"));

            try
            {
                // One struct is reused for all three calls; its size is set once, and info is
                // overwritten by each call.
                CHANGEFILTERSTRUCT changeInfo = new CHANGEFILTERSTRUCT();
                changeInfo.size = (uint)Marshal.SizeOf(changeInfo);

                // A failed filter change is only logged as a warning; construction continues, and
                // any exception is logged in the catch below.
                if (ChangeWindowMessageFilterEx(Handle, WM_COPYDATA, ChangeWindowMessageFilterExAction.Allow, ref changeInfo))
                {
                    Log.Info(MethodInfo.GetCurrentMethod(), "ChangeWindowMessageFilterEx WM_COPYDATA returned {0}", changeInfo.info);
                }
                else
                {
                    Log.Warning(MethodInfo.GetCurrentMethod(), "ChangeWindowMessageFilterEx WM_COPYDATA failed with {0}", Marshal.GetLastWin32Error());
                }

                if (ChangeWindowMessageFilterEx(Handle, WM_S3UA_REGISTER_APP, ChangeWindowMessageFilterExAction.Allow, ref changeInfo))
                {
                    Log.Info(MethodInfo.GetCurrentMethod(), "ChangeWindowMessageFilterEx WM_S3UA_REGISTER_APP returned {0}", changeInfo.info);
                }
                else
                {
                    Log.Warning(MethodInfo.GetCurrentMethod(), "ChangeWindowMessageFilterEx WM_S3UA_REGISTER_APP failed with {0}", Marshal.GetLastWin32Error());
                }

                if (ChangeWindowMessageFilterEx(Handle, WM_S3UA_UNREGISTER_APP, ChangeWindowMessageFilterExAction.Allow, ref changeInfo))
                {
                    Log.Info(MethodInfo.GetCurrentMethod(), "ChangeWindowMessageFilterEx WM_S3UA_UNREGISTER_APP returned {0}", changeInfo.info);
                }
                else
                {
                    Log.Warning(MethodInfo.GetCurrentMethod(), "ChangeWindowMessageFilterEx WM_S3UA_UNREGISTER_APP failed with {0}", Marshal.GetLastWin32Error());
                }
            }
            catch (Exception ex)
            {
                Log.Error(MethodInfo.GetCurrentMethod(), "ChangeWindowMessageFilterEx failed");
                Log.Exception(MethodInfo.GetCurrentMethod(), ex);
            }

            // Created before the engine, whose callbacks lock it.
            s3Clients = new List<S3Client>();

            // Parses the arguments and, if both a process id and a window handle are given,
            // notifies the launcher.
            ProcessCommandLine(args);

            // OnLoaded_Event sets bLoaded and replays the file list; OnIdle_Event may close the
            // form.
            transferEngine = new S3TransferEngine();
            transferEngine.ProgressPart_Event += new S3TransferEngine.ProgressPartEvent(ProgressEvent);
            transferEngine.StateChange_Event  += new S3TransferEngine.StateChangeEvent(StateChangeEvent);
            transferEngine.OnIdle_Event += new S3TransferEngine.OnIdleEvent(OnIdleEvent);
            transferEngine.OnLoaded_Event += new S3TransferEngine.OnLoadedEvent(OnLoadedEvent);

            Log.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Stops the engine, then takes and releases the s3Clients lock with an empty body, so it
        /// returns only after any handler holding the lock has finished.
        /// </summary>
        public void StopTransferEngine()
        {
            transferEngine.Stop();
            Log.Info(MethodInfo.GetCurrentMethod(), "lock (s3Clients)");
            lock (s3Clients)
            {
            }

            Log.Info(MethodInfo.GetCurrentMethod(), "unlock (s3Clients)");
        }
        #region ProcessCommandLine

        /// <summary>
        /// Reads case-insensitive "/p:" and "/w:" arguments as hexadecimal; for example "/P:1A2C"
        /// gives 6700. A non-hex value makes Convert.ToInt32 throw, other arguments are ignored,
        /// and a repeated prefix keeps the last value.
        /// </summary>
        void ProcessCommandLine(string[] args)
        {
            int processId = 0;
            int windowHandle = 0;
            for (int n = 0; n < args.Length; n++)
            {
                // Length > 3 requires at least one digit after the three-character prefix.
                if (args[n].Length > 3 && args[n].Substring(0, 3).ToLower() == "/p:") processId = Convert.ToInt32(args[n].Substring(3, args[n].Length - 3), 16);
                if (args[n].Length > 3 && args[n].Substring(0, 3).ToLower() == "/w:") windowHandle = Convert.ToInt32(args[n].Substring(3, args[n].Length - 3), 16);
            }

            // Only when both values are non-zero is the starter process recorded and the launcher
            // told this window's handle.
            if (processId != 0 && windowHandle != 0)
            {
                starterProcessId = (IntPtr)processId;
                PostMessage(windowHandle, WM_S3UA_NOTIFY_APP_REGISTERED, (Int32)Handle, 0); 
            }
        }
        #endregion

        #region overrided WndProc

        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                // A second registration from a process id already in the list returns at once: the
                // existing entry, including its HWnd, is kept, and the message gets no replay and
                // no base handling.
                case WM_S3UA_REGISTER_APP:
                    {
                        Log.Info(MethodInfo.GetCurrentMethod(), "WM_S3UA_REGISTER_APP");
                        Log.Info(MethodInfo.GetCurrentMethod(), "lock (s3Clients)");
                        lock (s3Clients)
                        {
                            foreach (S3Client c in s3Clients)
                            {
                                if(c.ProcessId == m.WParam)
                                {
                                	return;	
                                } 
                            }
                        }
                        Log.Info(MethodInfo.GetCurrentMethod(), "unlock (s3Clients)");
                        // LParam is the window that later WM_COPYDATA senders must pass as their
                        // WParam, and the window that notifications are sent to.
                        S3Client client = new S3Client();
                        client.ProcessId = m.WParam;
                        client.HWnd = m.LParam;
                        Log.Info(MethodInfo.GetCurrentMethod(), "lock (s3Clients) 2");
                        lock (s3Clients)
                        {
                            s3Clients.Add(client);
                        }
                        Log.Info(MethodInfo.GetCurrentMethod(), "unlock (s3Clients) 2");

						// Only the new client gets the replay: BEGIN_UPDATE, one STATUS per engine
						// file, then END_UPDATE.
						if(bLoaded)
						{
	                        List<TransferDescription> tds = transferEngine.GetAllFiles();
                            
                            SendMessageToClient(client, WM_S3UA_NOTIFY_FILE_BEGIN_UPDATE);
	                        foreach (TransferDescription td in tds)
	                        {
				                SendMessageToClient(client, WM_S3UA_NOTIFY_FILE_STATUS, td);
	                        }
                            SendMessageToClient(client, WM_S3UA_NOTIFY_FILE_END_UPDATE);
						}
                        Log.Info(MethodInfo.GetCurrentMethod(), "WM_S3UA_REGISTER_APP exit"); 
                    }
                    break;
                // Removes the first client whose process id matches. The break is needed because
                // continuing a foreach after Remove would throw on the next step.
                case WM_S3UA_UNREGISTER_APP:
                    {
                        Log.Info(MethodInfo.GetCurrentMethod(), "WM_S3UA_UNREGISTER_APP");
                        int count = 1; 
                        Log.Info(MethodInfo.GetCurrentMethod(), "lock (s3Clients)");
                        lock (s3Clients)
                        {
                            foreach (S3Client c in s3Clients)
                            {
                                if (c.ProcessId == m.WParam)
                                {
                                    s3Clients.Remove(c);
                                    break;
                                }
                            }
                            count = s3Clients.Count; 
                        }
                        Log.Info(MethodInfo.GetCurrentMethod(), "unlock (s3Clients)");

                        // Closes the agent whenever the list is empty afterwards, including when
                        // the id was never registered and the list was already empty.
                        if (count == 0) Exit();
                        Log.Info(MethodInfo.GetCurrentMethod(), "WM_S3UA_UNREGISTER_APP exit"); 
                    }
                    break;
                // The sender must pass its registered window handle in WParam; otherwise the reply
                // is -103 and the payload is not read.
                case WM_COPYDATA:
                    {
                        Log.Info(MethodInfo.GetCurrentMethod(), "WM_COPYDATA");
                        bool registered = false;
                        lock (s3Clients)
                        {
                            foreach (S3Client c in s3Clients)
                                if (c.HWnd == m.WParam) registered = true;
                        }
                        if (!registered)
                        {
                            Log.Error(MethodInfo.GetCurrentMethod(), "WM_COPYDATA from a window that is not registered: 0x{0}", m.WParam.ToString("X8"));
                            m.Result = (IntPtr)(-103);
                            break;
                        }
                        // Copies the unmanaged COPYDATASTRUCT that LParam points to, marshalling
                        // lpData as a UTF-16 string.
                        COPYDATASTRUCT CopyData = (COPYDATASTRUCT)m.GetLParam(typeof(COPYDATASTRUCT));

                        // dwData selects the command; every command carries its arguments as XML
                        // in lpData.
                        int message = (int)CopyData.dwData;
                        switch (message)
                        {
                            case WM_S3UA_ADD_FILE:
                                {
                                    Log.Info(MethodInfo.GetCurrentMethod(), "WM_S3UA_ADD_FILE");
                                    // AddFile's return value becomes the value SendMessage returns
                                    // to the client.
                                    m.Result =(IntPtr)AddFile(CopyData.lpData);
                                    Log.Info(MethodInfo.GetCurrentMethod(), "WM_S3UA_ADD_FILE exit"); 
                                }
                                break;
                            case WM_S3UA_REMOVE_FILE:
                                {
                                    Log.Info(MethodInfo.GetCurrentMethod(), "WM_S3UA_REMOVE_FILE");
                                    // Remove, pause, resume and update return 0 to the sender
                                    // whatever the outcome; failures appear only in the log.
                                    RemoveFile(CopyData.lpData);
                                    Log.Info(MethodInfo.GetCurrentMethod(), "WM_S3UA_REMOVE_FILE exit"); 
                                }
                                 break;
                            case WM_S3UA_PAUSE_FILE:
                                {
                                    Log.Info(MethodInfo.GetCurrentMethod(), "WM_S3UA_PAUSE_FILE");
                                    PauseFile(CopyData.lpData);
                                    Log.Info(MethodInfo.GetCurrentMethod(), "WM_S3UA_PAUSE_FILE exit"); 
                                }
                                break;
                            case WM_S3UA_RESUME_FILE:
                                {
                                    Log.Info(MethodInfo.GetCurrentMethod(), "WM_S3UA_RESUME_FILE");
                                    ResumeFile(CopyData.lpData);
                                    Log.Info(MethodInfo.GetCurrentMethod(), "WM_S3UA_RESUME_FILE exit"); 
                                }
                                break;
                            case WM_S3UA_UPDATE_FILE:
                                {
                                    Log.Info(MethodInfo.GetCurrentMethod(), "WM_S3UA_UPDATE_FILE");
                                    UpdateFile(CopyData.lpData);
                                    Log.Info(MethodInfo.GetCurrentMethod(), "WM_S3UA_UPDATE_FILE exit"); 
                                }
                                break;
                            default:
                                Log.Error(MethodInfo.GetCurrentMethod(), "Unknown data kind: {0}", CopyData.dwData);
                                m.Result = (IntPtr)(-102);
                                break;
                        }
                    }
                    break;
                // All other messages, including normal window messages, go to the Form's default
                // handling.
                default:
                    {
                        base.WndProc(ref m);
                    }
                    break;
            }
        }

        #endregion

        #region SendMessageToClient

        /// <summary>
        /// With a description, builds XML and sends WM_COPYDATA with dwData set to the notification
        /// code; without one, sends the code itself with an empty COPYDATASTRUCT. Each send blocks
        /// the calling thread for up to 10 seconds. Clients with a zero window handle are skipped.
        /// </summary>
        unsafe void SendMessageToClient(S3Client client, int message, TransferDescription td = null)
        {
            if ((int)client.HWnd == 0) return;

            COPYDATASTRUCT cpd;
            if (td != null)
            {
                // Percentage is uploaded bytes over source size; for example 2,500,000 of
                // 10,000,000 gives 25. A zero source size leaves it 0.
                int percentage = 0;
                if (td.SourceFileSize != 0)
                {
                    percentage = (int)((td.lastCalculatedUploadedSize * 100) / td.SourceFileSize);
                }

                int status = 0;
                // Pending and Stopped force 0 percent and Done or WarningCannotStop force 100.
                // Locked and unlisted states keep status 0 and the computed percentage.
                switch (td.State)
                {
                    case TransferDescription.TransferStates.Pending:
                        status = FILE_UPLOAD_STATUS_QUEUED;
                        percentage = 0;
                        break;
                    case TransferDescription.TransferStates.Transfering:
                        status = FILE_UPLOAD_STATUS_INPROGRESS;
                        break;
                    case TransferDescription.TransferStates.Locked:
                        break;
                    case TransferDescription.TransferStates.Done:
                    case TransferDescription.TransferStates.WarningCannotStop:
                        status = FILE_UPLOAD_STATUS_COMPLETED;
                        percentage = 100;
                        break;
                    case TransferDescription.TransferStates.Stopped:
                        status = FILE_UPLOAD_STATUS_FAILED;
                        percentage = 0;
                        break;
                    case TransferDescription.TransferStates.Paused:
                        status = FILE_UPLOAD_STATUS_PAUSED;
                        break;
                    default:
                        break;
                }

                // SpecifyKind relabels the values as UTC without converting them, so ToFileTimeUtc
                // applies no local-time offset.
                var fileDateU = DateTime.SpecifyKind(td.FileDate, DateTimeKind.Utc);
                var completeDateU = DateTime.SpecifyKind(td.CompleteDate, DateTimeKind.Utc);

                // SecurityElement.Escape turns &, <, >, quotes and apostrophes in the text fields
                // into entities so the document stays well-formed; numbers go in as formatted.
                // Size uses FileSize while the percentage uses SourceFileSize.
                string xmlString = String.Format(xmlFormat,
                                                 SecurityElement.Escape(td.Source),
                                                 SecurityElement.Escape(td.FileTitle),
                                                 fileDateU.ToFileTimeUtc(),
                                                 completeDateU.ToFileTimeUtc(),
                                                 status,
                                                 percentage,
                                                 td.FileSize,
                                                 td.lastCalculatedUploadedSize,
                                                 td.CurrentUploadSpeed,
                                                 td.CurrentSecondsRemain,
                                                 SecurityElement.Escape(td.FileURL),
                                                 td.Shared,
                                                 SecurityElement.Escape(td.Type),
                                                 SecurityElement.Escape(td.SubType),
                                                 SecurityElement.Escape(td.Guid));

                cpd.dwData = (IntPtr)message;
                cpd.lpData = xmlString;
                // Byte count includes the null terminator; for example a 3-character string gives
                // (3 + 1) * 2 = 8 bytes.
                cpd.cbData = (xmlString.Length + 1) * 2;

                try
                {
                    UIntPtr errResult = UIntPtr.Zero;
                    // The client's own handle is passed as WParam here. Only a timeout (error
                    // 1460) is logged; other failures are silent.
                    if (SendMessageTimeout((int)client.HWnd, WM_COPYDATA, (int)client.HWnd, ref cpd, SMTO_ABORTIFHUNG | SMTO_ERRORONEXIT, 10000, out errResult) == 0
                        && Marshal.GetLastWin32Error() == 1460)
                    {
                        Log.Error(MethodInfo.GetCurrentMethod(), "SendMessageTimeout WM_COPYDATA timeout");
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(MethodInfo.GetCurrentMethod(), ex);
                }
            }
            else
            {
                // Begin and end markers carry no payload, so the struct is empty with a zero byte
                // count.
                cpd.dwData = IntPtr.Zero;
                cpd.lpData = "";
                cpd.cbData = 0;

                try
                {
                    UIntPtr errResult = UIntPtr.Zero;
                    if (SendMessageTimeout((int)client.HWnd, message, 0 /* ignored */, ref cpd, SMTO_ABORTIFHUNG | SMTO_ERRORONEXIT, 10000, out errResult) == 0
                        && Marshal.GetLastWin32Error() == 1460)
                    {
                        Log.Error(MethodInfo.GetCurrentMethod(), "SendMessageTimeout message: {0} timeout", message);
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(MethodInfo.GetCurrentMethod(), ex);
                }
            }
        }
        #endregion

        #region AddFile

        /// <summary>
        /// Phase one parses the XML. UserName, UserPassword, File, FileTitle, NodePath,
        /// FTSWebServiceURL, DeleteOnComplete and DeleteTDFOnComplete are required: a missing one
        /// throws and the result is -100. Phase two picks a file name the engine does not already
        /// track, renames the file on disk, and queues it.
        /// </summary>
        int AddFile(string xmlSettings)
        {
            Log.Info(MethodInfo.GetCurrentMethod(), "Enter");

            string userName = "";
            string userPassword = "";
            string file = "";
            string fileTitle = "";
            string nodePath = "";
            string ftsUrl = "";
            string metadata = "";
            bool deleteOnComplete = false;
            bool deleteTDFOnComplete = false;
            int shared = 0;
            string type = "";
            string subtype = "";
            string guid = "";
            try
            {
                var doc = new XmlDocument();
                // A null XmlResolver keeps the parser from fetching external DTDs or entities.
                doc.XmlResolver = null;
                Log.Info(MethodInfo.GetCurrentMethod(), "Before doc.LoadXml");
                doc.LoadXml(xmlSettings);
                var settings = doc.SelectSingleNode("Settings");
                userName = settings.SelectSingleNode("UserName").InnerText;
                userPassword = settings.SelectSingleNode("UserPassword").InnerText;
                file = settings.SelectSingleNode("File").InnerText;
                fileTitle = settings.SelectSingleNode("FileTitle").InnerText;
                nodePath = settings.SelectSingleNode("NodePath").InnerText;
                ftsUrl = settings.SelectSingleNode("FTSWebServiceURL").InnerText;
                // True only for the text "true" in any letter case; any other text is false.
                deleteOnComplete = settings.SelectSingleNode("DeleteOnComplete").InnerText.ToLower().Equals("true");
                deleteTDFOnComplete = settings.SelectSingleNode("DeleteTDFOnComplete").InnerText.ToLower().Equals("true");
                // Metadata is optional. Its inner XML is wrapped in a fresh Metadata document,
                // which is both passed whole to the engine and reparsed for Type, SubType, Guid
                // and Shared.
                var metaNode = settings.SelectSingleNode("Metadata");
                if (metaNode != null)
                {
                    metadata = "<?xml version='1.0'?>\n<Metadata>\n" + metaNode.InnerXml + "</Metadata>";
                    var docMeta = new XmlDocument();
                    docMeta.XmlResolver = null;
                    Log.Info(MethodInfo.GetCurrentMethod(), "Before docMeta.LoadXml");
                    docMeta.LoadXml(metadata);
                    var node = docMeta.SelectSingleNode("Metadata");
                    if (node != null)
                    {
                        var tag = node.SelectSingleNode("Type");
                        if (tag != null) type = tag.InnerText;
                        tag = node.SelectSingleNode("SubType");
                        if (tag != null) subtype = tag.InnerText;
                        tag = node.SelectSingleNode("Guid");
                        if (tag != null) guid = tag.InnerText;
                        tag = node.SelectSingleNode("Shared");
                        // TryParse leaves shared at 0 when the text is not an integer.
                        if (tag != null) Int32.TryParse(tag.InnerText, out shared);
                    }
                }
                Log.Info(MethodInfo.GetCurrentMethod(), "After doc.LoadXml");
            }
            catch (Exception ex)
            {
                Log.Error(MethodInfo.GetCurrentMethod(), "Exception at XML reading");
                Log.Exception(MethodInfo.GetCurrentMethod(), ex);
                return -100;
            }
            string originalFile = file;
            int result = 0;
            try
            {
                Log.Info(MethodInfo.GetCurrentMethod(), "Before transferEngine.GetFileDescription");
                var td = transferEngine.GetFileDescription(file);
                Log.Info(MethodInfo.GetCurrentMethod(), "After transferEngine.GetFileDescription");

                int cnt = 1;
                string actualFile = file;
                while (td != null)
                {
                    Log.Info(MethodInfo.GetCurrentMethod(), "td != null");
                    var path = System.IO.Path.GetDirectoryName(file);
                    var fileName = System.IO.Path.GetFileNameWithoutExtension(file) + "_" + cnt.ToString();
                    var extension = System.IO.Path.GetExtension(file);
                    actualFile = System.IO.Path.Combine(path, fileName + extension);
                    cnt++;
                    Log.Info(MethodInfo.GetCurrentMethod(), "NewFileName: {0}", actualFile);

                    if (System.IO.File.Exists(actualFile))
                    {
                        Log.Info(MethodInfo.GetCurrentMethod(), "File exists, continue");
                    }
                    else
                    {
                        Log.Info(MethodInfo.GetCurrentMethod(), "Before GetFileDescription");
                        td = transferEngine.GetFileDescription(actualFile);
                    }
                }

                // Renames the file on disk to the chosen free name so the engine queues it under
                // that path.
                if (file != actualFile)
                {
                    Log.Info(MethodInfo.GetCurrentMethod(), "Move file: {0}", actualFile);
                    System.IO.File.Move(file, actualFile);
                    file = actualFile;
                }

                Log.Info(MethodInfo.GetCurrentMethod(), "Before transferEngine.AddFileToUpload");
                result = transferEngine.AddFileToUpload(file,
                                                        nodePath,
                                                        fileTitle,
                                                        userName,
                                                        userPassword,
                                                        ftsUrl,
                                                        metadata,
                                                        deleteOnComplete,
                                                        deleteTDFOnComplete, shared, 
                                                        type, 
                                                        subtype, 
                                                        guid);
                // A non-zero engine result undoes the rename.
                if (result != 0 && file != originalFile) System.IO.File.Move(file, originalFile);
            }
            catch (Exception ex)
            {
                Log.Error(MethodInfo.GetCurrentMethod(), "Exception at GetFileDescription and below");
                Log.Exception(MethodInfo.GetCurrentMethod(), ex);
                // file differs from originalFile only after the rename succeeded, so an exception
                // thrown before the engine returned moves the file back. An exception after a
                // non-zero result skips this, because that path already undid the rename.
                if (result == 0 && file != originalFile) System.IO.File.Move(file, originalFile);
                return -101;
            }
            Log.Info(MethodInfo.GetCurrentMethod(), "Exit with res {0}", result);
            return result;
        }
        #endregion

        #region RemoveFile

        /// <summary>
        /// Runs on its own thread with the removed description and sends FILE_REMOVED to every
        /// client while holding the lock, so RemoveFileBySource returns without waiting on the
        /// sends.
        /// </summary>
        void ScheduleRemove(object tdObject)
        {
            Log.Info(MethodInfo.GetCurrentMethod(), "lock (s3Clients)");
            lock (s3Clients)
            {
                foreach (S3Client client in s3Clients)
                    SendMessageToClient(client, WM_S3UA_NOTIFY_FILE_REMOVED, (TransferDescription)tdObject);
            }

            Log.Info(MethodInfo.GetCurrentMethod(), "unlock (s3Clients)");
        }

        /// <summary>
        /// The text of each named element under Settings, or null, logged, when the XML cannot be
        /// read or an element is missing.
        /// </summary>
        string[] ReadSettings(string xmlSettings, params string[] names)
        {
            try
            {
                var doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xmlSettings);
                var settings = doc.SelectSingleNode("Settings");
                // ToArray forces every lookup inside the try, so a missing element is caught here
                // rather than when the caller reads the values.
                return names.Select(name => settings.SelectSingleNode(name).InnerText).ToArray();
            }
            catch (Exception ex)
            {
                Log.Error(MethodInfo.GetCurrentMethod(), "Exception at XML reading");
                Log.Exception(MethodInfo.GetCurrentMethod(), ex);
                return null;
            }
        }

        /// <summary>
        /// Reads only the File element; a parse failure returns quietly, and the sender gets 0
        /// either way.
        /// </summary>
        void RemoveFile(string xmlSettings)
        {
            Log.Info(MethodInfo.GetCurrentMethod(), "Enter");

            string[] values = ReadSettings(xmlSettings, "File");
            if (values == null) return;
            string file = values[0];

            RemoveFileBySource(file);

            Log.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// DeleteFile returns a description only when the engine removed something; only then is a
        /// thread started to tell clients.
        /// </summary>
        void RemoveFileBySource(string file)
        {
            Log.Info(MethodInfo.GetCurrentMethod(), "Enter");

            var td = transferEngine.DeleteFile(file);
            if (td != null)
            {
                scheduleRemoveThread = new System.Threading.Thread(ScheduleRemove);
                scheduleRemoveThread.Name = "Schedule Remove Thread";
                scheduleRemoveThread.Start(td);
            }

            Log.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Forwards the File path to the engine; this method sends no notification itself.
        /// </summary>
        void PauseFile(string xmlSettings)
        {
            Log.Info(MethodInfo.GetCurrentMethod(), "Enter");

            string[] values = ReadSettings(xmlSettings, "File");
            if (values == null) return;
            string file = values[0];

            transferEngine.PauseFile(file);
            Log.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Forwards the File path to the engine; this method sends no notification itself.
        /// </summary>
        void ResumeFile(string xmlSettings)
        {
            Log.Info(MethodInfo.GetCurrentMethod(), "Enter");

            string[] values = ReadSettings(xmlSettings, "File");
            if (values == null) return;
            string file = values[0];

            transferEngine.ResumeFile(file);

            Log.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }

        /// <summary>
        /// Needs both File and FileTitle. When the engine returns the updated description,
        /// StateChangeEvent broadcasts it and, for a finished upload, also trims the history.
        /// </summary>
        void UpdateFile(string xmlSettings)
        {
            Log.Info(MethodInfo.GetCurrentMethod(), "Enter");

            string[] values = ReadSettings(xmlSettings, "File", "FileTitle");
            if (values == null) return;
            string file = values[0];
            string title = values[1];

            var td = transferEngine.SetFileTitle(file, title);
            if (td != null) StateChangeEvent(td);

            Log.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        #endregion

        #region OnIdleEvent

        /// <summary>
        /// Drops clients whose process id no longer resolves, because GetProcessById throws, and
        /// n-- keeps the index on the next entry after RemoveAt. If no clients remain, the agent
        /// closes only when the starter process lookup also throws.
        /// </summary>
        void OnIdleEvent()
        {
            Log.Info(MethodInfo.GetCurrentMethod(), "lock (s3Clients)");
            int count = 1;
            lock (s3Clients)
            {
                for (int n = 0; n < s3Clients.Count; n++)
                {
                    var client = s3Clients[n];
                    try
                    {
                        System.Diagnostics.Process.GetProcessById((int)client.ProcessId).Dispose();
                    }
                    catch
                    {
                        Log.Warning(MethodInfo.GetCurrentMethod(), "Client exited, HWND: 0x{0}, ProcessId: 0x{1}", client.HWnd.ToString("X8"), client.ProcessId.ToString("X8"));
                        s3Clients.RemoveAt(n);
                        n--;
                    }
                }

                count = s3Clients.Count;

                if (count == 0)
                {
                    // Reset to 1 so that an empty client list alone does not close the agent; only
                    // a failed starter lookup brings it back to 0.
                    count = 1;
                    try
                    {
                        System.Diagnostics.Process.GetProcessById((int)starterProcessId).Dispose();
                    }
                    catch
                    {
                        Log.Warning(MethodInfo.GetCurrentMethod(), "Starter process exited, ProcessId: 0x{0}", starterProcessId.ToString("X8"));
                        count--;
                    }
                }

            }
            Log.Info(MethodInfo.GetCurrentMethod(), "unlock (s3Clients)");

            if (count == 0) Exit();
        }

        /// <summary>
        /// Can be called from engine callbacks off the UI thread; BeginInvoke reposts the call to
        /// the UI thread, where Close runs.
        /// </summary>
        void Exit()
        {
            Log.Info(MethodInfo.GetCurrentMethod(), "Closing app");
            if (this.InvokeRequired)
            {
                Log.Info(MethodInfo.GetCurrentMethod(), "this.InvokeRequired");
                this.BeginInvoke(new Action(this.Exit));
            }
            else Close();
        }

        #endregion

        #region S3TransferEngine events

        #region OnLoadedEvent

        /// <summary>
        /// Sets bLoaded and then sends every registered client the full replay: BEGIN_UPDATE, one
        /// STATUS per file, END_UPDATE.
        /// </summary>
        void OnLoadedEvent()
        {
            Log.Info(MethodInfo.GetCurrentMethod(), "Enter");

			bLoaded = true;

            var tds = transferEngine.GetAllFiles();
            
            Log.Info(MethodInfo.GetCurrentMethod(), "lock (s3Clients)");
            lock (s3Clients)
            {
                foreach (S3Client client in s3Clients)
                {
                    SendMessageToClient(client, WM_S3UA_NOTIFY_FILE_BEGIN_UPDATE);
                    foreach (TransferDescription td in tds)
                    {
                        SendMessageToClient(client, WM_S3UA_NOTIFY_FILE_STATUS, td);
                    }
                    SendMessageToClient(client, WM_S3UA_NOTIFY_FILE_END_UPDATE);
                }
            }
            Log.Info(MethodInfo.GetCurrentMethod(), "unlock (s3Clients)");
            Log.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        #endregion

        #region ProgressEvent

        /// <summary>
        /// Sends the owning transfer's description as FILE_PROGRESS to every client; the percentage
        /// and speed come from the description, not from the part.
        /// </summary>
        void ProgressEvent(Part part)
        {
            Log.Info(MethodInfo.GetCurrentMethod(), "lock (s3Clients)");
            lock (s3Clients)
            {
                foreach (S3Client client in s3Clients)
                    SendMessageToClient(client, WM_S3UA_NOTIFY_FILE_PROGRESS, part.td);
            }
            Log.Info(MethodInfo.GetCurrentMethod(), "unlock (s3Clients)");
        }
        #endregion

        #region StateChangeEvent

        /// <summary>
        /// Broadcasts the new status. When an upload finishes and its DeleteTDFOnSuccess is false,
        /// trims the engine's files to the 20 newest by Created, never removing the one that just
        /// finished.
        /// </summary>
        void StateChangeEvent(TransferDescription td)
        {
            Log.Info(MethodInfo.GetCurrentMethod(), "lock (s3Clients)");
            lock (s3Clients)
            {
                foreach (S3Client client in s3Clients)
                    SendMessageToClient(client, WM_S3UA_NOTIFY_FILE_STATUS, td);
            }
            Log.Info(MethodInfo.GetCurrentMethod(), "unlock (s3Clients)");
			
			if((td.State == TransferDescription.TransferStates.Done)||
			   (td.State == TransferDescription.TransferStates.WarningCannotStop))
			   if(!td.DeleteTDFOnSuccess)
			   {
			   	var tds = transferEngine.GetAllFiles();
			   	if(tds != null)
			   	{
			   		// Sorted oldest first, so with 23 files the three oldest are removed through
			   		// RemoveFileBySource, each starting its own notification thread.
			   		tds = tds.OrderBy(x=> x.Created).ToList();
			   		int n = 0;
			   		// Stops when 20 remain or when only the finished file is left to skip at the
			   		// end of the list.
			   		while((tds.Count > 20)&&(n < tds.Count))
			   		{
			   			if(tds[n] != td)
			   			{
			   				RemoveFileBySource(tds[n].Source);
			   				tds.RemoveAt(n);
			   			}
			   			else n++;
			   		}
			   	}
			   }
			
            Log.Info(MethodInfo.GetCurrentMethod(), "Exit");
        }
        #endregion
        #endregion

        #region form event

        /// <summary>
        /// Forces the form hidden on every visibility change; base is not called, so VisibleChanged
        /// subscribers are not raised.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            this.Visible = false;
        }
        #endregion
    }
}
