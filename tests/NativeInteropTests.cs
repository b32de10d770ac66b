/*
 * Checks the adapter's delegates. Progress reaches a local engine through Module1's pointer,
 * ExitByException throws the code it is given, LogDebug writes to Trace, and NativeRecord copies
 * then clears a record.
 */
using System.Diagnostics;
using System.IO;
using NativeInterop;
using XenApiAdapter;
using Xunit;

public unsafe class NativeInteropTests
{
    [Fact]
    public void ProgressReachesTheEngine()
    {
        XenApiAdapterAlgorithm engine = new XenApiAdapterAlgorithm();
        // The field holds the address of a local, so the finally block clears it before the method
        // returns.
        Module1.XenApiAdapterAlgorithmPtr_ = &engine;
        try
        {
            ThinCliProtocolDelegates.ObserveProgressLimit(1000);
            ThinCliProtocolDelegates.ObserveProgress(300);
            ThinCliProtocolDelegates.ObserveProgress(200);
        }
        finally
        {
            Module1.XenApiAdapterAlgorithmPtr_ = null;
        }
        // Total comes from the limit, 1000; Transferred sums the deltas, 300 + 200 = 500.
        Assert.Equal(1000ul, engine.Total);
        Assert.Equal(500ul, engine.Transferred);
        // These calls run with the pointer cleared, so the test fails if progress calls throw when
        // no engine is set.
        ThinCliProtocolDelegates.ObserveProgressLimit(1000);
        ThinCliProtocolDelegates.ObserveProgress(300);
    }

    [Fact]
    public void ExitByExceptionCarriesTheCode()
    {
        Assert.Equal(3, Assert.Throws<ExitException>(() => ThinCliProtocolDelegates.ExitByException(3)).Result);
    }

    [Fact]
    public void LogDebugReachesTrace()
    {
        StringWriter written = new StringWriter();
        TextWriterTraceListener listener = new TextWriterTraceListener(written);
        Trace.Listeners.Add(listener);
        try
        {
            ThinCliProtocolDelegates.LogDebug("x", null);
        }
        finally
        {
            Trace.Listeners.Remove(listener);
        }
        Assert.Equal("x" + System.Environment.NewLine, written.ToString());
    }

    [Fact]
    public void NativeRecordCopiesAndReleases()
    {
        int left = 0;
        int right = 0x01020304;
        // The ints act as record memory: Copy must put right's value into left, and Release must
        // zero left.
        NativeRecord.Copy((NativeRecord*)&left, (NativeRecord*)&right);
        Assert.Equal(0x01020304, left);
        NativeRecord.Release((NativeRecord*)&left);
        Assert.Equal(0, left);
    }
}
