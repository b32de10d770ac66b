// Stand-in for the native engine that loads the adapter and drives the transfer, a host program
// that is not rebuilt here. It only keeps the total and the count of bytes transferred so far.
public struct XenApiAdapterAlgorithm
{
    public ulong Total;
    public ulong Transferred;

    public void setTotandLaunchThread(ulong total)
    {
        this.Total = total;
        this.Transferred = 0;
    }

    public void reportDeltaTansfered(ulong delta)
    {
        this.Transferred += delta;
    }
}
