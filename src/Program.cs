/*
 * Runs the upload agent's main form as a single instance, keyed by a named system mutex. Main
 * first checks whether the mutex already exists, then creates and acquires it, runs the form's
 * message loop, stops the transfer engine once that loop returns, and releases the mutex in a
 * finally block. The static mutex field is set by InitThisInstance and cleared by
 * ReleaseThisInstance, so release must follow a successful init on the same thread.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Reflection;

namespace FTSUploadAgent
{
    static class Program
    {
        static string mutexSingleInstanceName = "FTSUploadAgent_Single_Instance_Mutex";
        static Mutex mutex = null;

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            //check if another instance is running,if yes,exit;
            if (IsFirstInstance() && InitThisInstance()) {
                Log.Info(MethodBase.GetCurrentMethod(), "This is the first instance");
              

                try
                {
                    MainForm mainForm = new MainForm(args);
                    Application.Run(new ApplicationContext(mainForm));
                    // Runs only after the message loop ends normally. If Run throws, this step is
                    // skipped, but the mutex is still released.
                    mainForm.StopTransferEngine();
                }
                finally
                {
                    ReleaseThisInstance();
                }

                Log.Info(MethodBase.GetCurrentMethod(), "Exit");
            } else
                Log.Info(MethodBase.GetCurrentMethod(), "This is NOT the first instance");
        }

        public static bool IsFirstInstance()
        {
            bool isFirstInstance = true;

            try
            {
                // This call throws when no mutex with that name exists. Any exception here counts
                // as "first instance".
                Mutex.OpenExisting(mutexSingleInstanceName);
                isFirstInstance = false;
            }
            catch
            {
                isFirstInstance = true;
            }

            return isFirstInstance;
        }

        public static bool InitThisInstance()
        {
            bool createdNew;
            mutex = new Mutex(false, mutexSingleInstanceName, out createdNew);
            // Another copy that passed IsFirstInstance at the same moment created it first.
            if (!createdNew) return false;
            // Taking ownership here is what lets ReleaseMutex succeed later. A thread that does
            // not own the mutex gets an exception from ReleaseMutex.
            mutex.WaitOne();
            return true;
        }

        public static void ReleaseThisInstance()
        {
            try
            {
                mutex.ReleaseMutex();
                mutex = null;
            }
            catch (System.Exception ex)
            {
                // Release errors are logged rather than rethrown, so shutdown still reaches the
                // final "Exit" log.
                Log.Exception(MethodBase.GetCurrentMethod(), ex);
            }
        }
    }
}
