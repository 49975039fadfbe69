/*
 * Appends timestamped log lines to one file under the local application data folder. The four
 * public methods differ only in the level text they pass to Write. Write builds the whole line
 * first and then appends it under a process-wide lock, creating the folder when needed, so lines
 * from different upload threads don't interleave.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace FTSUploadAgent
{
    /// <summary>
    /// Writes one line per call (time, thread, level, Type.Method, message) to
    /// %LOCALAPPDATA%\Temp\FTSUploadAgentTemp\FTSUploadAgent.log.
    /// </summary>
    public static class Log
    {
        static readonly object lockFile = new object();

        public static string LogFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Temp\FTSUploadAgentTemp", "FTSUploadAgent.log"); }
        }

        public static void Info(MethodBase method, string format, params object[] args)
        {
            Write("INFO", method, format, args);
        }

        public static void Warning(MethodBase method, string format, params object[] args)
        {
            Write("WARNING", method, format, args);
        }

        public static void Error(MethodBase method, string format, params object[] args)
        {
            Write("ERROR", method, format, args);
        }

        public static void Exception(MethodBase method, Exception ex)
        {
            Write("EXCEPTION", method, "{0}", new object[] { ex });
        }

        static void Write(string level, MethodBase method, string format, object[] args)
        {
            // Without arguments the format is written as it is, so braces in a plain message don't
            // make String.Format throw.
            string message = args != null && args.Length > 0 ? String.Format(format, args) : format;
            // Callers pass MethodBase.GetCurrentMethod(). A null method leaves the location blank,
            // and a method with no declaring type shows just its name.
            string where = method != null ? (method.DeclaringType != null ? method.DeclaringType.Name + "." : "") + method.Name : "";
            // An unnamed thread shows its managed thread id instead of a name.
            string line = String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2} {3}: {4}{5}", DateTime.Now,
                Thread.CurrentThread.Name ?? Thread.CurrentThread.ManagedThreadId.ToString(), level, where, message, Environment.NewLine);
            try
            {
                lock (lockFile)
                {
                    // The directory is created on every write, so it reappears if it was deleted
                    // while the program runs. An IOException here or in the append is swallowed,
                    // so that kind of logging failure never reaches the caller.
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                    File.AppendAllText(LogFile, line);
                }
            }
            catch (IOException)
            {
            }
        }
    }
}
