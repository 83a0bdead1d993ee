/*
 * Hosts the process as a Windows service, handing a single Service1 instance to the service
 * control manager, which blocks in Run.
 */
using System.ServiceProcess;

namespace MWPService
{
    static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Service1()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
