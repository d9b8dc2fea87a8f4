// Stand-in grid for logininfo, not a grid server: one account and one or more regions, the first
// of them the default (../shared/STANDINS.md). The login service answers the XML-RPC
// login_to_simulator call at http://127.0.0.1:PORT/ and the simulators answer the plain-text UDP
// circuit on 127.0.0.1:PORT. It runs until stopped.
//   dotnet run --project stubs/Grid -- PORT FIRST LAST PASSWORD REGION [REGION...]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

public class Grid
{
    // circuit code -> the region it arrives in
    static ConcurrentDictionary<int, string> circuits = new ConcurrentDictionary<int, string>();

    static void Main(string[] args)
    {
        int port = int.Parse(args[0]);
        string[] regions = args.Skip(4).ToArray();
        string passwd = "$1$" + Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(args[3])));
        UdpClient simulators = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        HttpListener login = new HttpListener();
        login.Prefixes.Add("http://127.0.0.1:" + port + "/");
        login.Start();
        new Thread(() => Simulators(simulators)).Start();
        Console.WriteLine("Grid on 127.0.0.1:" + port + ", regions " + string.Join(", ", regions));
        int lastCode = 0;
        while (true) {
            HttpListenerContext context = login.GetContext();
            Dictionary<string, string> request = XDocument.Load(context.Request.InputStream).Descendants("member")
                .ToDictionary(m => (string)m.Element("name"), m => m.Element("value").Value);
            XElement reply = new XElement("struct");
            if (request["first"] != args[1] || request["last"] != args[2] || request["passwd"] != passwd) {
                reply.Add(Member("login", "false"), Member("reason", "key"), Member("message", "Wrong first name, last name or password"));
            } else {
                // "uri:NAME&x&y&z" naming one of the regions arrives there; any other start in the default.
                string name = request["start"].StartsWith("uri:") ? request["start"].Substring(4).Split('&')[0] : null;
                string region = regions.Contains(name) ? name : regions[0];
                circuits[++lastCode] = region;
                reply.Add(Member("login", "true"), Member("message", "Welcome to " + region), Member("sim_ip", "127.0.0.1"),
                    Member("sim_port", port), Member("circuit_code", lastCode));
            }
            byte[] body = Encoding.UTF8.GetBytes(new XElement("methodResponse", new XElement("params", new XElement("param", new XElement("value", reply)))).ToString());
            context.Response.ContentType = "text/xml";
            context.Response.OutputStream.Write(body);
            context.Response.Close();
        }
    }

    static XElement Member(string name, object value)
    {
        return new XElement("member", new XElement("name", name), new XElement("value", new XElement(value is int ? "int" : "string", value)));
    }

    // UseCircuitCode CODE is answered RegionHandshake REGION, LogoutRequest CODE is answered
    // LogoutReply and forgets the circuit; a code that was not handed out gets no answer.
    static void Simulators(UdpClient simulators)
    {
        while (true) {
            IPEndPoint from = null;
            string[] message = Encoding.UTF8.GetString(simulators.Receive(ref from)).Split(' ');
            int code;
            string region, answer = null;
            if (message.Length != 2 || !int.TryParse(message[1], out code)) continue;
            if (message[0] == "UseCircuitCode" && circuits.TryGetValue(code, out region)) answer = "RegionHandshake " + region;
            if (message[0] == "LogoutRequest" && circuits.TryRemove(code, out region)) answer = "LogoutReply";
            if (answer != null) simulators.Send(Encoding.UTF8.GetBytes(answer), from);
        }
    }
}
