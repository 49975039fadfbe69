// Stand-in for a client application of the upload agent, and for the part Windows plays in
// carrying window messages. It loads FTSUploadAgent.exe, runs its entry point on an STA thread
// as its starter, takes the agent's messages from the Windows-call stand-in (libUser32.so) and
// delivers its own to the agent's form as Windows would.
// Commands on standard input: register, add <Settings XML file>, remove <file>, pause <file>,
// resume <file>, title <file> <title>, unregister. It ends when the agent ends.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace ClientApp
{
    /// <summary>
    /// One message the agent sent: its name, and for WM_COPYDATA the XML's fields.
    /// </summary>
    public class Notification
    {
        public int Message;
        public string Name;
        public Dictionary<string, string> Fields = new Dictionary<string, string>();

        public override string ToString()
        {
            return Name + string.Concat(Fields.Select(f => " " + f.Key + "=" + f.Value));
        }
    }

    public class AgentClient
    {
        public const int WM_USER = 0x0400;
        public const int WM_COPYDATA = 0x004A;
        public const int WM_S3UA_REGISTER_APP = WM_USER + 1000;
        public const int WM_S3UA_UNREGISTER_APP = WM_USER + 1001;
        public const int WM_S3UA_ADD_FILE = WM_USER + 1002;
        public const int WM_S3UA_REMOVE_FILE = WM_USER + 1003;
        public const int WM_S3UA_PAUSE_FILE = WM_USER + 1004;
        public const int WM_S3UA_RESUME_FILE = WM_USER + 1005;
        public const int WM_S3UA_UPDATE_FILE = WM_USER + 1006;
        public const int WM_S3UA_NOTIFY_APP_REGISTERED = WM_USER + 2004;

        static readonly Dictionary<int, string> names = new Dictionary<int, string>
        {
            { WM_USER + 2001, "FILE_REMOVED" }, { WM_USER + 2002, "FILE_STATUS" }, { WM_USER + 2003, "FILE_PROGRESS" },
            { WM_S3UA_NOTIFY_APP_REGISTERED, "APP_REGISTERED" }, { WM_USER + 2005, "BEGIN_UPDATE" }, { WM_USER + 2006, "END_UPDATE" }
        };

        delegate IntPtr Receiver(int hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("User32.dll")]
        static extern void SetMessageReceiver(Receiver receiver);

        static Receiver receiver;
        static AgentClient current;

        /// <summary>
        /// This client's own window number.
        /// </summary>
        public readonly int Window = 0x5A5A;
        public readonly List<Notification> Received = new List<Notification>();
        public event Action<Notification> OnReceived;
        public int AgentWindow;
        public Thread AgentThread;

        public static int ProcessId
        {
            get { return Process.GetCurrentProcess().Id; }
        }

        /// <summary>
        /// Runs the agent's entry point as its starter does and waits for WM_S3UA_NOTIFY_APP_REGISTERED.
        /// </summary>
        public void Start(string agentExe)
        {
            current = this;
            if (receiver == null)
            {
                receiver = (hWnd, msg, wParam, lParam) => current.Receive(msg, wParam, lParam);
                SetMessageReceiver(receiver);
            }
            // A named mutex of an agent run before in this process is gone once collected.
            for (int n = 0; n < 3; n++)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            MethodInfo main = Assembly.LoadFrom(agentExe).EntryPoint;
            string[] args = { "/p:" + ProcessId.ToString("X"), "/w:" + Window.ToString("X") };
            AgentThread = new Thread(() => main.Invoke(null, new object[] { args }));
            AgentThread.SetApartmentState(ApartmentState.STA);
            AgentThread.Start();
            WaitFor(n => n.Message == WM_S3UA_NOTIFY_APP_REGISTERED, 30000);
        }

        IntPtr Receive(int msg, IntPtr wParam, IntPtr lParam)
        {
            var notification = new Notification { Message = msg };
            if (msg == WM_COPYDATA)
            {
                notification.Message = (int)Marshal.ReadIntPtr(lParam);
                var doc = new XmlDocument();
                doc.LoadXml(Marshal.PtrToStringUni(Marshal.ReadIntPtr(lParam, 12)));
                foreach (XmlNode field in doc.DocumentElement.ChildNodes) notification.Fields[field.Name] = field.InnerText;
            }
            if (notification.Message == WM_S3UA_NOTIFY_APP_REGISTERED) AgentWindow = (int)wParam;
            string name;
            notification.Name = names.TryGetValue(notification.Message, out name) ? name : "0x" + notification.Message.ToString("X");
            lock (Received)
            {
                Received.Add(notification);
                Monitor.PulseAll(Received);
            }
            if (OnReceived != null) OnReceived(notification);
            // Every message is answered with 1, whatever it is, while under Windows the sender
            // gets whatever the receiving window procedure returns.
            return (IntPtr)1;
        }

        /// <summary>
        /// The first message received that matches, waiting for it until the timeout.
        /// </summary>
        public Notification WaitFor(Func<Notification, bool> match, int milliseconds)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            lock (Received)
            {
                while (true)
                {
                    Notification found = Received.FirstOrDefault(match);
                    if (found != null) return found;
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(Received, left)) throw new TimeoutException("No such message from the agent");
                }
            }
        }

        /// <summary>
        /// The agent's form, found as Windows finds a window.
        /// </summary>
        public Form Agent
        {
            get { return (Form)Control.FromHandle((IntPtr)AgentWindow); }
        }

        /// <summary>
        /// Runs the form's WndProc on the form's thread, as SendMessage does; the message's result.
        /// </summary>
        public int Send(int msg, IntPtr wParam, IntPtr lParam)
        {
            // If no form has the handle in AgentWindow, Agent is null and the next line throws,
            // while SendMessage to an unknown window returns 0.
            Form agent = Agent;
            MethodInfo wndProc = agent.GetType().GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);
            return (int)agent.Invoke(new Func<int>(() =>
            {
                object[] args = { Message.Create((IntPtr)AgentWindow, msg, wParam, lParam) };
                wndProc.Invoke(agent, args);
                return (int)((Message)args[0]).Result;
            }));
        }

        public int Register()
        {
            return Send(WM_S3UA_REGISTER_APP, (IntPtr)ProcessId, (IntPtr)Window);
        }

        public int Unregister()
        {
            return Send(WM_S3UA_UNREGISTER_APP, (IntPtr)ProcessId, (IntPtr)Window);
        }

        /// <summary>
        /// Sends WM_COPYDATA with a COPYDATASTRUCT (dwData, cbData, UTF-16 lpData) in unmanaged memory,
        /// from this client's window or the sender given.
        /// </summary>
        public int CopyData(int kind, string xml, int sender = 0)
        {
            IntPtr text = Marshal.StringToHGlobalUni(xml);
            IntPtr data = Marshal.AllocHGlobal(20);
            try
            {
                Marshal.WriteIntPtr(data, (IntPtr)kind);
                Marshal.WriteInt32(data, 8, (xml.Length + 1) * 2);
                Marshal.WriteIntPtr(data, 12, text);
                // The pointer goes to the agent as it is, while Windows copies lpData into the
                // receiving process, so here the agent reads this client's own unmanaged memory,
                // and it stays valid only until the finally block frees it after Send returns.
                return Send(WM_COPYDATA, (IntPtr)(sender != 0 ? sender : Window), data);
            }
            finally
            {
                Marshal.FreeHGlobal(data);
                Marshal.FreeHGlobal(text);
            }
        }

        public int Add(string settingsXml)
        {
            return CopyData(WM_S3UA_ADD_FILE, settingsXml);
        }

        public int Remove(string file)
        {
            return CopyData(WM_S3UA_REMOVE_FILE, FileXml(file, null));
        }

        public int Pause(string file)
        {
            return CopyData(WM_S3UA_PAUSE_FILE, FileXml(file, null));
        }

        public int Resume(string file)
        {
            return CopyData(WM_S3UA_RESUME_FILE, FileXml(file, null));
        }

        public int Title(string file, string title)
        {
            return CopyData(WM_S3UA_UPDATE_FILE, FileXml(file, title));
        }

        static string FileXml(string file, string title)
        {
            return "<Settings><File>" + SecurityElement.Escape(file) + "</File>" +
                   (title != null ? "<FileTitle>" + SecurityElement.Escape(title) + "</FileTitle>" : "") + "</Settings>";
        }

        static void Main(string[] args)
        {
            var client = new AgentClient();
            client.OnReceived += n => Console.WriteLine(n);
            client.Start(args.Length > 0 ? args[0] : "FTSUploadAgent.exe");
            var input = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    string[] words = line.Trim().Split(new[] { ' ' }, 3);
                    try
                    {
                        int result = 0;
                        switch (words[0])
                        {
                            case "register": result = client.Register(); break;
                            case "unregister": result = client.Unregister(); break;
                            case "add": result = client.Add(File.ReadAllText(words[1])); break;
                            case "remove": result = client.Remove(words[1]); break;
                            case "pause": result = client.Pause(words[1]); break;
                            case "resume": result = client.Resume(words[1]); break;
                            case "title": result = client.Title(words[1], words.Length > 2 ? words[2] : ""); break;
                            case "": continue;
                            default: Console.WriteLine("commands: register, add <xml file>, remove <file>, pause <file>, resume <file>, title <file> <title>, unregister"); continue;
                        }
                        Console.WriteLine(words[0] + " -> " + result);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(words[0] + " failed: " + e.Message);
                    }
                }
            });
            input.IsBackground = true;
            input.Start();
            client.AgentThread.Join();
            Console.WriteLine("agent ended");
        }
    }
}
