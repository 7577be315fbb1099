using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using dalledex.DM_Commands;
using Xunit;

namespace Tests
{
    /// <summary>The tool shows the Device Manager and the cameras it reports.</summary>
    public class ToolDeviceTests
    {
        [Fact]
        public void ListsTheCamerasThatTheDeviceManagerReports()
        {
            Camera.Plug("SN-F");
            using (var tool = new Tool())
            {
                Wait.Until(() => tool.Text("lblDMStatus") == "Disconnected");
                using (var dm = new DeviceManagerProcess("4406 --heartbeat 2"))
                using (new RunningService(4406, 4406))
                {
                    Wait.Until(() => tool.Text("lblDMStatus") == "Connected (4406)");
                    Wait.Until(() => tool.Devices.SequenceEqual(new[] { "BMT-20 s/n: SN-F" }));
                    Assert.Equal("", tool.Error("lblConnectedDevices"));

                    dm.Expect("APP#", "<Ping");
                    DateTime ping = DateTime.Now;
                    dm.Expect("APP#", "<Ping");
                    Assert.InRange((DateTime.Now - ping).TotalSeconds, 1.0, 1.8);

                    Camera.Unplug();
                    Wait.Until(() => tool.Devices.Length == 0);
                    Assert.Equal("Exactly one device should be connected", tool.Error("lblConnectedDevices"));
                    Camera.Plug("SN-G");
                    Wait.Until(() => tool.Devices.SequenceEqual(new[] { "BMT-20 s/n: SN-G" }));
                }
            }
        }

        [Fact]
        public void ReconnectsWhenTheDeviceManagerStopsAnswering()
        {
            var listener = new TcpListener(IPAddress.Loopback, 4407);
            listener.Start();
            try
            {
                using (var tool = new Tool())
                using (var dm = new FragmentClient(Wait.Accept(listener)))
                {
                    XElement connect = dm.Next("Connect");
                    Assert.NotNull(connect.Element("Connect").Element("APP"));
                    Answer(dm, connect);
                    Wait.Until(() => tool.Text("lblDMStatus") == "Connected (4407)");
                    for (int i = 0; i < 6; i++)
                        dm.Next("Ping", 3);
                    // The new connection forgets the unanswered pings and stays while pings are answered.
                    using (var again = new FragmentClient(Wait.Accept(listener)))
                    {
                        Answer(again, again.Next("Connect"));
                        for (int i = 0; i < 3; i++)
                            Answer(again, again.Next("Ping", 3));
                    }
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        static void Answer(FragmentClient dm, XElement request)
        {
            dm.Send(new DeviceManagerEventResponse
            {
                requestId = Guid.Parse((string)request.Attribute("requestId")),
                Return = new Return("Success", null),
                ConnectResponse = request.Element("Connect") == null ? null :
                    new ConnectResponse { dmVersion = "1.1.0.0", heartBeat = 1 }
            });
        }

        [Fact]
        public void SaysWhenTheDeviceManagerIsUnsupported()
        {
            using (new DeviceManagerProcess("4408 --version 1.0.0.0"))
            using (var tool = new Tool())
                Wait.Until(() => tool.Devices.Contains("Unsupported version of DM"));
        }

        [Fact]
        public void ScansThePortRangeInTheBoxes()
        {
            using (new DeviceManagerProcess("4421"))
            using (var tool = new Tool())
            {
                Wait.Until(() => tool.Text("lblDMStatus") == "Disconnected");
                Assert.False(tool.Enter("tbLastPort", "4422"));
                Assert.False(tool.Enter("tbFirstPort", "4420"));
                Wait.Until(() => tool.Text("lblDMStatus") == "Connected (4421)");
            }
        }
    }
}
