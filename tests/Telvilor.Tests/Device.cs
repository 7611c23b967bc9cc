namespace PrisaNix.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;

    /// <summary>
    /// Runs the device stand-in from stubs/ on a pseudo-terminal of its own and keeps the commands
    /// it prints.
    /// </summary>
    public class Device : IDisposable
    {
        private readonly List<string> commands = new List<string>();

        public Device()
        {
            Port = Path.Combine(Path.GetTempPath(), "ttyTelvilor" + Guid.NewGuid().ToString("N"));
            var info = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "TelvilorDevice.dll"), Port });
            info.RedirectStandardOutput = true;
            Process = Process.Start(info);
            Process.OutputDataReceived += (sender, e) =>
            {
                lock (commands)
                {
                    commands.Add((e.Data ?? "").Trim());
                }
            };
            Process.BeginOutputReadLine();
            if (!SpinWait.SpinUntil(() => File.Exists(Port), 20000))
            {
                throw new TimeoutException("The device stand-in did not start");
            }
        }

        public string Port { get; }

        public Process Process { get; }

        /// <summary>
        /// A Telvilor as a caller sets it up: the shipped model file, this port, the first model.
        /// </summary>
        public Telvilor Connect()
        {
            var telvilor = new Telvilor();
            telvilor.SerialPort = Port;
            telvilor.TelvilorModel = "TV-210";
            return telvilor;
        }

        public void Clear()
        {
            lock (commands)
            {
                commands.Clear();
            }
        }

        /// <summary>
        /// The position of the command among those the device printed, once it has arrived, or -1.
        /// </summary>
        public int Received(string command)
        {
            int position = -1;
            SpinWait.SpinUntil(() =>
            {
                lock (commands)
                {
                    position = commands.IndexOf(command);
                }
                return position >= 0;
            }, 2000);
            return position;
        }

        public void Dispose()
        {
            Process.Kill();
            Process.WaitForExit();
            File.Delete(Port);
        }
    }
}
