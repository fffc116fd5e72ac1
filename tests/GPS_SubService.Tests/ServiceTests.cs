using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static Intermec.SmartSystems.Services.Tests.ServiceHost;

namespace Intermec.SmartSystems.Services.Tests
{
    public class StartTests
    {
        [Theory]
        [InlineData(3, "true")]
        [InlineData(0, "false")]
        public void InitSendsEnableMessageAndCleanupWakesTheWatchers(int pushDays, string enable)
        {
            using (ServiceHost host = new ServiceHost())
            {
                // No server is started on port 1 in these tests. Logging level 0 is expected to
                // leave no log file, which the last assert checks.
                host.Start(0, "127.0.0.1,1", Int("EEPushDayWindow", pushDays));
                // The enable message is awaited first and Init True after it; pushDays 3 gives
                // Enable true and 0 gives false, as the InlineData pairs them.
                string message = host.WaitFor("Send ", 30);
                Assert.Contains("MsgId='1' Action='Set'", message);
                Assert.Contains("<Field Name='Enable'>" + enable + "</Field>", message);
                host.WaitFor("Init True", 30);
                // Stop must return within five seconds, far under its 90-second limit, so Cleanup
                // cannot sit out a long wait of the watchers.
                Assert.True(host.Stop() < TimeSpan.FromSeconds(5));
                Assert.False(File.Exists(host.LogFile));
            }
        }

        [Fact]
        public void MessagesAreAcceptedAndOnlyGetActionsAreLogged()
        {
            using (ServiceHost host = new ServiceHost())
            {
                // Logging level 1 makes the log file that the asserts below read.
                host.Start(1, "127.0.0.1,1");
                host.Send("<Event SrcDev='' SrcApp='Console' MsgId='7' Action='Get' DestApp='GPS_SubService'/>");
                host.Send("<Event SrcDev='' SrcApp='Console' MsgId='8' Action='Notify' DestApp='GPS_SubService'/>");
                host.Stop();
                // Both messages return True, yet only the Get message appears among the log's
                // Action Message lines.
                Assert.Equal(2, host.Output.Count(l => l == "ProcessXmlMessage True"));
                string[] actions = File.ReadAllLines(host.LogFile).Where(l => l.Contains("Action Message")).ToArray();
                Assert.Single(actions);
                Assert.Contains("MsgId='7' Action='Get'", actions[0]);
            }
        }
    }

    public class RegistryTests
    {
        [Fact]
        public void ChangedSettingsAreReloadedAndTheEnableMessageIsSentAgain()
        {
            using (ServiceHost host = new ServiceHost())
            {
                host.Start(0, "127.0.0.1,1", Int("EEPushDayWindow", 0));
                Assert.Contains("<Field Name='Enable'>false</Field>", host.WaitFor("MsgId='1'", 30));
                host.WaitFor("Init True", 30);
                // Rewrites the gps key while the service runs; a second enable message, MsgId 2,
                // with Enable true is then expected.
                host.SetValues("software/intermec/gps", Int("EEPushDayWindow", 5));
                Assert.Contains("<Field Name='Enable'>true</Field>", host.WaitFor("MsgId='2'", 30));
                host.Stop();
            }
        }
    }

    public class DownloadTests
    {
        // The window 10 to 9 spans midnight and holds the host's noon.
        static void StartDownload(ServiceHost host, string file, string destDir)
        {
            int port = FreePort();
            Directory.CreateDirectory(Path.Combine(host.Root, "ftp"));
            Directory.CreateDirectory(Path.Combine(host.Root, "dest"));
            // The bytes include 0xFF, 10 and 13, so the byte-for-byte comparison in the success
            // test fails if the transfer changes line ends or high bytes.
            File.WriteAllBytes(Path.Combine(host.Root, "ftp", "new.cee"), new byte[] { 0xA0, 0, 1, 2, 0xFF, 10, 13 });
            // A known older file in dest lets each test tell whether it was replaced.
            File.WriteAllText(Path.Combine(host.Root, "dest", "Sirf3.cee"), "older EE data");
            host.StartServer("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {port} -d {host.Root}/ftp", port);
            // EEDestDir joins Root with a backslash, which Mono maps to a path separator under
            // MONO_IOMAP=all; a destDir of "missing" names a folder that is never created.
            host.Start(0, "127.0.0.1,1", Text("EESrcUrl", $"ftp://127.0.0.1:{port}/{file}"), Text("EEDestDir", host.Root + "\\" + destDir),
                       Text("EEDownloadFileName", "Sirf3.cee"), Int("EEDownloadDayWindow", 1), Int("EEDownloadWindowStart", 10),
                       Int("EEDownloadWindowEnd", 9));
        }

        [Fact]
        public void TheFileOnTheServerReplacesTheOlderOne()
        {
            using (ServiceHost host = new ServiceHost())
            {
                StartDownload(host, "new.cee", "dest");
                // Waits up to 90 seconds for INFORM event 205101; the copy must then match new.cee
                // byte for byte.
                host.WaitFor("LogEvent INFORM 205101", 90);
                host.Stop();
                Assert.Equal(File.ReadAllBytes(Path.Combine(host.Root, "ftp", "new.cee")),
                             File.ReadAllBytes(Path.Combine(host.Root, "dest", "Sirf3.cee")));
            }
        }

        [Theory]
        [InlineData("missing.cee", "dest")]
        [InlineData("new.cee", "missing")]
        public void AFileTheServerLacksOrAMissingFolderWritesNothingAndLogsAFailure(string file, string destDir)
        {
            using (ServiceHost host = new ServiceHost())
            {
                StartDownload(host, file, destDir);
                host.WaitFor("LogEvent FAIL 205102", 90);
                host.Stop();
                // Either a missing source file or a missing destination folder must leave the
                // older file as it was and print no 205101 event.
                Assert.Equal("older EE data", File.ReadAllText(Path.Combine(host.Root, "dest", "Sirf3.cee")));
                Assert.DoesNotContain(host.Output, l => l.Contains("205101"));
            }
        }
    }

    public class PushTests
    {
        /// <summary>
        /// Day window 7 is the threshold that the device ages in the tests below straddle.
        /// </summary>
        static string[] PushSettings(int windowStart, int windowEnd) =>
            new[] { Int("EEPushDayWindow", 7), Int("EEPushWindowStart", windowStart), Int("EEPushWindowEnd", windowEnd) };

        // The window 10 to 9 spans midnight and holds the host's noon.
        [Theory]
        [InlineData(0, 24)]
        [InlineData(10, 9)]
        public void OnlyDevicesWithExpiredDataAreNotified(int windowStart, int windowEnd)
        {
            using (ServiceHost host = new ServiceHost())
            {
                int port = FreePort();
                // The devices are 30, 0, 8 and 6 days old. If the query passes 7, the stub keeps
                // dates before today minus 7, which are the 30-day and 8-day devices. It returns
                // them in file order, which is why CN70-OLD comes before CK71-OLD below.
                host.StartSqlServer(port, Device("CN70-OLD", 30), Device("CN70-NEW", 0), Device("CK71-OLD", 8), Device("CK71-NEW", 6));
                host.Start(0, "127.0.0.1," + port, PushSettings(windowStart, windowEnd));
                // The stub prints severity, id, source and then the insert strings. So this line
                // ends with the source and an insert of 2, matching the two Notify lines counted
                // below.
                Assert.EndsWith("GPS_SubService::PushWatcher 2", host.WaitFor("205103", 90));
                host.Stop();
                string[] notified = host.Output.Where(l => l.Contains("Action='Notify'")).ToArray();
                Assert.Equal(2, notified.Length);
                Assert.Contains("<Field Name='UID'>CN70-OLD</Field>", notified[0]);
                Assert.Contains("<Field Name='UID'>CK71-OLD</Field>", notified[1]);
            }
        }

        [Fact]
        public void WithNoServerNothingIsSentAndTheServiceKeepsRunning()
        {
            using (ServiceHost host = new ServiceHost())
            {
                // A port from FreePort with nothing started on it, so the database connection is
                // refused.
                host.Start(1, "127.0.0.1," + FreePort(), PushSettings(0, 24));
                host.WaitFor("Init True", 30);
                // Polls the log once a second, for up to 90 seconds, for the text exactly as the
                // service writes it.
                for (int seconds = 0; seconds < 90 && !File.ReadAllText(host.LogFile).Contains("Notifing Push script complete"); seconds++)
                    Thread.Sleep(1000);
                Assert.Contains("Notifing Push script complete", File.ReadAllText(host.LogFile));
                // A message sent after the failed push still has to return True, showing that the
                // process outlived the failure.
                host.Send("<Event Action='Get'/>");
                host.Stop();
                Assert.Contains("ProcessXmlMessage True", host.Output);
                Assert.DoesNotContain(host.Output, l => l.Contains("Action='Notify'") || l.Contains("205103"));
            }
        }
    }

    public class AssetReaderTests
    {
        [Fact]
        public void ReadTableReturnsTheRowsOrFalseWhenTheServerRefuses()
        {
            // This host is never started; it only supplies Root and runs the SQL stub, which
            // Dispose kills.
            using (ServiceHost server = new ServiceHost())
            {
                int port = FreePort();
                server.StartSqlServer(port, Device("CN70-OLD", 9), Device("CN70-NEW", 1));
                AssetReader reader = new AssetReader();
                // The stub accepts LOGIN7 at once, so integrated security needs no real account
                // here.
                Assert.True(reader.Connect($"Server=127.0.0.1,{port};Database=IDRS;Integrated Security=SSPI;"));

                System.Data.DataTable devices = new System.Data.DataTable();
                // With devices aged 9 and 1 days and a 3-day window, only CN70-OLD remains. Column
                // 1 is UID because the stub's columns are LastPushed, then UID.
                Assert.True(reader.Query("exec GetExpiredEEDataDevices 3"));
                Assert.True(reader.ReadTable(devices));
                Assert.Equal("CN70-OLD", Assert.Single(devices.Rows.Cast<System.Data.DataRow>()).ItemArray[1]);

                // The stub answers this batch with an error token; Query still returns true, and
                // the failure shows only in ReadTable.
                Assert.True(reader.Query("select * from Devices"));
                Assert.False(reader.ReadTable(new System.Data.DataTable()));
            }
        }
    }
}
