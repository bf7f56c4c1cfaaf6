using System;
using System.IO;
using System.Text;
using Xunit;

// The tests change process-wide environment variables, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServiceMonitorPro.Wpf.Tests
{
    /// <summary>
    /// Points XDG_CONFIG_HOME (where the config file lives) and SCM_STANDIN_FILE (the stand-in's
    /// service database) at a temporary folder for one test.
    /// </summary>
    public sealed class TestEnvironment : IDisposable
    {
        private static readonly string[] Names = { "XDG_CONFIG_HOME", "SCM_STANDIN_FILE" };
        private readonly string[] _saved = new string[Names.Length];

        public TestEnvironment(params string[] serviceLines)
        {
            Folder = Path.Combine(Path.GetTempPath(), "smp-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            ServiceFile = Path.Combine(Folder, "services.txt");
            File.WriteAllText(ServiceFile, string.Join("\n", serviceLines) + "\n", Encoding.UTF8);

            string[] values = { Path.Combine(Folder, "config"), ServiceFile };
            for (int i = 0; i < Names.Length; i++)
            {
                _saved[i] = Environment.GetEnvironmentVariable(Names[i]);
                Environment.SetEnvironmentVariable(Names[i], values[i]);
            }
        }

        public string Folder { get; private set; }
        public string ServiceFile { get; private set; }

        public string ReadServiceFile()
        {
            return File.ReadAllText(ServiceFile, Encoding.UTF8);
        }

        public void Dispose()
        {
            for (int i = 0; i < Names.Length; i++)
                Environment.SetEnvironmentVariable(Names[i], _saved[i]);
            Directory.Delete(Folder, true);
        }
    }
}
