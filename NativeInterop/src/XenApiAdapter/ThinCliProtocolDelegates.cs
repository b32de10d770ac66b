/*
 * Supplies static methods meant to be passed around as callbacks. It includes do-nothing stubs, a
 * debug logger and an exit handler that throws ExitException carrying the exit code. Two progress
 * reporters forward counts to the native object at Module1.XenApiAdapterAlgorithmPtr_ and do
 * nothing while that pointer is null.
 */
using System;

using CommandLib;

namespace XenApiAdapter
{
    internal class ExitException : Exception
    {
        /// <summary>
        /// Stays zero unless the exit-code constructor is used.
        /// </summary>
        private int Result_;

        public ExitException(int exitCode)
        {
            Result_ = exitCode;
        }


        public ExitException(string message, Exception inner)
            : base(message, inner)
        {
        }

        public ExitException(string message)
            : base(message)
        {
        }

        public ExitException()
        {
        }

        public int Result
        {
            get { return Result_; }
        }
    }

    /// <summary>
    /// Collection of module level methods that are passed around as delegates.
    /// These might be c++ function pointer's passed down the level, or some other work around
    /// </summary>
    partial class ThinCliProtocolDelegates
    {
        // do nothing, just some delegates

        public static void NoOp(int i)
        {

        }

        public static void NoOp(string s, thinCLIProtocol t)
        {

        }

        public static void NoOp()
        {

        }

        public static void NoOp(string e)
        {

        }

        /// <summary>
        /// Returns an empty string, not null.
        /// </summary>
        public static string NoOpString()
        {
            return "";
        }

        /// <summary>
        /// Never returns: control unwinds to the nearest catch of ExitException, which can read the
        /// code from Result.
        /// </summary>
        public static void ExitByException(int ExitCode)
        {
            throw new ExitException(ExitCode);
        }

        /// <summary>
        /// Ignores the protocol argument and passes only the text to Log.
        /// </summary>
        public static void LogDebug(string s, thinCLIProtocol t)
        {
            Log(s);
        }

        public static void ObserveProgress(long p)
        {
            unsafe
            {
                if (Module1.XenApiAdapterAlgorithmPtr_ != null)
                {
                    // The signed count is cast to ulong, so a negative value wraps: -1 becomes
                    // 18446744073709551615.
                    Module1.XenApiAdapterAlgorithmPtr_->reportDeltaTansfered((ulong) p);
                }
            }
        }

        public static void ObserveProgressLimit(long limit)
        {
            unsafe
            {
                if (Module1.XenApiAdapterAlgorithmPtr_ != null)
                {
                    Module1.XenApiAdapterAlgorithmPtr_->setTotandLaunchThread((ulong) limit);
                }
            }

        }

    }
}
