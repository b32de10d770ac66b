/*
 * Tests VhdStream on files in a temporary folder. The constructor creates the folder, Dispose
 * deletes it with its contents, and NewVhd builds an empty dynamic VHD. The tests cover flag
 * mapping, a VHD write and read-back, VMDK grain reads and error cases.
 */
using System;
using System.IO;
using DiscUtils.Streams;
using VhdDotNet;
using Xunit;

public class VhdStreamTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder named by a GUID
    /// with no dashes.
    /// </summary>
    private readonly string _Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public VhdStreamTests()
    {
        Directory.CreateDirectory(this._Folder);
    }

    public void Dispose()
    {
        Directory.Delete(this._Folder, true);
    }

    private string NewVhd(long capacity)
    {
        string path = Path.Combine(this._Folder, "disk.vhd");
        // Ownership.None leaves the file to its own using block; creating and disposing the Disk
        // only writes the empty disk structures.
        using (FileStream file = File.Create(path))
        using (DiscUtils.Vhd.Disk.InitializeDynamic(file, Ownership.None, capacity))
        {
        }
        return path;
    }

    [Fact]
    public void Win32AdapterMapsFlags()
    {
        Assert.Equal(0x80000000u, Win32Adapter.FileAccess(FileAccess.Read));
        Assert.Equal(0x40000000u, Win32Adapter.FileAccess(FileAccess.Write));
        // ReadWrite must equal the union of the Read and Write values, 0x80000000 | 0x40000000.
        Assert.Equal(0xC0000000u, Win32Adapter.FileAccess(FileAccess.ReadWrite));
        Assert.Equal(7u, Win32Adapter.FileShare(FileShare.ReadWrite | FileShare.Delete));
        // No share flags map to 0.
        Assert.Equal(0u, Win32Adapter.FileShare(FileShare.None));
        Assert.Equal(0x90000000u, Win32Adapter.FileOptions(FileOptions.WriteThrough | FileOptions.RandomAccess));
        Assert.Equal(0x4000u, Win32Adapter.FileOptions(FileOptions.Encrypted));
    }

    [Fact]
    public void VhdWritesThenReadsBack()
    {
        string path = this.NewVhd(4 * 1024 * 1024);
        byte[] data = { 1, 2, 3, 4, 5 };
        using (VhdStream vhd = new VhdStream(path, FileAccess.ReadWrite, FileShare.None, FileOptions.None))
        {
            vhd.Seek(100000, SeekOrigin.Begin);
            vhd.Write(data, 0, data.Length);
            // A 5-byte write at 100000 leaves the position at 100005.
            Assert.Equal(100005, vhd.Position);
            vhd.Flush();
        }
        // This uses the folder-and-name constructor to reopen the file written above.
        using (VhdStream vhd = new VhdStream(this._Folder, "disk.vhd"))
        {
            Assert.Equal(4 * 1024 * 1024, vhd.Length);
            byte[] read = new byte[7];
            vhd.Position = 99999;
            Assert.Equal(7, vhd.Read(read, 0, 7));
            // Bytes 99999 and 100005 were never written, so they read back as zeros on either side
            // of the data.
            Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 5, 0 }, read);
            Assert.Equal(vhd.Length - 10, vhd.Seek(-10, SeekOrigin.End));
            // Only 10 bytes remain before the end, so a request for 20 returns 10, and the next
            // read returns 0.
            Assert.Equal(10, vhd.Read(new byte[20], 0, 20));
            Assert.Equal(0, vhd.Read(read, 0, 7));
        }
    }

    [Fact]
    public void VmdkReadsGrainsAndZeros()
    {
        // Two grains of 8 sectors: directory at sector 1, its table at 2, grain 0 at 3, grain 1 unallocated.
        string path = Path.Combine(this._Folder, "disk.VMDK");
        // The header declares 16 sectors with 8-sector grains, so capacity is 8192 bytes and each
        // grain is 4096 bytes. The directory at sector 1 points to table sector 2, which maps
        // grain 0 to sector 3 and leaves grain 1 at 0.
        using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
        {
            writer.Write(0x564D444Bu);
            writer.Seek(12, SeekOrigin.Begin);
            writer.Write(16L);
            writer.Write(8L);
            writer.Seek(44, SeekOrigin.Begin);
            writer.Write(512u);
            writer.Seek(56, SeekOrigin.Begin);
            writer.Write(1L);
            writer.Seek(512, SeekOrigin.Begin);
            writer.Write(2u);
            writer.Seek(1024, SeekOrigin.Begin);
            writer.Write(3u);
            writer.Write(0u);
            writer.Seek(1536, SeekOrigin.Begin);
            for (int i = 0; i < 4096; i++)
            {
                // The values run from 1 to 251 and are never zero, so real grain data cannot be
                // mistaken for the zeros of the unallocated grain.
                writer.Write((byte)(i % 251 + 1));
            }
        }
        using (VhdStream vmdk = new VhdStream(path))
        {
            Assert.Equal(8192, vmdk.Length);
            byte[] read = new byte[8200];
            // The request is 8200 bytes, but reading stops at the 8192-byte length.
            Assert.Equal(8192, vmdk.Read(read, 0, read.Length));
            for (int i = 0; i < 8192; i++)
            {
                Assert.Equal(i < 4096 ? (byte)(i % 251 + 1) : 0, read[i]);
            }
            // The VMDK path is read-only, so any write throws.
            Assert.Throws<NotSupportedException>(() => vmdk.Write(read, 0, 1));
        }
    }

    [Fact]
    public void ErrorsAreReported()
    {
        // The exact messages are part of what is checked.
        Assert.Equal("Folder is empty.", Assert.Throws<ArgumentException>(() => new VhdStream("", "disk.vhd")).Message);
        Assert.Equal("Name is empty.", Assert.Throws<ArgumentException>(() => new VhdStream(this._Folder, "")).Message);
        string notVmdk = Path.Combine(this._Folder, "plain.vmdk");
        // A file of 1024 zero bytes has no valid header, so opening it must throw IOException.
        File.WriteAllBytes(notVmdk, new byte[1024]);
        Assert.Throws<IOException>(() => new VhdStream(notVmdk));
        VhdStream vhd = new VhdStream(this.NewVhd(1024 * 1024));
        Assert.Throws<NotSupportedException>(() => vhd.SetLength(1));
        // Seeking past the end is rejected rather than extending the disk.
        Assert.Throws<NotSupportedException>(() => vhd.Seek(1, SeekOrigin.End));
        vhd.Close();
        // Dispose after Close must not throw.
        vhd.Dispose();
    }
}
