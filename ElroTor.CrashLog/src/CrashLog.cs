/*
 * Provides crash reporting and simple logging for a Windows Forms application. Setup stores the
 * report settings in static fields and subscribes to both the UI-thread and AppDomain
 * unhandled-exception events. Either event leads to Handle, which shows a CrashForm built from
 * those settings and then exits the application. Debug writes timestamped lines to the console and
 * passes each one to every registered TraceListener while logging is enabled.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;

namespace ElroTor.CrashLog
{
    public sealed class CrashLog
    {
        private CrashLog()
        {
        }

        private static string title;
        private static string email;
        private static string from_email;
        private static string version;
        private static string server;

        /// <summary>
        /// Call this before any form is created, because SetUnhandledExceptionMode throws once a
        /// window exists. Each call adds another pair of event handlers.
        /// </summary>
        public static void Setup(AppDomain appDomain, string Title, string Email, string FromEmail, string Version, string Server)
        {
            title = Title;
            email = Email;
            from_email = FromEmail;
            version = Version;
            server = Server;

            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            // The second call also applies CatchException to the calling thread, so UI-thread
            // exceptions raise ThreadException instead of going to the AppDomain handler.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException, true);
            appDomain.UnhandledException += new UnhandledExceptionEventHandler(appDomain_UnhandledException);
            Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);
        }

        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            if (e.Exception != null)
            {
                Handle(e.Exception);
            }
        }

        private static void appDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject != null)
            {
                Handle((Exception)e.ExceptionObject);
            }
        }

        private static void Handle(Exception e)
        {
            // The dialog is modal, so the form is disposed only after the user closes it, before
            // the exit.
            using (CrashForm f = new CrashForm())
            {
                f.Make(title, email, from_email, e, version, server);
                f.ShowDialog();
            }

            Application.Exit();
        }
    }

    public sealed class Debug
    {
        private Debug()
        {
        }

        public static bool LogEnabled
        {
            get
            {
                return logEnabled;
            }
            set
            {
                logEnabled = value;
            }
        }

        private static bool logEnabled = true;

        /// <summary>
        /// Listeners stay registered for the process lifetime because nothing removes them.
        /// </summary>
        readonly private static List<TraceListener> m_traces = new List<TraceListener>();

        public static void WriteLine(object value, string category)
        {
            if (LogEnabled)
            {
                // The timestamp comes first. For example, WriteLine("started") prints the
                // bracketed local time followed by "default: started".
                Console.WriteLine("[{2}] {0}: {1}", category, value, DateTime.Now.ToString("u"));
                m_traces.ForEach(delegate(TraceListener l)
                {
                    l.WriteLine(value, category);
                });
            }
        }

        public static void WriteLine(string what)
        {
            WriteLine(what, "default");
        }

        public static void AddListener(TraceListener listener)
        {
            m_traces.Add(listener);
        }
    }
}
