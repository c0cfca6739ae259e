using System;
using System.IO;
using System.Linq;
using Example;

namespace PeakSpectatorMode.Tests
{
    // Drives the example host in-process with its output captured; each test gets its own config folder.
    public abstract class HostTest : IDisposable
    {
        private readonly TextWriter _console = Console.Out;
        protected readonly StringWriter Output = new StringWriter();
        protected readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "psm-tests", Guid.NewGuid().ToString("N"));
        protected Host Host;

        protected HostTest()
        {
            Directory.CreateDirectory(ConfigDir);
            Console.SetOut(Output);
        }

        protected string ConfigPath => Path.Combine(ConfigDir, "com.IxlaVik.peakspectatormode.cfg");

        protected Host Start(params string[] args) => Host = new Host(new[] { "--config-dir", ConfigDir }.Concat(args).ToArray());

        protected void Run(params string[] lines)
        {
            foreach (string line in lines) Host.Execute(line);
        }

        // An exception in a frame is logged by the engine and the frame goes on; a test that saw one fails.
        public void Dispose()
        {
            Host?.Dispose();
            Console.SetOut(_console);
            Directory.Delete(ConfigDir, true);
            Xunit.Assert.DoesNotContain("[Error  :   Unity Log]", Output.ToString());
        }
    }
}
