/*
 * Converts System.IO FileAccess, FileShare and FileOptions values into uint bit masks. Each method
 * tests the .NET flags it recognises one by one and ORs in a fixed bit for each; flags it does not
 * test add nothing, and a None input yields 0. VdiskType names the two image formats that
 * VhdStream opens, plus Unknown.
 */
using System.Runtime.CompilerServices;
using System.IO;
using Microsoft.VisualC;

namespace VhdDotNet
{
    public class Win32Adapter
    {
        public static uint FileAccess(System.IO.FileAccess FileAccess)
        {
            uint flags = 0u;
            // ReadWrite is Read|Write, so the second test is covered by the first. Read alone sets
            // 0x80000000, and ReadWrite yields 0xC0000000.
            if ((FileAccess & System.IO.FileAccess.Read) == System.IO.FileAccess.Read || (FileAccess & System.IO.FileAccess.ReadWrite) == System.IO.FileAccess.ReadWrite)
            {
                flags |= 0x80000000u;
            }
            if ((FileAccess & System.IO.FileAccess.Write) == System.IO.FileAccess.Write || (FileAccess & System.IO.FileAccess.ReadWrite) == System.IO.FileAccess.ReadWrite)
            {
                flags |= 0x40000000u;
            }
            return flags;
        }

        public static uint FileShare(System.IO.FileShare FileShare)
        {
            uint flags = 0u;
            // Read gives 1, Write gives 2 and ReadWrite gives 3; Inheritable is not tested and
            // adds nothing.
            if ((FileShare & System.IO.FileShare.Read) == System.IO.FileShare.Read || (FileShare & System.IO.FileShare.ReadWrite) == System.IO.FileShare.ReadWrite)
            {
                flags |= 1u;
            }
            if ((FileShare & System.IO.FileShare.Write) == System.IO.FileShare.Write || (FileShare & System.IO.FileShare.ReadWrite) == System.IO.FileShare.ReadWrite)
            {
                flags |= 2u;
            }
            if ((FileShare & System.IO.FileShare.Delete) == System.IO.FileShare.Delete)
            {
                flags |= 4u;
            }
            return flags;
        }

        /// <summary>
        /// Each recognised option maps to one bit, so Asynchronous|SequentialScan yields
        /// 0x40000000|0x08000000 = 0x48000000.
        /// </summary>
        public static uint FileOptions(System.IO.FileOptions FileOptions)
        {
            uint flags = 0u;
            if ((FileOptions & System.IO.FileOptions.WriteThrough) == System.IO.FileOptions.WriteThrough)
            {
                flags |= 0x80000000u;
            }
            if ((FileOptions & System.IO.FileOptions.Asynchronous) == System.IO.FileOptions.Asynchronous)
            {
                flags |= 0x40000000u;
            }
            if ((FileOptions & System.IO.FileOptions.RandomAccess) == System.IO.FileOptions.RandomAccess)
            {
                flags |= 0x10000000u;
            }
            if ((FileOptions & System.IO.FileOptions.DeleteOnClose) == System.IO.FileOptions.DeleteOnClose)
            {
                flags |= 0x04000000u;
            }
            if ((FileOptions & System.IO.FileOptions.SequentialScan) == System.IO.FileOptions.SequentialScan)
            {
                flags |= 0x08000000u;
            }
            if ((FileOptions & System.IO.FileOptions.Encrypted) == System.IO.FileOptions.Encrypted)
            {
                flags |= 0x4000u;
            }
            return flags;
        }
    }

    /// <summary>
    /// Unknown is 0, the default value, so a VhdStream field starts as Unknown before Init sets it
    /// explicitly.
    /// </summary>
    internal enum VdiskType
    {
        VMDK = 2,
        VHD = 1,
        Unknown = 0,
    }
}
