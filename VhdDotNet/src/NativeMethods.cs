// Stands in for the native disk library behind VhdStream. A handle is a GCHandle to the open
// disk: a DiscUtils.Vhd.Disk for a VHD, or a VmdkFile for a hosted sparse VMDK extent, which is
// read here, read-only.
using System;
using System.IO;
using System.Runtime.InteropServices;
using DiscUtils.Streams;

namespace VhdDotNet
{
    /// <summary>
    /// Each handle is an IntPtr made from a GCHandle. VhdOpen or VmdkOpen allocates it, every later
    /// call passes it back, and only a matching close call disposes the disk and frees it.
    /// </summary>
    internal static class NativeMethods
    {
        public static IntPtr VhdOpen(string Path, FileAccess Access, FileShare Share, FileOptions Options, out long Length)
        {
            // The buffer size is 4096 bytes. If the Disk constructor throws, the disk never took
            // the stream, so the catch must dispose it or the file stays open.
            FileStream stream = new FileStream(Path, FileMode.Open, Access, Share, 4096, Options);
            DiscUtils.Vhd.Disk disk;
            try
            {
                // Ownership.Dispose makes disposing the disk also close the file, which is why
                // VhdClose disposes only the handle target.
                disk = new DiscUtils.Vhd.Disk(stream, Ownership.Dispose);
            }
            catch
            {
                stream.Dispose();
                throw;
            }
            // Length is the virtual capacity of the disk, not the size of the file on disk.
            Length = disk.Capacity;
            // A normal GCHandle keeps the disk reachable while the caller holds only the IntPtr;
            // without a close call, both the disk and its file stay alive.
            return GCHandle.ToIntPtr(GCHandle.Alloc(disk));
        }

        private static SparseStream Content(IntPtr hVhd)
        {
            // Casting to Disk means a VMDK handle passed here throws InvalidCastException.
            return ((DiscUtils.Vhd.Disk)GCHandle.FromIntPtr(hVhd).Target).Content;
        }

        public static int VhdRead(IntPtr hVhd, long Position, byte[] buffer, int offset, int count)
        {
            SparseStream content = Content(hVhd);
            // Every call seeks first, so callers give absolute offsets and the stream position
            // left by an earlier call does not matter.
            content.Position = Position;
            return content.Read(buffer, offset, count);
        }

        public static void VhdWrite(IntPtr hVhd, long Position, byte[] buffer, int offset, int count)
        {
            SparseStream content = Content(hVhd);
            content.Position = Position;
            content.Write(buffer, offset, count);
        }

        public static void VhdFlush(IntPtr hVhd)
        {
            Content(hVhd).Flush();
        }

        /// <summary>
        /// Disposes the disk that the handle holds, then frees the handle.
        /// </summary>
        public static void VhdClose(IntPtr hVhd)
        {
            // Dispose must run before Free, because Target cannot be read once the handle is
            // freed. Both open paths store an IDisposable, so VmdkClose reuses this path.
            GCHandle handle = GCHandle.FromIntPtr(hVhd);
            ((IDisposable)handle.Target).Dispose();
            handle.Free();
        }

        public static IntPtr VmdkOpen(string Path, FileAccess Access, FileShare Share, FileOptions Options, out long Length)
        {
            // If the FileStream constructor throws there is nothing to release; if the VmdkFile
            // constructor throws, it disposes the stream itself.
            VmdkFile vmdk = new VmdkFile(new FileStream(Path, FileMode.Open, Access, Share, 4096, Options));
            Length = vmdk.Capacity;
            return GCHandle.ToIntPtr(GCHandle.Alloc(vmdk));
        }

        public static int VmdkRead(IntPtr hVmdk, long Position, byte[] buffer, int offset, int count)
        {
            return ((VmdkFile)GCHandle.FromIntPtr(hVmdk).Target).Read(Position, buffer, offset, count);
        }

        public static void VmdkClose(IntPtr hVmdk)
        {
            VhdClose(hVmdk);
        }

        /// <summary>
        /// A hosted sparse extent: a header, a grain directory of grain table sectors, and grain
        /// tables of grain sectors. All offsets are in 512-byte sectors, little-endian.
        /// </summary>
        private sealed class VmdkFile : IDisposable
        {
            private readonly FileStream _File;
            private readonly BinaryReader _Reader;
            /// <summary>
            /// Grain size in bytes: header grain sectors times 512.
            /// </summary>
            private readonly long _GrainBytes;
            /// <summary>
            /// Number of grain table entries per grain table, which is how many grains one
            /// directory entry covers.
            /// </summary>
            private readonly uint _GTEsPerGT;
            /// <summary>
            /// Sector numbers of the grain tables; an entry of 0 means that group of grains has no
            /// table, and reads there return zeros.
            /// </summary>
            private readonly uint[] _Directory;
            public readonly long Capacity;

            public VmdkFile(FileStream File)
            {
                this._File = File;
                this._Reader = new BinaryReader(File);
                try
                {
                    // The first four bytes must match the expected magic value, otherwise the file
                    // is rejected before any other field is trusted.
                    if (this._Reader.ReadUInt32() != 0x564D444Bu)
                    {
                        throw new IOException("Not a VMDK sparse extent.");
                    }
                    // The header fields are at fixed byte offsets: 12 holds the capacity in
                    // sectors, 20 the grain size in sectors, 44 the entries per table, and 56 the
                    // directory sector.
                    File.Position = 12;
                    long sectors = this._Reader.ReadInt64();
                    long grainSectors = this._Reader.ReadInt64();
                    File.Position = 44;
                    this._GTEsPerGT = this._Reader.ReadUInt32();
                    File.Position = 56;
                    long gdOffset = this._Reader.ReadInt64();
                    this.Capacity = sectors * 512;
                    this._GrainBytes = grainSectors * 512;
                    // Ceiling divisions: with 16 sectors, 8-sector grains and 512 entries per
                    // table, this gives 2 grains and a one-entry directory. A zero grain size or
                    // entry count throws DivideByZeroException, which the catch handles.
                    long grains = (sectors + grainSectors - 1) / grainSectors;
                    this._Directory = new uint[(grains + this._GTEsPerGT - 1) / this._GTEsPerGT];
                    File.Position = gdOffset * 512;
                    for (int i = 0; i < this._Directory.Length; i++)
                    {
                        this._Directory[i] = this._Reader.ReadUInt32();
                    }
                }
                catch
                {
                    File.Dispose();
                    throw;
                }
            }

            public int Read(long Position, byte[] buffer, int offset, int count)
            {
                int done = 0;
                while (done < count)
                {
                    // Each pass reads at most to the end of the current grain. With 4096-byte
                    // grains, position 4000 gives grain 0 at offset 4000 and at most 96 bytes.
                    long grain = Position / this._GrainBytes;
                    long within = Position % this._GrainBytes;
                    int n = (int)Math.Min(count - done, this._GrainBytes - within);
                    uint table = this._Directory[grain / this._GTEsPerGT];
                    uint entry = 0;
                    if (table != 0)
                    {
                        // The table entry is a 4-byte value at table sector * 512 plus the grain's
                        // index in the table times 4. The 512L keeps the product in long so a
                        // large uint sector number does not wrap.
                        this._File.Position = table * 512L + grain % this._GTEsPerGT * 4;
                        entry = this._Reader.ReadUInt32();
                    }
                    // Entries 0 and 1 both produce zeros without reading grain data.
                    if (entry <= 1)
                    {
                        Array.Clear(buffer, offset + done, n);
                    }
                    else
                    {
                        this._File.Position = entry * 512L + within;
                        // A short file read gives a smaller n; the loop continues from the new
                        // position. A read of 0 means end of file, so the partial count is
                        // returned.
                        n = this._File.Read(buffer, offset + done, n);
                        if (n == 0)
                        {
                            break;
                        }
                    }
                    done += n;
                    Position += n;
                }
                // A count of 0 or less skips the loop and returns 0.
                return done;
            }

            public void Dispose()
            {
                this._File.Dispose();
            }
        }
    }
}
