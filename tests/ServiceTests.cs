using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using dalledex.DM_Commands;
using Xunit;

namespace Tests
{
    public class ServiceTests
    {
        [Fact]
        public void AnnouncesTheCameraToTheDeviceManager()
        {
            Camera.Plug("SN-A");
            using (var dm = new DeviceManagerProcess("5402 --heartbeat 1"))
            {
                var stop = Stopwatch.StartNew();
                using (new RunningService())
                {
                    dm.Expect("VDM#1 -> DM", "<Connect", "vdmName=\"TelsaRo CALTANORTech Iris\"");
                    dm.Expect("VDM#1 -> DM", "<Arrival", "deviceURI=\"tcp://localhost:5411\"",
                        "deviceModel=\"BMT-20\"", "serialNumber=\"SN-A\"");
                    dm.Expect("VDM#1 -> DM", "<Ping");
                    Camera.Unplug();
                    dm.Expect("VDM#1 -> DM", "<Removal", "deviceURI=\"tcp://localhost:5411\"");
                    Camera.Plug("SN-B");
                    dm.Expect("VDM#1 -> DM", "<Arrival", "serialNumber=\"SN-B\"");
                    stop.Restart();
                }
                Assert.InRange(stop.Elapsed.TotalSeconds, 0, 3);
                dm.Expect("VDM#1 disconnected");
            }
        }

        [Fact]
        public void ScansAgainWhenTheDeviceManagerGoes()
        {
            Camera.Plug("SN-C");
            using (new RunningService())
            {
                using (var dm = new DeviceManagerProcess("5401"))
                    dm.Expect("VDM#1 -> DM", "<Arrival", "serialNumber=\"SN-C\"");
                using (var dm = new DeviceManagerProcess("5404"))
                {
                    dm.Expect("VDM#1 -> DM", "<Connect");
                    dm.Expect("VDM#1 -> DM", "<Arrival", "serialNumber=\"SN-C\"");
                }
            }
        }

        [Fact]
        public void AnswersDeviceManagerRequestsAndReconnects()
        {
            Camera.Unplug();
            var listener = new TcpListener(IPAddress.Loopback, 5403);
            listener.Start();
            try
            {
                using (new RunningService())
                {
                    using (var vdm = new FragmentClient(Wait.Accept(listener)))
                    {
                        XElement connect = vdm.Next("Connect");
                        Assert.Equal("1.0.0.0", (string)connect.Attribute("version"));
                        var request = new DeviceManagerEventRequest { Ping = new Ping() };
                        vdm.Send(request);
                        XElement response = vdm.Next("DeviceManagerEventResponse");
                        Assert.Equal(request.requestId.ToString(), (string)response.Attribute("requestId"));
                        Assert.Equal("Success", (string)response.Element("Return").Attribute("value"));
                    }
                    using (var again = new FragmentClient(Wait.Accept(listener)))
                        again.Next("Connect");
                }
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
