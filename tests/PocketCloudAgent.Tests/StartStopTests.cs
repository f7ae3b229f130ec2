/*
 * Runs the agent as its own process through the start script and checks its life cycle from
 * outside. The binaries are copied to a fresh temp folder with a config naming a loopback listener
 * as the notify port. The process must then send notification 4100, write a ControlPort, answer
 * control commands, open a web port in 27000–27039, accept a login and serve tunnel frames, and
 * after SIGTERM send 4101 and exit. Notification reads each XML notification; StatusLine reads a
 * web server's first response line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using PocketCloudAgent;
using Xunit;

namespace PocketCloudAgent.Tests
{
    [Collection("service")]
    public class StartStopTests
    {
        [Fact]
        public void StartScriptRunsTheServiceUnderMonoServiceUntilStopped()
        {
            String dir = Path.Combine(Path.GetTempPath(), "pcloud-start-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (String file in new[] { "PocketCloudAgent.exe", "PocketCloudAgent.exe.config", "LitJSON.dll", "libaether.so", "libwin32.so" })
            {
                File.Copy(Path.Combine(Utility.GetApplicationPath(), file), Path.Combine(dir, file));
            }
            TcpListener app = new TcpListener(IPAddress.Loopback, 0);
            app.Start();
            int notifyPort = ((IPEndPoint)app.LocalEndpoint).Port;
            File.WriteAllText(Path.Combine(dir, "PocketCloudConfig.xml"), "<ConfigClass><NotifyPort>" + notifyPort + "</NotifyPort></ConfigClass>");
            // Ports already listening before the start are noted so the new web server's port can
            // be picked out afterwards.
            int[] webPorts = Enumerable.Range(27000, 40).Where(Utility.TestPortIsListening).ToArray();

            Process script = Process.Start(new ProcessStartInfo("bash", Path.Combine(ServiceFixture.Root, "stubs", "start.sh") + " " + dir + "/PocketCloudAgent.exe")
                { UseShellExecute = false, RedirectStandardOutput = true });
            script.BeginOutputReadLine();
            try
            {
                Assert.Equal("4100", Notification(app));
                XmlDocument config = new XmlDocument();
                config.Load(Path.Combine(dir, "PocketCloudConfig.xml"));
                // The service writes the ControlPort it chose back into the config file, at 27840
                // or above.
                int controlPort = Int32.Parse(config.SelectSingleNode("/ConfigClass/ControlPort").InnerText);
                Assert.True(controlPort >= 27840);
                Assert.Equal("0", ServiceFixture.Result(ServiceFixture.Command(controlPort, "<CommandId>4</CommandId>")));

                String web = ServiceFixture.WaitFor(() => Enumerable.Range(27000, 40).Except(webPorts).Where(Utility.TestPortIsListening)
                    .Select(port => StatusLine(port)).FirstOrDefault());
                Assert.StartsWith("HTTP/1.1 404", web);

                Assert.Equal("0", ServiceFixture.Result(ServiceFixture.Command(controlPort, "<CommandId>1</CommandId><Username>u@x</Username><Password>pw</Password>")));
                using (Remote remote = new Remote(Int32.Parse(config.SelectSingleNode("/ConfigClass/TalkPort").InnerText), "u@x"))
                {
                    // The notify listener is closed while a tunnel request is served and reopened
                    // on the same port to catch the stop notification.
                    app.Stop();
                    remote.Send("OPEN " + Remote.PC + " 7 WYSEB key");
                    remote.SendFrame(7, "{\"command\":\"list\",\"path\":\"\"}");
                    Assert.Equal(0, (int)remote.ReadFrame(7)["result"]);
                    app = new TcpListener(IPAddress.Loopback, notifyPort);
                    app.Start();

                    Process.Start("kill", "-TERM " + script.Id).WaitForExit();
                    // Notifications other than 4101 are skipped until that one arrives.
                    Assert.Equal("4101", ServiceFixture.WaitFor(() => Notification(app) == "4101" ? "4101" : null));
                    Assert.True(script.WaitForExit(30000));
                }
            }
            finally
            {
                // If the script is still running, the mono-service host started from this folder
                // is killed so no process outlives the test.
                if (!script.HasExited) Process.Start("pkill", "-KILL -f \"mono-service.exe -l:" + dir + "\"").WaitForExit();
                app.Stop();
            }
        }

        private static String Notification(TcpListener app)
        {
            using (TcpClient client = app.AcceptTcpClient())
            {
                // Reads until the service closes the connection; trailing NUL characters are
                // trimmed before XML parsing.
                String text = new StreamReader(client.GetStream()).ReadToEnd();
                XmlDocument document = new XmlDocument();
                document.LoadXml(text.TrimEnd('\0'));
                return document.SelectSingleNode("/Root/CommandId").InnerText;
            }
        }

        private static String StatusLine(int port)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                byte[] request = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: 127.0.0.1\r\nConnection: close\r\n\r\n");
                client.GetStream().Write(request, 0, request.Length);
                return new StreamReader(client.GetStream()).ReadLine();
            }
        }
    }
}
