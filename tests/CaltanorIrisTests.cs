using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using dalledex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class CaltanorIrisTests
    {
        /// <summary>Reads events until one of the kind comes, handing preview frames back.</summary>
        static CALTANOR_EVENT Next(CaltanorIris iris, DeviceEvent kind)
        {
            // Up to 100 events, each waiting up to 1 s. A null read fails the test rather than
            // retrying.
            for (int i = 0; i < 100; i++)
            {
                CALTANOR_EVENT e = iris.ReadEvent(1000);
                Assert.NotNull(e);
                // Every preview frame is released, as the service does, even when another kind is
                // sought.
                if (e.Event == DeviceEvent.PREVIEW_FRAME_INFO)
                    iris.ReleasePreviewBuffer(e.Frame);
                if (e.Event == kind)
                    return e;
            }
            throw new TimeoutException(kind.ToString());
        }

        [Fact]
        public void CapturesThroughTheDriver()
        {
            string device = Camera.Plug("SN-IRIS-1");
            var container = new Container();
            var iris = new CaltanorIris(container);

            CALTANOR_DM_EVENT arrival = iris.ReadDMEvent(2000);
            Assert.Equal(DMEvent.DEVICE_ARRIVAL, arrival.Event);
            Assert.Equal("SN-IRIS-1", arrival.SerialNumber);
            Assert.Equal("BMT-20", arrival.Model);
            iris.OpenDevice(null);

            iris.StartCapture(CaptureMode.AUTO, CaltanorIris.CALTANOR_BOTH_EYES);
            CALTANOR_EVENT frame = Next(iris, DeviceEvent.PREVIEW_FRAME_INFO);
            // The preview frame is the size of two 640*480 eye images, as is the both-eyes sample.
            Assert.Equal(640 * 480 * 2, frame.FrameLength);
            Assert.Equal(0, frame.DetectedEyes);
            Assert.NotEmpty(frame.Feedback);
            CALTANOR_EVENT selected = Next(iris, DeviceEvent.IRIS_IMAGES_SELECTED);
            Assert.Equal(2, selected.NumImages);
            // The left eye comes first, and the service concatenates the images in that order.
            Assert.Equal(CaltanorIris.CALTANOR_LEFT_EYE, selected.Images[0].Eye);
            Assert.Equal(640 * 480, selected.Images[1].ImageLength);
            Assert.Equal(DeviceEvent.CAPTURE_DONE, iris.ReadEvent(1000).Event);

            // MANUAL waits for ForceCapture, which selects at the next frame.
            iris.StartCapture(CaptureMode.MANUAL, CaltanorIris.CALTANOR_LEFT_EYE);
            iris.ForceCapture();
            Assert.Equal(DeviceEvent.PREVIEW_FRAME_INFO, Next(iris, DeviceEvent.PREVIEW_FRAME_INFO).Event);
            CALTANOR_EVENT forced = iris.ReadEvent(1000);
            Assert.Equal(DeviceEvent.IRIS_IMAGES_SELECTED, forced.Event);
            Assert.Equal(1, forced.NumImages);
            Assert.Equal(CaltanorIris.CALTANOR_LEFT_EYE, forced.Images[0].Eye);
            Assert.Equal(DeviceEvent.CAPTURE_DONE, iris.ReadEvent(1000).Event);

            // A read blocked for up to 10 s must throw when cancelled, not return null.
            Task<CALTANOR_EVENT> waiting = Task.Run(() => iris.ReadEvent(10000));
            System.Threading.Thread.Sleep(200);
            iris.CancelPendingReadEvent();
            Assert.Throws<OperationCanceledException>(() => waiting.GetAwaiter().GetResult());

            // Deleting the device file unplugs the camera.
            File.Delete(device);
            CALTANOR_DM_EVENT removal = iris.ReadDMEvent(2000);
            Assert.Equal(DMEvent.DEVICE_REMOVAL, removal.Event);
            Assert.Equal("SN-IRIS-1", removal.SerialNumber);
            iris.CloseDevice();
            container.Dispose();
        }

        [Fact]
        public void CapturesWithoutAContainer()
        {
            Camera.Plug("SN-IRIS-2");
            using (var iris = new CaltanorIris())
            {
                iris.OpenDevice(null);
                iris.StartCapture(CaptureMode.AUTO, CaltanorIris.CALTANOR_BOTH_EYES);
                Next(iris, DeviceEvent.CAPTURE_DONE);
                iris.CloseDevice();
            }
        }

        [Fact]
        public void ReadsTimeOutAndCancel()
        {
            Camera.Unplug();
            var container = new Container();
            var iris = new CaltanorIris(container);
            Assert.Null(iris.ReadDMEvent(100));
            Assert.Null(iris.ReadEvent(100));
            // A cancel with no read pending still makes the next read throw.
            iris.CancelPendingReadDMEvent();
            Assert.Throws<OperationCanceledException>(() => iris.ReadDMEvent(1000));
            container.Dispose();
            // After the container is disposed, reads throw too.
            Assert.Throws<OperationCanceledException>(() => iris.ReadDMEvent(100));
        }
    }
}
