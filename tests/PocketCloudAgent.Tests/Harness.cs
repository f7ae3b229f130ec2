/*
 * Runs the service in the test process against the Python talk server in stubs/talkserver.py on a
 * free loopback port. It gives tests helpers to send control commands, to wait for conditions and
 * to act as a remote client. ServiceFixture's constructor order matters: it deletes the config,
 * creates the shared folders and starts the talk server. It then writes config pointing at that
 * server, starts the service, waits for the control port and a logged-in state, and finally shares
 * dirA and dirB. Remote reads the talk server's line protocol on a background thread into a queue,
 * from which Expect takes lines.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using LitJson;
using PocketCloudAgent;
using Xunit;

namespace PocketCloudAgent.Tests
{
    /// <summary>
    /// The service as the program runs it, in this process, with the talk-server stand-in as its
    /// network. It logs in by itself at start from the saved Username and ConnString.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// FindRoot walks up from the test binaries' folder until it finds stubs/talkserver.py.
        /// </summary>
        public static readonly String Root = FindRoot();
        public readonly String Shared = Path.Combine(Path.GetTempPath(), "pcloud-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The port is released again before the talk server binds it.
        /// </summary>
        public readonly int TalkPort = FreePort();
        public readonly ConcurrentQueue<String> TalkLog = new ConcurrentQueue<String>();
        public readonly int ControlPort;
        public readonly String StartState;
        private Process talkServer;
        private PocketCloudService service = new PocketCloudService();

        public ServiceFixture()
        {
            // Deleting the saved config makes each run start with no earlier settings.
            File.Delete(Path.Combine(Utility.GetApplicationPath(), "PocketCloudConfig.xml"));
            Directory.CreateDirectory(Path.Combine(Shared, "dirA"));
            Directory.CreateDirectory(Path.Combine(Shared, "dirB"));
            File.WriteAllText(Path.Combine(Shared, "dirA", "a.txt"), "text");
            StartTalkServer();
            Utility.SetValueToConfigurationFile("TalkServer", "127.0.0.1");
            Utility.SetValueToConfigurationFile("TalkPort", TalkPort.ToString());
            Utility.SetValueToConfigurationFile("Username", "u@x");
            Utility.SetValueToConfigurationFile("ConnString", Utility.Encrypt("pw"));
            service.StartPocketCloudService();
            // The service writes ControlPort once it listens; until then the fallback 0 tells
            // WaitFor to keep polling.
            ControlPort = WaitFor(() => Utility.GetIntegerConfigValue("ControlPort", 0));
            // The probe returns null until LoginState is 1, so StartState holds the first state
            // seen after the automatic login.
            StartState = WaitFor(() => { String s = State(); return s.Contains("<LoginState>1") ? s : null; });
            Command("<CommandId>9</CommandId><folderconfig>" + Folder("dirA") + ";" + Folder("dirB") + "</folderconfig>");
        }

        public String Folder(String name)
        {
            return Path.Combine(Shared, name);
        }

        public void StartTalkServer()
        {
            // Python's -u turns off output buffering, so each line the server prints reaches
            // TalkLog at once.
            talkServer = Process.Start(new ProcessStartInfo("python3", "-u " + Path.Combine(Root, "stubs", "talkserver.py") + " " + TalkPort)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            talkServer.OutputDataReceived += (sender, e) => { if (e.Data != null) TalkLog.Enqueue(e.Data); };
            talkServer.BeginOutputReadLine();
            // The wait ends once the port accepts connections, or after WaitFor's default 30
            // seconds.
            WaitFor(() => Utility.TestPortIsListening(TalkPort) ? "up" : null);
        }

        public void StopTalkServer()
        {
            talkServer.Kill();
            talkServer.WaitForExit();
        }

        public bool TalkServerSaw(String line)
        {
            // TalkLog is never cleared, so a line logged at any time since the fixture started
            // counts; the wait is limited to 10 seconds.
            return WaitFor(() => TalkLog.Contains(line) ? "seen" : null, 10000) != null;
        }

        public XmlDocument Command(String body)
        {
            return Command(ControlPort, body);
        }

        public static XmlDocument Command(int port, String body)
        {
            ServiceAppComm comm = new ServiceAppComm();
            // Each command uses a fresh connection, which must connect with a result of 0.
            Assert.Equal(0, comm.Connect(port, 60000));
            byte[] request = Encoding.ASCII.GetBytes("<Root>" + body + "</Root>");
            comm.WriteData(request, request.Length);
            byte[] answer = new byte[1024];
            int total = 0, read;
            // Reading stops at 1024 bytes or when ReadData returns 0 or less, so longer answers
            // are cut off.
            while (total < answer.Length && (read = comm.ReadData(ref answer, total, answer.Length - total, 60000)) > 0)
            {
                total += read;
            }
            comm.StopComm();
            XmlDocument document = new XmlDocument();
            // Trailing NUL padding is removed before the XML is parsed.
            document.LoadXml(Encoding.ASCII.GetString(answer, 0, total).TrimEnd('\0'));
            return document;
        }

        public static String Result(XmlDocument answer)
        {
            return answer.SelectSingleNode("/Root/Result").InnerText;
        }

        public String State()
        {
            return Command("<CommandId>4</CommandId>").SelectSingleNode("/Root/Data").InnerText;
        }

        public void Login()
        {
            Assert.Equal("0", Result(Command("<CommandId>1</CommandId><Username>u@x</Username><Password>pw</Password>")));
        }

        public Remote Remote()
        {
            return new Remote(TalkPort, "u@x");
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// WaitFor polls every 100 ms until the probe returns a non-default value (not null, not 0)
        /// or time runs out. It returns the last value, which may still be the default; for
        /// example, an int probe that stays 0 for 30 s returns 0.
        /// </summary>
        public static T WaitFor<T>(Func<T> probe, int milliseconds = 30000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            T value = probe();
            while (EqualityComparer<T>.Default.Equals(value, default(T)) && watch.ElapsedMilliseconds < milliseconds)
            {
                Thread.Sleep(100);
                value = probe();
            }
            return value;
        }

        private static String FindRoot()
        {
            String dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "talkserver.py")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return dir;
        }

        public void Dispose()
        {
            service.StopPocketCloudService();
            StopTalkServer();
            Directory.Delete(Shared, true);
        }
    }

    /// <summary>
    /// xunit creates one ServiceFixture for every class in the "service" collection and disposes it
    /// after the last test in the collection.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }

    /// <summary>
    /// A remote (phone) client: a TCP connection to the talk-server stand-in, logged in as the
    /// service's user.
    /// </summary>
    public class Remote : IDisposable
    {
        /// <summary>
        /// The agent's full address, used as the peer in MSG lines.
        /// </summary>
        public const String PC = "u@x/agent";
        private TcpClient client;
        private BlockingCollection<String> lines = new BlockingCollection<String>();
        /// <summary>
        /// Holds bytes received per connection id that Read has not yet consumed.
        /// </summary>
        private Dictionary<int, List<byte>> received = new Dictionary<int, List<byte>>();

        public Remote(int port, String user)
        {
            client = new TcpClient("127.0.0.1", port);
            StreamReader reader = new StreamReader(client.GetStream());
            // A background thread does not keep the test process alive; it stops at disconnect or
            // on a read error.
            new Thread(() =>
            {
                try
                {
                    String line;
                    while ((line = reader.ReadLine()) != null) lines.Add(line);
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            Send("LOGIN " + user + " pw phone");
            // The constructor returns only after the talk server answers the login with "LOGIN 0".
            Assert.Equal("LOGIN 0", Expect(l => l.StartsWith("LOGIN")));
        }

        public void Send(String line)
        {
            byte[] data = Encoding.ASCII.GetBytes(line + "\n");
            client.GetStream().Write(data, 0, data.Length);
        }

        public String Expect(Func<String, bool> match, int milliseconds = 30000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            String line;
            // The remaining time is recomputed on each pass. Lines that don't match are discarded,
            // not put back.
            while (lines.TryTake(out line, Math.Max(0, milliseconds - (int)watch.ElapsedMilliseconds)))
            {
                if (match(line)) return line;
            }
            return null;
        }

        /// <summary>
        /// A request over XMPP messages; null when no answer came in time.
        /// </summary>
        public JsonData Request(String json, int milliseconds = 30000)
        {
            Send("MSG " + PC + " " + Convert.ToBase64String(Encoding.UTF8.GetBytes(json)));
            String line = Expect(l => l.StartsWith("MSG " + PC + " "), milliseconds);
            // An answer line has the form "MSG <sender> <base64>", so the third field holds the
            // JSON.
            return line == null ? null : JsonMapper.ToObject(Encoding.UTF8.GetString(Convert.FromBase64String(line.Split(' ')[2])));
        }

        public void Data(int conn, byte[] data)
        {
            Send("DATA " + conn + " " + Convert.ToBase64String(data));
        }

        public void SendFrame(int conn, String json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            // This uses the same framing as WysebStreamChannel: a 4-byte machine-order length,
            // then the body.
            Data(conn, BitConverter.GetBytes(body.Length).Concat(body).ToArray());
        }

        public byte[] Read(int conn, int count)
        {
            if (!received.ContainsKey(conn)) received[conn] = new List<byte>();
            List<byte> buffer = received[conn];
            // DATA lines for this connection are collected until count bytes are buffered, and the
            // surplus stays for the next call. For example, Read(conn, 4) after a 20-byte line
            // leaves 16 bytes buffered. DATA lines for other connections that Expect passes over
            // are dropped.
            while (buffer.Count < count)
            {
                String line = Expect(l => l.StartsWith("DATA " + conn + " "));
                Assert.NotNull(line);
                buffer.AddRange(Convert.FromBase64String(line.Split(' ')[2]));
            }
            byte[] data = buffer.Take(count).ToArray();
            buffer.RemoveRange(0, count);
            return data;
        }

        public JsonData ReadFrame(int conn)
        {
            int length = BitConverter.ToInt32(Read(conn, 4), 0);
            return JsonMapper.ToObject(Encoding.UTF8.GetString(Read(conn, length)));
        }

        public void Dispose()
        {
            client.Close();
        }
    }
}
