/*
 * Collects diagnostic lines in a static in-memory list for a separate monitor window, and also
 * appends error text to a file under the common application-data folder. WriteToMonitor only
 * queues. FlushLogsMonitor sends each queued entry over its own connection to the
 * ChromePickerMonitorPipe pipe that MonitorForm serves, as the type's integer followed directly by
 * the text, then empties the list whether or not delivery succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ChromePickerBroker
{
    internal static class Log
    {
        internal static List<Tuple<string, MonitorLogType>> _logs = new List<Tuple<string, MonitorLogType>>();
        private const string TRACEFILENAME = "Garvetro Chrome Picker Protocol.txt";

        #region Internals

        private static string _traceFileName;

        /// <summary>
        /// Prefixes the calling member's name and queues the text as an Error entry. It then
        /// appends a timestamp line, the text and a line break to the trace file in three separate
        /// writes; any failure, such as a missing folder, is swallowed.
        /// </summary>
        internal static void Write(string text, [CallerMemberName] string memberName = "")
        {
            try
            {
                text = string.Format("[{0}] {1}", memberName, text);
                WriteToMonitor(text, MonitorLogType.Error);

                if (string.IsNullOrWhiteSpace(_traceFileName))
                {
                    string commonApplicationData = Environment
                        .GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    _traceFileName = Path.Combine(commonApplicationData, @"FensaTor\Garvetro Picker",
                        TRACEFILENAME);
                }
                File.AppendAllText(_traceFileName, DateTime.Now + ":\r\n");
                File.AppendAllText(_traceFileName, text);
                File.AppendAllText(_traceFileName, "\r\n");
            }
            catch
            {
                /* Ignore */
            }
        }

        internal static void WriteToMonitor(string text, MonitorLogType type)
        {
            _logs.Add(new Tuple<string, MonitorLogType>(text, type));
        }

        internal static void FlushLogsMonitor()
        {
            try
            {
                foreach (var log in _logs)
                {
                    using (var client = new NamedPipeClientStream("ChromePickerMonitorPipe"))
                    {
                        // Waits at most 100 ms and throws on timeout. The catch then ends the
                        // flush and the finally still clears the list, so undelivered entries are
                        // dropped.
                        client.Connect(100);
                        if (!client.IsConnected)
                            return;

                        string line = ((int) log.Item2) + log.Item1;
                        using (var sw = new StreamWriter(client))
                        {
                            sw.WriteLine(line);
                            sw.Flush();
                        }
                    }
                }
            }
            catch
            {
            }
            finally
            {
                _logs.Clear();
            }
        }

        #endregion
    }
}
