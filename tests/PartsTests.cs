/*
 * Checks the upload agent piece by piece against the services started for the tests: the engine
 * with a refused login, S3FileTransfer uploading, retrying and pausing, and TDFHandler picking
 * descriptions up from its queue and working folders. Each test gets its own folder from the field
 * initializer. Describe writes a description file for a generated source file, and Upload or
 * RunHandler starts the work on another thread. The tests then wait on that thread, on a collected
 * list of states, or on TestEnvironment.WaitUntil.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Blueberry.S3FileTransfer;
using Blueberry.TDFHandler;
using Xunit;
using States = Blueberry.S3FileTransfer.TransferDescription.TransferStates;

namespace FTSUploadAgent.Tests
{
    /// <summary>
    /// The rules the jobs rest on, part by part: the engine against the file service, the S3
    /// transfer library against moto_server, and the description handler.
    /// </summary>
    public class PartsTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a new folder and new XDG
        /// config and data folders beneath it.
        /// </summary>
        readonly string folder = TestEnvironment.FreshFolders();

        /// <summary>
        /// Writes TDF_&lt;name&gt;.txt in the test folder for a random file of size bytes, under
        /// node /Tests/1, with credentials expiring a day ahead.
        /// </summary>
        TransferDescription Describe(string name, int size, string bucket = TestEnvironment.Bucket)
        {
            return TestEnvironment.Describe(Path.Combine(folder, "TDF_" + name + ".txt"), TestEnvironment.MakeFile(folder, name, size), "/Tests/1",
                                            DateTime.UtcNow.AddDays(1), bucket);
        }

        static void Upload(S3FileTransfer s3ft, TransferDescription td)
        {
            s3ft.StartUpload(td);
            // Reads td.uploadThread only after StartUpload, so it relies on that call having set
            // it, and allows the upload one minute.
            Assert.True(td.uploadThread.Join(60000));
        }

        [Fact]
        public void Engine_AnswersARefusedLoginWithTheServiceCode_AndQueuesNothing()
        {
            var engine = new S3TransferEngine();
            // The engine sets tdfHandler after its constructor returns, and queueFolder is needed
            // below.
            TestEnvironment.WaitUntil(() => engine.tdfHandler != null);
            string file = TestEnvironment.MakeFile(folder, "refused.bin", 10);

            // The password "wrong" does not match the demo:demo account, so the file service
            // refuses the login.
            int result = engine.AddFileToUpload(file, "/Tests", "Title", "demo", "wrong", TestEnvironment.FtsUrl, "", false, false, 0, "", "", "");

            Assert.Equal(2, result);
            Assert.Empty(Directory.GetFiles(engine.tdfHandler.queueFolder));
            Assert.Empty(engine.GetAllFiles());
            engine.Stop();
        }

        [Fact]
        public void Description_LoadsBackWithItsFieldsAndState()
        {
            var td = Describe("described.bin", 123);
            // The description is written as UploadingPaused, but the first assertion below expects
            // it to load back as Paused.
            td.State = States.UploadingPaused;
            // The newline checks that a title spanning lines survives the round trip through the
            // file.
            td.FileTitle = "Line one\nline two";
            td.UpdateTitleInFile();

            var loaded = TransferDescription.Load(td.DescriptionFile);

            Assert.Equal(States.Paused, loaded.State);
            Assert.Equal(td.FileTitle, loaded.FileTitle);
            Assert.Equal(123, loaded.FileSize);
            Assert.Equal(td.FileDate, loaded.FileDate);
            // The upload never completed, so CompleteDate is expected to load as the zero file
            // time.
            Assert.Equal(0, loaded.CompleteDate.ToFileTimeUtc());
            Assert.Equal(td.AWSExpiration, loaded.AWSExpiration);
            Assert.Equal(new[] { td.Source, td.Bucket, td.Key, td.FTSNode, td.AppUserPassword, td.FTSWebServiceURL },
                         new[] { loaded.Source, loaded.Bucket, loaded.Key, loaded.FTSNode, loaded.AppUserPassword, loaded.FTSWebServiceURL });
        }

        [Fact]
        public void Transfer_UploadsALargeFileInParts()
        {
            var s3ft = new S3FileTransfer();
            var parts = new List<long>();
            s3ft.UploadPartProgress_Event += part => parts.Add(part.Size);
            var td = Describe("large.bin", 12000000);

            Upload(s3ft, td);

            Assert.Equal(States.Uploaded, td.State);
            // With 12000000 bytes, two parts of MinPartSize come first and the remainder goes
            // last. The list holds only if 12000000 is more than twice and at most three times
            // MinPartSize.
            Assert.Equal(new long[] { S3FileTransfer.MinPartSize, S3FileTransfer.MinPartSize, 12000000 - 2 * S3FileTransfer.MinPartSize }, parts);
            Assert.Equal(12000000, TestEnvironment.ObjectSize(td.Key));
            Assert.True(td.CompleteDate > td.FileDate);
        }

        [Fact]
        public void Transfer_RefusedByS3_FailsAfterItsRetries()
        {
            // The short delay keeps the retries of a bucket that does not exist from slowing the
            // test.
            var s3ft = new S3FileTransfer { RetryDelayMilliseconds = 10 };
            var states = new List<States>();
            s3ft.UploadStateChange_Event += (TransferDescription changed, out int result) => { states.Add(changed.State); result = 0; };
            var td = Describe("refused.bin", 10, "no-such-bucket");

            Upload(s3ft, td);

            // With Retries at 3, for example, the expected list is Uploading, three
            // UploadRetrying, then UploadFailed.
            Assert.Equal(new[] { States.Uploading }.Concat(Enumerable.Repeat(States.UploadRetrying, s3ft.Retries)).Concat(new[] { States.UploadFailed }), states);
            Assert.Equal(States.UploadFailed, TransferDescription.Load(td.DescriptionFile).State);
        }

        [Fact]
        public void Transfer_PausedThenResumed_Finishes()
        {
            var s3ft = new S3FileTransfer();
            var td = Describe("paused.bin", 6000000);
            s3ft.StartUpload(td);
            // The thread is kept because the test joins it after ResumeUpload, expecting the
            // resumed upload to finish on this same thread.
            Thread thread = td.uploadThread;

            s3ft.PauseUpload(td);
            // A thread still alive after half a second shows the pause holds it rather than ending
            // it.
            Assert.False(thread.Join(500));
            Assert.Equal(0, td.lastCalculatedUploadedSize);
            Assert.Equal(States.UploadingPaused, td.State);
            s3ft.ResumeUpload(td);

            Assert.True(thread.Join(60000));
            Assert.Equal(States.Uploaded, td.State);
            Assert.Equal(6000000, TestEnvironment.ObjectSize(td.Key));
        }

        TDFHandler RunHandler(S3FileTransfer s3ft, out Thread thread, TDFHandler.OnBeforeUploadEvent beforeUpload = null)
        {
            var handler = new TDFHandler(Path.Combine(folder, "working"), 100, true);
            if (beforeUpload != null) handler.OnBeforeUpload_Event += beforeUpload;
            // UploadFiles runs until StopWatching, so it gets its own thread, and Stop joins it.
            thread = new Thread(() => handler.UploadFiles(s3ft));
            thread.Start();
            return handler;
        }

        void Stop(TDFHandler handler, Thread thread)
        {
            handler.StopWatching();
            Assert.True(thread.Join(30000));
        }

        [Fact]
        public void Handler_LoadsAQueuedDescription_StartsItsUpload_AndDropsItWhenDone()
        {
            var s3ft = new S3FileTransfer();
            Thread thread;
            var handler = RunHandler(s3ft, out thread);

            var queued = Describe("queued.bin", 10);
            queued.DeleteTDFOnSuccess = queued.DeleteTransferredFileOnSuccess = true;
            queued.Save();
            var states = new List<States>();
            // The handler is subscribed before the move so that no state change is missed.
            s3ft.UploadStateChange_Event += (TransferDescription changed, out int result) => { states.Add(changed.State); result = 0; };

            // Moving the description into the queue folder is what hands it to the running
            // handler.
            TDFHandler.MoveFile(queued.DescriptionFile, handler.queueFolder);

            TestEnvironment.WaitUntil(() => states.Contains(States.Uploaded) && !s3ft.TransferDescriptions.Any());
            // Both delete flags are set, so the success path removes the description and the
            // source file.
            Assert.Empty(Directory.GetFiles(Path.Combine(folder, "working"), "*", SearchOption.AllDirectories));
            Assert.False(File.Exists(queued.Source));
            Stop(handler, thread);
        }

        [Fact]
        public void Handler_StartsNothing_WhenBeforeUploadAnswersFalse()
        {
            var s3ft = new S3FileTransfer();
            int asked = 0;
            Thread thread;
            // ++asked stays positive, so the callback counts calls and always answers false.
            var handler = RunHandler(s3ft, out thread, td => ++asked < 0);

            TDFHandler.MoveFile(Describe("held.bin", 10).DescriptionFile, handler.queueFolder);

            // A count above one shows the handler asks again on later passes rather than once.
            TestEnvironment.WaitUntil(() => asked > 1);
            Assert.Null(s3ft.TransferDescriptions.Single().uploadThread);
            Assert.Equal(States.DescriptionLoaded, s3ft.TransferDescriptions.Single().State);
            Stop(handler, thread);
        }

        [Fact]
        public void Handler_OverTheSameFolder_BringsTheDescriptionsBack()
        {
            string working = Path.Combine(folder, "working");
            Directory.CreateDirectory(working);
            // Descriptions already in the working folder before the handler starts stand for
            // uploads left from an earlier run.
            foreach (var state in new[] { States.Uploaded, States.UploadingPaused, States.Uploading })
            {
                var td = Describe(state + ".bin", 10);
                td.State = state;
                td.Save();
                TDFHandler.MoveFile(td.DescriptionFile, working);
            }
            var s3ft = new S3FileTransfer();
            Thread thread;

            var handler = RunHandler(s3ft, out thread);

            // The Uploaded and Uploading descriptions are both expected to end as Uploaded, while
            // the paused one stays paused with no thread.
            TestEnvironment.WaitUntil(() => s3ft.TransferDescriptions.Count(td => td.State == States.Uploaded) == 2);
            var paused = s3ft.TransferDescriptions.Single(td => td.State != States.Uploaded);
            Assert.Equal(States.UploadingPaused, paused.State);
            Assert.Null(paused.uploadThread);
            Stop(handler, thread);
        }
    }
}
