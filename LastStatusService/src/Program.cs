/*
 * Entry point that hands a single LastStatus instance to the service control manager, which then
 * drives its start and stop.
 */
namespace LastStatusService
{
    using System.ServiceProcess;

    internal static class Program
    {
        private static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new LastStatus()
            };
            // Blocks until the service stops.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
