/*
 * Declares a four-byte value type with no managed fields, whose copy and release operations go
 * through pointers to native routines in Module1.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.VisualC;

namespace NativeInterop
{
    /// <summary>
    /// The fixed size of 4 reserves the space without declaring any fields, so the contents are
    /// only reached through the native routines.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    [NativeCppClass]
    [DebugInfoInPDB]
    [MiscellaneousBits(64)]
    internal struct NativeRecord
    {
        [SpecialName]
        public static unsafe void Copy(NativeRecord* _Left, NativeRecord* _Right)
        {
            Module1.CopyNativeRecord(_Left, _Right);
        }

        [SpecialName]
        public static unsafe void Release(NativeRecord* _This)
        {
            Module1.ReleaseNativeRecord(_This);
        }
    }
}
