/*
 * Wraps ServiceController to list all services, read one service's status as its enum name such as
 * "Running", and start one, each through a short-lived controller that is disposed after use.
 */
using ServiceMonitorPro.Wpf.Models;
using System;
using System.Collections.Generic;
using System.ServiceProcess;

namespace ServiceMonitorPro.Wpf.Services
{
    public class WindowsServiceManager
    {
        /// <summary>
        /// A start may block its caller this long, so a monitoring pass can be held up to 30
        /// seconds per service.
        /// </summary>
        private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);

        public List<ServiceItem> GetAllServices()
        {
            List<ServiceItem> result = new List<ServiceItem>();
            foreach (ServiceController controller in ServiceController.GetServices())
            {
                using (controller)
                {
                    result.Add(new ServiceItem
                    {
                        ServiceName = controller.ServiceName,
                        DisplayName = controller.DisplayName,
                        Status = controller.Status.ToString()
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Throws for a service that does not exist.
        /// </summary>
        public string GetStatus(string serviceName)
        {
            using (ServiceController controller = new ServiceController(serviceName))
            {
                return controller.Status.ToString();
            }
        }

        /// <summary>
        /// Starts the service and waits a bounded time for it to run; any failure gives false and
        /// its reason.
        /// </summary>
        public bool StartService(string serviceName, out string error)
        {
            error = null;
            try
            {
                using (ServiceController controller = new ServiceController(serviceName))
                {
                    controller.Start();
                    controller.WaitForStatus(ServiceControllerStatus.Running, StartTimeout);
                }
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                // A timeout also lands here, so false can mean the service is still starting
                // rather than refused.
                return false;
            }
        }
    }
}
