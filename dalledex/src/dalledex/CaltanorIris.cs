namespace dalledex {
  using System; 
  using System.ComponentModel;
  using System.Diagnostics;
  using System.Runtime.InteropServices.ComTypes;
  using System.Runtime.InteropServices;   

  /// <summary>
  /// A component that provides iris services.
  /// </summary>
  /// <remarks>
  /// <note type="caution">
  /// The following constants <see cref="CALTANOR_LEFT_EYE"/>, <see cref="CALTANOR_RIGHT_EYE"/> and
  /// <see cref="CALTANOR_BOTH_EYES"/> MUST be identical to the corresponding values of the
  /// <see cref="CALTANOR_EYE"/> constants in native world. A static assertion is commonly provided.
  /// </note>
  /// </remarks>
  public class CaltanorIris : Component {

    /// <summary>
    /// Left eye selection.
    /// </summary>
    public const int CALTANOR_LEFT_EYE = 1;

    /// <summary>
    /// Right eye selection.
    /// </summary>
    public const int CALTANOR_RIGHT_EYE = 2;

    /// <summary>
    /// Both eye selection.
    /// </summary>
    public const int CALTANOR_BOTH_EYES = 3;

    /// <summary>
    /// Initializes a new instance of <see cref="CaltanorIris"/> with its default values.
    /// </summary>
    /// <remarks>
    /// You must call the <see cref="OpenDevice"/> to open an acquisition device before starting
    /// using the instance.
    /// </remarks>
    public CaltanorIris() {

      this.InitializeComponent();
      this.Initialize();

    }

    /// <summary>
    ///  Constructor which initializes iris driver.
    /// </summary>
    /// <param name="container">Instance of <see cref="System.ComponentModel.IContainer"/>.</param>
    public CaltanorIris(IContainer container) {

      container.Add(this);
      this.InitializeComponent();
      this.Initialize();

    }

    /// <summary>
    /// Cleans up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing) {

      Logger.WriteEntry("{0}: CaltanorIris.Dispose", DateTime.Now);
      // Buffers and the native handle are released only when disposing explicitly, and only if the
      // container exists; the finalizer path leaves them to their own SafeHandle finalizers.
      if( disposing && (this.components != null) ) {

        this.components.Dispose();   
        
        if (this.buffers != null) {
          Logger.WriteEntry("{0}: buffers.Dispose() in CaltanorIris.Dispose", DateTime.Now);
          this.buffers.Dispose();
          this.buffers = null;
        }
        Logger.WriteEntry("{0}: hCaltanor.Dispose() in CaltanorIris.Dispose", DateTime.Now);
        // The handle is disposed after the buffers, because the buffers were sized and used for
        // this handle.
        this.hCaltanor.Dispose();

      }
      base.Dispose(disposing);

    }
        
    /// <summary>
    /// Initializes the driver.
    /// </summary>
    /// <remarks>
    /// Once a <see cref="CaltanorIris"/> is created, you must initialize it with this method by
    /// creating a handle to native object.
    /// </remarks>
    private void Initialize() {

      this.hCaltanor = cmirislib.caltanor_createCMIris(caltanor_model.CALTANOR_BMT_MODEL);

    }

    /// <summary>
    /// Retrieves a new device management event.
    /// </summary>
    /// <param name="timeout">Timeout.</param>
    /// <returns>
    /// A new device management event structure if succeeded, otherwise <b>null</b> if
    /// timeout.
    /// </returns>
    /// <exception cref="OperationCanceledException">
    /// The operation has been canceled by the user.
    /// </exception>
    /// <remarks>
    /// Retrieves an <b>newly arrived</b> device management event from queue. If there is no 
    /// such event, the function returns <b>null</b> unless you initiate the call in a blocking
    /// mode by giving a non-zero timeout parameter, in which case the function lets the caller
    /// blocked until certain time has elapsed.<para/>
    /// To cancel a  blocking call momentarily while remaining to pull events in the queue, 
    /// call the <see cref="CancelPendingReadDMEvent"/>. 
    /// </remarks>
    public CALTANOR_DM_EVENT ReadDMEvent(int timeout) {

      CALTANOR_DM_EVENT deviceEvent = new CALTANOR_DM_EVENT();
      int rc;

      try {
        // The return code decides the outcome: 0 fills the event, -1 is a timeout, -2 and -3 are
        // cancellation, and any other value becomes a Win32Exception carrying that code.
        rc = cmirislib.caltanor_readDMEvent(this.hCaltanor, deviceEvent, timeout);
        switch (rc) {
        case CaltanorError.SUCCESS:
          return deviceEvent;
        case CaltanorError.WAIT_TIMEOUT:
          return null;
        case CaltanorError.READ_EVENT_CANCELLED:
        case CaltanorError.INVALID_HANDLE:
          throw new OperationCanceledException();
        default:
          throw new Win32Exception(rc);
        }
      }
      catch (ObjectDisposedException) {
        throw new OperationCanceledException();
      }

    }

    /// <summary>
    /// Cancels the pending <see cref="ReadDMEvent"/>.
    /// </summary>
    public void CancelPendingReadDMEvent() {

      cmirislib.caltanor_cancelPendingReadDMEvent(this.hCaltanor);

    }

    /// <summary>
    /// Cancels the pending <see cref="ReadEvent"/>.
    /// </summary>
    public void CancelPendingReadEvent() {

      cmirislib.caltanor_cancelPendingReadEvent(this.hCaltanor);
      
    }

    /// <summary>
    /// Opens an iris acquisition device and preparing for capturing.
    /// </summary>
    /// <param name="info">
    /// Device information. If <b>null</b>, the first available device is opened.
    /// </param>
    /// <exception cref="Win32Exception">
    /// Failed to open device or internal error.
    /// </exception>
    /// <see cref="CALTANOR_DEVICE_INFO"/>
    public void OpenDevice(CALTANOR_DEVICE_INFO info) {

      // The buffers are allocated only after the device opens, and only once; reopening without
      // closing keeps the existing block.
      cmirislib.caltanor_openDevice(this.hCaltanor, info);
      if (this.buffers == null) {
        this.buffers = new CaptureBuffers(this.hCaltanor);
      }

    }

    /// <summary>
    /// Closes an iris acquisition device.
    /// </summary>
    /// <exception cref="Win32Exception">Internal error.</exception>
    /// <exception cref="InvalidOperationException">You must call <see cref="OpenDevice"/> first.</exception>
    public void CloseDevice() {

      Logger.WriteEntry("{0}: CaltanorIris.CloseDevice", DateTime.Now);
      try {
        Logger.WriteEntry("{0}: cmirislib.caltanor_closeDevice() in CaltanorIris.CloseDevice", DateTime.Now);

        cmirislib.caltanor_closeDevice(this.hCaltanor);
      }
      catch (ObjectDisposedException) {
      }
      // Buffers are released even when closing throws ObjectDisposedException, so the next
      // OpenDevice allocates a fresh block sized for the device.
      if (this.buffers != null) {
        Logger.WriteEntry("{0}: buffers.Dispose() in CaltanorIris.CloseDevice", DateTime.Now);
        this.buffers.Dispose();
        this.buffers = null;
      }

    }

    /// <summary>
    /// The mode and eye must be set before the capture starts; whichEye should be one of the
    /// CALTANOR eye constants.
    /// </summary>
    public void StartCapture(CaptureMode mode, int whichEye){
      // The capture lock serialises start, stop and force, so a stop cannot interleave between the
      // mode setup and the start.
      lock (this.CaptureLock) {
        cmirislib.caltanor_setBMTMode(this.hCaltanor, mode);
        cmirislib.caltanor_setWhichEye(this.hCaltanor, whichEye);
        try
        {            
            // This dereferences buffers, so OpenDevice must have succeeded first; otherwise a
            // NullReferenceException escapes. A COMException is logged and passed on.
            cmirislib.caltanor_startCapture(this.hCaltanor, (int)this.buffers.ByteLength, this.buffers);
        }
      
        catch (System.Runtime.InteropServices.COMException e)
        {
            Logger.WriteEntry("{0}: COMException in CaltanorIris.StartCapture:\n{1} (ErrorCode={2})\n{3}",
                DateTime.Now, e.Message, e.ErrorCode, e.StackTrace);
            throw;
        }
      }
    }

    /// <summary>
    /// Schedules to stop capturing.
    /// </summary>
    /// <exception cref="InvalidOperationException">CaltanorIris.OpenDevice must be called first.</exception>
    /// <exception cref="InvalidOperationException">CaltanorIris.StartCapture must be called first.</exception>
    public void StopCapture() {

      lock (this.CaptureLock) {
        try {
          cmirislib.caltanor_stopCapture(this.hCaltanor);
        }
        catch (System.Runtime.InteropServices.COMException e)	
        {
            Logger.WriteEntry("{0}: COMException in CaltanorIris.StopCapture:\n{1} (ErrorCode={2})\n{3}",
                 DateTime.Now, e.Message, e.ErrorCode, e.StackTrace);
            throw;
        }
      }

    }

    /// <summary>
    /// Forces a CAPTURE_COMPLETE in the next frame unconditionally.
    /// </summary>
    /// <exception cref="InvalidOperationException">CaltanorIris.OpenDevice must be called first.</exception>
    /// <exception cref="InvalidOperationException">CaltanorIris.StartCapture must be called first.</exception>
    public void ForceCapture() {

      lock(this.CaptureLock) {
        try {
          cmirislib.caltanor_forceCapture(this.hCaltanor);
        }
        catch (System.Runtime.InteropServices.COMException e) {
            Logger.WriteEntry("{0}: COMException in CaltanorIris.ForceCapture:\n{1} (ErrorCode={2})\n{3}",
                DateTime.Now, e.Message, e.ErrorCode, e.StackTrace);
            throw;
        }
      }

    }

    /// <summary>
    /// Clears the queue.
    /// </summary>
    public void ClearEventQueue() {

      cmirislib.caltanor_clearEventQueue(this.hCaltanor);

    }

    /// <summary>
    /// Retrives a new device event.
    /// </summary>
    /// <param name="timeout">Timeout in millisecond.</param>
    /// <returns>
    /// A <see cref="CALTANOR_EVENT"/> structure if succeeded, otherwise <b>null</b> if
    /// timeout.
    /// </returns>
    /// <exception cref="OperationCanceledException">
    /// The operation has been canceled by the user.
    /// </exception>
    /// <remarks>
    /// Retrieves a newy arrived device event from queue. If there is no such event, the
    /// function returns <b>null</b> unless you initiate the call in a blocking mode by giving
    /// non-zero timeout parameter, in which case the function lets the caller blocked until
    /// certain time has elapsed. <para/>
    /// To cancel a blocking call momentarily for exit your program while remaining to pull
    /// events in the queue, call the <see cref="CancelPendingReadEvent"/> when you no longer
    /// need to wait for new events.
    /// </remarks>
    public CALTANOR_EVENT ReadEvent(int timeout) {

      CALTANOR_EVENT evt = new CALTANOR_EVENT();
      int rc;

      try {
        // This follows the same return-code contract as ReadDMEvent: 0 is an event, -1 is a
        // timeout, and -2 or -3 is cancellation.
        rc = cmirislib.caltanor_readEvent(this.hCaltanor, evt, timeout);
        switch (rc) {
        case CaltanorError.SUCCESS:
          return evt;
        case CaltanorError.WAIT_TIMEOUT:
          return null;
        case CaltanorError.READ_EVENT_CANCELLED:
        case CaltanorError.INVALID_HANDLE:
          throw new OperationCanceledException();
        default:
          throw new Win32Exception(rc);
        }
      }
      catch (ObjectDisposedException) {
        throw new OperationCanceledException();
      }

    }


    /// <summary>
    /// This hands a preview buffer back to the native library; a COM failure is logged and not
    /// rethrown.
    /// </summary>
    public void ReleasePreviewBuffer(System.IntPtr buffer) {
      try
      {
          cmirislib.caltanor_releasePreviewBuffer(this.hCaltanor, buffer);
      }
      catch (System.Runtime.InteropServices.COMException e)
      {
          Logger.WriteEntry("{0}: COMException in CaltanorIris.ReleaseBuffer:\n{1} (ErrorCode={2})\n{3}",
               DateTime.Now, e.Message, e.ErrorCode, e.StackTrace);
      }
    }

    /// <summary>
    /// Initializes the component.
    /// </summary>
    /// <remarks>
    /// This method must be called in the constructor instead of <see cref="Initialize"/> which
    /// releases any resourcs allocated by the method during destruction.
    /// </remarks>
    private void InitializeComponent() {

      this.components = new System.ComponentModel.Container();

    }

    /// <summary>
    /// Handle to native object.
    /// </summary>
    private CALTANOR_HANDLE hCaltanor;

    /// <summary>
    /// Capture buffers allocated when the device is opened.
    /// </summary>
    private CaptureBuffers buffers;

    /// <summary>
    /// Container of components.
    /// </summary>
    private System.ComponentModel.IContainer components;

    /// <summary>
    /// Variable to sync code involving capture.
    /// </summary>
    private object CaptureLock = new object();
  }

  /// <summary>
  /// Camera buffers used by iris library to capture images.
  /// </summary>
  public class CaptureBuffers : SafeBuffer {
    
    /// <summary>
    /// Constructs a new instance of <see cref="CaptureBuffers"/>.
    /// </summary>
    /// <param name="hCaltanor">Handle to native object.</param>
    public CaptureBuffers(CALTANOR_HANDLE hCaltanor) : base(true) {

      // The native library reports the size; the third argument 2 is passed as it stands.
      int sizebuffer = cmirislib.caltanor_getBufferSize(hCaltanor,
        caltanor_buffer_type.CALTANOR_CAPTURE_BUFFERS, 2);
      // The memory comes from the COM task allocator, so ReleaseHandle must free it with
      // FreeCoTaskMem and with nothing else.
      this.handle = Marshal.AllocCoTaskMem(sizebuffer);
      Logger.WriteEntry("\n{0}: CaptureBuffers.ctor: size=0x{1,-8:x}({1}), handle=0x{2,-8:x}\n",
        DateTime.Now, sizebuffer, (long)this.handle);
      // Initialize sets ByteLength, which StartCapture passes to the native side as the buffer
      // length.
      this.Initialize((ulong)sizebuffer);

    }

    /// <summary>
    /// Frees the memory block.
    /// </summary>
    /// <returns><b>true</b>.</returns>
    /// <remarks>
    /// You shouldn't call this method explicitly. It is automaticlly called by helper methods in
    /// <see cref="System.Runtime.InteropServices"/> namespace when the instance created by this
    /// constructor is no longer relevant. 
    /// </remarks>
    protected override bool ReleaseHandle() {

      Logger.WriteEntry("\n{0}: CaptureBuffers.ReleaseHandle\n", DateTime.Now);
      Marshal.FreeCoTaskMem(this.handle);

      return true;

    }

  }
}
