/*
 * Declares the XML shapes of the messages exchanged with a device manager: event requests and
 * responses, device command requests and responses, and device event requests and responses, each
 * with an XmlRoot class at the top. The classes are plain field holders read and written by
 * XmlSerializer. XmlAttribute fields become attributes, XmlElement fields become child elements,
 * and a null element or string field is left out of the output. A request names its command by
 * which of its element fields is non-null. Request roots create a new requestId on construction,
 * and response roots carry the requestId that ties them back to a request.
 */
using System;
using System.Xml.Serialization;

namespace dalledex.DM_Commands
{
    // Device Manager Event Response
    public class Return
    {
        /// <summary>
        /// A Return element carries value and failureReason as attributes; passing null for
        /// failureReason leaves that attribute out.
        /// </summary>
        [XmlAttribute]
        public string value;
        [XmlAttribute]
        public string failureReason;

        /// <summary>
        /// This private parameterless constructor, repeated on several classes here, stops other
        /// code from creating the object without the constructor arguments.
        /// </summary>
        private Return() { }
        public Return(string val, string fr)
        {
            value = val;
            failureReason = fr;
        }

    }


    public class ConnectResponse
    {
        [XmlAttribute]
        public string apiVersion;
        [XmlAttribute]
        public string vendor;
        [XmlAttribute]
        public string dmName;
        [XmlAttribute]
        public string dmVersion;
        /// <summary>
        /// heartBeat is an int, so an incoming attribute that is not a whole number makes
        /// deserialization fail instead of producing a value.
        /// </summary>
        [XmlAttribute]
        public int heartBeat;
    }

    [XmlRootAttribute("DeviceManagerEventResponse")]
    public class DeviceManagerEventResponse
    {
        /// <summary>
        /// Unlike the request roots, no id is generated here; it is filled from the parsed message.
        /// </summary>
        [XmlAttribute]
        public Guid requestId;
        [XmlElement]
        public Return Return;
        [XmlElement]
        public ConnectResponse ConnectResponse;
    }


    // Device Manager Event Request
    public class VDM
    {
        [XmlAttribute]
        public string vendor = "TelsaRo";
        [XmlAttribute]
        public string vdmName = "TelsaRo CALTANORTech Iris";
        [XmlAttribute]
        public string vdmVersion = "1.0.0.0";
    }

    public class Connect
    {
        [XmlAttribute]
        public string apiVersion = "1.0.0.0";
        /// <summary>
        /// VDM is created eagerly, so a Connect always serializes with a VDM child holding the
        /// declared defaults.
        /// </summary>
        [XmlElement]
        public VDM VDM = new VDM();
    }

    public class FrameType
    {
        [XmlAttribute]
        public string biometricPosition;
        /// <summary>
        /// The dimensions are two comma-separated numbers in one string, written as is and not
        /// parsed here.
        /// </summary>
        [XmlAttribute]
        public string size = "640,480";
        [XmlAttribute]
        public string pixelFormat = "Gray8";
        [XmlAttribute]
        public string pixelResolution = "250ppi";
    }

    public class VideoFormat
    {
        /// <summary>
        /// Id 1 matches the default StartCapture.videoFormatId, so a capture started with defaults
        /// selects this format.
        /// </summary>
        [XmlAttribute]
        public int videoFormatId = 1;
        [XmlAttribute]
        public string modality = "TwoIris";
        /// <summary>
        /// Each VideoFormat gets its own new two-entry array, one FrameType per position. Because
        /// XmlElement is on the array, the items appear as repeated FrameType elements with no
        /// wrapper.
        /// </summary>
        [XmlElement]
        public FrameType[] FrameType = new FrameType[] { new FrameType() {biometricPosition = "LeftIris"}, new FrameType() {biometricPosition = "RightIris"}};
    }

    public class VideoFormats
    {
        [XmlElement]
        public VideoFormat[] VideoFormat = new VideoFormat[] { new VideoFormat() };
    }

    public class SampleFormat
    {
        /// <summary>
        /// The int formatId, not the string sampleFormatId, is what the default
        /// StartCapture.sampleFormatId of 1 matches.
        /// </summary>
        [XmlAttribute]
        public int formatId = 1;
        [XmlAttribute]
        public string sampleFormatId = "ISO_IEC_19794_6_2005";
        [XmlAttribute]
        public int views = 1;
        [XmlAttribute]
        public string size = "640,480";
        [XmlAttribute]
        public string pixelResolution = "500ppi";
    }

    public class SampleFormats
    {
        [XmlElement]
        public SampleFormat[] SampleFormat = new SampleFormat[] { new SampleFormat() };
    }

    public class Capabilities
    {
        /// <summary>
        /// Bool attributes are always written, so all six flags appear even when false.
        /// </summary>
        [XmlAttribute]
        public bool graphicalFeedback = false;
        [XmlAttribute]
        public bool detection = true;
        [XmlAttribute]
        public bool video = true;
        [XmlAttribute]
        public bool autoCapture = true;
        [XmlAttribute]
        public bool disableAutoCapture = true;
        [XmlAttribute]
        public bool userFeedback = true;
        [XmlElement]
        public VideoFormats VideoFormats = new VideoFormats();
        [XmlElement]
        public SampleFormats SampleFormats = new SampleFormats();
    }

    public class Arrival
    {
        [XmlAttribute]
        public string deviceURI;
        [XmlAttribute]
        public string vdmName = "TelsaRo CALTANORTech Iris";
        [XmlAttribute]
        public string modality = "TwoIris";
        [XmlAttribute]
        public string deviceMake = "CALTANORTech";
        [XmlAttribute]
        public string deviceModel = "BMT-20";
        [XmlAttribute]
        public string hardwareRev = "0.99.1.0";
        [XmlAttribute]
        public string firmwareRev = "0.99.1.0";
        [XmlAttribute]
        public string serialNumber = "ABCDEFGH";
        [XmlElement]
        public Capabilities Capabilities = new Capabilities();

        private Arrival() { }
        /// <summary>
        /// Only the URI, model, revisions and serial number are overridden. vdmName, modality,
        /// deviceMake and Capabilities keep their declared defaults.
        /// </summary>
        public Arrival(string uri, string model, string hwrev, string fwrev, string sernumber)
        {
            deviceURI = uri;
            deviceModel = model;
            hardwareRev = hwrev;
            firmwareRev = fwrev;
            serialNumber = sernumber;
        }
    }

    public class Removal
    {
        [XmlAttribute]
        public string deviceURI;

        private Removal() { }
        public Removal(string uri)
        {
            deviceURI = uri;
        }
    }

    public class Ping
    {
        [XmlAttribute]
        public string vdmName = "TelsaRo CALTANORTech Iris";
    }

    [XmlRootAttribute("DeviceManagerEventRequest")]
    public class DeviceManagerEventRequest
    {
        /// <summary>
        /// version has no default, so it stays null and is omitted unless a caller sets it.
        /// </summary>
        [XmlAttribute]
        public string version;
        /// <summary>
        /// Each new request gets a fresh id, which the matching response echoes in its own
        /// requestId.
        /// </summary>
        [XmlAttribute]
        public Guid requestId = Guid.NewGuid();
        [XmlElement]
        public Connect Connect;
        [XmlElement]
        public Arrival Arrival;
        [XmlElement]
        public Removal Removal;
        [XmlElement]
        public Ping Ping;
    }

    // Device Command Request
    public class Event
    {
        [XmlAttribute]
        public string eventCategory;

        private Event() { }
        public Event(string ec)
        {
            eventCategory = ec;
        }
    }

    public class Subscribe
    {
        [XmlElement]
        public Event[] Event;

        private Subscribe() { }
        public Subscribe(Event[] ev)
        {
            this.Event = ev;
        }
        /// <summary>
        /// For example, { "a", "b" } yields two Event objects and serializes as two Event elements
        /// directly under Subscribe. An empty array gives an empty Subscribe, and a null array
        /// throws on ec.Length.
        /// </summary>
        public Subscribe(string[] ec)
        {
            this.Event = new Event[ec.Length];
            for (int i = 0; i < ec.Length; i++)
            {
                this.Event[i] = new Event(ec[i]);
            }
        }
    }

    public class MissingBiometric
    {
        [XmlAttribute]
        public string biometricPosition;
    }

    public class MissingBiometrics
    {
        [XmlElement]
        public MissingBiometric[] MissingBiometric;
    }

    public class StartCapture
    {
        [XmlAttribute]
        public string biometricPosition;
        /// <summary>
        /// Left null by default, so no MissingBiometrics element is written unless one is assigned.
        /// </summary>
        [XmlElement]
        public MissingBiometrics MissingBiometrics;
        [XmlAttribute]
        public bool allowManualCapture = true;
        [XmlAttribute]
        public int videoFormatId = 1;
        [XmlAttribute]
        public int sampleFormatId = 1;
    }

    /// <summary>
    /// This class has no members. Setting DeviceCommandRequest.ForceCapture to an instance emits an
    /// empty element whose presence alone is the command; StopCapture works the same way.
    /// </summary>
    public class ForceCapture
    {

    }

    public class StopCapture
    {

    }

    [XmlRootAttribute("DeviceCommandRequest")]
    public class DeviceCommandRequest
    {
        [XmlAttribute]
        public Guid requestId = Guid.NewGuid();
        [XmlElement]
        public Subscribe Subscribe;
        [XmlElement]
        public StartCapture StartCapture;
        [XmlElement]
        public ForceCapture ForceCapture;
        [XmlElement]
        public StopCapture StopCapture;
    }

    // Device Command Response
    public class State
    {
        [XmlAttribute]
        public bool detection;

        private State() { }
        public State(bool d)
        {
            detection = d;
        }
    }

    public class Video
    {
        [XmlAttribute]
        public string videoURI;
        private Video() { }
        public Video(string v)
        {
            videoURI = v;
        }
    }

    [XmlRootAttribute("DeviceCommandResponse")]
    public class DeviceCommandResponse
    {
        [XmlAttribute]
        public Guid requestId;
        [XmlElement]
        public Return Return;
        [XmlElement]
        public State State;
        [XmlElement]
        public Video Video;

        private DeviceCommandResponse() { }
        /// <summary>
        /// State and Video stay null here, so they are omitted unless assigned after construction.
        /// </summary>
        public DeviceCommandResponse(Guid reqId, Return Ret)
        {
            requestId = reqId;
            Return = Ret;
        }
    }

    // Device Event Request

    public class CaptureComplete
    {
        [XmlAttribute]
        public string sampleURI;

        private CaptureComplete() { }
        public CaptureComplete(string s)
        {
            sampleURI = s;
        }
    }

    public class Detection
    {
        /// <summary>
        /// The true default only matters for deserialization, because the public constructor always
        /// overwrites it.
        /// </summary>
        [XmlAttribute]
        public bool detected = true;

        private Detection() { }
        public Detection(bool d)
        {
            detected = d;
        }

    }

    public class Message
    {
        [XmlAttribute]
        public string biometricPosition;
        [XmlAttribute]
        public string action;
        [XmlAttribute]
        public string description;

        private Message() { }
        public Message(string bp, string acn, string desc)
        {
            biometricPosition = bp;
            action = acn;
            description = desc;
        }
    }

    public class UserFeedback
    {
        [XmlElement]
        public Message Message;

        private UserFeedback() { }
        public UserFeedback(Message msg)
        {
            this.Message = msg;
        }
        /// <summary>
        /// This is a shortcut that builds the single Message from its three attribute values.
        /// </summary>
        public UserFeedback(string bp, string acn, string desc)
        {
            Message = new Message(bp, acn, desc);
        }
    }

    [XmlRootAttribute("DeviceEventRequest")]
    public class DeviceEventRequest
    {
        [XmlAttribute]
        public Guid requestId = Guid.NewGuid();
        [XmlElement]
        public CaptureComplete CaptureComplete;
        [XmlElement]
        public Detection Detection;
        [XmlElement]
        public UserFeedback UserFeedback;
    }

    // Device Event Response
    [XmlRootAttribute("DeviceEventResponse")]
    public class DeviceEventResponse
    {
        /// <summary>
        /// The requestId comes from the parsed message and ties this response to the
        /// DeviceEventRequest that was sent.
        /// </summary>
        [XmlAttribute]
        public Guid requestId;
        [XmlElement]
        public Return Return;
    }
}
