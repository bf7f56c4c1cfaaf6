// Stand-in for Windows' Service Control Manager, used off Windows where Mono's ServiceController
// does not work. Its service database is the UTF-8 text file named by the environment variable
// SCM_STANDIN_FILE, one service a line: name, display name, status name and optionally Disabled,
// separated by tabs.
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace System.ServiceProcess
{
    public class ServiceController : IDisposable
    {
        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; private set; }

        public string DisplayName
        {
            get { return FindLine(ReadLines())[1]; }
        }

        public ServiceControllerStatus Status
        {
            get { return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), FindLine(ReadLines())[2]); }
        }

        public static ServiceController[] GetServices()
        {
            List<ServiceController> services = new List<ServiceController>();
            foreach (string[] fields in ReadLines())
                services.Add(new ServiceController(fields[0]));
            return services.ToArray();
        }

        /// <summary>
        /// Start here sets the status straight to Running, even for a service that already runs;
        /// the real ServiceController throws InvalidOperationException when the service is already
        /// running.
        /// </summary>
        public void Start()
        {
            List<string[]> lines = ReadLines();
            string[] fields = FindLine(lines);
            if (fields.Length > 3 && fields[3] == "Disabled")
                throw new InvalidOperationException(string.Format("Cannot start service {0}: it is disabled.", ServiceName));

            fields[2] = ServiceControllerStatus.Running.ToString();
            StringBuilder text = new StringBuilder();
            foreach (string[] line in lines)
                text.Append(string.Join("\t", line)).Append('\n');
            File.WriteAllText(DatabasePath(), text.ToString(), new UTF8Encoding(false));
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= deadline)
                    throw new TimeoutException(string.Format("Service {0} did not reach {1} in time.", ServiceName, desiredStatus));
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
        }

        private string[] FindLine(List<string[]> lines)
        {
            foreach (string[] fields in lines)
            {
                if (string.Equals(fields[0], ServiceName, StringComparison.OrdinalIgnoreCase))
                    return fields;
            }
            throw new InvalidOperationException(string.Format("Service {0} was not found.", ServiceName));
        }

        private static List<string[]> ReadLines()
        {
            List<string[]> lines = new List<string[]>();
            foreach (string line in File.ReadAllLines(DatabasePath(), Encoding.UTF8))
            {
                if (line.Trim().Length > 0)
                    lines.Add(line.Split('\t'));
            }
            return lines;
        }

        private static string DatabasePath()
        {
            return Environment.GetEnvironmentVariable("SCM_STANDIN_FILE");
        }
    }
}
