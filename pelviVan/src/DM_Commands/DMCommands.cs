/*
 * Defines the XML message shapes for three request/response pairs (device-manager events, device
 * commands and device events) plus a small stream header unpacked from an object array. Each root
 * type carries a requestId attribute and several optional child elements. XmlSerializer leaves out
 * any child field that is null, so the sender picks the message kind by filling a child and
 * leaving the rest null. All three response roots report their outcome through Return, while the
 * request roots generate a fresh Guid whenever an instance is constructed. Field initializers
 * supply the advertised defaults, so callers override only what differs.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace pelviVan.DM_Commands
{

/// <summary>
/// Outcome carried by all three response roots; both fields become attributes, and a null string is
/// written as no attribute at all.
/// </summary>
public class Return
{
   [XmlAttribute]
   public string value;
   [XmlAttribute]
   public string failureReason;

   /// <summary>
   /// The only parameterless constructor is private, so code building a Return must go through the
   /// two-argument constructor.
   /// </summary>
   private Return() { }
   public Return(string val, string fr)
   {
      value = val; failureReason = fr;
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
   /// Read as an integer during deserialization; a non-numeric heartBeat attribute makes the whole
   /// response fail to deserialize.
   /// </summary>
   [XmlAttribute]
   public int heartBeat;

   public ConnectResponse(){}
}

[XmlRoot("DeviceManagerEventResponse")]    
public class DeviceManagerEventResponse
{
   /// <summary>
   /// Stays Guid.Empty unless assigned or read from the document, unlike the request roots, which
   /// generate one per instance.
   /// </summary>
   [XmlAttribute]
   public Guid requestId;
   [XmlElement]
   public Return Return;
   [XmlElement]
   public ConnectResponse ConnectResponse;
   public DeviceManagerEventResponse(){}
}

public class APP
{
   [XmlAttribute]
   public string vendor = "TelsaRo";
   [XmlAttribute]
   public string appName = "TelsaRo CALTANORTech Iris Management Tool";
   [XmlAttribute]
   public string appVersion = "1.0.0.0";
}

public class Connect
{
   [XmlAttribute]
   public string apiVersion = "1.0.0.0";
   /// <summary>
   /// Created eagerly, so a Connect serialized without changes includes an APP element carrying its
   /// default attributes.
   /// </summary>
   [XmlElement]
   public APP APP = new APP();
}

public class FrameType
{
   [XmlAttribute]
   public string biometricPosition;
   [XmlAttribute]
   public string size = "640,480";
   [XmlAttribute]
   public string pixelFormat = "Gray8";
   [XmlAttribute]
   public string pixelResolution = "250ppi";
}

public class VideoFormat
{
   [XmlAttribute]
   public int videoFormatId = 1;
   [XmlAttribute]
   public string modality = "TwoIris";
   /// <summary>
   /// Serialized as two sibling FrameType elements directly inside VideoFormat with no wrapper
   /// element, left before right, each with the shared size and pixel defaults.
   /// </summary>
   [XmlElement]
   public FrameType[] FrameType = { new FrameType { biometricPosition="LeftIris" },
  		                            new FrameType { biometricPosition="RightIris" } };
}

public class VideoFormats
{
   [XmlElement]
   public VideoFormat[] VideoFormat = { new VideoFormat() };
}

public class SampleFormat
{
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
   public SampleFormat[] SampleFormat = { new SampleFormat() };
}

/// <summary>
/// Booleans serialize as lowercase true or false; the nested format lists are created eagerly, so
/// an Arrival advertises them without extra setup.
/// </summary>
public class Capabilities
{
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
   public string vdmName = "TelsaRo CALTANORTech Iris Management Tool";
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
   /// Overwrites the five identifying attributes; vdmName, modality, deviceMake and the whole
   /// Capabilities tree keep their initializer values.
   /// </summary>
   public Arrival(string uri, string model, string hwrev, string fwrev, string sernumber)
   {
      deviceURI = uri; deviceModel = model; hardwareRev = hwrev; firmwareRev = fwrev; serialNumber = sernumber;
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
   public string vdmName = "TelsaRo CALTANORTech Iris Management Tool";
}

[XmlRoot("DeviceManagerEventRequest")]    
public class DeviceManagerEventRequest
{
   [XmlAttribute]
   public string version;
   /// <summary>
   /// A new Guid is made per instance; on deserialization a requestId attribute in the XML replaces
   /// it, and without one the generated value stays.
   /// </summary>
   [XmlAttribute]
   public Guid requestId= Guid.NewGuid();
   [XmlElement]
   public Connect Connect;
   [XmlElement]
   public Arrival Arrival;
   [XmlElement]
   public Removal Removal;    
   [XmlElement]
   public Ping Ping;    
}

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
      Event = ev;
   }
   /// <summary>
   /// Builds one Event per category in the same order; an empty array yields no Event elements, and
   /// a null array throws NullReferenceException at ec.Length.
   /// </summary>
   public Subscribe(string[] ec)
   {
      Event = new Event[ec.Length];
      for (int i = 0; i < ec.Length; i++)
         Event[i] = new Event(ec[i]);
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
   /// Null by default, so no MissingBiometrics element is written unless the caller sets one.
   /// </summary>
   [XmlElement]
   public MissingBiometrics MissingBiometrics;
   [XmlAttribute]
   public bool allowManualCapture = true;
   /// <summary>
   /// The default 1 matches the videoFormatId advertised in VideoFormat, and sampleFormatId 1
   /// matches SampleFormat.formatId, not its string sampleFormatId.
   /// </summary>
   [XmlAttribute]
   public int videoFormatId = 1;
   [XmlAttribute]
   public int sampleFormatId = 1;
}

/// <summary>
/// Has no members; an empty element is the whole command, and the same holds for StopCapture.
/// </summary>
public class ForceCapture
{
}

public class StopCapture
{
}
/// <summary>
/// The command kind is whichever of Subscribe, StartCapture, ForceCapture or StopCapture is
/// non-null; null ones are omitted.
/// </summary>
[XmlRoot("DeviceCommandRequest")]    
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

[XmlRoot("DeviceCommandResponse")]    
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
   /// State and Video stay null, so only requestId and Return are written unless the caller sets
   /// them afterward.
   /// </summary>
   public DeviceCommandResponse(Guid reqId, Return Ret)
   {
      requestId = reqId;
      Return = Ret;
   }
}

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
   /// The default true only matters when an instance is deserialized without a detected attribute;
   /// the public constructor always overwrites it.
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
      biometricPosition = bp; action = acn; description = desc;
   }
}

public class UserFeedback
{
   [XmlElement]
   public Message Message;

   private UserFeedback() { }
   public UserFeedback(Message msg)
   {
      Message = msg;
   }
   /// <summary>
   /// Convenience overload that builds the Message from the three attribute strings.
   /// </summary>
   public UserFeedback(string bp, string acn, string desc)
   {
      Message = new Message(bp, acn, desc);
   }
}

[XmlRoot("DeviceEventRequest")]    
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

[XmlRoot("DeviceEventResponse")]    
public class DeviceEventResponse
{
   [XmlAttribute]
   public Guid requestId;
   [XmlElement]
   public Return Return;
}

public class StreamRequest
{
   public int messageType;
   public int requestCode;
   public Guid requestId;

   /// <summary>
   /// Expects at least three items: boxed ints at indexes 0 and 1 (unboxing any other type throws
   /// InvalidCastException) and a Guid string at index 2, which Guid.Parse rejects with
   /// FormatException; a shorter array throws IndexOutOfRangeException.
   /// </summary>
   public StreamRequest(object[] objRequest)
   {
      messageType = (int)objRequest[0];
      requestCode = (int)objRequest[1];
      requestId = Guid.Parse((string)objRequest[2]);
   }
}

}
