/*
 * Entry point that runs a single DeviceManagerService under the Windows service control manager
 * through ServiceBase.Run.
 */
using System.ServiceProcess;

namespace dalledex
{
    static class Program
    {
        static void Main(string[] args)
        {
            DeviceManagerService myService = new DeviceManagerService();
            ServiceBase[] ServicesToRun = new ServiceBase[] { myService };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
