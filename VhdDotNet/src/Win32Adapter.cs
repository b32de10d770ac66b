using System.Runtime.CompilerServices;
using System.IO;
using Microsoft.VisualC;

namespace VhdDotNet
{
    /// <summary>
    /// Converts System.IO enums into the uint flag values that Win32 file APIs expect.
    /// </summary>
    public class Win32Adapter
    {
        public static uint FileAccess(System.IO.FileAccess FileAccess)
        {
            // Read or ReadWrite maps to GENERIC_READ (0x80000000), and Write or ReadWrite maps to
            // GENERIC_WRITE (0x40000000). For example, ReadWrite gives 0xC0000000.
            uint num = 0u;
            if ((FileAccess & System.IO.FileAccess.Read) == System.IO.FileAccess.Read || (FileAccess & System.IO.FileAccess.ReadWrite) == System.IO.FileAccess.ReadWrite)
            {
                num = num | 2147483648u;
            }
            if ((FileAccess & System.IO.FileAccess.Write) == System.IO.FileAccess.Write || (FileAccess & System.IO.FileAccess.ReadWrite) == System.IO.FileAccess.ReadWrite)
            {
                num = num | 1073741824u;
            }
            return num;
        }

        public static uint FileShare(System.IO.FileShare FileShare)
        {
            // Maps to FILE_SHARE_READ (1), FILE_SHARE_WRITE (2) and FILE_SHARE_DELETE (4). For
            // example, ReadWrite plus Delete gives 7, and None gives 0.
            uint num = 0u;
            if ((FileShare & System.IO.FileShare.Read) == System.IO.FileShare.Read || (FileShare & System.IO.FileShare.ReadWrite) == System.IO.FileShare.ReadWrite)
            {
                num = num | 1u;
            }
            if ((FileShare & System.IO.FileShare.Write) == System.IO.FileShare.Write || (FileShare & System.IO.FileShare.ReadWrite) == System.IO.FileShare.ReadWrite)
            {
                num = num | 2u;
            }
            if ((FileShare & System.IO.FileShare.Delete) == System.IO.FileShare.Delete)
            {
                num = num | 4u;
            }
            return num;
        }

        public static uint FileOptions(System.IO.FileOptions FileOptions)
        {
            // Maps to FILE_FLAG_WRITE_THROUGH, FILE_FLAG_OVERLAPPED, FILE_FLAG_RANDOM_ACCESS,
            // FILE_FLAG_DELETE_ON_CLOSE and FILE_FLAG_SEQUENTIAL_SCAN. Encrypted maps to
            // FILE_ATTRIBUTE_ENCRYPTED (0x4000). Flags not listed here are dropped.
            uint num = 0u;
            if ((FileOptions & System.IO.FileOptions.WriteThrough) == System.IO.FileOptions.WriteThrough)
            {
                num = num | 2147483648u;
            }
            if ((FileOptions & System.IO.FileOptions.Asynchronous) == System.IO.FileOptions.Asynchronous)
            {
                num = num | 1073741824u;
            }
            if ((FileOptions & System.IO.FileOptions.RandomAccess) == System.IO.FileOptions.RandomAccess)
            {
                num = num | 268435456u;
            }
            if ((FileOptions & System.IO.FileOptions.DeleteOnClose) == System.IO.FileOptions.DeleteOnClose)
            {
                num = num | 67108864u;
            }
            if ((FileOptions & System.IO.FileOptions.SequentialScan) == System.IO.FileOptions.SequentialScan)
            {
                num = num | 134217728u;
            }
            if ((FileOptions & System.IO.FileOptions.Encrypted) == System.IO.FileOptions.Encrypted)
            {
                num = num | 16384u;
            }
            return num;
        }
    }

    /// <summary>
    /// The numeric values are set explicitly, and Unknown is 0 so that a cleared value means no
    /// open disk.
    /// </summary>
    internal enum VdiskType
    {
        VMDK = 2,
        VHD = 1,
        Unknown = 0,
    }
}
