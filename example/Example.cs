// An example caller: lists the models, selects one on a port, prints its functions and saves the
// device's settings through a BackgroundWorker.
// Usage: Example <port> <model number> <settings file>
namespace PrisaNix
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Threading;

    class Example
    {
        static void Main(string[] args)
        {
            var telvilor = new Telvilor();
            Console.WriteLine("Supported models: " + string.Join(", ", telvilor.SupportedModels));

            // The port and model are set before anything is read from the device, and args[0],
            // args[1] and args[2] must all be given, or the indexing throws
            // IndexOutOfRangeException.
            telvilor.SerialPort = args[0];
            telvilor.TelvilorModel = args[1];
            Console.WriteLine("Model " + telvilor.TelvilorModel + " from " + telvilor.TelvilorXmlFile);
            foreach (var function in telvilor.SupportedFunctions)
            {
                Console.WriteLine("  " + function + ": " + string.Join(", ", telvilor.GetFunctionParameters(function)));
            }

            // Without this event, Main would return and end the process before the background save
            // finishes; RunWorkerCompleted sets it, and WaitOne holds Main until then.
            var done = new ManualResetEvent(false);
            var worker = new BackgroundWorker();
            // ReportProgress throws InvalidOperationException unless this is true.
            worker.WorkerReportsProgress = true;
            // Passing the worker lets SaveSettings report progress through it, and an exception
            // thrown there reaches RunWorkerCompleted as e.Error instead of ending the process.
            worker.DoWork += (sender, e) => telvilor.SaveSettings(args[2], worker);
            worker.ProgressChanged += (sender, e) => Console.WriteLine("Saving settings: " + e.ProgressPercentage + "%");
            worker.RunWorkerCompleted += (sender, e) =>
            {
                Console.WriteLine(e.Error == null ? "Settings saved to " + Path.GetFullPath(args[2]) : e.Error.Message);
                done.Set();
            };
            worker.RunWorkerAsync();
            done.WaitOne();
        }
    }
}
