// Stand-in for the OpenMetaverse client library, which no registry serves: only the members that
// src/logininfo.cs calls. The login goes over the network for real: the XML-RPC login call to the
// login URI, then the plain-text UDP circuit to the simulator that the reply names
// (../shared/STANDINS.md; stubs/Grid is the grid that answers it).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace OpenMetaverse.Assets { }
namespace OpenMetaverse.Packets { }
namespace OpenMetaverse.StructuredData { }
namespace OpenMetaverse.Http { }

namespace OpenMetaverse
{
    /// <summary>
    /// UUID here is an empty struct, unlike the library's, which wraps a Guid and offers parsing,
    /// comparison and a Zero value.
    /// </summary>
    public struct UUID
    {
    }

    public static class Helpers
    {
        public enum LogLevel { None, Info, Warning, Error, Debug }
    }

    public static class Logger
    {
        public static void Log(string message, Helpers.LogLevel level)
        {
            if (level != Helpers.LogLevel.None && Settings.LOG_LEVEL >= level)
                Console.Error.WriteLine(message);
        }
    }

    // Only LOG_LEVEL is used here; the other fields, and AgentThrottle's, steer parts of the real
    // library that this stand-in has not.
    public class Settings
    {
        public static Helpers.LogLevel LOG_LEVEL;
        public bool LOG_RESENDS, STORE_LAND_PATCHES, ALWAYS_DECODE_OBJECTS, ALWAYS_REQUEST_OBJECTS, SEND_AGENT_UPDATES, USE_ASSET_CACHE, MULTIPLE_SIMS;
    }

    public class AgentThrottle
    {
        public float Wind, Cloud, Land, Task;
    }

    public class Simulator
    {
        public string Name;
    }

    /// <summary>
    /// This LoginStatus lacks the None and Redirecting values that the library's has, so a default
    /// LoginStatus here is Failed.
    /// </summary>
    public enum LoginStatus { Failed, ConnectingToLogin, ReadingResponse, ConnectingToSim, Success }

    public class LoginProgressEventArgs : EventArgs
    {
        public LoginStatus Status;
        public string Message;
    }

    public class LoginParams
    {
        public string FirstName, LastName, Password, Start = "last", Channel, Version, URI;
    }

    public class GridClient
    {
        public NetworkManager Network = new NetworkManager();
        public Settings Settings = new Settings();
        public AgentThrottle Throttle = new AgentThrottle();
    }

    public class NetworkManager
    {
        public event EventHandler<LoginProgressEventArgs> LoginProgress;
        public string LoginMessage;
        public Simulator CurrentSim;
        UdpClient circuit;
        int circuitCode;

        public static string StartLocation(string sim, int x, int y, int z)
        {
            return "uri:" + sim + "&" + x + "&" + y + "&" + z;
        }

        /// <summary>
        /// URI is left null here, unlike the library, which fills it with the default login server
        /// from its settings; a caller that does not set URI makes BeginLogin throw when it builds
        /// the Uri.
        /// </summary>
        public LoginParams DefaultLoginParams(string firstName, string lastName, string password, string channel, string version)
        {
            return new LoginParams { FirstName = firstName, LastName = lastName, Password = password, Channel = channel, Version = version };
        }

        // Builds the request and the URI here, so that a missing or malformed login URI throws to
        // the caller; the exchange itself runs on a worker thread and reports through LoginProgress.
        public void BeginLogin(LoginParams p)
        {
            Uri uri = new Uri(p.URI);
            string passwd = "$1$" + Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(p.Password)));
            string request = new XElement("methodCall", new XElement("methodName", "login_to_simulator"),
                new XElement("params", new XElement("param", new XElement("value", new XElement("struct",
                    Member("first", p.FirstName), Member("last", p.LastName), Member("passwd", passwd),
                    Member("start", p.Start), Member("channel", p.Channel), Member("version", p.Version)))))).ToString();
            new Thread(() => Login(uri, request)) { IsBackground = true }.Start();
        }

        static XElement Member(string name, string value)
        {
            return new XElement("member", new XElement("name", name), new XElement("value", new XElement("string", value)));
        }

        void Login(Uri uri, string request)
        {
            try {
                Progress(LoginStatus.ConnectingToLogin, "Logging in to " + uri);
                Dictionary<string, string> reply;
                using (HttpClient http = new HttpClient()) {
                    HttpResponseMessage response = http.Send(new HttpRequestMessage(HttpMethod.Post, uri) { Content = new StringContent(request, Encoding.UTF8, "text/xml") });
                    Progress(LoginStatus.ReadingResponse, "Reading the login reply");
                    reply = XDocument.Load(response.Content.ReadAsStream()).Descendants("member")
                        .ToDictionary(m => (string)m.Element("name"), m => m.Element("value").Value);
                }
                LoginMessage = reply["message"];
                if (reply["login"] != "true") {
                    Progress(LoginStatus.Failed, LoginMessage);
                    return;
                }
                Progress(LoginStatus.ConnectingToSim, "Connecting to simulator " + reply["sim_ip"] + ":" + reply["sim_port"]);
                circuitCode = int.Parse(reply["circuit_code"]);
                circuit = new UdpClient();
                circuit.Client.ReceiveTimeout = 10000;
                circuit.Connect(reply["sim_ip"], int.Parse(reply["sim_port"]));
                string handshake;
                try {
                    handshake = Exchange("UseCircuitCode " + circuitCode);
                } catch (SocketException) {
                    Close();
                    Progress(LoginStatus.Failed, "Unable to connect to simulator");
                    return;
                }
                CurrentSim = new Simulator { Name = handshake.Substring("RegionHandshake ".Length) };
                Progress(LoginStatus.Success, LoginMessage);
            } catch (Exception e) {
                Progress(LoginStatus.Failed, e.Message);
            }
        }

        void Progress(LoginStatus status, string message)
        {
            if (LoginProgress != null) LoginProgress(this, new LoginProgressEventArgs { Status = status, Message = message });
        }

        // Sends one datagram on the circuit and waits for the simulator's answer.
        string Exchange(string message)
        {
            byte[] data = Encoding.UTF8.GetBytes(message);
            circuit.Send(data, data.Length);
            IPEndPoint from = null;
            return Encoding.UTF8.GetString(circuit.Receive(ref from));
        }

        void Close()
        {
            circuit.Close();
            circuit = null;
        }

        public void Logout()
        {
            if (circuit == null) return;
            circuit.Client.ReceiveTimeout = 5000;
            try {
                Exchange("LogoutRequest " + circuitCode);
            } catch (SocketException) {
            }
            Close();
            CurrentSim = null;
        }
    }
}
