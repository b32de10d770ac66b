using NativeInterop;

/// <summary>
/// Module-level members of the native assembly, in the global namespace so that every namespace
/// finds them.
/// </summary>
internal static unsafe class Module1
{
    /// <summary>
    /// The native engine that drives the transfer; null until the host sets it.
    /// </summary>
    public static XenApiAdapterAlgorithm* XenApiAdapterAlgorithmPtr_;

    /// <summary>
    /// NativeRecord's copy: the 4 bytes of *_Right into *_Left.
    /// </summary>
    public static void CopyNativeRecord(NativeRecord* _Left, NativeRecord* _Right)
    {
        *(int*)_Left = *(int*)_Right;
    }

    /// <summary>
    /// NativeRecord's release: *_This cleared to zeros.
    /// </summary>
    public static void ReleaseNativeRecord(NativeRecord* _This)
    {
        *(int*)_This = 0;
    }
}
