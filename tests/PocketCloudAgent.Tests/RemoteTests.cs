/*
 * Exercises the agent's remote-facing paths end to end: folder listings and icons over the
 * messaging channel, length-prefixed JSON frames over numbered OPEN/DATA/CLOSE tunnel connections,
 * video segments fetched as HTTP through a tunnel, a tunnelled remote-desktop socket, and an
 * app-side virtual channel that takes over icon lookups. All tests share one ServiceFixture
 * through the "service" collection. Each test opens its own Remote: Send writes text control
 * lines, Data and SendFrame push bytes onto a connection number, and Request, ReadFrame, Read and
 * Expect wait for the replies.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using LitJson;
using PocketCloudAgent;
using Xunit;

namespace PocketCloudAgent.Tests
{
    /// <summary>
    /// What remote clients ask of the service, through the talk-server stand-in.
    /// </summary>
    [Collection("service")]
    public class RemoteTests
    {
        private ServiceFixture service;

        public RemoteTests(ServiceFixture fixture)
        {
            service = fixture;
            // xUnit creates a new instance for every test, so Login runs before each one against
            // the same shared fixture.
            service.Login();
        }

        private String ListRequest(String path)
        {
            // The same JSON text is sent either as a messaging-channel request or, with a length
            // prefix, as a tunnel frame.
            return new JsonData { ["command"] = "list", ["path"] = path }.ToJson();
        }

        [Fact]
        public void SharedFoldersAreListedAndNothingElse()
        {
            // The config file must hold exactly the two shared folder paths joined by a semicolon,
            // and these bound what the listings below may reach.
            Assert.Equal(service.Folder("dirA") + ";" + service.Folder("dirB"),
                File.ReadAllText(Path.Combine(Utility.GetApplicationPath(), "FolderConfig.txt")));
            using (Remote remote = service.Remote())
            {
                // An empty path lists the shared roots themselves; result 0 marks success, and the
                // names come back in dirA, dirB order.
                JsonData root = remote.Request(ListRequest(""));
                Assert.Equal(0, (int)root["result"]);
                Assert.Equal(new[] { "dirA", "dirB" }, Enumerable.Range(0, root["entries"].Count).Select(i => (String)root["entries"][i]["name"]));
                // Result 1 marks refusal. The parent of the shares is outside them, and so is
                // dirA's path plus "2", whose path only starts with dirA's, so access has to
                // compare whole path parts rather than string prefixes.
                Assert.Equal(1, (int)remote.Request(ListRequest(service.Shared))["result"]);
                Assert.Equal(1, (int)remote.Request(ListRequest(service.Folder("dirA") + "2"))["result"]);
            }
        }

        [Fact]
        public void RequestOverXmppIsAnsweredWithIcons()
        {
            using (Remote remote = service.Remote())
            {
                JsonData answer = remote.Request(ListRequest(service.Folder("dirA")));
                JsonData entry = answer["entries"][0];
                Assert.Equal("a.txt", (String)entry["name"]);
                // a.txt holds four bytes, and its icon index must equal the one the service's own
                // icon helper gives that file.
                Assert.Equal(4, (int)entry["size"]);
                Assert.Equal(PocketCloudService.iconHelper.GetFileIconIndex(service.Folder("dirA/a.txt")), (int)entry["icon"]);
            }
        }

        [Fact]
        public void OtherUsersAreRefused()
        {
            using (Remote stranger = new Remote(service.TalkPort, "eve@x"))
            {
                // A sender other than the logged-in user gets no reply within two seconds, so
                // Request returns null, and a tunnel OPEN from it is answered with CLOSE for the
                // same connection number.
                Assert.Null(stranger.Request(ListRequest(""), 2000));
                stranger.Send("OPEN " + Remote.PC + " 41 WYSEB key");
                Assert.Equal("CLOSE 41", stranger.Expect(l => l.StartsWith("CLOSE")));
            }
        }

        [Fact]
        public void FileBrowserChannelAnswersListAndIconInSplitFrames()
        {
            using (Remote remote = service.Remote())
            {
                remote.Send("OPEN " + Remote.PC + " 42 WYSEB key");
                byte[] body = Encoding.UTF8.GetBytes(ListRequest(service.Folder("dirA")));
                // Frame layout is a 4-byte length in machine byte order followed by the UTF-8
                // body; the two Data calls split the frame inside the length prefix, so the
                // receiver has to buffer a partial header.
                byte[] frame = BitConverter.GetBytes(body.Length).Concat(body).ToArray();
                remote.Data(42, frame.Take(2).ToArray());
                remote.Data(42, frame.Skip(2).ToArray());
                // The icon index from the listing is fed back to fetch that icon's image.
                int icon = (int)remote.ReadFrame(42)["entries"][0]["icon"];

                remote.SendFrame(42, new JsonData { ["command"] = "icon", ["index"] = icon, ["width"] = 24, ["height"] = 24 }.ToJson());
                // The icon answer carries base64 image data whose first four bytes must begin the
                // PNG signature.
                byte[] png = Convert.FromBase64String((String)remote.ReadFrame(42)["data"]);
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
                remote.Send("CLOSE 42");
            }
        }

        [Fact]
        public void VideoSegmentsAreMadeAndServedThroughTheTunnel()
        {
            String clip = service.Folder("dirB/clip.mp4");
            // The 20-second 160x120 test clip with a tone is generated only when absent, so later
            // runs reuse it.
            if (!File.Exists(clip))
            {
                Process.Start(new ProcessStartInfo("ffmpeg", "-v error -f lavfi -i testsrc=size=160x120:rate=10 -f lavfi -i sine -t 20 -shortest \"" + clip + "\"")
                    { UseShellExecute = false }).WaitForExit();
            }
            using (Remote remote = service.Remote())
            {
                remote.Send("OPEN " + Remote.PC + " 43 WYSEB key");
                // A text file is not a video, so result is 1; the real clip then yields a URL
                // ending in the first segment name.
                remote.SendFrame(43, new JsonData { ["command"] = "video", ["path"] = service.Folder("dirA/a.txt") }.ToJson());
                Assert.Equal(1, (int)remote.ReadFrame(43)["result"]);
                remote.SendFrame(43, new JsonData { ["command"] = "video", ["path"] = clip }.ToJson());
                String url = (String)remote.ReadFrame(43)["url"];
                Assert.EndsWith("/file00.mp4", url);

                // Connection 44 is a second tunnel, of type VIDBST, carrying raw HTTP to the
                // service's web server.
                remote.Send("OPEN " + Remote.PC + " 44 VIDBST -");
                String web = Utility.GetWebServerRootPath(CommandInfo.AppType.APPTYPE_SERVICE);
                // A segment under another stream directory is refused.
                Assert.StartsWith("HTTP/1.1 404", Get(remote, 44, "/otherstream/file01.mp4")[0]);
                // The URL starts with '/', so element 1 is the stream directory; file01 is absent
                // before it is requested, and the 200 below shows it is made when first asked for.
                Assert.False(File.Exists(Path.Combine(web, url.Split('/')[1], "file01.mp4")));
                String[] response = Get(remote, 44, url.Replace("file00", "file01"));
                Assert.StartsWith("HTTP/1.1 200", response[0]);
                // The body must contain an ftyp box, the header of an MP4 container.
                Assert.Contains("ftyp", response[1]);
                Assert.StartsWith("HTTP/1.1 404", Get(remote, 44, url.Replace("file00", "missing"))[0]);
                // A video request over the messaging channel also gives a URL served through the
                // tunnel.
                String xmppUrl = (String)remote.Request(new JsonData { ["command"] = "video", ["path"] = clip }.ToJson())["url"];
                Assert.StartsWith("HTTP/1.1 200", Get(remote, 44, xmppUrl)[0]);
                remote.Send("CLOSE 44");
                remote.Send("CLOSE 43");
            }
        }

        /// <summary>
        /// Sends one GET over a tunnel connection and returns the header block and the body. The
        /// header is read one byte at a time until the blank line so no body byte is taken early,
        /// then exactly Content-Length bytes are read; each byte is cast to char, which fits ASCII
        /// headers, and a response without Content-Length makes First throw.
        /// </summary>
        private String[] Get(Remote remote, int conn, String path)
        {
            remote.Data(conn, Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n"));
            String head = "";
            while (!head.EndsWith("\r\n\r\n"))
            {
                head += (char)remote.Read(conn, 1)[0];
            }
            String length = head.Split('\n').First(l => l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)).Split(':')[1];
            return new[] { head, Encoding.ASCII.GetString(remote.Read(conn, Int32.Parse(length.Trim()))) };
        }

        [Fact]
        public void RemoteDesktopBytesFlowBothWaysAndLocalCloseEndsIt()
        {
            // Port 0 lets the OS pick a free loopback port, which command 6 passes to the service
            // as its desktop target.
            TcpListener vnc = new TcpListener(IPAddress.Loopback, 0);
            vnc.Start();
            try
            {
                service.Command("<CommandId>6</CommandId><PortNumber>" + ((IPEndPoint)vnc.LocalEndpoint).Port + "</PortNumber>");
                using (Remote remote = service.Remote())
                {
                    // Opening a VNC tunnel makes the service connect to that port, which
                    // AcceptTcpClient waits for.
                    remote.Send("OPEN " + Remote.PC + " 45 VNC -");
                    TcpClient local = vnc.AcceptTcpClient();
                    remote.Data(45, Encoding.ASCII.GetBytes("hello"));
                    byte[] data = new byte[5];
                    int total = 0;
                    while (total < 5) total += local.GetStream().Read(data, total, 5 - total);
                    Assert.Equal("hello", Encoding.ASCII.GetString(data));
                    local.GetStream().Write(Encoding.ASCII.GetBytes("world"), 0, 5);
                    Assert.Equal("world", Encoding.ASCII.GetString(remote.Read(45, 5)));
                    // Closing the local socket must make the service send CLOSE 45 to the remote.
                    local.Close();
                    Assert.Equal("CLOSE 45", remote.Expect(l => l.StartsWith("CLOSE")));
                }
            }
            finally
            {
                vnc.Stop();
            }
        }

        [Fact]
        public void AppVirtualChannelAnswersUntilItIsDestroyed()
        {
            String file = service.Folder("dirA/a.txt");
            IconHelper appIcons = new IconHelper(16, 16);
            WysebAccessList accessList = PocketCloudService.accessList;
            // Command 5 answers with a port; an app-side handler with its own 16x16 icon helper
            // connects there, and 0 means it connected.
            int port = Int32.Parse(ServiceFixture.Result(service.Command("<CommandId>5</CommandId>")));
            ServiceVirtualChannelHandler app = new ServiceVirtualChannelHandler(ref appIcons, ref accessList, "", 0);
            Assert.Equal(0, app.InitializeConnection(port));
            using (Remote remote = service.Remote())
            {
                Func<int> icon = () =>
                {
                    // Each probe lists dirA with a three-second wait; a missing answer yields 0
                    // instead of throwing.
                    JsonData answer = remote.Request(ListRequest(service.Folder("dirA")), 3000);
                    return answer == null ? 0 : (int)answer["entries"][0]["icon"];
                };
                int appIcon = appIcons.GetFileIconIndex(file), serviceIcon = PocketCloudService.iconHelper.GetFileIconIndex(file);
                // The two helpers must give different indexes for the file, or the test could not
                // tell which side answered.
                Assert.NotEqual(serviceIcon, appIcon);
                // While the app channel is up, listings carry the app's icon index; after
                // DestroyConnection they return to the service's.
                Assert.Equal(appIcon, ServiceFixture.WaitFor(() => icon() == appIcon ? appIcon : 0, 15000));
                app.DestroyConnection();
                Assert.Equal(serviceIcon, ServiceFixture.WaitFor(() => icon() == serviceIcon ? serviceIcon : 0, 15000));
            }
        }

        [Fact]
        public void AppVirtualChannelEndsWhenTheServiceSideCloses()
        {
            IconHelper appIcons = new IconHelper(16, 16);
            WysebAccessList accessList = PocketCloudService.accessList;
            ServiceVirtualChannelHandler unconnected = new ServiceVirtualChannelHandler(ref appIcons, ref accessList, "", 0);
            // With nothing listening, InitializeConnection returns -1, and destroying a
            // never-connected handler still returns 0.
            Assert.Equal(-1, unconnected.InitializeConnection(ServiceFixture.FreePort()));
            Assert.Equal(0, unconnected.DestroyConnection());

            // Two ways the service side can close: with no bytes sent, and after a length of 100
            // followed by only 10 bytes; in both, the receive thread must end.
            foreach (byte[] sent in new[] { new byte[0], BitConverter.GetBytes(100).Concat(new byte[10]).ToArray() })
            {
                TcpListener serviceSide = new TcpListener(IPAddress.Loopback, 0);
                serviceSide.Start();
                ServiceVirtualChannelHandler app = new ServiceVirtualChannelHandler(ref appIcons, ref accessList, "", 0);
                Assert.Equal(0, app.InitializeConnection(((IPEndPoint)serviceSide.LocalEndpoint).Port));
                using (TcpClient accepted = serviceSide.AcceptTcpClient())
                {
                    accepted.GetStream().Write(sent, 0, sent.Length);
                }
                serviceSide.Stop();
                // The private recvthread field is read by reflection because no public member
                // exposes the receive thread.
                Thread receiver = (Thread)typeof(ServiceVirtualChannelHandler).GetField("recvthread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
                try
                {
                    // Join is true only if the thread ended within five seconds; DestroyConnection
                    // runs either way so no handler stays connected.
                    Assert.True(receiver.Join(5000));
                }
                finally
                {
                    app.DestroyConnection();
                }
            }
        }
    }
}
