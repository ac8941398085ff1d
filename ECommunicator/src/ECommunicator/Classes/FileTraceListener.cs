/*
 * Trace listener that appends each message to a log file beside the executable, prefixed with the
 * current time in "u" format. Every call opens, writes and closes the file, and errors are
 * swallowed.
 */
using ECommunicator.PluginSDK;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace ECommunicator.Classes {
    class FileTraceListener : TraceListener {

        public override void Write(string message) {
            try {
                using (StreamWriter fs = File.AppendText(Path.Combine(Tools.GetExePath(), "ElroTor.CrashLog.Debug.log"))) {
                    // Write adds no newline, so successive Write calls share one line, each with
                    // its own timestamp.
                    fs.Write(Tools.GetString("{0}: {1}", DateTime.Now.ToString("u"), message));
                }
            }
            catch { }
        }

        public override void WriteLine(string message) {
            try {
                using (StreamWriter fs = File.AppendText(Path.Combine(Tools.GetExePath(), "ElroTor.CrashLog.Debug.log"))) {
                    fs.WriteLine(Tools.GetString("{0}: {1}", DateTime.Now.ToString("u"), message));
                }
            }
            catch { }
        }
    }
}
