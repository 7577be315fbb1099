/*
 * Enums and constants describe an iris capture device and its events, and cmirislib binds them to
 * the native cmirisLib library through P/Invoke. Entries marked PreserveSig = false treat the
 * native return as an HRESULT and throw on failure. The others hand back the raw int for the
 * caller to check. Capture needs a buffer sized by caltanor_getBufferSize before
 * caltanor_startCapture is called.
 */
using System;
using System.Runtime.InteropServices;

namespace dalledex
{
    // enum caltanor_model
    public enum caltanor_model
    {
        /// <summary>
        /// These values are passed to caltanor_createCMIris as a 4-byte integer, so they must keep
        /// these exact numbers.
        /// </summary>
        CALTANOR_DMX_EMX_MODEL = 0,
        CALTANOR_BMT_MODEL = 1
    };

    // enum BiometricPosition
    public enum BiometricPosition : byte
    {
        None = 0,
        LeftIris = 1 << 0,
        RightIris = 1 << 1,
        /// <summary>
        /// BothIris is 1 | 2 = 3, so each eye can be tested with a bitwise AND.
        /// </summary>
        BothIris = LeftIris | RightIris
    };

    // enum EventCategory
    public enum EventCategory : byte
    {
        /// <summary>
        /// The values are implicit (None 0, Detection 1, UserFeedback 2) and byte-sized.
        /// </summary>
        None,
        Detection,
        UserFeedback
    };

    // enum DMEvent
    public enum DMEvent
    {
        /// <summary>
        /// The numbering starts at 5 and is explicit, so reordering the members does not change the
        /// values.
        /// </summary>
        DEVICE_ARRIVAL = 5,
        DEVICE_REMOVAL = 6,
        POWER_SUSPENDED = 7,
        POWER_RESUMED = 8
    };

    // enum DeviceEvent
    public enum DeviceEvent
    {
        /// <summary>
        /// Only the first value is explicit. The rest follow in order, so
        /// ERROR_VIDEO_STREAM_MISMATCH is 4.
        /// </summary>
        PREVIEW_FRAME_INFO = 0,
        CAPTURE_DONE,
        IRIS_IMAGE_UNSELECTED,
        IRIS_IMAGES_SELECTED,
        ERROR_VIDEO_STREAM_MISMATCH
    };

    // enum CaptureMode
    public enum CaptureMode
    {
        /// <summary>
        /// AUTO is 0, MANUAL is 1 and FAST_AUTO is 2. They are marshaled as I4 by
        /// caltanor_getBMTMode and caltanor_setBMTMode.
        /// </summary>
        AUTO,
        MANUAL,
        FAST_AUTO
    };

    public static class Constants
    {
        public const string vendor = "TelsaRo";
        public const string vdmName = "TelsaRo CALTANORTech Iris";
        public const string vdmVersion = "1.0.0.0";
        public const string apiVersion = "1.0.0.0";

        public const string modality = "TwoIris";
        public const string deviceMake = "CALTANORTech";
        public const string deviceModel = "BMT-20";

        public const int Request = 0;
        public const int Response = 1;

        public const int GetSample = 0;
        public const int GetFrame = 1;

        /// <summary>
        /// Success here is 1 and Failure is 2, which is a different code space from CaltanorError,
        /// where 0 means success.
        /// </summary>
        public const int Success = 1;
        public const int Failure = 2;
    };

    internal static class cmirislib
    {
        /// <summary>
        /// The name is given without an extension, so the platform loader resolves the actual
        /// library file.
        /// </summary>
        const string lib = "cmirisLib";

        [DllImport(lib, PreserveSig = false)]
        public static extern void caltanor_getCMIrisVersion(out int major, out int minor, out int revision);

        /// <summary>
        /// With PreserveSig = false, the managed return value stands for the native function's
        /// trailing output parameter, and a failing HRESULT is raised as an exception.
        /// </summary>
        [DllImport(lib, PreserveSig = false)]
        public static extern CALTANOR_HANDLE caltanor_createCMIris(
            [MarshalAs(UnmanagedType.I4)] caltanor_model model);

        [DllImport(lib, PreserveSig = false)]
        public static extern void caltanor_destroyCMIris(IntPtr h);

        /// <summary>
        /// Without PreserveSig false, the raw int result is returned and must be compared against
        /// the CaltanorError codes by the caller.
        /// </summary>
        [DllImport(lib)]
        public static extern int caltanor_readDMEvent(CALTANOR_HANDLE handle,
            [In, Out] CALTANOR_DM_EVENT _event, int timeout);

        /// <summary>
        /// This returns a raw int, like caltanor_readDMEvent, so failures do not throw.
        /// </summary>
        [DllImport(lib)]
        public static extern int caltanor_cancelPendingReadDMEvent(CALTANOR_HANDLE handle);

        [DllImport(lib, PreserveSig = false)]
        public static extern void caltanor_openDevice(CALTANOR_HANDLE handle, CALTANOR_DEVICE_INFO pdeviceInfo);

        [DllImport(lib)]
        public static extern int caltanor_closeDevice(CALTANOR_HANDLE handle);

        /// <summary>
        /// The returned size is the byte count that the buffer passed to caltanor_startCapture must hold
        /// for the given frame and image counts.
        /// </summary>
        [DllImport(lib, PreserveSig = false)]
        public static extern int caltanor_getBufferSize(CALTANOR_HANDLE handle,
            int numPreviewFrames, int maxNumUnselectedImages);

        /// <summary>
        /// Because SafeBuffer is a SafeHandle, the marshaler holds a reference on it for the
        /// duration of the call.
        /// </summary>
        [DllImport(lib, PreserveSig = false)]
        public static extern void caltanor_startCapture(CALTANOR_HANDLE handle,
            int bufferSize, System.Runtime.InteropServices.SafeBuffer buffer);

        [DllImport(lib, PreserveSig = false)]
        public static extern void caltanor_stopCapture(CALTANOR_HANDLE handle);

        [DllImport(lib, PreserveSig = false)]
        public static extern void caltanor_releasePreviewBuffer(CALTANOR_HANDLE handle, System.IntPtr buffer);

        [DllImport(lib, PreserveSig = false)]
        public static extern void caltanor_forceCapture(CALTANOR_HANDLE handle);

        [DllImport(lib, PreserveSig = false)]
        public static extern int caltanor_getWhichEye(CALTANOR_HANDLE handle);

        [DllImport(lib, PreserveSig = false)]
        public static extern void caltanor_setWhichEye(CALTANOR_HANDLE handle, int whichEye);

        [DllImport(lib, PreserveSig = false)]
        public static extern void caltanor_getIrisMargins(CALTANOR_HANDLE handle,
            out int left, out int right, out int top, out int bottom);

        [DllImport(lib, PreserveSig = false)]
        public static extern void caltanor_setIrisMargins(CALTANOR_HANDLE handle,
            int left, int right, int top, int bottom);

        /// <summary>
        /// The MarshalAs on the return value applies to the output parameter that stands in for the
        /// HRESULT return.
        /// </summary>
        [DllImport(lib, PreserveSig = false)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern CaptureMode caltanor_getBMTMode(CALTANOR_HANDLE handle);

        [DllImport(lib, PreserveSig = false)]
        public static extern void caltanor_setBMTMode(CALTANOR_HANDLE handle,
            [MarshalAs(UnmanagedType.I4)] CaptureMode mode);

        /// <summary>
        /// [In, Out] marshals the event argument in both directions, so fields written by native
        /// code come back to the caller.
        /// </summary>
        [DllImport(lib)]
        public static extern int caltanor_readEvent(CALTANOR_HANDLE handle,
            [In, Out] CALTANOR_EVENT _event, int timeout);

        [DllImport(lib)]
        public static extern int caltanor_cancelPendingReadEvent(CALTANOR_HANDLE handle);

        /// <summary>
        /// This returns a raw int, so the caller compares it against the CaltanorError codes.
        /// </summary>
        [DllImport(lib)]
        public static extern int caltanor_clearEventQueue(CALTANOR_HANDLE handle);
    }
}
