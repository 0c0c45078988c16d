// Stand-in for InstallSesar.exe, the installer that SESAR's update job (Program.KeepServiceUpToDate) launches.
// It installs nothing: each call appends one JSON line to InstallSesar.log beside this exe:
//   {"time":"<ISO 8601>","args":["upd","<pipe name>"],"line":"<line read from the pipe>","error":null}
// "upd <pipe name>" connects to that named pipe, reads one line (the update request) and records it;
// "r <service name>" (a restart request) and any other call are recorded with "line" null.
// It has no dependency beyond the framework, because the update job copies only this exe.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Web.Script.Serialization;

namespace InstallSesar
{
    public static class Program
    {
        /// <summary>
        /// The update job starts this program before it creates the pipe, then waits about 50 seconds.
        /// </summary>
        private const int ConnectTimeoutMs = 50000;

        public static int Main(string[] args)
        {
            string line = null;
            string error = null;
            if (args.Length >= 2 && args[0] == "upd")
            {
                try
                {
                    using (var pipe = new NamedPipeClientStream(".", args[1], PipeDirection.In))
                    {
                        pipe.Connect(ConnectTimeoutMs);
                        using (var reader = new StreamReader(pipe))
                        {
                            line = reader.ReadLine();
                        }
                    }
                }
                catch (Exception ex)
                {
                    error = ex.GetType().Name + ": " + ex.Message;
                }
            }

            var record = new Dictionary<string, object>
            {
                { "time", DateTime.Now.ToString("o") },
                { "args", args },
                { "line", line },
                { "error", error }
            };
            var logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallSesar.log");
            File.AppendAllText(logPath, new JavaScriptSerializer().Serialize(record) + Environment.NewLine);
            return error == null ? 0 : 1;
        }
    }
}
