using System;
using System.IO;
using System.Threading;

using OpenMetaverse;
using OpenMetaverse.Assets;
using OpenMetaverse.Packets;
using OpenMetaverse.StructuredData;
using OpenMetaverse.Http;

namespace ParcelDownload
{
    /// <summary>
    /// These are the credentials, start location and login URI gathered from the command line.
    /// </summary>
    public class LoginDetails
    {
        public string FirstName;
        public string LastName;
        public string Password;
        
	public string StartLocation;
        public bool GroupCommands;
        public string MasterName;
        public UUID MasterKey;
	
	public string URI;

        public LoginDetails()
        {
        }
    }

    public class StartPosition
    {
        public string sim;
        public int x;
        public int y;
        public int z;

        public StartPosition()
        {
            sim = null;
            x = 0;
            y = 0;
            z = 0;
        }
    }
    
    public class ParcelDownload
    {
        static bool LoginSuccess = false;
	static int login_timeout = 30; /* [sec] */
	static int retryintv =  60000; /* [ms] */

	public static int logout_timeout_flg = 0;

	public static int logout_timeout = 0;
	public static int logout_timeout_max = 5 ;
	
	public static System.Threading.Timer stateTimer; 

	static private string simname = "";

        static AutoResetEvent LoginEvent = new AutoResetEvent(false);
	static AutoResetEvent autoEvent = new AutoResetEvent(false);


        /// <summary>
        /// Entry point for the client
        /// args[0] = firstname
        /// args[1] = lastname
        /// args[2] = password
        /// args[3] = sim name
	/// args[4] = URL for loginuri
	/// args[5] = retrycount 
        /// </summary>
        /// <param name="args"></param>
	static void Main(string[] args)
	{
	    int retrycount = 0;

	    StatusChecker statusChecker = new StatusChecker();
	    TimerCallback timerDelegate = new TimerCallback(statusChecker.CheckStatus);

	stateTimer = new System.Threading.Timer(timerDelegate, autoEvent, 0, 1000);

            if (args.Length < 5)
	    {
                Console.WriteLine("Usage: logininfo firstname lastname password simname login-server-url [retry]");
                return;
            }

            GridClient client1 = new GridClient();

            client1.Network.LoginProgress += LoginHandler;

            // Global session settings
            Settings.LOG_LEVEL = Helpers.LogLevel.None;
            client1.Settings.LOG_RESENDS = false;
            client1.Settings.STORE_LAND_PATCHES = true;
            client1.Settings.ALWAYS_DECODE_OBJECTS = true;
            client1.Settings.ALWAYS_REQUEST_OBJECTS = true;
            client1.Settings.SEND_AGENT_UPDATES = true;
            client1.Settings.USE_ASSET_CACHE = true;
            client1.Settings.MULTIPLE_SIMS = true;

            // Disable selected network throttling events
            client1.Throttle.Wind = 0;
            client1.Throttle.Cloud = 0;

            // Max out land and tasks downloads
            client1.Throttle.Land = 1000000;
            client1.Throttle.Task = 1000000;
	    
	    LoginDetails login1 = new LoginDetails();
            login1.FirstName = args[0];
            login1.LastName = args[1];
            login1.Password = args[2];

            if (args.Length > 3) {
	        // An argument starting with "http" in this slot is taken as the login URI instead of a
	        // sim name.
	        if (args[3].StartsWith("http")) {
	            login1.URI = args[3];
		} else {
	            // assume this is simname or simname/x/y/z
		    if (args[3].IndexOf('/') >= 0) {
		        char delimiter = '/';
                        string[] parts = args[3].Split(delimiter);
		        try {
                            // A non-numeric coordinate throws FormatException. StartLocation then
                            // stays null, and the default start location
                            // below is used.
                            login1.StartLocation = NetworkManager.StartLocation(parts[0], int.Parse(parts[1]), int.Parse(parts[2]), int.Parse(parts[3]));
                            simname = parts[0];
			} catch (FormatException) {
			} catch (IndexOutOfRangeException) {
			}
		    }
		    if (login1.StartLocation == null) {
                        // This is the fallback start at 128,128,40 in the named sim.
                        login1.StartLocation = NetworkManager.StartLocation(args[3], 128, 128, 40);
                        simname = args[3];
		    }
		}
	    }
            // A URI in args[4] replaces any URI taken from args[3].
            if (args[4].StartsWith("http")) {
                login1.URI = args[4];
	    }
	    if (args.Length > 5) {
	        try {
                    retrycount = int.Parse(args[5]);
		} catch {
                        Console.WriteLine("Retry failed: " + args[5]);
                        // Exit code 4 means the retry count could not be parsed. This happens
                        // before any login is tried.
                        Environment.Exit(4);
		}
	    } else {
	        // With no retry argument, only one attempt is made.
	        retrycount = 1;
	    }

	    // Each watchdog tick is one second, so this limit counts timer ticks. For example,
	    // retrycount 2 gives (60+30)*2 = 180 ticks before the forced exit.
	    logout_timeout_max = (retryintv/1000+login_timeout)* retrycount;

            Logger.Log("Using login URI " + login1.URI, Helpers.LogLevel.Info);

	    LoginParams loginParams1 = client1.Network.DefaultLoginParams(login1.FirstName, login1.LastName, login1.Password, "TestClient", "1.0.0");
            if (!string.IsNullOrEmpty(login1.StartLocation)) loginParams1.Start = login1.StartLocation;
            if (!string.IsNullOrEmpty(login1.URI)) loginParams1.URI = login1.URI;
	    
            Logger.Log("Login:..." + login1.FirstName + " " + login1.LastName, Helpers.LogLevel.Info);
	    Console.WriteLine("Login:..." + login1.FirstName + " " + login1.LastName);
	    int retval1 = 0;
	    
            logout_timeout = 0;
	    // The watchdog only counts while this flag is 1. The timer runs from start-up, but ticks
	    // before this point add nothing.
	    logout_timeout_flg = 1;
	    while(true) {
	        retval1 = Login(client1, loginParams1);
	        Console.WriteLine("Logout:...");
                client1.Network.Logout();
		// Logout is sent after every attempt, including a successful one, before deciding whether
		// to retry.
		if (retval1 == 0) break;
		retrycount--;
		// A result other than 0 uses up one retry. The last attempt's result becomes the exit
		// code.
		if (retrycount <= 0) break;
	        Console.WriteLine("Retry wait 60sec:...");
	        System.Threading.Thread.Sleep(retryintv);
            }	    
            stateTimer.Dispose();
	    Environment.Exit(retval1);
        }

	/* 
	 * retval0 = Success
	 * retval1 = Login failed
	 * retval2 = Cannot teleport due to Region failure
	 * retval3 = Exception during login
	 */

	static int Login(GridClient client1, LoginParams Params) {
	    int retval = 0;
            Logger.Log("Login:...", Helpers.LogLevel.Info);
            try {
                // The last try's outcome, or a late Success or Failed from a try that timed out, must
                // not decide this one.
                LoginSuccess = false;
                LoginEvent.Reset();
                client1.Network.BeginLogin(Params);
                // This waits up to login_timeout seconds (30) for LoginHandler to signal Success
                // or Failed. Other statuses do not end the wait.
                if (LoginEvent.WaitOne(1000 * login_timeout, false)) {
                    if (LoginSuccess) {
                        Logger.Log("Login success: " + client1.Network.LoginMessage, Helpers.LogLevel.Info);
			Console.WriteLine("Login success " + client1.Network.LoginMessage);
                    } else {
                        Logger.Log("Login failed: " + client1.Network.LoginMessage, Helpers.LogLevel.Warning);
			retval = 1;
			return retval;
                    }
                } else {
                    Logger.Log("Login timed out", Helpers.LogLevel.Warning);
                    retval = 1;
		    return retval;
                }
		// simname is the sim named in args[3]. When args[3] is a login URI it stays empty, this
		// match fails, and the result is 2.
		if (simname == client1.Network.CurrentSim.Name) {
		    Console.WriteLine("Teleported [" + client1.Network.CurrentSim.Name + "]");
                    DateTime now = DateTime.Now;
                    // This overwrites logintime.txt in the working directory with the arrival time
                    // and the sim name.
                    using (StreamWriter writer = new StreamWriter("logintime.txt")) {
          	        string nstr = now.ToString("yyyy/MM/dd HH:mm:ss");
         	        writer.WriteLine(nstr);
         	        writer.WriteLine(client1.Network.CurrentSim.Name);
		    }
		    retval = 0;
		    return retval;
		}
                // The login worked but the avatar arrived in a different sim than requested, so
                // the result is 2.
                Console.WriteLine("Cannot teleport [" + simname + "] now [" +  client1.Network.CurrentSim.Name + "]");
		retval = 2;
            } catch (Exception e) {
                Console.WriteLine("Login failed: " + client1.Network.LoginMessage);
                Logger.Log(e.Message, Helpers.LogLevel.Warning);
		retval = 3;
            }
            return retval;
	}


        private static void LoginHandler(Object sender, LoginProgressEventArgs e)
        {
            Logger.Log(string.Format("Login: {0} ({1})", e.Status, e.Message), Helpers.LogLevel.Info);

            switch (e.Status) {
                // Failed signals the wait while LoginSuccess is still false, so Login returns 1.
                case  LoginStatus.Failed:
                    LoginEvent.Set();
                    break;
                case LoginStatus.Success:
                    LoginSuccess = true;
                    LoginEvent.Set();
                    break;
            }
        }
    }

    /// <summary>
    /// This is the watchdog callback. It ticks once per second and ends the process when the tick
    /// limit is exceeded.
    /// </summary>
    class StatusChecker
    {
	public StatusChecker()
	{
	}
        // This method is called by the timer delegate.
        public void CheckStatus(Object stateInfo)
        {
            if (ParcelDownload.logout_timeout_flg == 1) {
                ParcelDownload.logout_timeout++;	    
	        // Once the tick count passes logout_timeout_max, the process ends with exit code 1, a
	        // timed-out login.
	        if (ParcelDownload.logout_timeout > ParcelDownload.logout_timeout_max) {
		    ParcelDownload.stateTimer.Dispose();
		    Environment.Exit(1);
	        } 
	    }
	}
    }
}
