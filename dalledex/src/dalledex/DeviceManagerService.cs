namespace dalledex
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Net.Sockets;
    using System.ServiceProcess;
    using System.Threading;
    using System.Xml;
    using System.Xml.Serialization;
    using dalledex.DM_Commands;

    /// <summary>
    /// The VDM service: drives the iris camera through <see cref="CaltanorIris"/>, announces it to
    /// the Device Manager and serves device commands, events and streams.
    /// </summary>
    public partial class DeviceManagerService : ServiceBase
    {
        public static Properties.Settings Settings
        {
            get { return Properties.Settings.Default; }
        }

        public DeviceManagerService()
        {
            this.ServiceName = "dalledex";
        }

        private IContainer components;
        private CaltanorIris iris;
        /// <summary>
        /// Read by every worker loop without a lock.
        /// </summary>
        private volatile bool running;
        /// <summary>
        /// Lets the Device Manager link's one-second pause end at once on stop.
        /// </summary>
        private readonly ManualResetEvent stopping = new ManualResetEvent(false);
        private readonly List<Thread> threads = new List<Thread>();

        /// <summary>Guards the camera's open state against the threads that use its buffers.</summary>
        private readonly object deviceLock = new object();
        private bool deviceOpen;
        /// <summary>
        /// Bumped on every arrival and removal under deviceLock. The event thread drops events read
        /// across a change.
        /// </summary>
        private int deviceGeneration;

        private static string DeviceURI
        {
            get { return "tcp://localhost:" + Settings.DevicePort; }
        }

        /// <summary>
        /// running must be true before the threads start, or each loop exits at once. stopping is
        /// reset for a restart.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            Logger.WriteEntry("{0}: {1} starting, Device Manager ports {2}..{3}", DateTime.Now,
                this.ServiceName, Settings.FirstPort, Settings.LastPort);
            Logger.WriteEntry(1, "{0}: DevicePort {1}, VideoPort {2}, CapturePort {3}, LogLevel {4}", DateTime.Now,
                Settings.DevicePort, Settings.VideoPort, Settings.CapturePort, Settings.LogLevel);
            this.components = new Container();
            this.iris = new CaltanorIris(this.components);
            this.running = true;
            this.stopping.Reset();
            StartThread(RunDeviceManagerLink);
            StartThread(RunDeviceArrival);
            StartCaptureServices();
        }

        /// <summary>
        /// The order matters. Flags go first so no loop goes round again. Cancelling the reads and
        /// closing sockets unblocks the waiting threads. The camera is closed under deviceLock.
        /// components is disposed only after the joins, because the workers use iris.
        /// </summary>
        protected override void OnStop()
        {
            Logger.WriteEntry("{0}: {1} stopping", DateTime.Now, this.ServiceName);
            this.running = false;
            this.stopping.Set();
            this.iris.CancelPendingReadDMEvent();
            this.iris.CancelPendingReadEvent();
            CloseDeviceManager();
            StopCaptureServices();
            lock (this.deviceLock)
            {
                if (this.deviceOpen)
                    this.iris.CloseDevice();
                this.deviceOpen = false;
            }
            foreach (Thread t in this.threads)
                t.Join(2000);
            this.threads.Clear();
            this.components.Dispose();
            Logger.WriteEntry("{0}: {1} stopped", DateTime.Now, this.ServiceName);
        }

        private void StartThread(ThreadStart run)
        {
            var t = new Thread(run) { IsBackground = true };
            this.threads.Add(t);
            t.Start();
        }

        #region XML fragment transport
        /// <summary>
        /// Cached per type because building an XmlSerializer is costly.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, XmlSerializer> serializers =
            new ConcurrentDictionary<Type, XmlSerializer>();
        /// <summary>
        /// An empty prefix and namespace keep the xsi and xsd declarations off each message.
        /// </summary>
        private static readonly XmlSerializerNamespaces ns =
            new XmlSerializerNamespaces(new[] { new XmlQualifiedName("", "") });

        private static object Deserialize(Type type, XmlReader subtree)
        {
            return serializers.GetOrAdd(type, t => new XmlSerializer(t, "")).Deserialize(subtree);
        }

        /// <summary>Writes one message as a fragment; false when the stream is gone.</summary>
        private static bool WriteFragment(Stream stream, object writeLock, object message)
        {
            // Keeps two messages from interleaving on one stream.
            lock (writeLock)
            {
                try
                {
                    serializers.GetOrAdd(message.GetType(), t => new XmlSerializer(t, ""))
                        .Serialize(new XmlFragmentTextWriter(stream), message, ns);
                    return true;
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException ||
                                           ex is InvalidOperationException)
                {
                    return false;
                }
            }
        }

        /// <summary>Hands each top-level element of the stream over until the stream ends.</summary>
        private static void ReadFragments(Stream stream, Action<string, XmlReader> handle)
        {
            // Fragment conformance allows a run of top-level elements with no document root, so
            // one connection carries many messages.
            var settings = new XmlReaderSettings
            {
                ConformanceLevel = ConformanceLevel.Fragment,
                IgnoreWhitespace = true
            };
            using (XmlReader reader = XmlReader.Create(stream, settings))
                while (reader.Read())
                    if (reader.NodeType == XmlNodeType.Element)
                        using (XmlReader subtree = reader.ReadSubtree())
                            handle(reader.Name, subtree);
        }
        #endregion

        #region Device Manager link
        private readonly object dmLock = new object();
        private TcpClient dmClient;
        private Stream dmStream;
        /// <summary>
        /// True only after the ConnectResponse to this connection's Connect. Until then only
        /// beforeReady messages go out.
        /// </summary>
        private bool dmReady;
        private Guid connectRequestId;
        private Timer heartBeat;
        /// <summary>The open camera, announced again after every connect.</summary>
        private Arrival arrival;

        /// <summary>
        /// Tries FirstPort..LastPort in turn, round and round, and talks to the first Device
        /// Manager that accepts until the connection is lost.
        /// </summary>
        private void RunDeviceManagerLink()
        {
            while (this.running)
            {
                // After a connection ends, the scan goes on from the next port, not from
                // FirstPort. If FirstPort exceeds LastPort, no port is ever tried.
                for (int port = Settings.FirstPort; this.running && port <= Settings.LastPort; port++)
                {
                    var client = new TcpClient();
                    try
                    {
                        client.Connect("localhost", port);
                    }
                    catch (SocketException)
                    {
                        client.Close();
                        continue;
                    }
                    Logger.WriteEntry("{0}: connected to the Device Manager on port {1}", DateTime.Now, port);
                    lock (this.dmLock)
                    {
                        this.dmClient = client;
                        this.dmStream = client.GetStream();
                    }
                    try
                    {
                        var connect = new DeviceManagerEventRequest { version = "1.0.0.0", Connect = new Connect() };
                        this.connectRequestId = connect.requestId;
                        // Connect is the one message sent before the Device Manager has answered.
                        SendToDeviceManager(connect, true);
                        // Blocks until the Device Manager closes or a failed write closes the
                        // client.
                        ReadFragments(client.GetStream(), ProcessDeviceManagerMessage);
                    }
                    catch (Exception ex)
                    {
                        Logger.WriteEntry(1, "{0}: Device Manager link: {1}", DateTime.Now, ex.Message);
                    }
                    // Clears dmReady and the heartbeat, so the next connection starts unready.
                    CloseDeviceManager();
                    Logger.WriteEntry("{0}: the connection to the Device Manager on port {1} is closed", DateTime.Now, port);
                }
                this.stopping.WaitOne(1000);
            }
        }

        private void ProcessDeviceManagerMessage(string name, XmlReader subtree)
        {
            if (name == "DeviceManagerEventResponse")
            {
                var response = (DeviceManagerEventResponse)Deserialize(typeof(DeviceManagerEventResponse), subtree);
                Logger.WriteEntry(1, "{0}: Device Manager response {1}: {2}", DateTime.Now,
                    response.requestId, response.Return == null ? "" : response.Return.value);
                // Responses to anything else, such as pings and arrivals, are only logged.
                if (response.requestId != this.connectRequestId || response.ConnectResponse == null)
                    return;
                ConnectResponse cr = response.ConnectResponse;
                Logger.WriteEntry("{0}: Device Manager {1} {2}, heartbeat {3} s", DateTime.Now,
                    cr.dmName, cr.dmVersion, cr.heartBeat);
                // Seconds to milliseconds, at least one second: 0 gives 1000 ms, and 30 gives
                // 30000 ms. The first ping comes one period after the response.
                int period = Math.Max(1, cr.heartBeat) * 1000;
                lock (this.dmLock)
                {
                    this.dmReady = true;
                    this.heartBeat = new Timer(
                        _ => SendToDeviceManager(new DeviceManagerEventRequest { Ping = new Ping() }),
                        null, period, period);
                    // Announces a camera that arrived before this connection was made.
                    if (this.arrival != null)
                        SendToDeviceManager(new DeviceManagerEventRequest { Arrival = this.arrival });
                }
            }
            else if (name == "DeviceManagerEventRequest")
            {
                var request = (DeviceManagerEventRequest)Deserialize(typeof(DeviceManagerEventRequest), subtree);
                Logger.WriteEntry(1, "{0}: Device Manager request {1}", DateTime.Now, request.requestId);
                // Every request is answered with Success, whatever it asks, even before the
                // ConnectResponse.
                SendToDeviceManager(new DeviceManagerEventResponse
                {
                    requestId = request.requestId,
                    Return = new Return("Success", null)
                }, true);
            }
        }

        /// <summary>
        /// Sends to the connected Device Manager; before its Connect response only when
        /// <paramref name="beforeReady"/>. A failed write closes the connection.
        /// </summary>
        private void SendToDeviceManager(object message, bool beforeReady = false)
        {
            lock (this.dmLock)
            {
                // With no connection, the message is dropped, not queued. The arrival field covers
                // the camera on the next connect.
                if (this.dmStream == null || !(this.dmReady || beforeReady))
                    return;
                Logger.WriteEntry(1, "{0}: to the Device Manager: {1}", DateTime.Now, message.GetType().Name);
                if (!WriteFragment(this.dmStream, this.dmLock, message))
                    this.dmClient.Close();
            }
        }

        private void CloseDeviceManager()
        {
            lock (this.dmLock)
            {
                this.dmReady = false;
                if (this.heartBeat != null)
                    this.heartBeat.Dispose();
                this.heartBeat = null;
                if (this.dmClient != null)
                    this.dmClient.Close();
                this.dmClient = null;
                this.dmStream = null;
            }
        }
        #endregion

        #region Device arrival and removal
        private void RunDeviceArrival()
        {
            while (this.running)
            {
                CALTANOR_DM_EVENT e;
                try
                {
                    e = this.iris.ReadDMEvent(500);
                }
                catch (OperationCanceledException)
                {
                    continue;
                }
                // Null means the 500 ms read timed out.
                if (e == null)
                    continue;
                Logger.WriteEntry("{0}: {1} {2} s/n {3}", DateTime.Now, e.Event, e.Model, e.SerialNumber);
                switch (e.Event)
                {
                    case DMEvent.DEVICE_ARRIVAL:
                        // deviceOpen is set only once OpenDevice has returned, so no command sees
                        // it earlier.
                        lock (this.deviceLock)
                        {
                            this.iris.OpenDevice(null);
                            this.deviceOpen = true;
                            this.deviceGeneration++;
                        }
                        // Under dmLock a concurrent ConnectResponse either sends the new arrival
                        // itself or leaves it to this send.
                        lock (this.dmLock)
                        {
                            this.arrival = new Arrival(DeviceURI, e.Model, e.HardwareRev, e.FirmwareRev, e.SerialNumber);
                            SendToDeviceManager(new DeviceManagerEventRequest { Arrival = this.arrival });
                        }
                        break;
                    case DMEvent.DEVICE_REMOVAL:
                        lock (this.deviceLock)
                        {
                            // Cleared and bumped before CloseDevice, all under the lock, so the
                            // event thread drops events from the closing camera.
                            this.deviceOpen = false;
                            this.deviceGeneration++;
                            this.iris.CloseDevice();
                        }
                        lock (this.dmLock)
                        {
                            this.arrival = null;
                            SendToDeviceManager(new DeviceManagerEventRequest { Removal = new Removal(DeviceURI) });
                        }
                        break;
                }
            }
        }
        #endregion
    }
}
