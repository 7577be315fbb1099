using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace dalledex
{
    /// <summary>
    /// Handle to the native iris object; releasing it destroys that object.
    /// </summary>
    public sealed class CALTANOR_HANDLE : SafeHandleZeroOrMinusOneIsInvalid
    {
        public CALTANOR_HANDLE() : base(true) { }

        protected override bool ReleaseHandle()
        {
            cmirislib.caltanor_destroyCMIris(this.handle);
            return true;
        }
    }

    public static class caltanor_buffer_type
    {
        /// <summary>
        /// The number of preview frames that the capture buffers hold.
        /// </summary>
        public const int CALTANOR_CAPTURE_BUFFERS = 4;
    }

    /// <summary>
    /// Selects the device to open; CaltanorIris.OpenDevice(null) opens the first one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public class CALTANOR_DEVICE_INFO
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string SerialNumber;
    }

    /// <summary>
    /// A device management event: a camera came or went, or its power changed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public class CALTANOR_DM_EVENT
    {
        public DMEvent Event;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Model;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string HardwareRev;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string FirmwareRev;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string SerialNumber;
    }

    /// <summary>
    /// A device event. A preview frame (both eyes, left then right, Gray8) lies at Frame in the
    /// capture buffers until it is released; selected images lie in the buffers too.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public class CALTANOR_EVENT
    {
        public DeviceEvent Event;
        public IntPtr Frame;
        public int FrameWidth;
        public int FrameHeight;
        public int FrameLength;
        /// <summary>The detected eyes, as CaltanorIris eye constants; 0 when none is.</summary>
        public int DetectedEyes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Feedback;
        public int NumImages;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public ValriTra.IrisImage[] Images = new ValriTra.IrisImage[2];
    }
}
