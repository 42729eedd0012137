using System.ServiceProcess;

namespace Torritix.Core
{
    public static class WinServiceUtils
    {
        /// <summary>
        /// Throws when no service has that name.
        /// </summary>
        public static ServiceControllerStatus GetServiceStatus(string serviceName)
        {
            using (var controller = new ServiceController(serviceName))
            {
                return controller.Status;
            }
        }
    }
}
