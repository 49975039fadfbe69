using System;
using System.IO;
using System.Linq;
using ClientApp;
using Xunit;

namespace FTSUploadAgent.Tests
{
    /// <summary>
    /// The jobs of shared/DESIGN.md, through the agent as Program starts it, with the client
    /// stand-in delivering messages and taking the notifications.
    /// </summary>
    public class AgentJobTests : IDisposable
    {
        readonly string folder = TestEnvironment.FreshFolders();
        AgentClient client = new AgentClient();

        public AgentJobTests()
        {
            client.Start(typeof(MainForm).Assembly.Location);
        }

        public void Dispose()
        {
            if (client.AgentThread.IsAlive) client.Unregister();
            Assert.True(client.AgentThread.Join(30000));
        }

        void Clear()
        {
            lock (client.Received) client.Received.Clear();
        }

        Notification Status(string file, int status, int timeout = 30000)
        {
            return client.WaitFor(n => n.Name == "FILE_STATUS" && n.Fields["File"] == file && n.Fields["Status"] == status.ToString(), timeout);
        }

        [Fact]
        public void Start_PostsItsWindowToTheStarter_AndHoldsTheInstance()
        {
            Assert.IsType<MainForm>(client.Agent);
            Assert.Equal(client.AgentWindow, (int)client.Agent.Handle);
            Assert.False(Program.IsFirstInstance());
        }

        [Fact]
        public void Register_SendsTheListBetweenBeginAndEndUpdate()
        {
            client.Register();
            string file = TestEnvironment.MakeFile(folder, "listed.bin", 1000);
            client.Add(TestEnvironment.SettingsXml(file));
            Status(file, 3);
            Clear();

            client.Send(AgentClient.WM_S3UA_REGISTER_APP, (IntPtr)1, (IntPtr)0x7777);

            Assert.Equal(new[] { "BEGIN_UPDATE", "FILE_STATUS", "END_UPDATE" }, client.Received.Select(n => n.Name).ToArray());
            Assert.Equal(file, client.Received[1].Fields["File"]);
            client.Send(AgentClient.WM_S3UA_UNREGISTER_APP, (IntPtr)1, (IntPtr)0x7777);
        }

        [Fact]
        public void Unregister_OfTheLastClientClosesTheAgent()
        {
            client.Register();
            client.Unregister();

            Assert.True(client.AgentThread.Join(30000));
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.True(Program.IsFirstInstance());
        }

        [Fact]
        public void Add_UploadsToS3_AndRenamesASourceAlreadyListed()
        {
            client.Register();
            Assert.Equal(-100, client.Add("<Settings><File>"));
            string file = TestEnvironment.MakeFile(folder, "report.bin", 12000000);

            Assert.Equal(0, client.Add(TestEnvironment.SettingsXml(file)));

            client.WaitFor(n => n.Name == "FILE_PROGRESS" && n.Fields["File"] == file, 30000);
            var done = Status(file, 3);
            Assert.Equal("12000000", done.Fields["UploadedSize"]);
            string node = TestEnvironment.ServiceNode(file);
            Assert.Contains(" completed ", node);
            Assert.Equal(12000000, TestEnvironment.ObjectSize(node.Split(' ')[2]));

            TestEnvironment.MakeFile(folder, "report.bin", 10);
            Assert.Equal(0, client.Add(TestEnvironment.SettingsXml(file)));
            Status(Path.Combine(folder, "report_1.bin"), 3);
        }

        [Fact]
        public void Remove_AbortsTheUpload_AndCancelsTheNode()
        {
            client.Register();
            string file = TestEnvironment.MakeFile(folder, "removed.bin", 40000000);
            client.Add(TestEnvironment.SettingsXml(file));
            Status(file, 2);
            client.Pause(file);
            Status(file, 5);

            client.Remove(file);

            client.WaitFor(n => n.Name == "FILE_REMOVED" && n.Fields["File"] == file, 30000);
            Assert.Contains(" cancelled ", TestEnvironment.ServiceNode(file));
            Assert.Empty(Directory.GetFiles(TestEnvironment.WorkingFolder, "TDF_*"));
            using (var s3 = TestEnvironment.S3())
            {
                Assert.DoesNotContain(s3.ListMultipartUploads(TestEnvironment.Bucket).MultipartUploads, u => u.Key.EndsWith("/removed.bin"));
            }
        }

        [Fact]
        public void PauseAndResume_FinishTheUpload()
        {
            client.Register();
            string file = TestEnvironment.MakeFile(folder, "paused.bin", 40000000);
            client.Add(TestEnvironment.SettingsXml(file));
            Status(file, 2);

            client.Pause(file);
            Status(file, 5);
            Clear();
            client.Resume(file);

            Status(file, 2);
            Status(file, 3);
        }

        [Fact]
        public void Title_ChangesTheListAndTheDescriptionFile()
        {
            client.Register();
            string file = TestEnvironment.MakeFile(folder, "titled.bin", 1000);
            client.Add(TestEnvironment.SettingsXml(file));
            Status(file, 3);

            client.Title(file, "New title");

            client.WaitFor(n => n.Name == "FILE_STATUS" && n.Fields["FileTitle"] == "New title", 30000);
            Assert.Contains("FileTitle=New title", File.ReadAllText(Directory.GetFiles(TestEnvironment.WorkingFolder, "TDF_*").Single()));
        }
    }
}
