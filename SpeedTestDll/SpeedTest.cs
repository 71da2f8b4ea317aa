/*
 * Runs a TCP speed-test server. The constructor builds its paths under the user's application-data
 * folder, reads config.txt, opens an optional debug log and, when public is on, starts a
 * background registration call. Start launches a listener thread that posts one BeginAccept at a
 * time and waits on allDone; AcceptCallback sets that event, admits the connection if fewer than
 * maxSockets are open, records it in connSockets and posts one receive. NetworkReadCallBack reads
 * a three-character code and either drains an upload whose length follows the code, or sends a
 * length prefix and a run of zero bytes, then closes through CloseSocket and RemoveSocket.
 * socketCount and connSockets are shared by the accept, read and sweep paths, and Stop sets
 * shuttingDown, closes sockets and wakes the listener.
 */
using System;
using System.Collections;
using System.Threading;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using net.jbcg.Encryption;
using System.IO;
using System.Runtime.CompilerServices;

namespace SpeedTestDll
{
    /// <summary>
    /// Holds all server state in instance fields; each constructor call also overwrites the static
    /// cApp with the new instance.
    /// </summary>
    public class SpeedTest
    {
        /// <summary>
        /// Used by CloseAllOldConnections as the age limit in minutes; the same default is restored
        /// when old_socket_kill_min is missing, unparsable or outside MIN_KILL_MIN..MAX_KILL_MIN.
        /// </summary>
        public const int DEFAULT_OLD_CONN_MIN = 5;  // Max time in minutes connection is allowed to be open
        /// <summary>
        /// wr checks the log size only when its file-write count is a multiple of this, so the size
        /// is checked after write 25, 50, 75 and so on.
        /// </summary>
        public const int CHECK_LOG_SIZE_TICKS = 25;
        /// <summary>
        /// A decimal 5,000,000 bytes, slightly less than 5 MiB (5,242,880); once the debug file
        /// reaches this size it is reopened with overwrite.
        /// </summary>
        public const int CHECK_LOG_SIZE = 5000000; // in bytes
        /// <summary>
        /// Applied when max_sockets is missing, unparsable or outside MIN_SOCKETS..MAX_SOCKETS
        /// (5..1024).
        /// </summary>
        public const int DEFAULT_MAX_SOCKETS = 10;
	    public const bool DEFAULT_DEBUG_ON = false;                      // Debug false or true
	    /// <summary>
	    /// With this on, registration runs once from the constructor and is attempted again on
	    /// every accepted connection, but RegisterServerWebCall sends at most one request per day.
	    /// </summary>
	    public const bool DEFAULT_PUBLIC_ON = true;                      // Publicly accessable false or true - This will register this server with a speed test server registrar

        /// <summary>
        /// Binary units (1024 * 1024 = 1048576, 1024) sit beside decimal ones (1000000, 1000); the
        /// response sizes and buffer limits below are built from the binary MiB and KiB values.
        /// </summary>
        public const float MiB_FLT = 1048576.0f;
        public const double MiB_DBL = 1048576.0;
        public const int MiB_INT = 1048576;

        public const float KiB_FLT = 1024.0f;
        public const double KiB_DBL = 1024.0;
        public const int KiB_INT = 1024;

        public const float MB_FLT = 1000000.0f;
        public const double MB_DBL = 1000000.0;
        public const int MB_INT = 1000000;

        public const float KB_FLT = 1000.0f;
        public const double KB_DBL = 1000.0;
        public const int KB_INT = 1000;

        public const int BITS_PER_BYTE = 8;

        public const int DEFAULT_SLOW_NETWORK_TIMEOUT_S = 10;
        public const string DEFAULT_SLOW_NETWORK_TIMEOUT_S_STR = "10";
        public const int DEFAULT_SLOW_NETWORK_TIMEOUT_MS = 10000;
        public const string DEFAULT_SLOW_NETWORK_TIMEOUT_MS_STR = "10000";

	    /// <summary>
	    /// Used when the config port is missing, unparsable or outside MIN_PORT..MAX_PORT; a
	    /// constructor argument other than this value overrides whatever the config gave.
	    /// </summary>
	    public const int DEFAULT_PORT = 49986;                           // Default port
	    public const string DEFAULT_PORT_STR = "49986";                  // Default port
	    /// <summary>
	    /// Applied as the send and receive timeout on the listener and on each accepted socket, so
	    /// a blocking Send or Receive fails after 15 seconds of no progress.
	    /// </summary>
	    public const int DEFAULT_TIMEOUT = 15000;                        // Default timeout in ms (15 seconds)
	    public const string DEFAULT_TIMEOUT_STR = "15000";               // Default timeout in ms (15 seconds)
	    public const int DEFAULT_CONNECTION_TIMEOUT = 15000;                        // Default timeout in ms (15 seconds)
	    public const string DEFAULT_CONNECTION_TIMEOUT_STR = "15000";               // Default timeout in ms (15 seconds)
	    /// <summary>
	    /// 2097152 = 2 * 1048576, inside the allowed 1 MiB..5 MiB range; it also sets the chunk
	    /// size used by the streamed download codes.
	    /// </summary>
	    public const int DEFAULT_IN_BUFFER = 2097152;	             // Default In Buffer
	    /// <summary>
	    /// A static string built once at type initialisation from the constant above, for display
	    /// rather than parsing.
	    /// </summary>
	    public static string DEFAULT_IN_BUFFER_STR = ""+DEFAULT_IN_BUFFER;	 // Default In Buffer
	    public const int DEFAULT_OUT_BUFFER = 2097152;	             // Default Out Buffer
	    public static string DEFAULT_OUT_BUFFER_STR = ""+DEFAULT_OUT_BUFFER;	 // Default Out Buffer
	    /// <summary>
	    /// 104857600 = 100 * 1048576, the same as MAX_XFER_LIMIT, so by default uploads may
	    /// announce the largest length the range allows.
	    /// </summary>
	    public const int DEFAULT_MAX_XFER = 104857600;	             // Default Max Tranfer
	    public static string DEFAULT_MAX_XFER_STR = ""+DEFAULT_MAX_XFER;	 // Default Max Tranfer

	    // Limits
	    private const int MIN_NUM_THREADS = 5;                       // Minimum num threads
	    private const int MAX_NUM_THREADS = 1024;                    // Max num threads
	    /// <summary>
	    /// Inclusive range for old_socket_kill_min; 2 or 31 is replaced with the default of 5.
	    /// </summary>
	    private const int MIN_KILL_MIN = 3;                          // Minimum old thread kill min
	    private const int MAX_KILL_MIN = 30;                         // Maximum old thread kill min
	    /// <summary>
	    /// Inclusive range for max_sockets; a value outside it reverts to DEFAULT_MAX_SOCKETS
	    /// rather than being clamped.
	    /// </summary>
	    private const int MIN_SOCKETS = 5;                           // Min allowed client connections globally
	    private const int MAX_SOCKETS = 1024;                        // Max allowed client connections globally
	    /// <summary>
	    /// 5242880 = 5 * 1048576; the in and out buffer limits both allow 1 MiB up to 5 MiB
	    /// inclusive.
	    /// </summary>
	    private const int MAX_IN_BUFFER_LENGTH = 5242880;            // Maximum bytes to allocate to In Buffer
	    private const int MIN_IN_BUFFER_LENGTH = MiB_INT;            // Minimum bytes to allocate to In Buffer
	    private const int MAX_OUT_BUFFER_LENGTH = 5242880;           // Maximum bytes to allocate to Out Buffer
	    private const int MIN_OUT_BUFFER_LENGTH = MiB_INT;           // Minimum bytes to allocate to Out Buffer
	    /// <summary>
	    /// Inclusive range for connection_timeout_ms; 0 passes the check, and a 0 socket timeout in
	    /// .NET means waiting without limit.
	    /// </summary>
	    private const int MIN_TIMEOUT = 0;                           // Min timeout in ms
	    private const int MAX_TIMEOUT = 65534;                       // Max timeout in ms
	    /// <summary>
	    /// Inclusive range for max_xfer_size, 10 MiB (10485760) to 100 MiB (104857600).
	    /// </summary>
	    private const int MIN_XFER_LIMIT = 10485760;                 // Min xfer limit
	    private const int MAX_XFER_LIMIT = 104857600;                // Max xfer limit
	    /// <summary>
	    /// Inclusive range for the config port; 0 passes, and binding to port 0 lets the operating
	    /// system choose a free port.
	    /// </summary>
	    private const int MIN_PORT = 0;                              // Min port 
	    private const int MAX_PORT = 65534;                          // Mas port

	    public static string DEFAULT_LOCAL_IP_ADDRESS = IPAddress.Any.ToString();

        /// <summary>
        /// Each {name} placeholder is replaced with an escaped value in RegisterServerWebCall; a
        /// configured URL replaces this whole template, so placeholders it leaves out are simply
        /// not filled.
        /// </summary>
        public const string DEFAULT_SPEED_TEST_REGISTRATION_URL = "http://speedtest-registry.example:83/vbsvc/Service1.asmx/SetSpeedTestServer2?expireDate={expireDate}&port={port}&inBufferBytes={inBufferBytes}&outBufferBytes={outBufferBytes}&maxXferBytes={maxXferBytes}&timeout={timeout}&code1={code1}&code2={code2}";  // Speed test registration url

	    /// <summary>
	    /// Sizes the serverThread array; numThreads is also forced to this value whenever a
	    /// num_threads line is present.
	    /// </summary>
	    public const int DEFAULT_NUM_THREADS = 1;                        // Default num threads 
	    public const string DEFAULT_TITLE = "NorvotecSpeedTest";              // Default title

        /// <summary>
        /// Start fills only the first slot with the listener thread.
        /// </summary>
        private Thread[] serverThread;
        /// <summary>
        /// Static reference to the most recently constructed instance.
        /// </summary>
        public static SpeedTest cApp = null;

        private int inBufferSize = DEFAULT_IN_BUFFER; // Default 2 MiB, in bytes
        private int outBufferSize = DEFAULT_OUT_BUFFER; // Default 2 MiB, in bytes

        /// <summary>
        /// Tick count of the last registration attempt, or -1 before the first;
        /// RegisterServerWebCall compares it with the current time to allow one request per day.
        /// </summary>
        private long serverRegistrationStart = -1;
        private long serverRegistrationNow = -1;

	    private string version = "1.0.0.1";  // Version
	    private string appName = DEFAULT_TITLE;  // Application Name
	    private string title = DEFAULT_TITLE;  // Title
	    private int port = DEFAULT_PORT;         // Port
	    /// <summary>
	    /// Number of entries in connSockets; raised in AcceptCallback and lowered in RemoveSocket
	    /// with Interlocked, and compared with maxSockets before each new connection is admitted.
	    /// </summary>
	    private int  socketCount = 0;      // Number of sockets
	    private int numThreads = DEFAULT_NUM_THREADS;     // DEFAULT_NUM_THREADS connection requests processed simultaneously
	    private int timeout = DEFAULT_TIMEOUT;       // DEFAULT_TIMEOUT ms (15s)
	    /// <summary>
	    /// One StateObject per admitted connection; every add, remove and copy below takes a
	    /// Monitor lock on this list itself.
	    /// </summary>
	    private ArrayList connSockets = null;                           // Connection sockets
	    /// <summary>
	    /// Manual-reset event pacing the accept loop: StartListening resets it before each
	    /// BeginAccept and waits, while AcceptCallback or Stop sets it.
	    /// </summary>
	    private ManualResetEvent allDone = new ManualResetEvent(false);
	    /// <summary>
	    /// Read by the accept loop and AcceptCallback; once Stop sets it no further accepts are
	    /// posted or handled.
	    /// </summary>
	    private bool shuttingDown = false;

        private int maxSockets = DEFAULT_MAX_SOCKETS;              // Max Connections

        /// <summary>
        /// Age in minutes after which CloseAllOldConnections removes a tracked connection, whatever
        /// its state.
        /// </summary>
        private int oldConnMin = DEFAULT_OLD_CONN_MIN;               // Max time in minutes connection is allowed to be open

	    /// <summary>
	    /// The application-data folder of the account running the process; appDir and both file
	    /// paths are built under it in the constructor.
	    /// </summary>
	    private string rootDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
	    private string appDir = "";
	    private string configFileName = "config.txt";
	    private string configFilePath = "";

        private string debugFileName = "debug.txt";
        private string debugFilePath = "";

        /// <summary>
        /// Set from the config before CreateDebugFile runs, so it decides both console output in wr
        /// and whether the log file is opened at all.
        /// </summary>
        private Boolean debugOn = DEFAULT_DEBUG_ON;                      // Debug false or true
	    private Boolean publicOn = DEFAULT_PUBLIC_ON;                      // Publicly accessable false or true - This will register this server with a speed test server registrar

        /// <summary>
        /// Stays null unless debugOn is true when CreateDebugFile runs; wr writes to the file only
        /// when it is set.
        /// </summary>
        private StreamWriter debug = null;
        /// <summary>
        /// Counts lines written to the file since it was last opened, driving the periodic size
        /// check in wr.
        /// </summary>
        private int wrCount = 0;

        private string speedTestRegUrl = DEFAULT_SPEED_TEST_REGISTRATION_URL;
        private int maxXferSize = DEFAULT_MAX_XFER;

	    /// <summary>
	    /// Kept as text; LoadSettings only checks that it parses, and StartListening parses it
	    /// again to build the end point.
	    /// </summary>
	    private string localIpAddress = DEFAULT_LOCAL_IP_ADDRESS;

        // Security Codes
        private string code1 = "REGISTRATION_CODE_1_PLACEHOLDER";
        /// <summary>
        /// Both codes are inserted into the registration request only after the logged copy of the
        /// URL is taken, so they never reach the log.
        /// </summary>
        private string code2 = "REGISTRATION_CODE_2_PLACEHOLDER";
        
        /// <summary>
        /// Paths must exist before LoadSettings reads configFilePath, LoadSettings must run before
        /// CreateDebugFile because debugOn comes from the config, and the arrays are sized last
        /// because numThreads and maxSockets do too; for example, Port 50000 with port=6000 in the
        /// config listens on 50000, while Port 49986 with the same config listens on 6000.
        /// </summary>
        public SpeedTest(int Port, string Title)
		{
            cApp = this;

            // appDir is the application-data folder plus the appName, which is fixed to
            // DEFAULT_TITLE.
            appDir = Path.Combine(rootDir, appName);
		    configFilePath = Path.Combine(appDir, configFileName);
            debugFilePath = Path.Combine(appDir, debugFileName);

            Console.WriteLine("");
            Console.WriteLine("App Dir: " + appDir);
            Console.WriteLine("Config Path: " + configFilePath);
            Console.WriteLine("Debug Path: " + debugFilePath);

            // Fills every configurable field from config.txt or the defaults, creating appDir if
            // needed.
            LoadSettings();

            // The caller's title is used, and its port wins over config.txt unless it is the default.
            this.title = Title;
            if (Port != DEFAULT_PORT) this.port = Port;

            // Opens the log only when the loaded config turned debug on, appending to any earlier
            // log.
            CreateDebugFile();

            // Registration is started only when publicOn is set, as are the per-connection calls.
            if (this.publicOn) BeginRegisterServer();
		    // Sized from numThreads, which LoadSettings leaves at 1.
		    serverThread = new Thread[numThreads];
		    // The capacity is only an initial size; admission is limited by the socketCount check
		    // in AcceptCallback, not by the list.
		    connSockets = new ArrayList(maxSockets);
        }

        /// <summary>
        /// Hands the registration to a new thread so the caller is not held by the web request; the
        /// thread is not marked background, so it can keep the process alive until the request
        /// returns or fails. Each accepted connection calls this, and RegisterServerWebCall decides
        /// whether a request is actually sent.
        /// </summary>
        private void BeginRegisterServer()
	    {
            wr("BeginRegisterServer");

            // Call the speed test registration server and set this up as a speed test server
            ThreadStart ts = new ThreadStart(RegisterServerWebCall);
            Thread thd = new Thread(ts);
            thd.Start();
	    }

	    /// <summary>
	    /// Sends the registration only on the first call or when at least one full day has passed
	    /// since the last attempt; all other calls just log and return. A null or empty URL turns
	    /// registration off entirely.
	    /// </summary>
	    private void RegisterServerWebCall()
	    {
            wr("RegisterServerWebCall");
            
            if (this.speedTestRegUrl != null && this.speedTestRegUrl != "")
            {
                // Stays false unless the first-call or one-day test below sets it.
                Boolean go = false;

                Int64 elapsed = 0;

                // Register server as a speed test server, this call will only make it every 24 hours
                if (this.serverRegistrationStart == -1)
                {
                    // Just starting, call now
                    go = true;
                }
                else
                {
                    // Already have a known time, check if 24 hours has elapsed - let this run every 24 hours
                    this.serverRegistrationNow = DateTime.Now.Ticks;

                    // Difference in 100-nanosecond ticks between now and the last attempt.
                    elapsed = this.serverRegistrationNow - this.serverRegistrationStart;

                    TimeSpan ts = new TimeSpan(elapsed);
                    
                    // Days is the whole-day part, so 23 hours 59 minutes gives 0 and no request,
                    // while 24 hours or more gives 1 and a request.
                    if (ts.Days >= 1)
                    {
                        go = true;
                    }
                    else
                    {
                        go = false;
                    }
                }

                if (go)
                {
                    try
                    {
                        // The attempt time is stored before the request, so a request that throws
                        // still counts as today's attempt and the next try waits another day.
                        this.serverRegistrationStart = DateTime.Now.Ticks;
                        this.serverRegistrationNow = -1;

                        // Set the one day from now expiration date
                        string url = this.speedTestRegUrl;

                        DateTime now = DateTime.Now;
                        // The expiry sent is one day after now, matching the daily
                        // re-registration.
                        now = now.AddDays(1);

                        // Month-day-year with dashes, escaped for the query string.
                        string expireDate = Uri.EscapeDataString(now.ToString("MM-dd-yyyy"));
                        wr("Found expiration date: " + expireDate);

                        url = url.Replace("{expireDate}", expireDate);

                        // Each numeric setting is inserted as escaped decimal text into its
                        // placeholder; Replace does nothing when the template lacks that
                        // placeholder.
                        url = url.Replace("{port}", Uri.EscapeDataString("" + this.port));
                        url = url.Replace("{inBufferBytes}", Uri.EscapeDataString("" + this.inBufferSize));
                        url = url.Replace("{outBufferBytes}", Uri.EscapeDataString("" + this.outBufferSize));
                        url = url.Replace("{maxXferBytes}", Uri.EscapeDataString("" + this.maxXferSize));
                        url = url.Replace("{timeout}", Uri.EscapeDataString("" + this.timeout));

                        // Url without the security codes, for logging
                        string loggedUrl = url;

                        // Include security codes
                        url = url.Replace("{code1}", Uri.EscapeDataString(this.code1));
                        url = url.Replace("{code2}", Uri.EscapeDataString(this.code2));

                        System.Net.WebClient webClient = new System.Net.WebClient();

                        wr("Registration Url: " + loggedUrl);
                        // DownloadString sends an HTTP GET and returns the response body as a
                        // string, which is only logged.
                        string result = webClient.DownloadString(url);

                        wr("Registration Response: " + result);
                    }
                    catch (Exception ex)
                    {
                        // A failed request is only logged; because the attempt time was already
                        // stored, no retry happens until a day has passed.
                        this.wr(ex.Message);
                        this.wr(ex.StackTrace);
                    }
                }
            }
	    }


        /// <summary>
        /// Used at start-up, appending so an earlier log survives a restart.
        /// </summary>
        private void CreateDebugFile()
        {
            CreateDebugFile(true);
        }

        /// <summary>
        /// Opens the writer only when debugOn is true; AutoFlush sends each write to disk, and
        /// resetting wrCount restarts the size-check cadence for the new file.
        /// </summary>
        private void CreateDebugFile(Boolean append)
        {
            if(this.debugOn)
            {
                this.debug = new StreamWriter(this.debugFilePath, append);
                this.debug.AutoFlush = true;
                this.wrCount = 0;
            }
        }

        /// <summary>
        /// Each call sits in its own empty catch, so a null or already closed writer is ignored.
        /// </summary>
        public void CloseDebugFile()
        {
            try{this.debug.Flush();}catch{}
            try{this.debug.Close();}catch{}
        }

        public string GetTitle()
        {
            return this.title;
        }


        public Boolean GetDebugOn()
        {
            return this.debugOn;
        }
        

        public string GetDebugFilePath()
        {
            return this.debugFilePath;
        }


        public string GetDebugFileName()
        {
            return this.debugFileName;
        }


        public string GetAppName()
        {
            return this.appName;
        }
        

        public int GetPort()
        {
            return this.port;
        }

        /// <summary>
        /// Read without the list lock, so it is a snapshot that other threads may change
        /// immediately afterwards.
        /// </summary>
        public int GetSocketCount()
        {
            return this.socketCount;
        }

        public string GetRootDir()
        {
            return this.rootDir;
        }

        public string GetAppDir()
        {
            return this.appDir;
        }

        public string GetConfigFileName()
        {
            return this.configFileName;
        }

        public string GetConfigFilePath()
        {
            return this.configFilePath;
        }

        /// <summary>
        /// Becomes true only through Stop and never returns to false.
        /// </summary>
        public bool GetShuttingDown()
        {
            return this.shuttingDown;
        }

	    /// <summary>
	    /// Reads config.txt line by line as key=value pairs. Keys and boolean values are compared
	    /// upper-cased, so "Port" and "PORT" match, and a later line for the same key overrides an
	    /// earlier one. A recognised key with a bad value sets that setting to its default instead
	    /// of keeping a previous value, unknown keys are ignored, and without the file every
	    /// setting is reset to its default.
	    /// </summary>
	    private void LoadSettings()
	    {
            Console.WriteLine("");
            Console.WriteLine("Loading settings...");

    		Console.WriteLine("Looking for data directory: " + this.appDir);
		    // Creates the folder on first run so there is a place to put config.txt; the file
		    // itself is never created here.
		    if(!Directory.Exists(this.appDir))
		    {
                Console.WriteLine("Creating the app directory, this is where the config file should go, config.txt.");
                Directory.CreateDirectory(this.appDir);
            }

            Console.WriteLine("");
            Console.WriteLine("Looking for config file: " + this.configFilePath);
            Console.WriteLine("Entries in the config file are as follows.");
            Console.WriteLine("port=[" + DEFAULT_PORT + ": The desired port number.]");
            Console.WriteLine("debug=[0: Set to 1/true for true, 0/false for false.]");
            Console.WriteLine("max_sockets=[" + DEFAULT_MAX_SOCKETS + ": An integer value representing the number of connections, use a small number if your server has few resources.]");
            Console.WriteLine("public=[1: Set to 1/true for true, 0/false for false. Will register server once every 24 hours.]");
            Console.WriteLine("connection_timeout_ms=[" + DEFAULT_TIMEOUT + ": The number of miliseconds to wait for socket timeout.]");
            Console.WriteLine("old_socket_kill_min=[" + DEFAULT_OLD_CONN_MIN + ": The number of minutes to wait before killing old sockets.]");
            Console.WriteLine("speed_test_registration_url:[" + DEFAULT_SPEED_TEST_REGISTRATION_URL + ": The speed test server registration URL.]");
            Console.WriteLine("in_buffer_size=[" + DEFAULT_IN_BUFFER + ": The number of bytes for the input connection buffer.]");
            Console.WriteLine("out_buffer_size=[" + DEFAULT_OUT_BUFFER + ": The number of bytes for the output connection buffer.]");
            Console.WriteLine("max_xfer_size=[" + DEFAULT_MAX_XFER + ": The max number of bytes for the entire tranfer.]");
            Console.WriteLine("local_ip_address=[" + DEFAULT_LOCAL_IP_ADDRESS + ": The local IP address to bind to.]");

            Console.WriteLine("");

		    // With no file, the else branch below sets every setting to its default explicitly.
		    if(File.Exists(this.configFilePath))
		    {
                Console.WriteLine("Found a config file.");
                Console.WriteLine("Loading config file values...");

			    StreamReader reader = new StreamReader(this.configFilePath);
			
			    string line = reader.ReadLine();
			
			    while(line != null)
			    {
				    Boolean isInt = false;
                    Int32 tempInt = 0;

                    IPAddress tempIPAddress;

                    string str = "";

				    // Splits at the first '=' only and drops empty parts, so "port=6000" gives two
				    // parts, "port=" gives one and is skipped, and a URL keeps its own '=' signs;
				    // nothing is trimmed, so "port = 6000" has the key "port " and matches no
				    // setting.
				    string[] aLine = line.Split(new char[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);
				
				    // Lines without exactly a key and a value, such as blank lines, are skipped.
				    if(aLine.GetLength(0) == 2)
				    {
					    string var = aLine[0];
					    string value = aLine[1];
                        if(var.ToUpper().Equals("PORT"))
					    {
						    isInt = false;

						    isInt = Int32.TryParse(value, out tempInt);
						
						    if(isInt)
						    {
							    // Inclusive bounds check; port=70000 falls outside and reverts to
							    // 49986.
							    if(tempInt >= MIN_PORT && tempInt <= MAX_PORT)
							    {
								    port = tempInt;

								    Console.WriteLine("Found port: " + port);
							    }
							    else
							    {
								    port = DEFAULT_PORT;

								    Console.WriteLine("Port outside bounds, using default timeout: " + port);
							    }
						    }
						    else
						    {
							    port = DEFAULT_PORT;

							    Console.WriteLine("Could not parse port, using default port: " + port);
						    }
					    }
					    else if(var.ToUpper().Equals("DEBUG"))
					    {
						    str = value.ToUpper();
						
						    // Only "1" or "true" in any case counts as true; every other value,
						    // such as "yes", turns debug off.
						    if(str.Equals("1") || str.Equals("TRUE"))
						    {
							    debugOn = true;
						    }
						    else
						    {
							    debugOn = false;
						    }

						    Console.WriteLine("Found debug: " + debugOn);
					    }
					    else if(var.ToUpper().Equals("MAX_SOCKETS"))
					    {
						    isInt = false;

						    isInt = Int32.TryParse(value, out tempInt);

						    if(isInt)
						    {
							    // max_sockets=4 reverts to 10, while max_sockets=200 is kept.
							    if(tempInt >= MIN_SOCKETS && tempInt<= MAX_SOCKETS)
							    {
								    maxSockets = tempInt;

								    Console.WriteLine("Found max sockets: " + maxSockets);
							    }
							    else
							    {
								    maxSockets = DEFAULT_MAX_SOCKETS;

								    Console.WriteLine("Max Sockets outside bounds, using default max sockets: : " + maxSockets);
							    }
						    }
						    else
						    {
							    maxSockets = DEFAULT_MAX_SOCKETS;

							    Console.WriteLine("Could not parse max sockets, using default max sockets: " + maxSockets);
						    }
					    }
					    else if(var.ToUpper().Equals("NUM_THREADS"))
					    {
						    // The value is not parsed; any num_threads line sets the thread count
						    // to 1.
						    numThreads = 1;
                            Console.WriteLine("Could not parse num threads, using default num threads: " + numThreads);
					    }
					    else if(var.ToUpper().Equals("PUBLIC"))
					    {
						    str = value.ToUpper();
						
						    // As for debug, only "1" or "true" enables registration; any other
						    // value disables it.
						    if(str.Equals("1") || str.Equals("TRUE"))
						    {
							    publicOn = true;
						    }
						    else
						    {
							    publicOn = false;
						    }

						    Console.WriteLine("Found public: " + publicOn);
					    }
					    else if(var.ToUpper().Equals("CONNECTION_TIMEOUT_MS"))
					    {
						    isInt = false;
						
						    isInt = Int32.TryParse(value, out tempInt);
						
						    if(isInt)
						    {
							    // connection_timeout_ms=70000 is above 65534 and reverts to 15000.
							    if(tempInt >= MIN_TIMEOUT && tempInt<= MAX_TIMEOUT)
							    {
								    timeout = tempInt;

								    Console.WriteLine("Found timeout: " + (timeout));
							    }
							    else
							    {
								    timeout = DEFAULT_TIMEOUT;

								    Console.WriteLine("Timeout outside bounds, using default timeout: " + timeout);
							    }
						    }
						    else
						    {
							    timeout = DEFAULT_TIMEOUT;
						    
							    Console.WriteLine("Could not parse timeout, using default timeout: " + timeout);
						    }
					    }
					    else if(var.ToUpper().Equals("OLD_SOCKET_KILL_MIN"))
					    {
						    isInt = false;
						
						    isInt = Int32.TryParse(value, out tempInt);
						
						    if(isInt)
						    {
							    // old_socket_kill_min=10 is kept; 1 reverts to 5.
							    if(tempInt >= MIN_KILL_MIN && tempInt<= MAX_KILL_MIN)
							    {
								    oldConnMin = tempInt;

								    Console.WriteLine("Found old socket kill min: " + oldConnMin);
							    }
							    else
							    {
								    oldConnMin = DEFAULT_OLD_CONN_MIN;

								    Console.WriteLine("Old conn min outside bounds, using default old conn min: " + oldConnMin);
							    }
						    }
						    else
						    {
							    oldConnMin = DEFAULT_OLD_CONN_MIN;

							    Console.WriteLine("Could not parse old socket kill min, using default old socket kill min: " + oldConnMin);
						    }
					    }
					    else if(var.ToUpper().Equals("OUT_BUFFER_SIZE"))
					    {
						    isInt = false;
						
						    isInt = Int32.TryParse(value, out tempInt);
						
						    if(isInt)
						    {
							    // out_buffer_size=4194304 (4 MiB) is kept, while 524288 is below 1
							    // MiB and reverts to 2097152.
							    if(tempInt >= MIN_OUT_BUFFER_LENGTH && tempInt<= MAX_OUT_BUFFER_LENGTH)
							    {
								    this.outBufferSize = tempInt;

								    Console.WriteLine("Found out buffer size: " + this.outBufferSize);
							    }
							    else
							    {
								    this.outBufferSize = DEFAULT_OUT_BUFFER;

								    Console.WriteLine("Out buffer size outside bounds, using default out buffer size: " + this.outBufferSize);
							    }
						    }
						    else
						    {
							    this.outBufferSize = DEFAULT_OUT_BUFFER;

							    Console.WriteLine("Could not parse out buffer size, using default out buffer size: " + this.outBufferSize);
						    }
					    }
					    else if(var.ToUpper().Equals("IN_BUFFER_SIZE"))
					    {
						    isInt = false;
						
						    isInt = Int32.TryParse(value, out tempInt);
						
						    if(isInt)
						    {
							    // Same bounds as the out buffer: 1048576 up to 5242880 bytes
							    // inclusive.
							    if(tempInt >= MIN_IN_BUFFER_LENGTH && tempInt<= MAX_IN_BUFFER_LENGTH)
							    {
								    this.inBufferSize = tempInt;

								    Console.WriteLine("Found in buffer size: " + this.inBufferSize);
							    }
							    else
							    {
								    this.inBufferSize = DEFAULT_IN_BUFFER;

								    Console.WriteLine("In buffer size outside bounds, using default in buffer size: " + this.inBufferSize);
							    }
						    }
						    else
						    {
							    this.inBufferSize = DEFAULT_IN_BUFFER;

							    Console.WriteLine("Could not parse in buffer size, using default in buffer size: " + this.inBufferSize);
						    }
					    }
					    else if(var.ToUpper().Equals("MAX_XFER_SIZE"))
					    {
						    isInt = false;
						
						    isInt = Int32.TryParse(value, out tempInt);
						
						    if(isInt)
						    {
							    // max_xfer_size=52428800 (50 MiB) is kept; 5000000 is below
							    // 10485760 and reverts to 100 MiB.
							    if(tempInt >= MIN_XFER_LIMIT && tempInt<= MAX_XFER_LIMIT)
							    {
								    this.maxXferSize = tempInt;

								    Console.WriteLine("Found max xfer size: " + this.maxXferSize);
							    }
							    else
							    {
								    this.maxXferSize = DEFAULT_MAX_XFER;

								    Console.WriteLine("Max xfer size outside bounds, using default max xfer size: " + this.maxXferSize);
							    }
						    }
						    else
						    {
							    this.maxXferSize = DEFAULT_MAX_XFER;

							    Console.WriteLine("Could not parse max xfer size, using default max xfer size: " + this.maxXferSize);
						    }
					    }
					    else if(var.ToUpper().Equals("SPEED_TEST_REGISTRATION_URL"))
					    {
						    // Lines are split at the first '=' only, so the URL keeps its own '='
						    // signs; RemoveEmptyEntries never yields an empty value here.
						    if(value != null && !value.Equals(""))
						    {
							    // The URL is stored as given, without checking that it is a valid
							    // URL or holds the placeholders.
							    this.speedTestRegUrl = value;

							    Console.WriteLine("Found speed test registration url: " + this.speedTestRegUrl);
						    }
						    else
						    {
							    this.speedTestRegUrl = DEFAULT_SPEED_TEST_REGISTRATION_URL;

							    Console.WriteLine("Could not parse speed test registration url, using default speed test registration url: " + this.speedTestRegUrl);
						    }
					    }
					    else if(var.ToUpper().Equals("LOCAL_IP_ADDRESS"))
					    {
						    isInt = false;
						
						    // Parsing only validates the text; the original string is stored and
						    // parsed again when the listener is created.
						    isInt = IPAddress.TryParse(value, out tempIPAddress);

						
						    if(isInt)
						    {
							    this.localIpAddress = value;

							    Console.WriteLine("Found local ip address: " + this.localIpAddress);
						    }
						    else
						    {
							    this.localIpAddress = DEFAULT_LOCAL_IP_ADDRESS;

							    Console.WriteLine("Could not parse local ip address, using default local ip address: " + this.localIpAddress);
						    }
					    }
				    }
				
				    // The loop ends when ReadLine returns null at the end of the file.
				    line = reader.ReadLine();
			    }
			    reader.Close();
		    }
		    else
		    {
                Console.WriteLine("Could not find a config file.");
                Console.WriteLine("Loading default values...");

                // Every setting is written explicitly, including numThreads and the buffer sizes.
                port = DEFAULT_PORT;
			    debugOn = DEFAULT_DEBUG_ON;
			    maxSockets = DEFAULT_MAX_SOCKETS;
			    publicOn = DEFAULT_PUBLIC_ON;
			    timeout = DEFAULT_TIMEOUT;
			    oldConnMin = DEFAULT_OLD_CONN_MIN;
                speedTestRegUrl = DEFAULT_SPEED_TEST_REGISTRATION_URL;
                this.outBufferSize = DEFAULT_OUT_BUFFER;
                this.inBufferSize = DEFAULT_IN_BUFFER;
                this.maxXferSize = DEFAULT_MAX_XFER;
                numThreads = DEFAULT_NUM_THREADS;
			    localIpAddress = DEFAULT_LOCAL_IP_ADDRESS;
		    }

            // Prints the values now in effect, whichever branch supplied them.
            PrintConfig();
	    }

        /// <summary>
        /// Prints every setting in effect, then lists the machine's IPv4 addresses when a network
        /// connection is reported.
        /// </summary>
        public void PrintConfig()
        {
            Console.WriteLine("==========CURRENT CONFIG===========");
            
            Console.WriteLine("Version: " + version);
            Console.WriteLine("Found port: " + port);
            Console.WriteLine("Found debug: " + debugOn);
            Console.WriteLine("Found max_sockets: " + maxSockets);
            Console.WriteLine("Found public: " + publicOn);
            Console.WriteLine("Found connection_timeout_ms: " + timeout + " ms");
            Console.WriteLine("Found old_socket_kill_min: " + oldConnMin + " min");
            Console.WriteLine("Found speed_test_registration_url: " + this.speedTestRegUrl);
            Console.WriteLine("Found in_buffer_size: " + this.inBufferSize + " bytes");
            Console.WriteLine("Found out_buffer_size: " + this.outBufferSize + " bytes");
            Console.WriteLine("Found max_xfer_size: " + this.maxXferSize + " bytes");
            Console.WriteLine("Found num_threads: " + numThreads);
            Console.WriteLine("Found local_ip_address: " + localIpAddress);

            // Skips the DNS lookup when no network connection is reported.
            if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                Console.WriteLine("Found local ip pool: ");
                GetLocalIPAddress();
            }
            else
            {
                Console.WriteLine("Network connection not found.");
            }
        }


        public void GetLocalIPAddress()
        {
            // Lists only IPv4 host addresses, numbered from 1, on the console.
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());

            int i = 1;

            foreach (IPAddress ip in host.AddressList)
            {
                // Addresses of other families, such as IPv6, are left out of the list and do not
                // advance the numbering.
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    Console.WriteLine(i + ": " + ip.ToString());
                    i++;
                }
            }
        }

        /// <summary>
        /// Called after each finished request; both values are read without taking the list lock.
        /// </summary>
        public void PrintState()
        {
            Console.WriteLine("==========CURRENT STATE===========");
            Console.WriteLine("Socket Count: " + this.GetSocketCount());
            Console.WriteLine("Max Sockets: " + this.maxSockets);
        }
	
	    /// <summary>
	    /// Closes the socket of each of the first socketCount entries and sets that slot to null.
	    /// Entries are not removed and socketCount is not changed, and the first exception ends the
	    /// loop and is only logged.
	    /// </summary>
	    private void CloseAllConnections()
	    {
		    //Method for closing all the connections

		    try
		    {
			    for(int i=0; i<this.socketCount; i++)
			    {
				    StateObject state = (StateObject)this.connSockets[i];
				
				    state.workSocket.Close();
					
				    this.connSockets[i] = null;
			    }
		    }
		    catch(Exception ex)
		    {
			    this.wr("Error in close all connections." + ex.Message);
		    }
	    }
	
	    /// <summary>
	    /// Removes tracked connections that are stale: a null state or socket, an age above
	    /// oldConnMin minutes, a socket no longer Connected, or a socket whose Available property
	    /// throws. Runs after each finished request, from CloseSocket.
	    /// </summary>
	    private void CloseAllOldConnections()
	    {
		    try
		    {
			    // Marks a socket whose probe threw, so it is removed even when its other checks
			    // pass.
			    Boolean forceYes = false;

			    // A copy taken under the lock, so removals below skip no entry and adds from
			    // other threads do not change the list while it is read.
			    Monitor.Enter(this.connSockets);
			    object[] sockets = this.connSockets.ToArray();
			    Monitor.Exit(this.connSockets);

			    for(int i=0; i<sockets.Length; i++)
			    {
    				
				    // Entries come from the copy, so a connection already removed elsewhere can
				    // still appear here; RemoveSocket then finds it missing from the list and
				    // leaves the count alone.
				    StateObject state = (StateObject)sockets[i];

				    // New lets handle the disconnected socket
				    try
				    {
					    forceYes = false;

                        // Available is read only as a probe; its value is unused, and a throw, for
                        // example on a closed socket, sets forceYes in the catch below.
                        if (state.workSocket.Available == 0)
                        {
                            // do nothing
                        }
                        
                    }
				    catch
				    {
					    forceYes = true;
				    }

				    // The null checks come first so that the age and Connected tests never
				    // dereference a null; with oldConnMin 5 the limit is TicksPerMinute * 5 =
				    // 3,000,000,000 ticks, so a connection opened six minutes ago is removed.
				    if(state == null || state.workSocket == null || ((DateTime.Now.Ticks - state.connTime) > (TimeSpan.TicksPerMinute*this.oldConnMin)) || (!state.workSocket.Connected) || forceYes)
				    {
					    try
					    {
                            wr("##### Removing socket at index: " + i);
						    // RemoveSocket takes the list lock itself and removes the entry from
						    // the live list, not from the copy.
						    this.RemoveSocket(state);
					    }
					    catch(Exception ex)
					    {
						    this.wr("Error closing connection 1.");
						    this.wr(ex.Message);
						    this.wr(ex.StackTrace);
					    }
				    }
			    }
		    }
		    catch(Exception ex)
		    {
			    this.wr("Error in close all old connections." + ex.Message);
		    }
	    }

        /// <summary>
        /// The flag is set first so that the accept loop and AcceptCallback both stop handling
        /// connections before the sockets are closed.
        /// </summary>
        public void Stop()
        {
            this.shuttingDown = true;
            // Closes client sockets without lowering socketCount or removing list entries.
            this.CloseAllConnections();
            // Wakes the listening loop, which then ends and closes the listener.
            this.allDone.Set();
        }

	    /// <summary>
	    /// Returns at once; the listener runs on a background thread, so it does not by itself keep
	    /// the process alive.
	    /// </summary>
	    public void Start() 
	    {    
		    wr("Starting: " + title);

		    ThreadStart thdProc = new ThreadStart(this.StartListening);
		    serverThread[0] = new Thread(thdProc);
		    // Background threads end when the process's last foreground thread ends.
		    serverThread[0].IsBackground = true;
		    serverThread[0].Start();
	    }

	    /// <summary>
	    /// Writes to the console only when debug is on, and to the file only when a writer was
	    /// opened. A null message is written to the file as an empty line. The listener, callback
	    /// and registration threads share one writer, so their calls take turns.
	    /// </summary>
	    [MethodImpl(MethodImplOptions.Synchronized)]
	    private void wr(string s)
	    {
		    if(this.debugOn)
		    {
			    // Console lines are prefixed with the raw tick count, while file lines carry no
			    // timestamp.
			    Console.WriteLine(DateTime.Now.Ticks + ": " + s);

			    if(this.debug != null)
			    {
				    if(s == null)
				    {
					    s = "";
				    }
				    this.debug.WriteLine(s);

				    this.debug.Flush();
				
				    // Counts only lines written to the file, so with no writer the count stays 0
				    // and the size check below never runs.
				    this.wrCount++;
			    }

                // Check the log file size every CHECK_LOG_SIZE_TICKS writes
                if(this.wrCount > 0 && this.wrCount%CHECK_LOG_SIZE_TICKS == 0)
                {
                    // Reads the current length of the log on disk; since AutoFlush and the
                    // explicit Flush have run, it includes every line written so far.
                    FileInfo fi = new FileInfo(this.debugFilePath);

                    // Once 5,000,000 bytes are reached, the file is closed and reopened with
                    // append set to false, which truncates it and restarts wrCount at 0.
                    if (fi.Length >= SpeedTest.CHECK_LOG_SIZE) // 5MB
                    {
                        this.debug.Flush();

                        // Close and reopen debug file
                        this.debug.Close();

                        // false = overwrite the existing file
                        this.CreateDebugFile(false);
                    }
                }
		    }
	    }

	    /// <summary>
	    /// Binds a TCP listener to localIpAddress and port, then loops: reset allDone, post one
	    /// BeginAccept and block until the callback or Stop sets the event. The loop ends when
	    /// shuttingDown is seen after a wake-up, and the finally block closes the listener in every
	    /// case.
	    /// </summary>
	    private void StartListening()
	    {
            wr("StartListening");

		    // Establish the local endpoint for the socket.
		    IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Parse(this.localIpAddress), this.port);
			
		    // Create a TCP/IP socket.
		    Socket listener = new Socket(localEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

            // Copied from connection_timeout_ms; each accepted socket gets the same values again
            // in AcceptCallback.
            listener.SendTimeout = this.timeout;
            listener.ReceiveTimeout = this.timeout;
        
		    // Bind the socket to the local endpoint and
		    // listen for incoming connections.
		    try 
		    {	
                // Throws a SocketException when the port is in use or the address does not belong
                // to this machine; the catch below then reports it and nothing listens.
                listener.Bind(localEndPoint);
			    // Up to 500 pending connections may queue in the operating system while one accept
			    // is being handled.
			    listener.Listen(500);
	    		
	    		
                wr("Listening on port: " + this.port + " Local IP: " + listener.LocalEndPoint);

			    // Checked only after each wake-up, so Stop must set allDone for the loop to notice
			    // the flag.
			    while (!shuttingDown) 
			    {
				    // Set the event to nonsignaled state.
				    allDone.Reset();
	    			
				    // Start an asynchronous socket to listen for connections.
				    listener.BeginAccept(this.AcceptCallback, listener);
	    			
				    // Wait until a connection is made before continuing.
				    wr("waiting...");
				    // AcceptCallback sets the event as its first step, so the next BeginAccept is
				    // posted while the previous connection is still being set up.
				    allDone.WaitOne();
			    }
		    } 
		    catch (Exception ex) 
		    {
			    // A port in use or an address not on this machine is shown whatever debug is,
			    // since nothing listens after this.
			    if (ex is SocketException) Console.WriteLine("Could not listen on " + localEndPoint + ": " + ex.Message);
			    wr("Error caught in StartListening.");
                wr(ex.Message);
                wr(ex.StackTrace);
		    }
		    finally
		    {
			    // Closing the listener completes any pending BeginAccept, and AcceptCallback then
			    // returns on shuttingDown before calling EndAccept.
			    listener.Close();
		    }
	    }

	    /// <summary>
	    /// Runs on a thread-pool thread for each completed accept. It wakes the accept loop,
	    /// configures the new socket, triggers the registration check and either admits the
	    /// connection with one posted receive or closes it when maxSockets are already open.
	    /// </summary>
	    private void AcceptCallback(IAsyncResult ar) 
	    {
		    // Signal the main thread to continue.
		    allDone.Set();

		    // After Stop the listener is closed, and this callback has no connection to take.
		    if (this.shuttingDown) return;

		    // Get the socket that handles the client request.
		    Socket listener = (Socket)ar.AsyncState;
		    // EndAccept returns the new connected socket for this client.
		    Socket handler = listener.EndAccept(ar);

            wr("Socket receive buffer size 1: " + handler.ReceiveBufferSize);

		    // Create the state object.
		    StateObject state = new StateObject(this.inBufferSize, this.outBufferSize);
		    // The accept time in ticks; CloseAllOldConnections compares it with oldConnMin to drop
		    // connections held too long.
		    state.connTime = DateTime.Now.Ticks;
		    state.workSocket = handler;

		    // Setup some buffers
		    handler.ReceiveBufferSize = this.inBufferSize;
		    // The operating-system send and receive buffers are sized to match the configured
		    // application buffers; the two "receive buffer size" log lines show the value before
		    // and after.
		    handler.SendBufferSize = this.outBufferSize;
		    handler.SendTimeout = this.timeout;
		    handler.ReceiveTimeout = this.timeout;
		    // Disables Nagle's algorithm so small writes, such as the length prefix, go out
		    // without waiting for more data.
		    handler.NoDelay = true;
		    state.timeStamp = DateTime.Now;

            wr("Socket receive buffer size 2: " + handler.ReceiveBufferSize);
	        
		    // A client that reset right after connecting has no remote end point any more; the
		    // receive below then fails and removes its socket.
		    try{wr("Found connection request on " + DateTime.Now.Ticks + " from " + state.workSocket.RemoteEndPoint);}catch(SocketException){}
	    
                // Runs for every accepted connection, including those rejected for the socket
                // limit; each call starts a thread, but RegisterServerWebCall sends a request at
                // most once a day.
                if(this.publicOn)
		    {
                    this.BeginRegisterServer();
		    }

                try
                {
                    // When the count is at maxSockets, the request is logged and its connection
                    // closed; no receive is posted for it.
                    if(this.socketCount < this.maxSockets)
                    {
                        // Increment the current socket count
                        Interlocked.Increment(ref this.socketCount);

                        // Store in the connSockets tracker
                        // lock a reference inside the object itself to prevent reference being changed, lock not released until outside code block
                        Monitor.Enter(this.connSockets);  // lock
                        this.connSockets.Add(state);
                        // One receive of up to inBufferSize bytes is posted per connection;
                        // NetworkReadCallBack handles the whole request and closes the connection,
                        // so no further receive follows.
                        Monitor.Exit(this.connSockets);  // unlock
	        
                        // Read data from the client socket.  
                        handler.BeginReceive(state.inBuffer, 0, this.inBufferSize, 0, new AsyncCallback(NetworkReadCallBack), state);
                    }
                    else
                    {
                        this.wr("Socket count has reached the max. Cannot process request.");
                        // The rejected connection was never added or counted, so closing it is
                        // enough and RemoveSocket is not needed.
                        handler.Close();
                    }
                }
                catch(Exception ex)
                {
                    this.wr("Error caught in AcceptCallback, trying to close this connection.");
			        this.wr(ex.Message);
			        this.wr(ex.StackTrace);

                    // RemoveSocket lowers the count only if the state is in the list, so it also
                    // works for a connection that failed before it was added.
                    try{RemoveSocket(state);}catch{}
                }
	    }

	    /// <summary>
	    /// Returns the same array unchanged, so every response is sent as plain zero bytes.
	    /// </summary>
	    private byte[] EncodeData(byte[] data)
	    {
            return data;
	    }
	
	    /// <summary>
	    /// With shorten true it returns a new array holding the first length bytes, for example 3
	    /// of a 10-byte buffer; otherwise it returns the input array itself.
	    /// </summary>
	    private byte[] DecodeData(byte[] data, Int32 length, Boolean shorten)
	    {
		    byte[] b = null;
		
		    if(shorten)
		    {
			    byte[] temp = new byte[length];
			    Array.Copy(data, 0, temp, 0, length);
			    b = temp;
		    }
		    else
		    {
			    b = data;
		    }

            return b;
	    }

        private string StringFromBytes(byte[] b)
        {
            char[] c = new char[b.Length];
            Array.Copy(b, 0, c, 0, c.Length);
            return new String(c);
        }

        /// <summary>
        /// UTF-8 encoding; the default case uses it to echo an unknown code back to the client.
        /// </summary>
        private byte[] BytesFromString(string s)
        {
            return Encoding.UTF8.GetBytes(s);
        }

        /// <summary>
        /// Ends a finished request in three steps, each in its own try so a failure in one does not
        /// skip the next: disconnect the socket, remove it from tracking and close it, then sweep
        /// stale connections; the state is printed last. RemoveSocket's shutdown calls fail on the
        /// already disconnected socket, and those failures are ignored there.
        /// </summary>
        private void CloseSocket(StateObject state, Socket handler)
        {
            wr("Disconnecting");
            try
            {
                // Disconnect only
                handler.Disconnect(true);
            }
            catch (Exception ex)
            {
                this.wr("Error caught in NetworkReadCallBack server disconnect call - Handler Disconnect");
                this.wr(ex.Message);
                this.wr(ex.StackTrace);
            }

            try
            {
                RemoveSocket(state);
            }
            catch (Exception ex)
            {
                this.wr("Error caught in NetworkReadCallBack server disconnect call - RemoveSocket");
                this.wr(ex.Message);
                this.wr(ex.StackTrace);
            }

            try
            {
                // This is the only place the sweep of stale connections runs, so stale entries are
                // cleared only when some request finishes.
                CloseAllOldConnections();
            }
            catch (Exception ex)
            {
                this.wr("Error caught in NetworkReadCallBack server disconnect call - CloseAllOldConnections.");
                this.wr(ex.Message);
                this.wr(ex.StackTrace);
            }

            PrintState();
        }
		
	    /// <summary>
	    /// Handles the single receive posted for a connection, under a lock on its StateObject. The
	    /// first three bytes pick the action: code "0??" reads an upload of a stated length; "1??",
	    /// "2??", "4??" to "7??" send a fixed-size block; "8??" to "16?" stream a larger total in
	    /// outBufferSize chunks; "3??" sends nothing. Every reply is a length prefix followed by
	    /// zero bytes, every path ends by closing or removing the connection, and any exception
	    /// removes it.
	    /// </summary>
	    private void NetworkReadCallBack(IAsyncResult ar) 
	    {
            // Retrieve the state object and the handler socket
		    // from the asynchronous state object.

            wr(""); wr("");
            wr("NeworkReadCallBack called ");
            StateObject state = (StateObject)ar.AsyncState;
            Socket handler = null;

            lock (state)
            {
                try
                {
                    handler = state.workSocket;
                    // RemoveSocket sets workSocket to null, so a null here means the connection
                    // was already removed and there is nothing left to do; returning inside the
                    // lock still releases it.
                    if (handler == null)
                    {
                        return;
                    }

                    wr("Read call back request from " + state.workSocket.RemoteEndPoint);

                    // Read data from the client socket.
                    Int32 bytesRead = handler.EndReceive(ar);

                    // Zero bytes read means the client closed the connection without sending a
                    // request.
                    if (bytesRead > 0)
                    {
                        wr("Bytes Read: " + bytesRead + " Bytes received: " + state.received + " Bytes Expecting: " + state.expecting + " " + DateTime.Now.Ticks);

                        // Get the code in the first three characters
                        string sCode = System.Text.Encoding.UTF8.GetString(state.inBuffer, 0, 3);
                        // Allocated per request, and only the upload path uses this buffer.
                        byte[] bytes = null;

                        // 1024 bytes; the sizes below multiply it, so 5 * iKb * iKb is 5 * 1024 *
                        // 1024 = 5242880 bytes.
                        int iKb = KiB_INT;                        // Bytes per KiB
                        int remaining = 0;                          // Remaining bytes to process
                        int totalBytes = 0;                         // Total number of bytes to send
                        int bytesTxd = 0;                           // Total number of bytes transfered
                        int counter = 0;                            // Iterations

                        // Codes are three characters, a number padded with '?', such as "1??" or
                        // "12?"; any other text reaches the default case.
                        wr("Found Code: " + sCode);
                        int chunk, chunkCount;     // Iterations
                        byte[] outBytes;
                        byte[] outBytesSize;

                        switch (sCode)
                        {
                            // Upload layout: three code bytes, four length bytes decoded by
                            // Converter.toInt, then the payload, which is counted but not stored.
                            case "0??": // Upload file, test upload
                                wr("UPLOAD FILE: 0??");

                                wr("Bytesread: " + bytesRead);

                                bytes = new byte[4];
                                // Copies bytes 3 through 6, the four bytes right after the code,
                                // into the array passed to Converter.toInt.
                                Array.Copy(state.inBuffer, 3, bytes, 0, 4);
                                state.expecting = Converter.toInt(bytes);


                                // The length is checked against the configured max_xfer_size
                                // (104857600 bytes, 100 MiB, by default). Zero or negative values
                                // are rejected too. The thrown exception ends in the generic
                                // catch, which removes the socket.
                                if (state.expecting <= 0 || state.expecting > this.maxXferSize)
                                {
                                    throw new Exception("Illegal array size: " + state.expecting);
                                }

                                state.received = 0;

                                if (bytesRead >= 7)
                                {
                                    // Payload bytes that arrived with the header are counted at
                                    // once: a first read of 1460 bytes counts 1460 - 7 = 1453; a
                                    // read shorter than 7 bytes counts none.
                                    state.received = bytesRead - 7;
                                }

                                wr("Expecting: " + state.expecting + ", Received: " + state.received);

                                counter = 0;
                                // The counter is checked after each read is added, so the loop
                                // makes at most 4098 blocking Receive calls before stopping.
                                int limit = 4096;

                                while (state.received < state.expecting)
                                {
                                    // A blocking read into the whole inBuffer; if no data arrives
                                    // within the socket timeout it throws a SocketException, and
                                    // the catch below removes the connection.
                                    bytesRead = handler.Receive(state.inBuffer);

                                    // Zero means the client closed before sending everything it
                                    // announced.
                                    if (bytesRead == 0)  // Socket closed
                                    { 
                                        wr("Found 0 in socket read...exiting....");
                                        break;
                                    }

                                    state.received += bytesRead;

                                    if (counter > limit)
                                    {
                                        wr("Error, maximum tries reached.");
                                        break; // stop the loop
                                    }

                                    counter++;
                                }

                                // A short upload is only logged; the connection is closed the same
                                // way as a complete one.
                                if (state.received < state.expecting)
                                {
                                    wr("Found " + state.received + ", expecting " + state.expecting + ", error.");
                                }

                                wr("DONE: total " + state.received + " bytes, expecting " + state.expecting + " bytes");

                                // Clears the counters before closing, since the state object is
                                // not used for another request.
                                state.expecting = 0;
                                state.received = 0;
                                CloseSocket(state, handler); // close the connection
                                break;

                            // Fixed-size reply: a length prefix for 1 * 1024 = 1024 bytes, then
                            // 1024 zero bytes, then the connection is closed.
                            case "1??": // return 1K of zero
                                outBytes = new byte[1 * iKb];
                                outBytes = EncodeData(outBytes);

                                outBytesSize = Converter.toByte(outBytes.Length);
                                outBytesSize = EncodeData(outBytesSize);

                                // The prefix and the body go in two separate blocking Sends, which
                                // can throw when the socket times out; the catch below then
                                // removes the connection.
                                state.workSocket.Send(outBytesSize, 0, outBytesSize.Length, 0);
                                state.workSocket.Send(outBytes, 0, outBytes.Length, 0);

                                CloseSocket(state, handler);

                                break;

                            // Same pattern with 100 * 1024 = 102400 bytes.
                            case "2??": // return 100K of zero
                                outBytes = new byte[100 * iKb];
                                outBytes = EncodeData(outBytes);

                                outBytesSize = Converter.toByte(outBytes.Length);
                                outBytesSize = EncodeData(outBytesSize);

                                state.workSocket.Send(outBytesSize, 0, outBytesSize.Length, 0);
                                state.workSocket.Send(outBytes, 0, outBytes.Length, 0);

                                CloseSocket(state, handler);

                                break;

                            // Sends nothing and closes at once, so the client sees the connection
                            // end without data.
                            case "3??": // Set timeout - we are not going to send any data so let the socket timeout
                                CloseSocket(state, handler);

                                break;

                            // Same pattern with 50 * 1024 = 51200 bytes.
                            case "4??": // return 50K of zero
                                outBytes = new byte[50 * iKb];
                                outBytes = EncodeData(outBytes);

                                outBytesSize = Converter.toByte(outBytes.Length);
                                outBytesSize = EncodeData(outBytesSize);

                                state.workSocket.Send(outBytesSize, 0, outBytesSize.Length, 0);
                                state.workSocket.Send(outBytes, 0, outBytes.Length, 0);

                                CloseSocket(state, handler);

                                break;

                            // Same pattern with 10 * 1024 = 10240 bytes.
                            case "5??": // return 10K of zero
                                outBytes = new byte[10 * iKb];
                                outBytes = EncodeData(outBytes);

                                outBytesSize = Converter.toByte(outBytes.Length);
                                outBytesSize = EncodeData(outBytesSize);

                                state.workSocket.Send(outBytesSize, 0, outBytesSize.Length, 0);
                                state.workSocket.Send(outBytes, 0, outBytes.Length, 0);

                                CloseSocket(state, handler);

                                break;

                            // Same pattern with MiB_INT = 1048576 bytes.
                            case "6??": // return 1024K of zero (max)
                                outBytes = new byte[MiB_INT];
                                outBytes = EncodeData(outBytes);

                                outBytesSize = Converter.toByte(outBytes.Length);
                                outBytesSize = EncodeData(outBytesSize);

                                state.workSocket.Send(outBytesSize, 0, outBytesSize.Length, 0);
                                state.workSocket.Send(outBytes, 0, outBytes.Length, 0);

                                CloseSocket(state, handler);

                                break;

                            // Same pattern with 5 * 1024 * 1024 = 5242880 bytes in a single Send.
                            case "7??": // return 5120K of zero (5MB)
                                outBytes = new byte[5 * iKb * iKb];
                                outBytes = EncodeData(outBytes);

                                outBytesSize = Converter.toByte(outBytes.Length);
                                outBytesSize = EncodeData(outBytesSize);

                                state.workSocket.Send(outBytesSize, 0, outBytesSize.Length, 0);
                                state.workSocket.Send(outBytes, 0, outBytes.Length, 0);

                                CloseSocket(state, handler);

                                break;

                            case "8??": // return in out buffer size bytes 10MB
                                // Streams 10 * 1024 * 1024 = 10485760 bytes in chunks of
                                // outBufferSize rather than as one array.
                                totalBytes = 10 * iKb * iKb; // 10MB
                                // This array is replaced inside the loop, so only the chunk arrays
                                // created there are sent.
                                outBytes = new byte[this.outBufferSize];
                                outBytes = EncodeData(outBytes);

                                // The length prefix announces the whole transfer (totalBytes), not
                                // the chunk size, so the client knows how many bytes to read in
                                // total.
                                outBytesSize = Converter.toByte(totalBytes);
                                outBytesSize = EncodeData(outBytesSize);

                                state.workSocket.Send(outBytesSize, 0, outBytesSize.Length, 0);

                                bytesTxd = 0;
                                // One more than the number of whole chunks: with a 2097152-byte
                                // buffer, 10485760 / 2097152 + 1 = 6, so five full chunks reach
                                // 10485760 and the sixth has 0 bytes left, giving an empty send;
                                // with a 3000000-byte buffer the count is 4 and the last chunk is
                                // 1485760 bytes.
                                chunkCount = totalBytes / this.outBufferSize + 1;
                                for (chunk = 0; chunk < chunkCount; chunk++)
                                {
                                    // Shortens the final chunk so the bytes sent add up to exactly
                                    // the announced total.
                                    if (bytesTxd + this.outBufferSize > totalBytes)
                                    {
                                        remaining = totalBytes - bytesTxd;
                                        outBytes = new byte[remaining];
                                    }
                                    else
                                    {
                                        remaining = this.outBufferSize;
                                        outBytes = new byte[this.outBufferSize];
                                    }

                                    // Must be reset
                                    outBytes = EncodeData(outBytes);

                                    state.workSocket.Send(outBytes, 0, outBytes.Length, 0);
                                    // Counts what has been sent, and drives the short last chunk
                                    // test above.
                                    bytesTxd += outBytes.Length;
                                }


                                // The connection is closed once the last chunk has been sent.
                                CloseSocket(state, handler);

                                break;

                            case "9??": // return in out buffer size bytes 15MB
                                // 15 * 1024 * 1024 = 15728640 bytes; with a 2097152-byte buffer
                                // the count is 7 + 1 = 8 chunks, seven full (14680064) and a last
                                // one of 1048576.
                                totalBytes = 15 * iKb * iKb; // 15MB
                                outBytes = new byte[this.outBufferSize];
                                outBytes = EncodeData(outBytes);

                                outBytesSize = Converter.toByte(totalBytes);
                                outBytesSize = EncodeData(outBytesSize);

                                state.workSocket.Send(outBytesSize, 0, outBytesSize.Length, 0);

                                bytesTxd = 0;
                                // Integer division drops the remainder, and the extra chunk
                                // carries it or is empty when there is none.
                                chunkCount = totalBytes / this.outBufferSize + 1;
                                for (chunk = 0; chunk < chunkCount; chunk++)
                                {
                                    if (bytesTxd + this.outBufferSize > totalBytes)
                                    {
                                        remaining = totalBytes - bytesTxd;
                                        outBytes = new byte[remaining];
                                    }
                                    else
                                    {
                                        remaining = this.outBufferSize;
                                        outBytes = new byte[this.outBufferSize];
                                    }

                                    // Must be reset
                                    outBytes = EncodeData(outBytes);

                                    state.workSocket.Send(outBytes, 0, outBytes.Length, 0);
                                    bytesTxd += outBytes.Length;
                                }

                                CloseSocket(state, handler);

                                break;

                            case "10?": // return in out buffer size bytes 20MB
                                // 20 * 1024 * 1024 = 20971520 bytes; with a 2097152-byte buffer
                                // that is 10 full chunks and an 11th, empty one.
                                totalBytes = 20 * iKb * iKb; // 20MB
                                outBytes = new byte[this.outBufferSize];
                                outBytes = EncodeData(outBytes);

                                outBytesSize = Converter.toByte(totalBytes);
                                outBytesSize = EncodeData(outBytesSize);

                                state.workSocket.Send(outBytesSize, 0, outBytesSize.Length, 0);

                                bytesTxd = 0;
                                chunkCount = totalBytes / this.outBufferSize + 1;
                                for (chunk = 0; chunk < chunkCount; chunk++)
                                {
                                    if (bytesTxd + this.outBufferSize > totalBytes)
                                    {
                                        remaining = totalBytes - bytesTxd;
                                        outBytes = new byte[remaining];
                                    }
                                    else
                                    {
                                        remaining = this.outBufferSize;
                                        outBytes = new byte[this.outBufferSize];
                                    }

                                    // Must be reset
                                    outBytes = EncodeData(outBytes);

                                    state.workSocket.Send(outBytes, 0, outBytes.Length, 0);
                                    bytesTxd += outBytes.Length;
                                }

                                CloseSocket(state, handler);

                                break;

                            case "11?": // return in out buffer size bytes 25MB
                                // 25 * 1024 * 1024 = 26214400 bytes; with a 2097152-byte buffer
                                // that is 12 full chunks (25165824) and a last one of 1048576
                                // bytes.
                                totalBytes = 25 * iKb * iKb; // 25MB
                                outBytes = new byte[this.outBufferSize];
                                outBytes = EncodeData(outBytes);

                                outBytesSize = Converter.toByte(totalBytes);
                                outBytesSize = EncodeData(outBytesSize);

                                state.workSocket.Send(outBytesSize, 0, outBytesSize.Length, 0);

                                bytesTxd = 0;
                                chunkCount = totalBytes / this.outBufferSize + 1;
                                for (chunk = 0; chunk < chunkCount; chunk++)
                                {
                                    if (bytesTxd + this.outBufferSize > totalBytes)
                                    {
                                        remaining = totalBytes - bytesTxd;
                                        outBytes = new byte[remaining];
                                    }
                                    else
                                    {
                                        remaining = this.outBufferSize;
                                        outBytes = new byte[this.outBufferSize];
                                    }

                                    // Must be reset
                                    outBytes = EncodeData(outBytes);

                                    state.workSocket.Send(outBytes, 0, outBytes.Length, 0);
                                    bytesTxd += outBytes.Length;
                                }

                                CloseSocket(state, handler);

                                break;

                            case "12?": // return in out buffer size bytes 30MB
                                // 30 * 1024 * 1024 = 31457280 bytes; with a 2097152-byte buffer
                                // that is 15 full chunks and a 16th, empty one.
                                totalBytes = 30 * iKb * iKb; // 30MB
                                outBytes = new byte[this.outBufferSize];
                                outBytes = EncodeData(outBytes);

                                outBytesSize = Converter.toByte(totalBytes);
                                outBytesSize = EncodeData(outBytesSize);

                                state.workSocket.Send(outBytesSize, 0, outBytesSize.Length, 0);

                                bytesTxd = 0;
                                chunkCount = totalBytes / this.outBufferSize + 1;
                                for (chunk = 0; chunk < chunkCount; chunk++)
                                {
                                    if (bytesTxd + this.outBufferSize > totalBytes)
                                    {
                                        remaining = totalBytes - bytesTxd;
                                        outBytes = new byte[remaining];
                                    }
                                    else
                                    {
                                        remaining = this.outBufferSize;
                                        outBytes = new byte[this.outBufferSize];
                                    }

                                    // Must be reset
                                    outBytes = EncodeData(outBytes);

                                    state.workSocket.Send(outBytes, 0, outBytes.Length, 0);
                                    bytesTxd += outBytes.Length;
                                }

                                CloseSocket(state, handler);

                                break;

                            case "13?": // return in out buffer size bytes 35MB
                                // 35 * 1024 * 1024 = 36700160 bytes; with a 2097152-byte buffer
                                // that is 17 full chunks (35651584) and a last one of 1048576
                                // bytes.
                                totalBytes = 35 * iKb * iKb; // 35MB
                                outBytes = new byte[this.outBufferSize];
                                outBytes = EncodeData(outBytes);

                                outBytesSize = Converter.toByte(totalBytes);
                                outBytesSize = EncodeData(outBytesSize);

                                state.workSocket.Send(outBytesSize, 0, outBytesSize.Length, 0);

                                bytesTxd = 0;
                                chunkCount = totalBytes / this.outBufferSize + 1;
                                for (chunk = 0; chunk < chunkCount; chunk++)
                                {
                                    if (bytesTxd + this.outBufferSize > totalBytes)
                                    {
                                        remaining = totalBytes - bytesTxd;
                                        outBytes = new byte[remaining];
                                    }
                                    else
                                    {
                                        remaining = this.outBufferSize;
                                        outBytes = new byte[this.outBufferSize];
                                    }

                                    // Must be reset
                                    outBytes = EncodeData(outBytes);

                                    state.workSocket.Send(outBytes, 0, outBytes.Length, 0);
                                    bytesTxd += outBytes.Length;
                                }

                                CloseSocket(state, handler);

                                break;

                            case "14?": // return in out buffer size bytes 40MB
                                // 40 * 1024 * 1024 = 41943040 bytes; with a 2097152-byte buffer
                                // that is 20 full chunks and a 21st, empty one.
                                totalBytes = 40 * iKb * iKb; // 40MB
                                outBytes = new byte[this.outBufferSize];
                                outBytes = EncodeData(outBytes);

                                outBytesSize = Converter.toByte(totalBytes);
                                outBytesSize = EncodeData(outBytesSize);

                                state.workSocket.Send(outBytesSize, 0, outBytesSize.Length, 0);

                                bytesTxd = 0;
                                chunkCount = totalBytes / this.outBufferSize + 1;
                                for (chunk = 0; chunk < chunkCount; chunk++)
                                {
                                    if (bytesTxd + this.outBufferSize > totalBytes)
                                    {
                                        remaining = totalBytes - bytesTxd;
                                        outBytes = new byte[remaining];
                                    }
                                    else
                                    {
                                        remaining = this.outBufferSize;
                                        outBytes = new byte[this.outBufferSize];
                                    }

                                    // Must be reset
                                    outBytes = EncodeData(outBytes);

                                    state.workSocket.Send(outBytes, 0, outBytes.Length, 0);
                                    bytesTxd += outBytes.Length;
                                }

                                CloseSocket(state, handler);

                                break;

                            case "15?": // return in out buffer size bytes 45MB
                                // 45 * 1024 * 1024 = 47185920 bytes; with a 2097152-byte buffer
                                // that is 22 full chunks (46137344) and a last one of 1048576
                                // bytes.
                                totalBytes = 45 * iKb * iKb; // 45MB
                                outBytes = new byte[this.outBufferSize];
                                outBytes = EncodeData(outBytes);

                                outBytesSize = Converter.toByte(totalBytes);
                                outBytesSize = EncodeData(outBytesSize);

                                state.workSocket.Send(outBytesSize, 0, outBytesSize.Length, 0);

                                bytesTxd = 0;
                                chunkCount = totalBytes / this.outBufferSize + 1;
                                for (chunk = 0; chunk < chunkCount; chunk++)
                                {
                                    if (bytesTxd + this.outBufferSize > totalBytes)
                                    {
                                        remaining = totalBytes - bytesTxd;
                                        outBytes = new byte[remaining];
                                    }
                                    else
                                    {
                                        remaining = this.outBufferSize;
                                        outBytes = new byte[this.outBufferSize];
                                    }

                                    // Must be reset
                                    outBytes = EncodeData(outBytes);

                                    state.workSocket.Send(outBytes, 0, outBytes.Length, 0);
                                    bytesTxd += outBytes.Length;
                                }

                                CloseSocket(state, handler);

                                break;

                            case "16?": // return in out buffer size bytes 50MB
                                // 50 * 1024 * 1024 = 52428800 bytes, the largest streamed reply;
                                // with a 2097152-byte buffer that is 25 full chunks and a 26th,
                                // empty one.
                                totalBytes = 50 * iKb * iKb; // 50MB
                                outBytes = new byte[this.outBufferSize];
                                outBytes = EncodeData(outBytes);

                                outBytesSize = Converter.toByte(totalBytes);
                                outBytesSize = EncodeData(outBytesSize);

                                state.workSocket.Send(outBytesSize, 0, outBytesSize.Length, 0);

                                bytesTxd = 0;
                                chunkCount = totalBytes / this.outBufferSize + 1;
                                for (chunk = 0; chunk < chunkCount; chunk++)
                                {
                                    if (bytesTxd + this.outBufferSize > totalBytes)
                                    {
                                        remaining = totalBytes - bytesTxd;
                                        outBytes = new byte[remaining];
                                    }
                                    else
                                    {
                                        remaining = this.outBufferSize;
                                        outBytes = new byte[this.outBufferSize];
                                    }

                                    // Must be reset
                                    outBytes = EncodeData(outBytes);

                                    state.workSocket.Send(outBytes, 0, outBytes.Length, 0);
                                    bytesTxd += outBytes.Length;
                                }

                                CloseSocket(state, handler);

                                break;

                            default:
                                // Logs the raw numeric values of the first three bytes, since the
                                // decoded code may not be printable.
                                wr("Empty code! " + state.inBuffer[0] + " - " + state.inBuffer[1] + " - " + state.inBuffer[2]);
                                wr("Bytesread: " + bytesRead);

                                // Echoes the decoded code as UTF-8; bytes that were not valid
                                // UTF-8 decode to a replacement character, which re-encodes as
                                // three bytes, so the echo can be longer than three bytes.
                                bytes = BytesFromString(sCode);
                                handler.Send(bytes, 0, bytes.Length, 0);
                                CloseSocket(state, handler);

                                break;
                        }
                    }
                    else
                    {
                        // Zero bytes: the client closed without a request, so its slot is freed.
                        RemoveSocket(state);
                    }
                }
                catch (SocketException ex)
                {
                    // SocketException is caught first, for failed sends, timed-out receives and
                    // resets; both handlers remove the connection the same way.
                    this.wr("Socket exception caught in NetworkReadCallBack, removing socket.");
                    this.wr(ex.Message);
                    this.wr(ex.StackTrace);

                    wr("Remove socket 1.");
                    try
                    {
                        // Remove this socket
                        RemoveSocket(state);
                    }
                    catch (Exception ey)
                    {
                        this.wr("Inner exception caught removing socket.");
                        this.wr(ey.Message);
                        this.wr(ey.StackTrace);
                    }
                }
                catch (Exception ex)
                {
                    // Catches everything else, including the rejected upload length and errors on
                    // a socket that is already closed.
                    this.wr("Exception caught in NetworkReadCallBack, removing socket.");
                    this.wr(ex.Message);
                    this.wr(ex.StackTrace);

                    wr("Remove socket 2.");
                    try
                    {
                        // Remove this socket
                        RemoveSocket(state);
                    }
                    catch (Exception ey)
                    {
                        this.wr("Inner exception caught removing socket.");
                        this.wr(ey.Message);
                        this.wr(ey.StackTrace);
                    }
                }
            }
	    }

	    private void NetworkWriteCallBack(IAsyncResult ar) 
	    {
				
	    }

        /// <summary>
        /// Removes one connection from tracking and closes its socket. The list lock makes the
        /// check and removal atomic, and the count drops only when the state was really in the
        /// list, so a second call for the same connection, as from CloseSocket followed by the
        /// sweep, leaves the count alone. A null state throws on the first dereference, before the
        /// lock, and the outer catch logs it.
        /// </summary>
        private void RemoveSocket(StateObject state)
        {
            try
            {
                wr("Removing socket");
                // Taken before the lock so the socket can be closed after the list is released.
                Socket socket = state.workSocket;

                // Decrement connection count
                // lock a reference inside the object itself to prevent reference being changed, lock not released until outside code block
                Monitor.Enter(this.connSockets); 

                // Only lower the socket count if it really was held in the connection socket pool
                if (this.connSockets.Contains(state))
                {
                    // Removing the entry frees a slot for AcceptCallback's socketCount check once
                    // the count is lowered below.
                    this.connSockets.Remove(state);

                    // Let's decrement the socket count
                    Interlocked.Decrement(ref this.socketCount);
                }

                // The lock is released before the socket calls, so slow shutdowns do not hold up
                // other threads waiting on the list.
                Monitor.Exit(this.connSockets); // Unlock the connSockets object
                
                // Try to close the socket
                if (socket != null)
                {
                    // Shutdown of both directions is tried first, and the next two calls repeat
                    // each direction on its own; every failure, such as on a socket Disconnect has
                    // already ended, is ignored so Close still runs.
                    try
                    {
                        // Disconnect only
                        socket.Shutdown(SocketShutdown.Both);
                    }
                    catch { }

                    try
                    {
                        // Disconnect only
                        socket.Shutdown(SocketShutdown.Receive);
                    }
                    catch { }

                    try
                    {
                        // Disconnect only
                        socket.Shutdown(SocketShutdown.Send);
                    }
                    catch { }

                    try
                    {
                        // Releases the socket; a failure here is ignored as well.
                        socket.Close();
                    }
                    catch { }

                    socket = null;
                    // The null socket is the marker that NetworkReadCallBack and
                    // CloseAllOldConnections check to treat the connection as already removed.
                    state.workSocket = null;
                    // Clears only the local parameter; the caller's reference and any list copies
                    // are unaffected.
                    state = null;
                }
            }
            catch (Exception ex)
            {
                this.wr("Exception caught in the RemoveSocket method.");
                this.wr(ex.Message);
                this.wr(ex.StackTrace);
            }
        }
    }
}
