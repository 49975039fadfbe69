/*
 * Exercises the running agent end to end. Each test gets fresh folders and a started AgentClient,
 * drives the agent through window messages, and checks the notifications the client received, plus
 * the S3 and file service state through TestEnvironment. Most tests register first so that
 * notifications arrive, then wait on FILE_STATUS, FILE_PROGRESS or FILE_REMOVED with 30-second
 * timeouts. Dispose unregisters an agent that is still running and requires its thread to end
 * within 30 seconds; Restart uses it to bring up a second agent over the same working folder.
 */
using System;
using System.IO;
using System.Linq;
using Blueberry.S3FileTransfer;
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
        /// <summary>
        /// xUnit creates one instance per test, so each test gets its own folder.
        /// </summary>
        readonly string folder = TestEnvironment.FreshFolders();
        AgentClient client = new AgentClient();

        public AgentJobTests()
        {
            client.Start(typeof(MainForm).Assembly.Location);
        }

        public void Dispose()
        {
            // Unregistering is skipped when the agent thread has already ended, as it has after
            // the unregister test.
            if (client.AgentThread.IsAlive) client.Unregister();
            Assert.True(client.AgentThread.Join(30000));
        }

        /// <summary>
        /// Registers, and waits for the list that follows once the engine has loaded.
        /// </summary>
        void Register()
        {
            client.Register();
            // Waiting for END_UPDATE means the listing that follows registration is complete
            // before the test goes on.
            client.WaitFor(n => n.Name == "END_UPDATE", 30000);
        }

        void Restart()
        {
            // This closes the first agent; the new client then starts another agent over the same
            // folders.
            Dispose();
            client = new AgentClient();
            client.Start(typeof(MainForm).Assembly.Location);
            Register();
        }

        /// <summary>
        /// Drops a description into the agent's queue folder, as AddFileToUpload does.
        /// </summary>
        void Queue(string file, string node, DateTime expiration, string bucket = TestEnvironment.Bucket)
        {
            // The TDF_ prefix and .txt suffix match the handler's description pattern.
            string path = Path.Combine(folder, "TDF_" + Path.GetFileName(file) + ".txt");
            TestEnvironment.Describe(path, file, node, expiration, bucket);
            // The description is written outside the queue and then moved in one step, so the
            // queue scan only ever finds a complete file.
            File.Move(path, Path.Combine(TestEnvironment.WorkingFolder, "Queue", Path.GetFileName(path)));
        }

        /// <summary>
        /// Adds a new file of this size and waits for this status; the file's path.
        /// </summary>
        string AddFile(string name, int size, int status, string ftsUrl = null)
        {
            string file = TestEnvironment.MakeFile(folder, name, size);
            // The add must be answered with 0 before the status is awaited.
            Assert.Equal(0, client.Add(TestEnvironment.SettingsXml(file, ftsUrl)));
            Status(file, status);
            return file;
        }

        void Clear()
        {
            // Clearing under the list's own lock means later checks only see notifications that
            // arrive after this point.
            lock (client.Received) client.Received.Clear();
        }

        Notification Status(string file, int status, int timeout = 30000)
        {
            // Fields are compared as text, so the status number is turned into its string form.
            return client.WaitFor(n => n.Name == "FILE_STATUS" && n.Fields["File"] == file && n.Fields["Status"] == status.ToString(), timeout);
        }

        [Fact]
        public void Start_PostsItsWindowToTheStarter_AndHoldsTheInstance()
        {
            Assert.IsType<MainForm>(client.Agent);
            Assert.Equal(client.AgentWindow, (int)client.Agent.Handle);
            // While this agent runs, IsFirstInstance must report false.
            Assert.False(Program.IsFirstInstance());
        }

        [Fact]
        public void Register_SendsTheListBetweenBeginAndEndUpdate()
        {
            Register();
            string file = AddFile("listed.bin", 1000, 3);
            Clear();

            // A second registration sent directly must produce exactly one more listing.
            client.Send(AgentClient.WM_S3UA_REGISTER_APP, (IntPtr)1, (IntPtr)0x7777);

            // Order matters: BEGIN_UPDATE, then one FILE_STATUS for the only file, then
            // END_UPDATE.
            Assert.Equal(new[] { "BEGIN_UPDATE", "FILE_STATUS", "END_UPDATE" }, client.Received.Select(n => n.Name).ToArray());
            Assert.Equal(file, client.Received[1].Fields["File"]);
            client.Send(AgentClient.WM_S3UA_UNREGISTER_APP, (IntPtr)1, (IntPtr)0x7777);
        }

        [Fact]
        public void Unregister_OfTheLastClientClosesTheAgent()
        {
            Register();
            client.Unregister();

            Assert.True(client.AgentThread.Join(30000));
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // Once the agent has closed, the instance must be free again.
            Assert.True(Program.IsFirstInstance());
        }

        [Fact]
        public void Add_UploadsToS3_AndRenamesASourceAlreadyListed()
        {
            Register();
            // A malformed Settings document must be answered with -100.
            Assert.Equal(-100, client.Add("<Settings><File>"));
            string file = TestEnvironment.MakeFile(folder, "report.bin", 12000000);
            // The same valid settings sent with the word 0x6B6B must be answered with -103.
            Assert.Equal(-103, client.CopyData(AgentClient.WM_S3UA_ADD_FILE, TestEnvironment.SettingsXml(file), 0x6B6B));

            Assert.Equal(0, client.Add(TestEnvironment.SettingsXml(file)));

            client.WaitFor(n => n.Name == "FILE_PROGRESS" && n.Fields["File"] == file, 30000);
            var done = Status(file, 3);
            // The final status must report all 12,000,000 bytes as uploaded.
            Assert.Equal("12000000", done.Fields["UploadedSize"]);
            string node = TestEnvironment.ServiceNode(file);
            Assert.Contains(" completed ", node);
            // The service node must read as completed, and its third space-separated field names
            // the S3 object whose size is checked.
            Assert.Equal(12000000, TestEnvironment.ObjectSize(node.Split(' ')[2]));

            // The source is overwritten with 10 bytes and added again; the new upload must appear
            // as report_1.bin in the same folder.
            TestEnvironment.MakeFile(folder, "report.bin", 10);
            Assert.Equal(0, client.Add(TestEnvironment.SettingsXml(file)));
            Status(Path.Combine(folder, "report_1.bin"), 3);
        }

        [Fact]
        public void Remove_AbortsTheUpload_AndCancelsTheNode()
        {
            Register();
            string file = AddFile("removed.bin", 40000000, 2);
            // Pausing first keeps the 40,000,000-byte upload from finishing before the removal.
            client.Pause(file);
            Status(file, 5);
            // A remove with an incomplete Settings document is still answered with 0.
            Assert.Equal(0, client.CopyData(AgentClient.WM_S3UA_REMOVE_FILE, "<Settings><File>"));

            client.Remove(file);

            client.WaitFor(n => n.Name == "FILE_REMOVED" && n.Fields["File"] == file, 30000);
            Assert.Contains(" cancelled ", TestEnvironment.ServiceNode(file));
            // No description file may remain, and S3 must hold no multipart upload for the key.
            Assert.Empty(Directory.GetFiles(TestEnvironment.WorkingFolder, "TDF_*"));
            using (var s3 = TestEnvironment.S3())
            {
                Assert.DoesNotContain(s3.ListMultipartUploads(TestEnvironment.Bucket).MultipartUploads, u => u.Key.EndsWith("/removed.bin"));
            }
        }

        [Fact]
        public void PauseAndResume_FinishTheUpload()
        {
            Register();
            string file = AddFile("paused.bin", 40000000, 2);
            // Pause and resume without a File element are answered with 0.
            Assert.Equal(0, client.CopyData(AgentClient.WM_S3UA_PAUSE_FILE, "<Settings/>"));
            Assert.Equal(0, client.CopyData(AgentClient.WM_S3UA_RESUME_FILE, "<Settings/>"));

            client.Pause(file);
            Status(file, 5);
            // Cleared so that the statuses awaited next come after the resume, not from before the
            // pause.
            Clear();
            client.Resume(file);

            Status(file, 2);
            Status(file, 3);
        }

        [Fact]
        public void Title_ChangesTheListAndTheDescriptionFile()
        {
            Register();
            string file = AddFile("titled.bin", 1000, 3);

            Assert.Equal(0, client.CopyData(AgentClient.WM_S3UA_UPDATE_FILE, "<Settings><File>" + file + "</File></Settings>"));

            // The title contains XML special characters; it must come back unchanged in the
            // notification and in the description file.
            client.Title(file, "New & <title>");

            client.WaitFor(n => n.Name == "FILE_STATUS" && n.Fields["FileTitle"] == "New & <title>", 30000);
            // The file holds the title raw on its FileTitle line, because Save escapes only
            // backslashes and line breaks.
            Assert.Contains("FileTitle=New & <title>", File.ReadAllText(Directory.GetFiles(TestEnvironment.WorkingFolder, "TDF_*").Single()));
        }

        [Fact]
        public void Renewal_RenewsShortCredentials_AndARefusalRemovesTheUpload()
        {
            Register();
            string file = AddFile("renewed.bin", 1000, 3, TestEnvironment.FtsShortUrl);
            // Through FtsShortUrl, the node must end with the object key and renewals=1.
            Assert.EndsWith(" completed Tests/1/renewed.bin renewals=1", TestEnvironment.ServiceNode(file, TestEnvironment.FtsShortUrl));

            string refused = TestEnvironment.MakeFile(folder, "refused.bin", 1000);
            // Queued directly, with an unknown node and credentials that expire now.
            Queue(refused, "/Tests/unknown", DateTime.UtcNow);

            // Waits until only one description file remains anywhere below the working folder,
            // queue included, meaning the refused one is gone.
            TestEnvironment.WaitUntil(() => Directory.GetFiles(TestEnvironment.WorkingFolder, "TDF_*", SearchOption.AllDirectories).Length == 1);
            // No notification may ever have named the refused file.
            Assert.DoesNotContain(client.Received, n => n.Fields.ContainsValue(refused));
        }

        [Fact]
        public void FailedUpload_IsReportedToClientsAndTheService()
        {
            Register();
            string file = TestEnvironment.MakeFile(folder, "failed.bin", 1000);
            string node = "/Tests";
            var service = new FTS.FTSClient(TestEnvironment.FtsUrl);
            service.SetLoginDetails("demo", "demo");
            // The node is started on the service first; StartUploadFile replaces node with the one
            // the service answers with.
            service.StartUploadFile(ref node, file, "");

            // The bucket doesn't exist, so the S3 calls keep failing until the upload fails.
            Queue(file, node, DateTime.UtcNow.AddDays(1), "no-such-bucket");

            // Clients must receive status 4, and the service node must read as completed.
            Status(file, 4);
            Assert.Contains(" completed ", TestEnvironment.ServiceNode(file));
        }

        [Fact]
        public void Restart_ListsTheFinishedFile_AndKeepsThePausedOnePaused()
        {
            Register();
            string done = AddFile("kept.bin", 1000, 3);
            string paused = AddFile("held.bin", 40000000, 2);
            client.Pause(paused);
            Status(paused, 5);

            Restart();

            // A zero timeout leaves no time to wait, so these statuses must have arrived with the
            // listing that Register waited for.
            Status(done, 3, 0);
            Status(paused, 5, 0);
            // The paused upload must carry on to status 3 after the restart.
            client.Resume(paused);
            Status(paused, 3);
        }

        [Fact]
        public void Trim_KeepsTwentyFinishedFiles()
        {
            // The agent started for the test would load descriptions half written.
            Dispose();
            Directory.CreateDirectory(TestEnvironment.WorkingFolder);
            // 21 finished descriptions, with Created dates one day apart, so old0 is the oldest.
            for (int n = 0; n < 21; n++)
            {
                var td = TestEnvironment.Describe(Path.Combine(TestEnvironment.WorkingFolder, "TDF_old" + n + ".txt"),
                                                  TestEnvironment.MakeFile(folder, "old" + n, 1), "/Tests/old", DateTime.UtcNow);
                td.State = TransferDescription.TransferStates.Uploaded;
                td.Created = new DateTime(2020, 1, 1).AddDays(n);
                // Saved again so that the file carries the Uploaded state and the new Created
                // date.
                td.Save();
            }
            Restart();
            string file = TestEnvironment.MakeFile(folder, "newest.bin", 1000);

            client.Add(TestEnvironment.SettingsXml(file));

            Status(file, 3);
            // Adding one more upload must remove the two oldest, old0 and old1.
            foreach (string removed in new[] { "old0", "old1" }) client.WaitFor(n => n.Name == "FILE_REMOVED" && n.Fields["File"].EndsWith(removed), 30000);
            Assert.Equal(new[] { "old0", "old1" }, client.Received.Where(n => n.Name == "FILE_REMOVED").Select(n => Path.GetFileName(n.Fields["File"])).OrderBy(f => f));
            // 21 old descriptions plus the new one, minus the two removed, leaves 20 files.
            Assert.Equal(20, Directory.GetFiles(TestEnvironment.WorkingFolder, "TDF_*").Length);
        }
    }
}
