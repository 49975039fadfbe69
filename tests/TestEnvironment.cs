using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using Amazon.Runtime;
using Amazon.S3;
using Blueberry.S3FileTransfer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FTSUploadAgent.Tests
{
    /// <summary>
    /// What tests/run.sh starts: moto_server (AWS_ENDPOINT_URL_S3) and two file service
    /// stand-ins (FTS_URL; FTS_SHORT_URL, whose credentials have under 2 hours left), each with
    /// the account demo:demo and the bucket demo-bucket. Each test gets fresh folders.
    /// </summary>
    public static class TestEnvironment
    {
        public const string Bucket = "demo-bucket";
        public static readonly string FtsUrl = Environment.GetEnvironmentVariable("FTS_URL");
        public static readonly string FtsShortUrl = Environment.GetEnvironmentVariable("FTS_SHORT_URL");

        /// <summary>
        /// Points ApplicationData and LocalApplicationData at a new folder, and returns it.
        /// </summary>
        public static string FreshFolders()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ftsua-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(folder, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(folder, "data"));
            return folder;
        }

        /// <summary>
        /// The engine's working folder under the current ApplicationData.
        /// </summary>
        public static string WorkingFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Blueberry\FTSUploadAgent"); }
        }

        /// <summary>
        /// Waits up to 30 s for the condition, and asserts it.
        /// </summary>
        public static void WaitUntil(Func<bool> condition)
        {
            for (int n = 0; n < 300 && !condition(); n++) System.Threading.Thread.Sleep(100);
            Assert.True(condition());
        }

        public static string MakeFile(string folder, string name, int size)
        {
            string file = Path.Combine(folder, name);
            var data = new byte[size];
            new Random(size).NextBytes(data);
            File.WriteAllBytes(file, data);
            return file;
        }

        public static string SettingsXml(string file, string ftsUrl = null, string password = "demo", bool deleteOnComplete = false)
        {
            return "<?xml version='1.0'?><Settings><UserName>demo</UserName><UserPassword>" + password + "</UserPassword>" +
                   "<File>" + SecurityElement.Escape(file) + "</File><FileTitle>Title</FileTitle><NodePath>/Tests</NodePath>" +
                   "<FTSWebServiceURL>" + (ftsUrl ?? FtsUrl) + "</FTSWebServiceURL><DeleteOnComplete>" + deleteOnComplete.ToString().ToLower() +
                   "</DeleteOnComplete><DeleteTDFOnComplete>false</DeleteTDFOnComplete>" +
                   "<Metadata><Type>Doc</Type><Shared>1</Shared></Metadata></Settings>";
        }

        /// <summary>
        /// The file service's line for the node whose key ends with this file's name.
        /// </summary>
        public static string ServiceNode(string file, string ftsUrl = null)
        {
            using (var client = new WebClient())
            {
                return client.DownloadString(ftsUrl ?? FtsUrl).Split('\n').LastOrDefault(l => l.Contains("/" + Path.GetFileName(file) + " "));
            }
        }

        /// <summary>
        /// Writes a description of this file as AddFileToUpload does, the key made from its name.
        /// </summary>
        public static TransferDescription Describe(string path, string file, string node, DateTime expiration, string bucket = Bucket)
        {
            return TransferDescription.CreateTDF(path, file, "Title", "", bucket, "Tests/" + Path.GetFileName(path) + "/" + Path.GetFileName(file), false, 1,
                node, "demo", "demo", FtsUrl, "", "key", "secret", "", expiration, false, false, 0, "", "", "");
        }

        public static AmazonS3Client S3()
        {
            return new AmazonS3Client(new BasicAWSCredentials("test", "test"), new AmazonS3Config { RegionEndpoint = Amazon.RegionEndpoint.USEast1, ForcePathStyle = true });
        }

        public static long ObjectSize(string key)
        {
            using (var s3 = S3()) return s3.GetObjectMetadata(Bucket, key).ContentLength;
        }
    }
}
