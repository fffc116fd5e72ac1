/*
 * Test fixture that runs the plug-in under mono in a child process of its own. Each instance owns
 * a fresh temporary Root, which serves as the Mono file registry through MONO_REGISTRY_PATH, as
 * the SmartSystemPath with its Logs folder, and as the home of the helper servers' data. A test
 * writes registry keys with SetValues, may start helper servers with StartServer or
 * StartSqlServer, then calls Start. It reads standard output through WaitFor and Output, feeds
 * input lines with Send, and ends with Stop so that Cleanup runs. Dispose kills every process the
 * instance started and deletes Root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(MaxParallelThreads = 8)]

namespace Intermec.SmartSystems.Services.Tests
{
    // Runs GPS_SubService as the SmartSystems host stand-in does (mono SmartSystems.exe), in a process of its
    // own with a registry store of its own, since Mono reads MONO_REGISTRY_PATH once a process.
    sealed class ServiceHost : IDisposable
    {
        /// <summary>
        /// Folder of the test assembly, where SmartSystems.exe, SqlServer.exe and ntlm_user are
        /// looked up.
        /// </summary>
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A new GUID per instance keeps tests running in parallel apart from each other; the
        /// folder is removed in Dispose.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "gps-" + Guid.NewGuid().ToString("N"));
        readonly List<string> output = new List<string>();
        readonly List<Process> processes = new List<Process>();
        Process host;

        static ServiceHost()
        {
            // Set once in this test process, before the first instance is built. Child processes
            // started with UseShellExecute off inherit it, and so does code that runs in-process,
            // such as AssetReader.
            Environment.SetEnvironmentVariable("NTLM_USER_FILE", Path.Combine(Bin, "ntlm_user"));
        }

        public ServiceHost()
        {
            Directory.CreateDirectory(Path.Combine(Root, "Logs"));
        }

        public string LogFile => Path.Combine(Root, "Logs", "GPS_SubService.log");

        public static string Int(string name, int value) => $"<value name='{name}' type='int'>{value}</value>";

        public static string Text(string name, string value) => $"<value name='{name}' type='string'>{value}</value>";

        /// <summary>
        /// Replaces the whole values.xml of a key, in the LocalMachine/&lt;key&gt; folder layout
        /// that Mono's file registry reads under MONO_REGISTRY_PATH. For example,
        /// SetValues("software/intermec/gps", Int("EEPushDayWindow", 5)) writes
        /// &lt;values&gt;&lt;value name='EEPushDayWindow'
        /// type='int'&gt;5&lt;/value&gt;&lt;/values&gt; there. RegistryTests also call it while the
        /// host is running.
        /// </summary>
        public void SetValues(string key, params string[] values)
        {
            string dir = Path.Combine(Root, "LocalMachine", key);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "values.xml"), "<values>" + string.Concat(values) + "</values>");
        }

        public void Start(int logging, string sqlInstance, params string[] gpsValues)
        {
            // Keys are written before the process starts; gpsValues becomes the entire gps key, so
            // any setting that is not passed is absent.
            SetValues("software/intermec/smartsystem", Text("SQLInstance", sqlInstance), Text("SmartSystemPath", Root + "/"));
            SetValues("software/intermec/smartsystem/logging", Int("GPS_SubService", logging));
            SetValues("software/intermec/gps", gpsValues);
            ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(Bin, "SmartSystems.exe"))
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Root;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Local time is noon in the host, so that the window settings of a test mean the same at any hour.
            int offset = 12 - DateTime.UtcNow.Hour;
            // Etc/GMT zones reverse the sign. At 09 UTC the offset is 3, giving Etc/GMT-3, which
            // is UTC+3, so the host sees 12. At 20 UTC the offset is -8, giving Etc/GMT+8, which
            // is UTC-8, again 12. Minutes are not shifted, so the host's clock reads between 12:00
            // and 12:59.
            info.EnvironmentVariables["TZ"] = "Etc/GMT" + (offset > 0 ? "-" : "+") + Math.Abs(offset);
            host = Process.Start(info);
            processes.Add(host);
            host.OutputDataReceived += (sender, e) =>
            {
                // Output events arrive on another thread while tests read Output, hence the lock;
                // a null Data marks the end of the stream and is dropped.
                lock (output) if (e.Data != null) output.Add(e.Data);
            };
            host.BeginOutputReadLine();
        }

        public string[] Output { get { lock (output) return output.ToArray(); } }

        public string WaitFor(string text, int seconds)
        {
            string line = null;
            // Polls every 100 ms, up to seconds*10 times, over all lines so far, so a line printed
            // before the call still matches. On timeout the assert fails and shows the whole
            // output.
            for (int tenths = 0; line == null && tenths < seconds * 10; tenths++, Thread.Sleep(100))
                line = Output.FirstOrDefault(l => l.Contains(text));
            Assert.True(line != null, "no output line with " + text + " in:\n" + string.Join("\n", Output));
            return line;
        }

        public void Send(string message) => host.StandardInput.WriteLine(message);

        // Ends the input, as the server's stop does, and returns how long Cleanup took to end the process.
        public TimeSpan Stop()
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Closing standard input makes the host's ReadLine return null, which ends its loop
            // and calls Cleanup.
            host.StandardInput.Close();
            Assert.True(host.WaitForExit(90000), "the host did not end");
            // The parameterless wait also waits until the redirected output has been read to its
            // end, so the last lines are in Output before the check below.
            host.WaitForExit();
            WaitFor("Cleanup True", 1);
            return watch.Elapsed;
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port; the listener is stopped so that the
            // caller's server can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Starts a server process and waits until it takes connections on 127.0.0.1:port.
        public void StartServer(string program, string arguments, int port)
        {
            processes.Add(Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }));
            // Tries up to 100 refused connects 100 ms apart, about ten seconds in all; after that
            // the filter is false and the SocketException reaches the test.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return;
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void StartSqlServer(int port, params string[] devices)
        {
            File.WriteAllLines(Path.Combine(Root, "devices.txt"), devices);
            StartServer("mono", $"{Path.Combine(Bin, "SqlServer.exe")} {port} {Path.Combine(Root, "devices.txt")}", port);
        }

        /// <summary>
        /// Gives a device-file line: the uid, then the date daysAgo before today in yyyy-MM-dd, the
        /// format the SQL stub parses.
        /// </summary>
        public static string Device(string uid, int daysAgo) => uid + " " + DateTime.Today.AddDays(-daysAgo).ToString("yyyy-MM-dd");

        public void Dispose()
        {
            // Kills whatever is still running, the host and any helper servers alike, before Root
            // is deleted.
            foreach (Process process in processes)
                if (!process.HasExited)
                    process.Kill();
            Directory.Delete(Root, true);
        }
    }
}
