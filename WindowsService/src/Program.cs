/*
 * Entry point that hands the single asset update service to ServiceBase.Run, which blocks while it
 * runs.
 */
using System.ServiceProcess;

namespace WindowsService
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new AssetUpdateSchedulerService()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
