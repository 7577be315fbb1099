using System;
using System.IO;

namespace Tests
{
    /// <summary>Plugs and unplugs the stand-in camera through its device file (CMIRIS_DEVICE).</summary>
    static class Camera
    {
        /// <summary>
        /// Unique to this test process.
        /// </summary>
        public static readonly string DeviceFile = Path.Combine(Path.GetTempPath(), "cmiris-tests-" + Guid.NewGuid());

        static Camera()
        {
            // Set in the static constructor, so it is in place before the first Plug or Unplug and
            // before any camera is created.
            Environment.SetEnvironmentVariable("CMIRIS_DEVICE", DeviceFile);
        }

        public static string Plug(string serial)
        {
            File.WriteAllText(DeviceFile, serial + "\n");
            return DeviceFile;
        }

        public static void Unplug()
        {
            File.Delete(DeviceFile);
        }
    }
}
