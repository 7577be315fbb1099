using System;
using System.Xml.Linq;
using dalledex;
using dalledex.DM_Commands;
using Xunit;

namespace Tests
{
    public class CaptureTests
    {
        /// <summary>
        /// One eye's image: 640*480 = 307200 bytes.
        /// </summary>
        const int Eye = 640 * 480;

        /// <summary>
        /// Also checks that the response echoes the request's requestId.
        /// </summary>
        static XElement Command(FragmentClient client, DeviceCommandRequest request, string expected)
        {
            client.Send(request);
            XElement response = client.Next("DeviceCommandResponse");
            Assert.Equal(request.requestId.ToString(), (string)response.Attribute("requestId"));
            Assert.Equal(expected, (string)response.Element("Return").Attribute("value"));
            return response;
        }

        static DeviceCommandRequest Start(string position, params string[] missing)
        {
            return new DeviceCommandRequest
            {
                StartCapture = new StartCapture
                {
                    biometricPosition = position,
                    MissingBiometrics = new MissingBiometrics
                    {
                        MissingBiometric = Array.ConvertAll(missing, m => new MissingBiometric { biometricPosition = m })
                    }
                }
            };
        }

        /// <summary>
        /// The sample id is the URI's last path segment, fetched back on CapturePort.
        /// </summary>
        static object[] Sample(XElement captureComplete)
        {
            string uri = (string)captureComplete.Element("CaptureComplete").Attribute("sampleURI");
            Assert.StartsWith("tcp://localhost:" + RunningService.CapturePort + "/", uri);
            string id = uri.Substring(uri.LastIndexOf('/') + 1);
            object[] answer = Streams.Request(RunningService.CapturePort, new object[] { Constants.Request, Constants.GetSample, id });
            Assert.Equal(new object[] { Constants.Response, Constants.GetSample, id, Constants.Success }, new[] { answer[0], answer[1], answer[2], answer[3] });
            return answer;
        }

        [Fact]
        public void CapturesWithEventsFramesAndSamples()
        {
            Camera.Plug("SN-D");
            using (new RunningService())
            using (var client = new FragmentClient(RunningService.DevicePort))
            {
                Command(client, new DeviceCommandRequest { Subscribe = new Subscribe(new[] { "Detection", "UserFeedback" }) }, "Success");
                // Retried until the service has opened the camera. Before that, StartCapture fails
                // with "No device is connected".
                XElement started = Wait.For(() =>
                {
                    client.Send(Start("BothIris"));
                    XElement r = client.Next("DeviceCommandResponse");
                    return (string)r.Element("Return").Attribute("value") == "Success" ? r : null;
                });
                // Expects VideoPort 5412, not the 4412 default, so it must match the port the
                // running service is given.
                Assert.Equal("tcp://localhost:5412", (string)started.Element("Video").Attribute("videoURI"));
                // The StartCapture response always reports no detection.
                Assert.Equal("false", (string)started.Element("State").Attribute("detection"));
                // The first frames report no eyes but carry feedback, so UserFeedback comes before
                // Detection.
                XElement feedback = client.Next("UserFeedback").Element("UserFeedback").Element("Message");
                Assert.Equal("BothIris", (string)feedback.Attribute("biometricPosition"));
                Assert.NotEmpty((string)feedback.Attribute("description"));
                Assert.Equal("true", (string)client.Next("Detection").Element("Detection").Attribute("detected"));

                object[] frame = Streams.Request(RunningService.VideoPort, new object[] { Constants.Request, Constants.GetFrame, Guid.NewGuid().ToString() });
                Assert.Equal(Constants.Success, frame[3]);
                Assert.Equal(2 * Eye, ((byte[])frame[4]).Length);

                // Both eyes: 614400 bytes.
                Assert.Equal(2 * Eye, ((byte[])Sample(client.Next("CaptureComplete"))[4]).Length);

                Command(client, Start("BothIris", "LeftIris"), "Success");
                Assert.Equal(Eye, ((byte[])Sample(client.Next("CaptureComplete"))[4]).Length);

                // Forced at the next frame: complete before any detection.
                Command(client, Start("RightIris"), "Success");
                Command(client, new DeviceCommandRequest { ForceCapture = new ForceCapture() }, "Success");
                // Skips any feedback events in between.
                XElement first = Wait.For(() =>
                {
                    XElement m = client.Next("DeviceEventRequest");
                    return m.Element("Detection") != null || m.Element("CaptureComplete") != null ? m : null;
                });
                Assert.NotNull(first.Element("CaptureComplete"));

                Command(client, new DeviceCommandRequest { StopCapture = new StopCapture() }, "Success");
            }
        }

        [Fact]
        public void FailsWithAReasonAndStaysUsable()
        {
            Camera.Unplug();
            using (new RunningService())
            using (var client = new FragmentClient(RunningService.DevicePort))
            {
                XElement noCamera = Command(client, Start("BothIris"), "Failure");
                Assert.NotEmpty((string)noCamera.Element("Return").Attribute("failureReason"));
                // An unknown category name fails the whole Subscribe.
                Command(client, new DeviceCommandRequest { Subscribe = new Subscribe(new[] { "Nothing" }) }, "Failure");

                Camera.Plug("SN-E");
                // Once the camera is open, a position less every eye still fails.
                Wait.Until(() =>
                {
                    // LeftIris less LeftIris leaves None. The "No device" failure lacks this text,
                    // so the loop waits until the camera is open.
                    client.Send(Start("LeftIris", "LeftIris"));
                    XElement r = client.Next("DeviceCommandResponse").Element("Return");
                    return ((string)r.Attribute("failureReason")).Contains("No biometric position");
                });

                string unknown = Guid.NewGuid().ToString();
                object[] answer = Streams.Request(RunningService.CapturePort, new object[] { Constants.Request, Constants.GetSample, unknown });
                Assert.Equal(Constants.Failure, answer[3]);
                // A one-element message still gets a Failure answer rather than a closed
                // connection.
                Assert.Equal(Constants.Failure, Streams.Request(RunningService.VideoPort, new object[] { "GetFrame" })[3]);
            }
        }
    }
}
