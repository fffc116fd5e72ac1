/*
 * Runs a background service that downloads a GPS data file from FTP during a daily time window and
 * tells a script dispatcher which devices need that file pushed to them. Init loads settings from
 * the registry and starts three threads. The registry thread reloads settings whenever the
 * settings key changes, then wakes the download and push threads through two AutoResetEvents so
 * they recompute their windows. After a successful download, the download thread also wakes the
 * push thread. All three loops share the m_running flag, which Cleanup clears before signalling
 * every wait and joining each thread.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Security.AccessControl;
using Microsoft.Win32;	// To access Registry
using System.Runtime.InteropServices;
using System.Data;
using System.Data.SqlClient;

namespace Intermec.SmartSystems.Services
{
    /// <summary>
    /// Sub-service whose settings fields are written by LoadRegistrySettings on the registry thread
    /// and read by the two window threads without locking.
    /// </summary>
    public class GPS_SubService : ManagedSubService
    {
        [DllImport("kernel32.dll")]
        extern static private IntPtr CreateEvent(IntPtr eventAttributes, bool manualReset, bool initialState, string name);

        [DllImport("kernel32.dll")]
        extern static private UInt32 SetEvent(IntPtr handle);

        [DllImport("advapi32.dll")]
        extern static private IntPtr RegOpenKey(IntPtr key, string subKey, out IntPtr resultSubKey);

        [DllImport("advapi32.dll")]
        extern static private int RegCloseKey(IntPtr key);

        [DllImport("advapi32.dll")]
        extern static private int RegNotifyChangeKeyValue(IntPtr key, bool watchSubTree, int notifyFilter,
                                                    IntPtr regEvent, bool async);

        [DllImport("kernel32.dll")]
        static extern UInt32 WaitForSingleObject(IntPtr handle, Int32 timeOut);

        [DllImport("kernel32.dll")]
        static extern UInt32 CloseHandle(IntPtr handle);


        private const string   SS_GPS_SUBSERVICE_NAME = "GPS_SubService";
        /// <summary>
        /// Wakes DownloadWatcher early when settings change or at shutdown, so it recomputes its
        /// next window instead of sleeping until the old one.
        /// </summary>
        private AutoResetEvent m_DownloadRegistryChanged_are = new AutoResetEvent(false);
        /// <summary>
        /// Wakes PushWatcher on a settings change, at shutdown, or after a new file has been
        /// downloaded.
        /// </summary>
        private AutoResetEvent m_PushRegistryChanged_are = new AutoResetEvent(false);
        /// <summary>
        /// Native event created by RegistryWatcher and armed for registry change notifications;
        /// Cleanup sets it so the registry wait returns at once.
        /// </summary>
        private IntPtr GPSKeyChangeEvent = IntPtr.Zero;
	
        private const string DEFAULT_DOWNLOAD_URL = "ftp://downloads.example/eps_files/SWFiles/Sirf3.cee";
        private const string DEFAULT_DOWNLOAD_FILE = "Sirf3.cee";
        private const string DEFAULT_DOWNLOAD_DIR = "c:\\SmartSystems\\SSConfigDir";
        private const string SS_ROOT_PATH_KEY   = "SOFTWARE\\Intermec\\SmartSystem";
        private const string SS_ROOT_PATH_VALUE = "SmartSystemPath";

		private const string SS_LOGGING_KEY             = "SOFTWARE\\Intermec\\SmartSystem\\Logging";
        private const string SS_SERVER_PATH_KEY     = "SOFTWARE\\Intermec\\SmartSystem\\Server";
		private const string SS_SERVER_ROOT_PATH_VALUE  = "RootPath";

        private const string SS_GPS_SETTINGS_KEY = "SOFTWARE\\Intermec\\GPS\\";
        /// <summary>
        /// The %UID% placeholder is replaced with one device id per message sent from PushWatcher.
        /// </summary>
        private const string NOTIFY_EVENT = "<Event SrcDev='' SrcApp='GPS_SubService' MsgId='' Action='Notify' DestDev='' DestApp='SS_SCRPT_DSPTCH'><Subsystem Name='GPS_SubService'><Group Name='UpdateDevice'><Field Name='UID'>%UID%</Field></Group></Subsystem></Event>";
        /// <summary>
        /// LoadRegistrySettings fills %value% with true or false and %msgid% with the next
        /// m_iMsgId.
        /// </summary>
        private const string ENABLE_DEVICE_SCRIPT = "<Event SrcDev='' SrcApp='GPS_SubService' MsgId='%msgid%' Action='Set' DestDev='' DestApp='SS_SCRPT_DSPTCH'><Subsystem Name='Script_Dispatcher'><Group Name='Enable'><Field Name='Type'>AssetDB-Resp</Field><Field Name='SubType'></Field><Field Name='Name'>UpdateGpsEEData(Device)</Field><Field Name='Enable'>%value%</Field></Group></Subsystem></Event>";
        /// <summary>
        /// Incremented before each enable message, so the first message carries id 1.
        /// </summary>
        private int           m_iMsgId;

		/// <summary>
		/// Used both as the registry wait timeout and as the longest time Cleanup waits for each
		/// thread to join.
		/// </summary>
		private const Int32 m_RegistryWatcherTimeout = 60000;
		/// <summary>
		/// Shortest wait the window loops will use, so a start time in the past or very near never
		/// causes a tight loop.
		/// </summary>
		private const Int32 m_WindowWatcherTimeout = 31000;

        //  Settings
        private string  m_ModuleDir = null;
        /// <summary>
        /// EEDownloadDayWindow; zero or less turns off scheduled downloads, and DownloadWatcher
        /// then waits with no timeout.
        /// </summary>
        private int     m_TrustDays = 0;
        /// <summary>
        /// Hour of day added to midnight to get the download start; the end hour may be smaller,
        /// which makes the window wrap past midnight.
        /// </summary>
        private int     m_WindowStart = 0;
        private int     m_WindowEnd = 0;
        /// <summary>
        /// EEPushDayWindow; passed to the expired-device query, and zero or less turns off pushing.
        /// </summary>
        private int     m_PushDeviceDays = 0;
        private int     m_PushWindowStart = 0;
        private int     m_PushWindowEnd = 0;
		private string	m_DownloadURL = null;
		private string	m_DownloadDir = null;
		private string	m_EEFileName = null;

        /// <summary>
        /// Set true in Init before the threads start; every loop checks it after each wait and
        /// exits once Cleanup clears it.
        /// </summary>
        private bool    m_running = false;
        private Thread  m_RegistryWatcherThread = null;
        private Thread  m_DownloadWatcherThread = null;
        private Thread  m_PushWatcherThread = null;

        /// <summary>
        /// Holds the single connection and command shared by Init and PushWatcher.
        /// </summary>
        private AssetReader m_dbReader;

        private int LoggingEnabled = -1;
		private string szLogFilePath = null;
        private string szLogFileName = null;
        /// <summary>
        /// The first call reads the registry once to decide whether logging is on and where the log
        /// goes; every later call only appends a timestamped line.
        /// </summary>
        private void LogPrintf( string msgFmt, params object[] list )
        {
			// A negative value means the logging flag has not been read yet, so this block runs
			// only once.
			if( LoggingEnabled < 0 )
			{
                try
                {
                    RegistryKey LoggingKey =
                            Registry.LocalMachine.OpenSubKey(SS_LOGGING_KEY, RegistryKeyPermissionCheck.Default, RegistryRights.QueryValues);
                    // Expects a DWORD value named after the sub-service; a missing key or value
                    // throws and leaves logging off.
                    LoggingEnabled = (int)LoggingKey.GetValue(SS_GPS_SUBSERVICE_NAME);
                    LoggingKey.Close();
                }
                catch
                {
                    LoggingEnabled = 0;
                }

                try
                {
                    RegistryKey LoggingKey =
                            Registry.LocalMachine.OpenSubKey(SS_ROOT_PATH_KEY, RegistryKeyPermissionCheck.Default, RegistryRights.QueryValues);
                    // The root path is joined directly to "Logs\\", so it must already end with a
                    // backslash.
                    szLogFilePath = LoggingKey.GetValue(SS_ROOT_PATH_VALUE).ToString();
                    LoggingKey.Close();

                    szLogFileName = szLogFilePath + "Logs\\GPS_SubService.log";
                }
                catch
                {
                    // If the root path cannot be read, the log goes to a fixed file at the drive
                    // root instead.
                    szLogFileName = "c:\\GPS_SubService.log";
                }
			}
	
			// Any positive flag enables logging.
			if( LoggingEnabled > 0 )
			{
                try
                {
					string msg	= String.Format( msgFmt, list );
					string datetime = System.DateTime.Now.ToString();

					// Opens and closes the file on every call, so no handle stays open between
					// messages; a failure drops only that one line.
					FileStream fs = new FileStream( szLogFileName, FileMode.Append, FileAccess.Write);
					StreamWriter sw = new StreamWriter( fs );
					sw.WriteLine(datetime + ":" + msg);
					sw.Close();
					fs.Close();
				}
				catch
				{
				}
			}
        }

        /// <summary>
        /// Connects the asset database reader, loads settings before any thread starts so they all
        /// see initial values, then starts each watcher thread if it has not been created yet.
        /// </summary>
        public override bool Init()
        {
            LogPrintf( "Init - {0}", SS_GPS_SUBSERVICE_NAME);
			
            LogEvent( IManagedSubService.SS_SEVERITY_TYPE.INFORM, 205104, "GPS_SubService::DownloadWatcher");

            //  Get the module directory
            m_ModuleDir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
            // Adds a trailing separator so file names can be appended directly.
            m_ModuleDir += "\\";

			//	Get access the asset database
            m_dbReader = new AssetReader();
            if (m_dbReader != null)
            {
                RegistryKey ssKey = Registry.LocalMachine.OpenSubKey(SS_ROOT_PATH_KEY);
                string sqlInstance = (string)ssKey.GetValue("SQLInstance");
                // Only builds the SqlConnection; it is opened and closed around each query in
                // AssetReader.
                m_dbReader.Connect("Server="+sqlInstance+";Database=IDRS;Integrated Security=SSPI;");
                ssKey.Close();
            }

			//	Load the registry settings, so we have them always
			LoadRegistrySettings();

            // Must be true before the threads start, or their while loops would exit at once.
            m_running = true;

            if( m_DownloadWatcherThread == null )
            {
                m_DownloadWatcherThread = new Thread(new ThreadStart(DownloadWatcher));
                m_DownloadWatcherThread.Name = "DownloadWatcherThread";
                m_DownloadWatcherThread.Start();
            }

            if (m_PushWatcherThread == null)
            {
                m_PushWatcherThread = new Thread(new ThreadStart(PushWatcher));
                m_PushWatcherThread.Name = "PushWatcherThread";
                m_PushWatcherThread.Start();
            }

            if (m_RegistryWatcherThread == null)
            {
                m_RegistryWatcherThread = new Thread(new ThreadStart(RegistryWatcher));
                m_RegistryWatcherThread.Name = "RegistryWatcherThread";
                m_RegistryWatcherThread.Start();
            }

            LogPrintf("  Init Complete");
            return true;
        }

        /// <summary>
        /// Only parses the message and logs it when its root Event has Action="Get"; every parsed
        /// message returns true.
        /// </summary>
        public override bool ProcessXmlMessage(string sXmlMessage)
        {
		    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();

            LogPrintf("Received Message");
			// Malformed XML makes LoadXml throw out of this method.
			doc.LoadXml(sXmlMessage);

		    //Check for "Get" action attribute
            System.Xml.XmlNode eventAttrib = doc.SelectSingleNode("/Event[@Action=\"Get\"]/@Action");
            if (eventAttrib != null)
            {
                LogPrintf("  Action Message - {0}", sXmlMessage);
		        return true;
            }
			return true;
        }

        /// <summary>
        /// Stops the three threads by clearing m_running, then releasing each of their waits, then
        /// joining each for up to 60 seconds.
        /// </summary>
        public override bool Cleanup()
        {
            LogEvent(IManagedSubService.SS_SEVERITY_TYPE.INFORM, 205105, "GPS_SubService::DownloadWatcher");

            // Cleared before the signals, so every woken loop sees false and breaks instead of
            // doing work.
            m_running = false;


            SetEvent(GPSKeyChangeEvent);
            m_PushRegistryChanged_are.Set();
            m_DownloadRegistryChanged_are.Set();
            
            // Joins are bounded, so a thread stuck in an FTP transfer or a database call does not
            // block Cleanup forever.
            m_RegistryWatcherThread.Join( m_RegistryWatcherTimeout );
            m_PushWatcherThread.Join( m_RegistryWatcherTimeout );
            m_DownloadWatcherThread.Join( m_RegistryWatcherTimeout );
            
			return true;
        }

        //
        //	This is the thread loop
        void RegistryWatcher()
        {
            int timeout;

			LogPrintf( "RegistryWatcher - START");

            // Auto-reset and initially unsignalled, so each registry change releases exactly one
            // wait.
            GPSKeyChangeEvent = CreateEvent(IntPtr.Zero, false, false, null);

            IntPtr regkey;
            // Opens the GPS settings key through the native API, because RegNotifyChangeKeyValue
            // needs a raw key handle.
            RegOpenKey(new IntPtr(unchecked((int)0x80000002)), SS_GPS_SETTINGS_KEY, out regkey);

            while (m_running)
            {
                // Registry notifications fire once per registration, so the call is re-armed on
                // every pass, watching the key and its subkeys asynchronously.
                RegNotifyChangeKeyValue(regkey, true, 0x04, GPSKeyChangeEvent, true);

                timeout = m_RegistryWatcherTimeout;
                // A return of 0 means the event was signalled; a timeout just loops, re-arms and
                // waits again.
                UInt32 rc = WaitForSingleObject(GPSKeyChangeEvent, timeout);

				//	Exit the loop
				if( !m_running )
					break;

				//	Reload the registry settings
                if (rc == 0)
                {
					// Waits five seconds before reloading, so writes made within that time are
					// read by this same reload.
					Thread.Sleep( 5000 );
                    LoadRegistrySettings();
                    // Both watchers then recompute their windows from the new hours and day
                    // counts.
                    m_DownloadRegistryChanged_are.Set();
                    m_PushRegistryChanged_are.Set();
                }
            }

            CloseHandle(GPSKeyChangeEvent);
            RegCloseKey(regkey);

			LogPrintf( "RegistryWatcher - END");
        }

        //	This is the thread loop
		void DownloadWatcher()
        {
            // Milliseconds for the next wait; -1 means wait until signalled.
            int timeout;
            // False after a failed download, which forces the short 31 s wait on the next pass.
            bool bRcvMessage = true;
            // True on the first pass and after a settings change, so a start time earlier today is
            // kept and a download can still happen inside today's window; on other passes a past
            // start moves to tomorrow.
            bool doFirst = true;

			LogPrintf( "DownloadWatcher - START");

            while (m_running)
            {
			    DateTime now = DateTime.Now;

                // Sometimes, especially with devices with no battery, the system time will be 
                // close to window, but will frequently sync with the server while process is running
                // add jitter to prevent all devices from downloading and pushing at the same time.

                Random rdm = new Random();
                // Adds 0 to 59 seconds to the start time.
                int jitter = rdm.Next(0, 60);

                string strMidnite = now.Month.ToString() + "/" + now.Day.ToString() + "/" + now.Year.ToString();
                LogPrintf("DownloadWatcher - midnight {0} ", strMidnite);

                // Midnight today plus the start hour plus jitter; for example, WindowStart 22 and
                // jitter 30 gives 22:00:30 today.
                DateTime startTime = new DateTime(now.Year, now.Month, now.Day);
                startTime = startTime.AddHours(m_WindowStart);
                startTime = startTime.AddSeconds(jitter);
                // When the start has already passed, it stays today on a first pass, making diff
                // negative so the wait is clamped to 31 s and the window check runs soon.
                if (startTime < now)
                {
                    if (!doFirst)
                    {
                        startTime = startTime.AddDays(1);
                        LogPrintf("DownloadWatcher - Adding a day {0}", startTime);
                    }
                    doFirst = false;
                }

                DateTime endTime = startTime;
                // Window length in hours: start 2 and end 6 gives 4, and start 22 and end 2 wraps
                // midnight as 24 - 22 + 2 = 4.
                endTime = endTime.AddHours((m_WindowStart <= m_WindowEnd) ? (m_WindowEnd - m_WindowStart) : (24 - m_WindowStart + m_WindowEnd));

                TimeSpan diff = startTime.Subtract(now);
                // Converts whole seconds until the start into milliseconds; a past start gives a
                // negative value.
                timeout = (int)diff.TotalSeconds * 1000;

                // Enforces the 31 s minimum and also uses it after a failure, so the loop
                // re-evaluates often.
                if (timeout < m_WindowWatcherTimeout || !bRcvMessage)
                {
                    timeout = m_WindowWatcherTimeout;
                }
				// Overrides everything above, so with downloads off only a signal wakes this
				// thread.
				if( m_TrustDays <= 0 )
					timeout = -1;

				LogPrintf( "DownloadWatcher   Waiting {0} ms, fRecved - {1}", timeout, bRcvMessage );
				LogPrintf( "DownloadWatcher   Now = {0}", now.ToString() );
				LogPrintf( "DownloadWatcher   Next Start time = {0}", startTime.ToString() );
				LogPrintf( "DownloadWatcher   Next Stop time = {0}", endTime.ToString() );
				LogPrintf( "DownloadWatcher   Diff Time = {0}, seconds {1}", diff.ToString(), diff.TotalSeconds.ToString() );

                // True means a settings change, a completed download or shutdown released the
                // wait; false means the timeout ran out.
                bool signaled = m_DownloadRegistryChanged_are.WaitOne(timeout, false);

				//	Exit the loop
				if( !m_running )
					break;

                // A signal only resets doFirst; the window is recomputed on the next pass and no
                // download happens here.
                if( signaled )
                {
                    doFirst = true;
                }
				else
                {
                    now = DateTime.Now;
                    LogPrintf("DownloadWatcher - Check Window now = {0}, start = {1}", now.ToString(), startTime.ToString());
                    // Downloads only when the timeout ran out while inside [start, end) and
                    // downloads are still enabled.
                    if (now >= startTime && now < endTime && m_TrustDays > 0)
                    {
                        LogPrintf( "DownloadWatcher - Getting File...");

                        // Downloads into a new temp file first, so the destination file is
                        // replaced only by a complete, non-empty download.
                        string EEPath = System.IO.Path.GetTempFileName();
                        if( GetEEFile( EEPath, m_DownloadURL ) )
                        {
                            FileInfo EEInfo = new FileInfo(EEPath);
                            // A zero-byte download counts as a failure and the old destination
                            // file stays in place.
                            if( EEInfo.Length != 0 )
                            {
                                LogPrintf( "DownloadWatcher - Get File complete");
                                try
                                {
                                    // Deletes first because File.Copy without overwrite throws if
                                    // the target exists.
                                    File.Delete(m_DownloadDir + "\\" + m_EEFileName);
                                    File.Copy(EEPath, m_DownloadDir + "\\" + m_EEFileName );
                                    LogEvent(IManagedSubService.SS_SEVERITY_TYPE.INFORM, 205101, "GPS_SubService::DownloadWatcher");
                                    bRcvMessage = true;
                                    // Wakes PushWatcher so it re-evaluates its window after the
                                    // new file arrives.
                                    m_PushRegistryChanged_are.Set();
                                }
                                catch( Exception e )
                                {
                                    LogPrintf( "DownloadWatcher - Copy File failed - " + e.ToString() );
                                    LogEvent(IManagedSubService.SS_SEVERITY_TYPE.FAIL, 205102, "GPS_SubService::DownloadWatcher");
                                    // A failed copy gets the same 31 s retry wait as a failed
                                    // download.
                                    bRcvMessage = false;
                                }
                            }
                            else
                            {
                                LogPrintf( "DownloadWatcher - zero length file");
                                LogEvent(IManagedSubService.SS_SEVERITY_TYPE.FAIL, 205102, "GPS_SubService::DownloadWatcher");
                                bRcvMessage = false;
                            }
                        }
				        else
				        {
					        LogPrintf( "DownloadWatcher - Get File failed");
                            LogEvent(IManagedSubService.SS_SEVERITY_TYPE.FAIL, 205102, "GPS_SubService::DownloadWatcher");
                            bRcvMessage = false;
				        }
                        // The temp file is removed whether the download succeeded or not.
                        File.Delete(EEPath);
                    }
                }
            }

			LogPrintf( "DownloadWatcher - END");
        }

		/// <summary>
		/// Downloads URL over FTP in binary mode into filePath using anonymous credentials; returns
		/// false after any exception, having closed the output file.
		/// </summary>
		bool GetEEFile( string filePath, string URL )
		{
			byte[]			buffer		= null;
			FileStream		fsOut		= null;

			LogPrintf( "GetEEFile - Start");
			LogPrintf( "GetEEFile - Get URL - {0}, to {1}", URL, filePath );

			try
			{
				// FileMode.Create truncates the temp file, so a retry never appends to earlier
				// bytes.
				fsOut = new FileStream(filePath, FileMode.Create);

                System.Net.NetworkCredential netCred = new System.Net.NetworkCredential("anonymous", "SmartSystems");

                // The cast assumes an ftp URL; another scheme returns a different request type and
                // the cast throws into the catch.
                System.Net.FtpWebRequest request = (System.Net.FtpWebRequest)System.Net.WebRequest.Create(new Uri(URL));
                request.Method = System.Net.WebRequestMethods.Ftp.DownloadFile;
                request.UseBinary = true;
                request.Credentials = netCred;

                System.Net.FtpWebResponse response = (System.Net.FtpWebResponse)request.GetResponse();
                System.IO.Stream responseStream = response.GetResponseStream();


                int bufferSize = 2048;
                buffer = new byte[bufferSize];

                // Copies in 2048-byte chunks until Read returns 0 at end of stream.
                int bytesRead = responseStream.Read(buffer, 0, bufferSize);
                while (bytesRead > 0)
                {
                    fsOut.Write(buffer, 0, bytesRead);
                    bytesRead = responseStream.Read(buffer, 0, bufferSize);
                }

				// Close the connection
                responseStream.Close();
				fsOut.Close();
				response.Close();
			}
			catch( Exception e )
			{
				LogPrintf( "GetEEFile - Exception - " + e.ToString() );
				if( fsOut != null )
				{
					try
					{
						fsOut.Close();
					}
					catch
					{
					}
				}
				// A partial file may remain, but the caller deletes it.
				return false;
			}
			
			LogPrintf( "GetEEFile - End");
			return true;
		}
		
		/// <summary>
		/// Reloads every setting from the GPS key with defaults for missing values, then sends the
		/// dispatcher an enable or disable message for the device update script.
		/// </summary>
		void LoadRegistrySettings()
		{
			LogPrintf( "LoadRegistrySettings ******** Start *****");

            // A missing key leaves SettingKey null, and the reads below then throw out of this
            // method.
            RegistryKey SettingKey =
                Registry.LocalMachine.OpenSubKey(SS_GPS_SETTINGS_KEY, RegistryKeyPermissionCheck.Default, RegistryRights.QueryValues);

            m_DownloadURL       = (string)SettingKey.GetValue("EESrcUrl", DEFAULT_DOWNLOAD_URL);
            m_DownloadDir       = (string)SettingKey.GetValue("EEDestDir", DEFAULT_DOWNLOAD_DIR);
            m_EEFileName        = (string)SettingKey.GetValue("EEDownloadFileName", DEFAULT_DOWNLOAD_FILE);

            // The int casts expect DWORD values; a value stored as a string throws here.
            m_TrustDays         = (int)SettingKey.GetValue("EEDownloadDayWindow", 0);
            m_WindowStart       = (int)SettingKey.GetValue("EEDownloadWindowStart", 0);
            m_WindowEnd         = (int)SettingKey.GetValue("EEDownloadWindowEnd", 0);

            m_PushDeviceDays    = (int)SettingKey.GetValue("EEPushDayWindow", 0);
            m_PushWindowStart   = (int)SettingKey.GetValue("EEPushWindowStart", 0);
            m_PushWindowEnd     = (int)SettingKey.GetValue("EEPushWindowEnd", 0);

			SettingKey.Close();

            LogPrintf("Src Url - {0}", m_DownloadURL);
            LogPrintf("Dest Dir - {0}, File Name - {1}", m_DownloadDir, m_EEFileName);
            LogPrintf("Server Trust Days - {0}, Start {1}, end {2}", m_TrustDays, m_WindowStart, m_WindowEnd);
            LogPrintf("Device Push  Days - {0}, Start {1}, end {2}", m_PushDeviceDays, m_PushWindowStart, m_PushWindowEnd);

            string sMsg = null;
            // Only exactly zero disables the script; a negative day count still sends true,
            // although PushWatcher treats it as disabled.
            if (m_PushDeviceDays == 0)
            {
                sMsg = ENABLE_DEVICE_SCRIPT.Replace("%value%", "false");
                LogPrintf("LoadRegistrySettings  - Send Disable Message");
            }
            else
            {
                sMsg = ENABLE_DEVICE_SCRIPT.Replace("%value%", "true");
                LogPrintf("LoadRegistrySettings  - Send Enable Message");
            }
            // Gives each enable message a new id; this runs on the Init thread first and later
            // only on the registry thread.
            m_iMsgId++;
            sMsg = sMsg.Replace( "%msgid%", m_iMsgId.ToString() );
            Send(sMsg);

			LogPrintf( "LoadRegistrySettings ******** End *****");
		}

        /// <summary>
        /// Same window scheduling as DownloadWatcher without jitter; inside the push window it asks
        /// the database for devices whose data is older than m_PushDeviceDays and sends one notify
        /// event per device.
        /// </summary>
        void PushWatcher()
        {
            int timeout;
            // Does the job of doFirst in DownloadWatcher: true at start and after any signal keeps
            // a past start time today, so a push can still run inside today's window.
            bool bRcvMessage = true;

            LogPrintf("PushWatcher - START");

            while (m_running)
            {
                DateTime now = DateTime.Now;

                string strMidnite = now.Month.ToString() + "/" + now.Day.ToString() + "/" + now.Year.ToString();
                LogPrintf("PushWatcher - midnight {0} ", strMidnite);

                DateTime startTime = new DateTime(now.Year, now.Month, now.Day);
                startTime = startTime.AddHours(m_PushWindowStart);
                // For example, start hour 3 at 10:00 on a later pass moves the start to 03:00
                // tomorrow.
                if (startTime < now)
                {
                    if (!bRcvMessage)
                    {
                        startTime = startTime.AddDays(1);
                        LogPrintf("PushWatcher - Adding a day {0}", startTime);
                    }
                    bRcvMessage = false;
                }

                DateTime endTime = startTime;
                // Same wrapping rule as the download window: start 20 and end 4 gives 24 - 20 + 4
                // = 8 hours.
                endTime = endTime.AddHours((m_PushWindowStart <= m_PushWindowEnd) ? (m_PushWindowEnd - m_PushWindowStart) : (24 - m_PushWindowStart + m_PushWindowEnd));

                TimeSpan diff = startTime.Subtract(now);
                timeout = (int)diff.TotalSeconds * 1000;

                // Unlike the download loop, failures here do not force the short wait; only a past
                // or near start does.
                if (timeout < m_WindowWatcherTimeout)
                {
                    timeout = m_WindowWatcherTimeout;
                }

                // Pushing off means waiting only for a signal.
                if (m_PushDeviceDays <= 0)
                    timeout = -1;

                LogPrintf("PushWatcher   Waiting {0} ms", timeout);
                LogPrintf("PushWatcher   Now = {0}", now.ToString());
                LogPrintf("PushWatcher   Next Start time = {0}", startTime.ToString());
                LogPrintf("PushWatcher   Next Stop time = {0}", endTime.ToString());
                LogPrintf("PushWatcher   Diff Time = {0}, seconds {1}", diff.ToString(), diff.TotalSeconds.ToString());

                // A completed download also lands here as a signal, which only resets bRcvMessage
                // and recomputes the window.
                bool signaled = m_PushRegistryChanged_are.WaitOne(timeout, false);

                //	Exit the loop
                if (!m_running)
                    break;

                if (signaled)
                {
                    bRcvMessage = true;
                }
                else
                {
                    now = DateTime.Now;
                    LogPrintf("PushWatcher - Check Window now = {0}, start = {1}", now.ToString(), startTime.ToString());
                    // Push work runs only when the wait timed out inside the window and pushing is
                    // enabled.
                    if (now >= startTime && now < endTime && m_PushDeviceDays > 0)
                    {
                        DataTable devices = new DataTable();
                        LogPrintf("PushWatcher - Notifing Push script...");

                        //	Get the expired devices
                        m_dbReader.Query("exec GetExpiredEEDataDevices " + m_PushDeviceDays.ToString());
                        // A failed read returns false and leaves the table empty, so no devices
                        // are notified this pass.
                        m_dbReader.ReadTable(devices);
                        if (devices.Rows.Count > 0)
                        {
                            LogPrintf( "PushWatcher - Count of push devices - {0}.", devices.Rows.Count );
                            int count;
                            for (count = 0; count < devices.Rows.Count; count++)
                            {
                                // Takes the second column of each row as the device UID.
                                String id = devices.Rows[count].ItemArray[1].ToString( );
                                LogPrintf( "PushWatcher - Notify device {0}.", id );

                                String msg = NOTIFY_EVENT;
                                // Each device gets its own message, built from a fresh copy of the
                                // template.
                                msg = msg.Replace( "%UID%", id );

                                Send( msg );
                            }
                            string[] logArgs = new string[1];
                            logArgs[0] = devices.Rows.Count.ToString();
                            // The device count is the one argument passed with the event.
                            LogEvent( IManagedSubService.SS_SEVERITY_TYPE.INFORM, 205103, "GPS_SubService::PushWatcher", 0, 0, null, logArgs );

                        }
                        LogPrintf("PushWatcher - Notifing Push script complete.");
                    }
                }
            }

            LogPrintf("PushWatcher - END");
        }
    }


/// <summary>
/// Runs one SQL command at a time: Connect builds the connection, Query builds the command, then
/// ReadTable, ReadCount or Execute opens the connection, runs the command and closes it again.
/// </summary>
public class AssetReader
{
    private SqlConnection connection;
    private SqlCommand command;
    private SqlDataReader dataReader;

    public AssetReader()
    {
    }

    /// <summary>
    /// Only constructs the connection without opening it, so a bad server shows up later as a false
    /// return from a read.
    /// </summary>
    public bool Connect(string strConnection)
    {
        try
        {
            connection = new SqlConnection(strConnection);
        }
        catch
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Replaces the previous command; it must follow Connect so it binds to the current connection.
    /// </summary>
    public bool Query(string strQuery)
    {
        try
        {
            command = new SqlCommand(strQuery, connection);
        }
        catch
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Loads every row of the command result into table; any failure returns false, and the
    /// connection is closed either way.
    /// </summary>
    public bool ReadTable(DataTable table)
    {
        try
        {
            connection.Open();
            dataReader = command.ExecuteReader();
            // Load reads the data reader to the end, so it is used up before the connection
            // closes.
            table.Load(dataReader);
        }
        catch
        {
            return false;
        }
        finally
        {
            try
            {
                // Close runs in finally on success and failure alike, so the next call can open
                // the connection again.
                connection.Close();
            }
            catch
            {
            }
        }
        return true;
    }

    /// <summary>
    /// Reads the first column of the first row as an int into count; an empty result or a non-int
    /// column throws and returns false with count unchanged.
    /// </summary>
    public bool ReadCount(ref int count)
    {
        try
        {
            connection.Open();
            dataReader = command.ExecuteReader();
            // The result of Read is not checked, so a missing row surfaces as the exception from
            // GetInt32.
            dataReader.Read();
            count = dataReader.GetInt32(0);
        }
        catch
        {
            return false;
        }
        finally
        {
            try
            {
                connection.Close();
            }
            catch
            {
            }
        }
        return true;
    }

    /// <summary>
    /// Runs the command for its side effects and discards any rows; true only means no exception
    /// was thrown.
    /// </summary>
    public bool Execute()
    {
        try
        {
            connection.Open();
            dataReader = command.ExecuteReader();
        }
        catch
        {
            return false;
        }
        finally
        {
            try
            {
                connection.Close();
            }
            catch
            {
            }
        }
        return true;
    }
};
}
