namespace dalledex
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Threading;
    using System.Xml;
    using dalledex.DM_Commands;

    /// <summary>
    /// Device commands on DevicePort, device events to the command clients, and the video and
    /// sample streams on VideoPort and CapturePort.
    /// </summary>
    public partial class DeviceManagerService
    {
        /// <summary>
        /// One per connection on DevicePort. WriteLock keeps this connection's command responses,
        /// written on its own thread, from interleaving with event fragments written by the device
        /// event thread.
        /// </summary>
        private class CommandClient
        {
            public TcpClient Client;
            public Stream Stream;
            public readonly object WriteLock = new object();
            /// <summary>
            /// A Subscribe replaces the whole set. An empty set still receives the None-category
            /// events, such as CaptureComplete.
            /// </summary>
            public HashSet<EventCategory> Categories = new HashSet<EventCategory>();
        }

        private readonly List<TcpListener> listeners = new List<TcpListener>();
        private readonly List<CommandClient> commandClients = new List<CommandClient>();
        private BiometricPosition capturePosition;
        private bool detected;
        private string lastFeedback;
        /// <summary>
        /// Always replaced by a new array and never changed in place, so stream threads read a
        /// whole frame without locking.
        /// </summary>
        private byte[] latestFrame;
        private byte[] selectedImages;
        /// <summary>
        /// Keyed by the id at the end of the CaptureComplete sample URI. Guarded by locking the
        /// dictionary itself.
        /// </summary>
        private readonly Dictionary<Guid, byte[]> samples = new Dictionary<Guid, byte[]>();

        /// <summary>
        /// Both stream ports share one handler, so the request code picks frame or sample, not the
        /// port.
        /// </summary>
        private void StartCaptureServices()
        {
            Listen(Settings.DevicePort, ServeCommands);
            Listen(Settings.VideoPort, ServeStreams);
            Listen(Settings.CapturePort, ServeStreams);
            StartThread(RunDeviceEvents);
        }

        /// <summary>
        /// Stopping a listener ends its blocked accept with an exception, which the accept loop
        /// swallows. Closing a command client ends its reader, whose finally then removes it from
        /// the list.
        /// </summary>
        private void StopCaptureServices()
        {
            foreach (TcpListener listener in this.listeners)
                listener.Stop();
            this.listeners.Clear();
            lock (this.commandClients)
                foreach (CommandClient c in this.commandClients)
                    c.Client.Close();
        }

        /// <summary>
        /// Bound to loopback only. Each accepted connection gets its own background thread that is
        /// not in threads, so OnStop does not join it.
        /// </summary>
        private void Listen(int port, Action<TcpClient> serve)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            this.listeners.Add(listener);
            StartThread(() =>
            {
                try
                {
                    while (this.running)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                }
            });
        }

        #region Device commands
        /// <summary>
        /// The client is registered before its first read, so None-category events reach it even
        /// before it subscribes.
        /// </summary>
        private void ServeCommands(TcpClient tcpClient)
        {
            var client = new CommandClient { Client = tcpClient, Stream = tcpClient.GetStream() };
            lock (this.commandClients)
                this.commandClients.Add(client);
            try
            {
                ReadFragments(client.Stream, (name, subtree) =>
                {
                    if (name == "DeviceCommandRequest")
                    {
                        var request = (DeviceCommandRequest)Deserialize(typeof(DeviceCommandRequest), subtree);
                        // The write takes the client's WriteLock.
                        WriteFragment(client.Stream, client.WriteLock, ExecuteCommand(client, request));
                    }
                    else if (name == "DeviceEventResponse")
                    {
                        var response = (DeviceEventResponse)Deserialize(typeof(DeviceEventResponse), subtree);
                        Logger.WriteEntry(1, "{0}: device event response {1}", DateTime.Now, response.requestId);
                    }
                });
            }
            catch (Exception ex) when (ex is IOException || ex is XmlException ||
                                       ex is InvalidOperationException || ex is ObjectDisposedException)
            {
                Logger.WriteEntry(1, "{0}: device command client: {1}", DateTime.Now, ex.Message);
            }
            finally
            {
                lock (this.commandClients)
                    this.commandClients.Remove(client);
                tcpClient.Close();
            }
        }

        private DeviceCommandResponse ExecuteCommand(CommandClient client, DeviceCommandRequest request)
        {
            Logger.WriteEntry(1, "{0}: device command {1}", DateTime.Now, request.requestId);
            try
            {
                // Handled before the device check, so subscribing works with no camera. An unknown
                // category name makes Enum.Parse throw, and the answer is Failure. The old set is
                // kept because the new set is assigned only after every name parses. A null Event
                // list subscribes to nothing.
                if (request.Subscribe != null)
                {
                    var categories = new HashSet<EventCategory>();
                    foreach (Event e in request.Subscribe.Event ?? new Event[0])
                        categories.Add((EventCategory)Enum.Parse(typeof(EventCategory), e.eventCategory));
                    client.Categories = categories;
                    return Answer(request, null);
                }
                // Held for the whole command so a removal cannot close the camera mid-call. If
                // several commands are set, StartCapture wins, then ForceCapture, then
                // StopCapture.
                lock (this.deviceLock)
                {
                    if (!this.deviceOpen)
                        return Answer(request, "No device is connected");
                    if (request.StartCapture != null)
                        return StartCapture(request);
                    if (request.ForceCapture != null)
                        this.iris.ForceCapture();
                    else if (request.StopCapture != null)
                        this.iris.StopCapture();
                    else
                        return Answer(request, "Unknown command");
                    return Answer(request, null);
                }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is COMException)
            {
                // ArgumentException comes from an unparsable position or category name.
                return Answer(request, ex.Message);
            }
        }

        /// <summary>
        /// Captures the named position less each missing one, the positions being the CALTANOR eye
        /// flags.
        /// </summary>
        private DeviceCommandResponse StartCapture(DeviceCommandRequest request)
        {
            StartCapture start = request.StartCapture;
            // Enum.Parse also accepts comma-separated names and numeric strings.
            var eyes = (BiometricPosition)Enum.Parse(typeof(BiometricPosition), start.biometricPosition);
            if (start.MissingBiometrics != null && start.MissingBiometrics.MissingBiometric != null)
                foreach (MissingBiometric missing in start.MissingBiometrics.MissingBiometric)
                    eyes &= ~(BiometricPosition)Enum.Parse(typeof(BiometricPosition), missing.biometricPosition);
            if (eyes == BiometricPosition.None)
                return Answer(request, "No biometric position is left to capture");
            // Reset so the new capture reports detection afresh. Clearing lastFeedback lets the
            // first message go out even if it repeats the last capture's.
            this.capturePosition = eyes;
            this.detected = false;
            this.lastFeedback = null;
            this.iris.StartCapture(CaptureMode.AUTO, (int)eyes);
            DeviceCommandResponse response = Answer(request, null);
            response.Video = new Video("tcp://localhost:" + Settings.VideoPort);
            // Always false here, having just been reset.
            response.State = new State(this.detected);
            return response;
        }

        /// <summary>
        /// Any non-null reason, even an empty one, gives Failure.
        /// </summary>
        private static DeviceCommandResponse Answer(DeviceCommandRequest request, string failureReason)
        {
            return new DeviceCommandResponse(request.requestId, failureReason == null ?
                new Return("Success", null) : new Return("Failure", failureReason));
        }
        #endregion

        #region Device events
        private void RunDeviceEvents()
        {
            while (this.running)
            {
                // Taken before the read. A removal during the 500 ms wait bumps the generation, so
                // the event is dropped even if the camera has opened again meanwhile.
                int generation = this.deviceGeneration;
                CALTANOR_EVENT e;
                try
                {
                    e = this.iris.ReadEvent(500);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation comes from OnStop. The loop then re-checks running.
                    continue;
                }
                // An event read before the camera was closed points into freed buffers.
                lock (this.deviceLock)
                    if (e != null && this.deviceOpen && generation == this.deviceGeneration)
                        ProcessDeviceEvent(e);
            }
        }

        private void ProcessDeviceEvent(CALTANOR_EVENT e)
        {
            switch (e.Event)
            {
                case DeviceEvent.PREVIEW_FRAME_INFO:
                    var frame = new byte[e.FrameLength];
                    // The copy must be made before the buffer is released back to the camera.
                    Marshal.Copy(e.Frame, frame, 0, frame.Length);
                    this.latestFrame = frame;
                    this.iris.ReleasePreviewBuffer(e.Frame);
                    // Detection is sent only on a change, so subscribers see transitions, not
                    // every frame.
                    if ((e.DetectedEyes != 0) != this.detected)
                    {
                        this.detected = e.DetectedEyes != 0;
                        SendDeviceEvent(EventCategory.Detection, new DeviceEventRequest { Detection = new Detection(this.detected) });
                    }
                    if (!string.IsNullOrEmpty(e.Feedback) && e.Feedback != this.lastFeedback)
                        SendDeviceEvent(EventCategory.UserFeedback, new DeviceEventRequest
                        {
                            UserFeedback = new UserFeedback(this.capturePosition.ToString(), "Adjust", e.Feedback)
                        });
                    // Stored even when empty, so an empty frame between two identical messages
                    // lets the second go out again.
                    this.lastFeedback = e.Feedback;
                    break;
                case DeviceEvent.IRIS_IMAGES_SELECTED:
                    // The sample: each selected image's pixels, in the order the camera gives them.
                    var images = new MemoryStream();
                    // No lengths or separators are written. Two eyes of 640*480 give 614400 bytes.
                    for (int i = 0; i < e.NumImages; i++)
                    {
                        var pixels = new byte[e.Images[i].ImageLength];
                        Marshal.Copy(e.Images[i].pixels, pixels, 0, pixels.Length);
                        images.Write(pixels, 0, pixels.Length);
                    }
                    this.selectedImages = images.ToArray();
                    break;
                case DeviceEvent.CAPTURE_DONE:
                    // Stores the latest selection. If none has arrived, null is stored, and a
                    // sample request for this id answers Failure.
                    Guid id = Guid.NewGuid();
                    lock (this.samples)
                        this.samples[id] = this.selectedImages;
                    Logger.WriteEntry("{0}: capture done, sample {1}", DateTime.Now, id);
                    // None sends the event to every client, subscribed or not.
                    SendDeviceEvent(EventCategory.None, new DeviceEventRequest
                    {
                        CaptureComplete = new CaptureComplete("tcp://localhost:" + Settings.CapturePort + "/" + id)
                    });
                    break;
            }
        }

        /// <summary>Sends an event to the clients subscribed to its category; None: to every client.</summary>
        private void SendDeviceEvent(EventCategory category, DeviceEventRequest request)
        {
            // A failed write is ignored. The client leaves the list only when its own reader
            // thread ends.
            lock (this.commandClients)
                foreach (CommandClient c in this.commandClients)
                    if (category == EventCategory.None || c.Categories.Contains(category))
                        WriteFragment(c.Stream, c.WriteLock, request);
        }
        #endregion

        #region Video and sample streams
        /// <summary>
        /// Each turn answers one BinaryFormatter object array. Any exception, including the
        /// stream's end, closes the connection.
        /// </summary>
        private void ServeStreams(TcpClient client)
        {
            var formatter = new BinaryFormatter();
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    while (this.running)
                        formatter.Serialize(stream, AnswerStreamRequest((object[])formatter.Deserialize(stream)));
                }
                catch (Exception ex)
                {
                    Logger.WriteEntry(1, "{0}: stream client: {1}", DateTime.Now, ex.Message);
                }
            }
        }

        private object[] AnswerStreamRequest(object[] message)
        {
            StreamRequest request;
            try
            {
                request = new StreamRequest(message);
            }
            catch (Exception ex) when (ex is InvalidCastException || ex is FormatException ||
                                       ex is IndexOutOfRangeException || ex is ArgumentNullException)
            {
                // A malformed message is answered with code -1 and an empty id, and the connection
                // stays open.
                return new object[] { Constants.Response, -1, "", Constants.Failure, new byte[0] };
            }
            byte[] data = null;
            // Before the first preview frame latestFrame is null, and the answer is Failure, as it
            // is for an unknown sample id or any other type or code.
            if (request.messageType == Constants.Request && request.requestCode == Constants.GetFrame)
                data = this.latestFrame;
            else if (request.messageType == Constants.Request && request.requestCode == Constants.GetSample)
                lock (this.samples)
                    this.samples.TryGetValue(request.requestId, out data);
            // The answer holds Response, code, id text, status and bytes. The bytes are never
            // null.
            return new object[] { Constants.Response, request.requestCode, request.requestId.ToString(),
                data != null ? Constants.Success : Constants.Failure, data ?? new byte[0] };
        }
        #endregion
    }
}
