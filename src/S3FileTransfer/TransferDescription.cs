/*
 * Holds one upload's settings, credentials and progress, and keeps them in a text description file
 * that survives restarts. Save writes the fields named in persistedFields by reflection, escaping
 * backslashes and line breaks. Load puts each Name=Value line back into the public field of that
 * name, so a field survives a save and a load only if it is listed. CreateTDF fills a new
 * description from the source file and writes it straight away. The internal fields exist only at
 * run time and are shared with the upload thread: the S3 client, the multipart upload id, and the
 * pause and stop controls.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using FTSUploadAgent;

namespace Blueberry.S3FileTransfer
{
    /// <summary>
    /// One upload and its description file: plain text, one "Name=Value" line for each field
    /// that must outlive a restart.
    /// </summary>
    public class TransferDescription
    {
        /// <summary>
        /// The form's names and the engine's names of the same states share their values.
        /// </summary>
        public enum TransferStates
        {
            Pending,
            /// <summary>
            /// Each alias shares the value of the line above it, so DescriptionLoaded equals
            /// Pending and ToString may print either name. Enum.Parse in Load accepts both.
            /// </summary>
            DescriptionLoaded = Pending,
            Transfering,
            Uploading = Transfering,
            Done,
            Uploaded = Done,
            Stopped,
            UploadFailed = Stopped,
            Paused,
            UploadingPaused = Paused,
            Locked,
            WarningCannotStop,
            UploadRetrying
        }

        /// <summary>
        /// The order of these names is the order of lines in the file. Each name must match a
        /// public field exactly, or GetField in Save returns null and the save throws.
        /// </summary>
        static readonly string[] persistedFields = { "State", "Source", "FileTitle", "FileDate", "CompleteDate", "Created",
            "SourceFileSize", "lastCalculatedUploadedSize", "FileURL", "Shared", "Type", "SubType", "Guid", "DeleteTDFOnSuccess",
            "DeleteTransferredFileOnSuccess", "FTSWebServiceURL", "AppUserName", "AppUserPassword", "FTSNode", "Bucket", "Key",
            "Region", "IsMultiClient", "ChunkSizeInParts", "AWSAccessKey", "AWSSecretKey", "AWSAccessToken", "AWSExpiration" };

        public TransferStates State = TransferStates.DescriptionLoaded;
        public string Source = "";
        public string FileTitle = "";
        /// <summary>
        /// The file-time epoch, FromFileTimeUtc(0), stands for a date that isn't set.
        /// </summary>
        public DateTime FileDate = DateTime.FromFileTimeUtc(0);
        public DateTime CompleteDate = DateTime.FromFileTimeUtc(0);
        public DateTime Created = DateTime.UtcNow;
        public long SourceFileSize;
        public long lastCalculatedUploadedSize;
        /// <summary>
        /// Not persisted; UpdateSpeedAndSecondsRemain recomputes both.
        /// </summary>
        public long CurrentUploadSpeed;
        public long CurrentSecondsRemain;
        public string FileURL = "";
        public int Shared;
        public string Type = "";
        public string SubType = "";
        public string Guid = "";
        public bool DeleteTDFOnSuccess;
        public bool DeleteTransferredFileOnSuccess;
        /// <summary>
        /// Not persisted; Load sets it from the path it reads.
        /// </summary>
        public string DescriptionFile = "";
        public Thread uploadThread;
        public string FTSWebServiceURL = "";
        public string AppUserName = "";
        public string AppUserPassword = "";
        public string FTSNode = "";
        public string Bucket = "";
        public string Key = "";
        public string Region = "";
        public bool IsMultiClient;
        public int ChunkSizeInParts = 1;
        public string AWSAccessKey = "";
        public string AWSSecretKey = "";
        public string AWSAccessToken = "";
        public DateTime AWSExpiration = DateTime.FromFileTimeUtc(0);

        internal AmazonS3Client s3Client;
        internal string uploadId;
        /// <summary>
        /// volatile because StopUpload sets it on one thread while the upload thread reads it.
        /// </summary>
        internal volatile bool stopRequested;
        /// <summary>
        /// Starts signalled, so an upload isn't paused until PauseUpload resets it.
        /// </summary>
        internal ManualResetEvent resumeEvent = new ManualResetEvent(true);
        /// <summary>
        /// speedTime and speedBytes are the baseline of the speed estimate. The default MinValue
        /// means there is no baseline yet.
        /// </summary>
        DateTime speedTime;
        long speedBytes;

        public long FileSize
        {
            get { return SourceFileSize; }
        }

        public static TransferDescription CreateTDF(string filePath, string file, string fileTitle, string fileURL, string bucket, string key,
            bool isMultiClient, int chunkSizeInParts, string node, string userName, string userPassword, string ftsWebServiceURL,
            string region, string awsAccessKey, string awsSecretKey, string awsAccessToken, DateTime awsExpiration,
            bool deleteOnComplete, bool deleteTDFOnComplete, int shared, string type, string subType, string guid)
        {
            // FileDate and SourceFileSize are read from the source file here, so the file must
            // exist; FileInfo.Length throws otherwise.
            var info = new FileInfo(file);
            var td = new TransferDescription
            {
                DescriptionFile = filePath, Source = file, FileTitle = fileTitle, FileURL = fileURL, Bucket = bucket, Key = key,
                IsMultiClient = isMultiClient, ChunkSizeInParts = chunkSizeInParts, FTSNode = node, AppUserName = userName,
                AppUserPassword = userPassword, FTSWebServiceURL = ftsWebServiceURL, Region = region, AWSAccessKey = awsAccessKey,
                AWSSecretKey = awsSecretKey, AWSAccessToken = awsAccessToken, AWSExpiration = awsExpiration,
                DeleteTransferredFileOnSuccess = deleteOnComplete, DeleteTDFOnSuccess = deleteTDFOnComplete, Shared = shared,
                Type = type, SubType = subType, Guid = guid, FileDate = info.LastWriteTimeUtc, SourceFileSize = info.Length
            };
            // The description is written before it is returned, so the caller gets one already on
            // disk.
            td.Save();
            return td;
        }

        public static TransferDescription Load(string descriptionFile)
        {
            var td = new TransferDescription();
            td.DescriptionFile = descriptionFile;
            // A value that doesn't parse for its field's type throws out of Load.
            foreach (string line in File.ReadAllLines(descriptionFile, Encoding.UTF8))
            {
                int eq = line.IndexOf('=');
                // Lines with no '=', or starting with '=', are skipped, and so are unknown names;
                // those fields keep their defaults. GetField finds any public field, so a line can
                // also set one that Save doesn't write.
                FieldInfo field = eq > 0 ? typeof(TransferDescription).GetField(line.Substring(0, eq)) : null;
                if (field == null) continue;
                string value = Unescape(line.Substring(eq + 1));
                // Round-trip parsing keeps the Kind that Save's "o" format wrote, so UTC dates
                // come back as UTC.
                if (field.FieldType == typeof(DateTime)) field.SetValue(td, DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
                else if (field.FieldType.IsEnum) field.SetValue(td, Enum.Parse(field.FieldType, value));
                else field.SetValue(td, Convert.ChangeType(value, field.FieldType, CultureInfo.InvariantCulture));
            }
            return td;
        }

        /// <summary>
        /// Rewrites the whole description file from the fields.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            // Locking the description serialises saves from the upload thread and from control
            // calls on the same object.
            lock (this)
            {
                foreach (string name in persistedFields)
                {
                    object value = typeof(TransferDescription).GetField(name).GetValue(this);
                    // Dates use the round-trip "o" format and everything else uses the invariant
                    // culture, so numbers carry no locale separators.
                    string str = value is DateTime ? ((DateTime)value).ToString("o", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
                    text.Append(name).Append('=').Append(Escape(str)).Append('\n');
                }
                // The whole file is replaced each time. A write failure throws to the caller;
                // SetState catches it and logs it.
                File.WriteAllText(DescriptionFile, text.ToString(), Encoding.UTF8);
            }
        }

        /// <summary>
        /// This saves every field, not only the title, and so does UpdateAWSDataInFile.
        /// </summary>
        public void UpdateTitleInFile()
        {
            Save();
        }

        public void UpdateAWSDataInFile()
        {
            Save();
        }

        /// <summary>
        /// Makes the S3 client from the current credentials. Region holds the host that
        /// GetS3RegionURL gave (s3.amazonaws.com or s3-&lt;region&gt;.amazonaws.com) or is empty,
        /// which is us-east-1; the endpoint stays the SDK's own choice.
        /// </summary>
        public void UpdateS3Client()
        {
            RegionEndpoint region = RegionEndpoint.USEast1;
            const string suffix = ".amazonaws.com";
            // The Substring takes what lies between "s3-" and the 14-character suffix, for example
            // eu-west-1. Any other value, including an empty one, keeps USEast1.
            if (Region.StartsWith("s3-") && Region.EndsWith(suffix)) region = RegionEndpoint.GetBySystemName(Region.Substring(3, Region.Length - 3 - suffix.Length));

            // A non-empty token means temporary credentials, which need session credentials;
            // otherwise the key and secret are used on their own.
            AWSCredentials credentials = AWSAccessToken.Length > 0 ? (AWSCredentials)new SessionAWSCredentials(AWSAccessKey, AWSSecretKey, AWSAccessToken)
                                                                 : new BasicAWSCredentials(AWSAccessKey, AWSSecretKey);
            // Path-style addressing puts the bucket in the request path instead of the host name.
            s3Client = new AmazonS3Client(credentials, new AmazonS3Config { RegionEndpoint = region, ForcePathStyle = true });
        }

        public void UpdateSpeedAndSecondsRemain()
        {
            DateTime now = DateTime.UtcNow;
            // A first call, or a total that went down (as when an upload starts again from zero),
            // only sets a new baseline.
            if (speedTime == DateTime.MinValue || lastCalculatedUploadedSize < speedBytes)
            {
                speedTime = now;
                speedBytes = lastCalculatedUploadedSize;
                return;
            }
            double seconds = (now - speedTime).TotalSeconds;
            // Two calls within the same clock tick keep the previous values.
            if (seconds <= 0) return;
            // The speed is averaged since the baseline, not since the last call. With a baseline
            // of 0 bytes, 10,000,000 uploaded 20 s later and a 40,000,000-byte file, the speed is
            // 500,000 bytes/s and 60 s remain.
            CurrentUploadSpeed = (long)((lastCalculatedUploadedSize - speedBytes) / seconds);
            // A zero speed gives 0 seconds instead of dividing by zero.
            CurrentSecondsRemain = CurrentUploadSpeed > 0 ? (SourceFileSize - lastCalculatedUploadedSize) / CurrentUploadSpeed : 0;
        }

        static string Escape(string value)
        {
            // Backslashes are doubled first, so the escapes added next aren't escaped again. A
            // line break becomes backslash-n, and one backslash becomes two.
            return value.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        static string Unescape(string value)
        {
            var result = new StringBuilder();
            for (int n = 0; n < value.Length; n++)
            {
                // A lone backslash at the end is kept as it is. Any other escaped character, such
                // as a second backslash, yields itself.
                if (value[n] == '\\' && n + 1 < value.Length)
                {
                    n++;
                    result.Append(value[n] == 'n' ? '\n' : value[n] == 'r' ? '\r' : value[n]);
                }
                else result.Append(value[n]);
            }
            return result.ToString();
        }
    }
}
