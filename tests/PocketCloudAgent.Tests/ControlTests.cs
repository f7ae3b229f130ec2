/*
 * Drives the running service through its control port with XML commands. The tests check the
 * effects in the config file, the registry, the talk server's log and the presence lines a remote
 * client receives. All tests share one ServiceFixture through the "service" collection. Tests that
 * change login or settings therefore log in again or restore the setting before they finish.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;
using PocketCloudAgent;
using Xunit;

namespace PocketCloudAgent.Tests
{
    /// <summary>
    /// The app's control commands, through ServiceAppComm to the running service.
    /// </summary>
    [Collection("service")]
    public class ControlTests
    {
        /// <summary>
        /// The registry key under LocalMachine where the debug settings are read back.
        /// </summary>
        private const String Key = "Software\\Talnerel\\PocketCloud Windows Companion";
        private ServiceFixture service;

        public ControlTests(ServiceFixture fixture)
        {
            service = fixture;
        }

        [Fact]
        public void ServiceStateReportsLoginAndUser()
        {
            service.Login();
            // Command 4 returns the state XML inside Data; here it must show a logged-in user.
            Assert.Equal("<ServiceState><LoginState>1</LoginState><LoggedUser>u@x</LoggedUser></ServiceState>", service.State());
        }

        [Fact]
        public void LoginSavesUserAndEncryptedPasswordAndReportsFailures()
        {
            service.Login();
            Assert.Equal("u@x", Utility.GetValueFromConfigFile("Username"));
            String connString = Utility.GetValueFromConfigFile("ConnString");
            // The saved ConnString must not be the plain password, yet it must decrypt back to it.
            Assert.NotEqual("pw", connString);
            Assert.Equal("pw", Utility.Decrypt(connString));

            // An empty password is answered with result 1.
            Assert.Equal("1", ServiceFixture.Result(service.Command("<CommandId>1</CommandId><Username>u@x</Username><Password></Password>")));

            service.StopTalkServer();
            try
            {
                // With the talk server stopped, the login answer is 3. The finally block restarts
                // the server even if this assert fails, and the following Login restores the
                // shared state.
                Assert.Equal("3", ServiceFixture.Result(service.Command("<CommandId>1</CommandId><Username>u@x</Username><Password>pw</Password>")));
            }
            finally
            {
                service.StartTalkServer();
            }
            service.Login();
        }

        [Fact]
        public void LogsInByItselfAtStart()
        {
            // The fixture logs in at start from the saved Username and ConnString, so the talk
            // server's log holds that login and StartState shows it, before any test sends a
            // command.
            Assert.Contains("- LOGIN u@x pw agent", service.TalkLog);
            Assert.Contains("<LoginState>1</LoginState>", service.StartState);
        }

        [Fact]
        public void LogoutGoesOfflineAndClosesTheConnection()
        {
            service.Login();
            Assert.Equal("0", ServiceFixture.Result(service.Command("<CommandId>3</CommandId>")));
            // Logout announces offline presence carrying the VNC port, 5900 when no port is
            // configured, and then closes the connection.
            Assert.True(service.TalkServerSaw("u@x/agent PRESENCE offline, " + Utility.GetIntegerConfigValue("VncPort", 5900)));
            Assert.True(service.TalkServerSaw("u@x/agent closed"));
            Assert.Contains("<LoginState>0</LoginState>", service.State());
            service.Login();
        }

        [Fact]
        public void StartupTypeSetsAndRemovesTheRunValue()
        {
            // The lambda reads the Run key value afresh on each call, so each assert sees the
            // current registry.
            Func<Object> run = () => Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run").GetValue("PocketCloud Location");
            Assert.Equal("0", ServiceFixture.Result(service.Command("<CommandId>7</CommandId><StartupType>1</StartupType>")));
            Assert.Equal("1", Utility.GetValueFromConfigFile("StartupType"));
            Assert.NotNull(run());
            Assert.Equal("0", ServiceFixture.Result(service.Command("<CommandId>7</CommandId><StartupType>0</StartupType>")));
            Assert.Equal("0", Utility.GetValueFromConfigFile("StartupType"));
            Assert.Null(run());
        }

        [Fact]
        public void DebugLogIsWrittenOnlyWhenEnabled()
        {
            service.Command("<CommandId>11</CommandId><DebugEnable>1</DebugEnable>");
            // The fallback passed to the read is the opposite of the expected value, so a missing
            // value fails the assert.
            Assert.Equal(1, Utility.GetDWORDFromRegistry(Registry.LocalMachine, Key, "DebugEnable", 0));
            String log = Utility.GetStringFromRegistry(Registry.LocalMachine, Key, "DebugServiceFile", "");
            // A port change is used here only because it writes a known line to the debug log.
            service.Command("<CommandId>6</CommandId><PortNumber>5911</PortNumber>");
            Assert.Contains("SetVNC port- 5911", File.ReadAllText(log));

            service.Command("<CommandId>11</CommandId><DebugEnable>0</DebugEnable>");
            Assert.Equal(0, Utility.GetDWORDFromRegistry(Registry.LocalMachine, Key, "DebugEnable", 1));
            service.Command("<CommandId>6</CommandId><PortNumber>5912</PortNumber>");
            // Only the new 5912 line is checked; the 5911 line written while logging was enabled
            // stays in the file.
            Assert.DoesNotContain("SetVNC port- 5912", File.ReadAllText(log));
        }

        [Fact]
        public void FileBrowserSettingChangesPresence()
        {
            service.Login();
            // The remote logs in as the same user, so it receives the agent's presence lines.
            using (Remote remote = service.Remote())
            {
                service.Command("<CommandId>10</CommandId><EnableFileBrowser>1</EnableFileBrowser>");
                Assert.Equal("1", Utility.GetValueFromConfigFile("EnableFileBrowser"));
                // With the file browser enabled, text follows "online," directly; with it
                // disabled, a space follows and then the port.
                Assert.NotNull(remote.Expect(l => l.StartsWith("PRESENCE u@x/agent online,xacto ")));
                service.Command("<CommandId>10</CommandId><EnableFileBrowser>0</EnableFileBrowser>");
                Assert.NotNull(remote.Expect(l => l.StartsWith("PRESENCE u@x/agent online, ")));
            }
        }

        [Fact]
        public void VncPortIsSavedAndAnnounced()
        {
            service.Login();
            using (Remote remote = service.Remote())
            {
                service.Command("<CommandId>6</CommandId><PortNumber>5944</PortNumber>");
                Assert.Equal("5944", Utility.GetValueFromConfigFile("VncPort"));
                Assert.NotNull(remote.Expect(l => l == "PRESENCE u@x/agent online, 5944"));
            }
        }

        [Fact]
        public void NotificationsGoToTheNewPort()
        {
            service.Login();
            // Port 0 lets the system pick a free port; this listener takes the app's place in
            // receiving notifications.
            TcpListener app = new TcpListener(IPAddress.Loopback, 0);
            app.Start();
            try
            {
                int port = ((IPEndPoint)app.LocalEndpoint).Port;
                service.Command("<CommandId>8</CommandId><PortNumber>" + port + "</PortNumber>");
                Assert.Equal(port.ToString(), Utility.GetValueFromConfigFile("NotifyPort"));
                using (Remote remote = service.Remote())
                {
                    // When a remote opens a connection to the agent, the service notifies the
                    // configured port with a block naming the connection type.
                    remote.Send("OPEN " + Remote.PC + " 40 WYSEB key");
                    using (TcpClient notified = app.AcceptTcpClient())
                    {
                        byte[] block = new byte[1024];
                        int total = 0, read;
                        while (total < block.Length && (read = notified.GetStream().Read(block, total, block.Length - total)) > 0) total += read;
                        Assert.Contains("<CommandId>4097</CommandId><Result>0</Result><Data>WYSEB</Data>", Encoding.ASCII.GetString(block));
                    }
                }
            }
            finally
            {
                // Clearing the port stops later tests from notifying a listener that is about to
                // stop.
                service.Command("<CommandId>8</CommandId><PortNumber></PortNumber>");
                app.Stop();
            }
        }
    }
}
