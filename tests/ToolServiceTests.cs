/*
 * Drives the settings tool's window against a real dalledex.exe service process, checking start
 * and stop, reinitialize, save, port validation and the close prompt. Each test gets a fresh
 * instance: the constructor kills any running service, and Dispose kills it again and restores
 * dalledex.exe.config from the text read when the instance was built. Whether the service is alive
 * is judged by ServicePid, and saved settings are read back from the config XML by SavedValues.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The tool controls the real service through the service control stand-in.</summary>
    public class ToolServiceTests : IDisposable
    {
        static readonly string folder = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string config = Path.Combine(folder, "dalledex.exe.config");
        /// <summary>
        /// Read per instance before the test runs, so Dispose can put back a config that a Save
        /// rewrote or that a test stripped of a setting.
        /// </summary>
        readonly string savedConfig = File.ReadAllText(config);

        /// <summary>The live mono-service process of dalledex.exe, or 0.</summary>
        static int ServicePid()
        {
            try
            {
                // A missing lock file or missing /proc entry raises an IOException, and unparsable
                // text a FormatException; both give 0.
                int pid = int.Parse(File.ReadAllText(Path.Combine(folder, "dalledex.lock")));
                // A stale lock whose pid is dead, or now belongs to another process, yields 0
                // because the command line must mention dalledex.exe.
                return File.ReadAllText("/proc/" + pid + "/cmdline").Contains("dalledex.exe") ? pid : 0;
            }
            catch (Exception ex) when (ex is IOException || ex is FormatException)
            {
                return 0;
            }
        }

        public ToolServiceTests()
        {
            Camera.Unplug();
            StopService();
        }

        static void StopService()
        {
            int pid = ServicePid();
            if (pid != 0)
                Process.Start("kill", pid.ToString()).WaitForExit();
            Wait.Until(() => ServicePid() == 0);
        }

        public void Dispose()
        {
            StopService();
            File.WriteAllText(config, savedConfig);
        }

        [Fact]
        public void StartsAndStopsTheService()
        {
            using (var tool = new Tool())
            {
                Wait.Until(() => tool.Text("lblVDMStatus") == "Stopped" && tool.Text("btStartStopVDM") == "Start");
                Assert.Equal("VDM service is Stopped", tool.Error("lblVDMStatus"));
                tool.Click("btStartStopVDM");
                // Starting may outlast the default wait, so a longer limit is passed.
                Wait.Until(() => tool.Text("lblVDMStatus") == "Running" && tool.Text("btStartStopVDM") == "Stop", 30);
                Assert.NotEqual(0, ServicePid());
                Assert.Equal("", tool.Error("lblVDMStatus"));
                tool.Click("btStartStopVDM");
                Wait.Until(() => tool.Text("lblVDMStatus") == "Stopped", 30);
                Assert.Equal(0, ServicePid());
                // A clean stop removes the lock file, so ServicePid is 0 here because the file is
                // missing and not because its pid is stale.
                Assert.False(File.Exists(Path.Combine(folder, "dalledex.lock")));
            }
        }

        [Fact]
        public void ReinitializeRestartsTheService()
        {
            using (var tool = new Tool())
            {
                tool.Click("btReinitialize");
                Assert.Equal("Reinitialization successful", tool.Answer(DialogResult.OK));
                int first = ServicePid();
                Assert.NotEqual(0, first);
                tool.Click("btReinitialize");
                Assert.Equal("Reinitialization successful", tool.Answer(DialogResult.OK));
                // A second reinitialize must replace the process, giving a different pid.
                Assert.NotEqual(first, ServicePid());
            }
        }

        [Fact]
        public void SaveWritesTheSettingsAndRestartsTheService()
        {
            // The log folder is looked up beside the assembly that defines System.Object, not
            // beside the test binaries.
            string logDir = Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "log");
            // Port 4403 lies inside the 4402..4405 range saved below, so the restarted service is
            // expected to reach this device manager, which dm.Expect checks.
            using (var dm = new DeviceManagerProcess("4403"))
            using (var tool = new Tool())
            {
                // Enter returns true when the box shows a validation error, so false means the
                // value was accepted.
                Assert.False(tool.Enter("tbFirstPort", "4402"));
                Assert.False(tool.Enter("tbLastPort", "4405"));
                Tool.Run(() => tool.Control<CheckBox>("chkEnableLog").Checked = true);
                // Backdated a second so a log written in the same second as the click still passes
                // the LastWriteTime filter.
                DateTime saved = DateTime.Now.AddSeconds(-1);
                tool.Click("btSave");
                Assert.Equal("Settings are saved and VDM restarted", tool.Answer(DialogResult.OK));
                // With the log box checked, LogLevel is expected to be saved as 2.
                Assert.Equal(new[] { "4402", "4405", "2" }, SavedValues("FirstPort", "LastPort", "LogLevel"));
                dm.Expect("VDM#", "<Connect");
                // FirstOrDefault yields null until a fresh log mentioning DevicePort 4411 exists.
                string log = Wait.For(() => new DirectoryInfo(logDir).GetFiles("log-*.txt")
                    .Where(f => f.LastWriteTime >= saved).Select(f => File.ReadAllText(f.FullName))
                    .FirstOrDefault(t => t.Contains("DevicePort 4411")));
                Assert.Contains("starting, Device Manager ports 4402..4405", log);

                tool.Click("btRevertToDefaults");
                // Revert is expected to restore 4401..4410.
                Wait.Until(() => tool.Text("tbFirstPort") == "4401" && tool.Text("tbLastPort") == "4410");
                tool.Click("btSave");
                Assert.Equal("Settings are saved and VDM restarted", tool.Answer(DialogResult.OK));
                Assert.Equal(new[] { "4401", "4410" }, SavedValues("FirstPort", "LastPort"));
            }
        }

        static string[] SavedValues(params string[] names)
        {
            // ToDictionary throws on a repeated setting name, and the lookup below throws when a
            // requested name is absent.
            var values = XDocument.Load(config).Descendants("setting")
                .ToDictionary(e => (string)e.Attribute("name"), e => (string)e.Element("value"));
            return names.Select(n => values[n]).ToArray();
        }

        [Fact]
        public void SaveFailsWhenTheFileLacksASetting()
        {
            XDocument doc = XDocument.Load(config);
            // With LogLevel removed, Save must fail. Dispose restores the file.
            doc.Descendants("setting").First(e => (string)e.Attribute("name") == "LogLevel").Remove();
            doc.Save(config);
            using (var tool = new Tool())
            {
                tool.Click("btSave");
                Assert.Equal("Save failed", tool.Answer(DialogResult.OK));
            }
        }

        [Fact]
        public void StartGivesUpWhenTheServiceFailsToStart()
        {
            // Holding loopback port 4411 is meant to make the service fail to start.
            var devicePort = new TcpListener(IPAddress.Loopback, 4411);
            devicePort.Start();
            try
            {
                var tool = new Tool();
                Wait.Until(() => tool.Text("btStartStopVDM") == "Start");
                tool.Click("btStartStopVDM");
                // Reading the status on another task, bounded at 45000 ms, checks that the tool
                // stays responsive after the failed start.
                Assert.True(Task.Run(() => tool.Text("lblVDMStatus")).Wait(45000));
                Assert.Equal("Stopped", tool.Text("lblVDMStatus"));
                tool.Dispose();
            }
            finally
            {
                // Releasing the port lets later tests start the service.
                devicePort.Stop();
            }
        }

        [Fact]
        public void PortBoxesRejectBadValues()
        {
            using (var tool = new Tool())
            {
                Assert.True(tool.Enter("tbFirstPort", "abc"));
                Assert.Equal("Port number should be integer", tool.Error("tbFirstPort"));
                Assert.True(tool.Enter("tbFirstPort", "-1"));
                Assert.StartsWith("Port number should be positive integer", tool.Error("tbFirstPort"));
                Assert.True(tool.Enter("tbLastPort", "70000"));
                Assert.StartsWith("Port number should be smaller than 65536", tool.Error("tbLastPort"));
                // 65536 is the first value rejected as too large.
                Assert.True(tool.Enter("tbLastPort", "65536"));
                // The first port is accepted while the last box is still in error.
                Assert.False(tool.Enter("tbFirstPort", "4409"));
                Assert.True(tool.Enter("tbLastPort", "4408"));
                Assert.Equal("The last port number should not be smaller than the first", tool.Error("tbLastPort"));
                // A last port equal to the first is allowed: only smaller is rejected.
                Assert.False(tool.Enter("tbLastPort", "4409"));
                Assert.Equal("", tool.Error("tbLastPort"));
            }
        }

        [Fact]
        public void CloseAsksBeforeDiscardingChanges()
        {
            // Not wrapped in using, because the test expects the window to close itself.
            var tool = new Tool();
            Assert.False(tool.Enter("tbFirstPort", "4405"));
            tool.Click("btClose");
            Assert.Equal("Exit and discard changes?", tool.Answer(DialogResult.Cancel));
            // Gives a cancelled close time to take effect, if it wrongly would, before Open is
            // checked.
            Thread.Sleep(300);
            Assert.True(tool.Open);
            tool.Click("btClose");
            Assert.Equal("Exit and discard changes?", tool.Answer(DialogResult.OK));
            Wait.Until(() => !tool.Open);
        }
    }
}
