/*
 * Runs the copy as a host would. The engine's address is stored before any delegate call, the disk
 * is read in 64 KiB blocks whose sizes are reported as progress, and the result leaves through an
 * ExitException whose Result becomes the exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using VhdDotNet;
using XenApiAdapter;

namespace Example
{
    /// <summary>
    /// Does the host's part: sets the engine, then copies a VHD or VMDK disk to a raw file through
    /// the adapter's delegates. Usage: Example.exe DISK OUT
    /// </summary>
    internal static class Program
    {
        private static unsafe int Main(string[] args)
        {
            // Sends Trace output, including LogDebug text, to the console.
            Trace.Listeners.Add(new ConsoleTraceListener());
            XenApiAdapterAlgorithm engine = new XenApiAdapterAlgorithm();
            Module1.XenApiAdapterAlgorithmPtr_ = &engine;
            try
            {
                try
                {
                    using (VhdStream disk = new VhdStream(args[0]))
                    using (FileStream output = File.Create(args[1]))
                    {
                        // The total is set before any progress is reported; a 4 MiB disk then
                        // takes 64 full reads.
                        ThinCliProtocolDelegates.ObserveProgressLimit(disk.Length);
                        byte[] block = new byte[65536];
                        int read;
                        while ((read = disk.Read(block, 0, block.Length)) > 0)
                        {
                            output.Write(block, 0, read);
                            ThinCliProtocolDelegates.ObserveProgress(read);
                        }
                    }
                    ThinCliProtocolDelegates.LogDebug(string.Format("Transferred {0} of {1} bytes.", engine.Transferred, engine.Total), null);
                    ThinCliProtocolDelegates.ExitByException(0);
                }
                catch (Exception e) when (!(e is ExitException))
                {
                    // The filter lets the exit-code-0 exception pass through to the outer catch
                    // instead of becoming code 1. A missing argument also ends up here, with code
                    // 1.
                    ThinCliProtocolDelegates.LogDebug(e.Message, null);
                    ThinCliProtocolDelegates.ExitByException(1);
                }
            }
            catch (ExitException e)
            {
                return e.Result;
            }
            return 0;
        }
    }
}
