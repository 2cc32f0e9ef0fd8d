/*
 * Runs the parse worker from the command line with an input path, an output path and a pattern,
 * and prints each event it raises. Main then blocks until the completed, cancelled or error
 * handler sets the gate, and returns 1 only after an error.
 */
using System;
using System.Threading;
using LibraryFSharp.ParceTxtFileRennorix;

namespace Example
{
    internal static class Program
    {
        // Example.exe <input file> <output file> <pattern>
        private static int Main(string[] args)
        {
            int result = 0;
            var done = new ManualResetEventSlim();
            var worker = new ParseBackgroundWorker(args[0], args[1], args[2]);
            worker.Started.AddHandler((s, name) => Console.WriteLine("Started: " + name));
            worker.ProgressChanged += (s, e) => Console.WriteLine("Progress: " + s + " %");
            worker.WorkerCompleted += (s, e) => { Console.WriteLine("Completed: " + s); done.Set(); };
            worker.WorkerCancelled += (s, e) => { Console.WriteLine("Cancelled"); done.Set(); };
            worker.WorkerError += (s, e) => { Console.WriteLine("Error: " + ((Exception)s).Message); result = 1; done.Set(); };
            worker.RunWorkerAsync();
            // Main returns only once a terminal handler has set the gate. The result written by
            // the error handler is read only after this.
            done.Wait();
            return result;
        }
    }
}
