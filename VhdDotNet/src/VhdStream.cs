/*
 * Presents a VMDK or VHD disk image as a seekable Stream over a native handle. Each constructor
 * stores either a path or a folder and name, plus the access settings, and then calls Init. Init
 * fills in whichever of path or folder/name was not given. It chooses the native library by file
 * extension, opens the handle and records the length. Read, Write and Flush pass the stream's own
 * _Position to the NativeMethods call that matches _VdiskType. Disposal goes through
 * CloseNativeHandle, which resets the type to Unknown, so a second close makes no native call.
 */
using System;
using System.IO;

namespace VhdDotNet
{
    public partial class VhdStream : Stream
    {
        private string _Folder;
        private string _Name;
        private string _Path;
        private FileAccess _Access;
        private FileShare _Share;
        private FileOptions _Options;
        /// <summary>
        /// Decides which native functions are called; it stays Unknown until an open succeeds and
        /// returns to Unknown after close.
        /// </summary>
        private VdiskType _VdiskType;
        /// <summary>
        /// Filled through the out parameter of the native open; it bounds Read and is the base for
        /// SeekOrigin.End.
        /// </summary>
        private long _Length;
        /// <summary>
        /// Tracked only in managed code and passed as the offset to every native read and write;
        /// neither Seek nor the Position setter clamps it.
        /// </summary>
        private long _Position;
        /// <summary>
        /// The handle returned by VmdkOpen or VhdOpen; which close, read or write call accepts it
        /// depends on _VdiskType.
        /// </summary>
        private IntPtr _hVhd;

        /// <summary>
        /// Init derives _Folder and _Name from this path.
        /// </summary>
        public VhdStream(string Path, FileAccess Access, FileShare Share, FileOptions Options)
        {
            this._Path = Path;
            this._Access = Access;
            this._Share = Share;
            this._Options = Options;
            bool initialized = false;
            try
            {
                this.Init();
                initialized = true;
            }
            finally
            {
                if (!initialized)
                {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// Defaults to read-only access, no sharing and asynchronous options.
        /// </summary>
        public VhdStream(string Path)
        {
            this._Path = Path;
            this._Access = FileAccess.Read;
            this._Share = FileShare.None;
            this._Options = FileOptions.Asynchronous;
            // initialized is set only after Init returns, so the finally block disposes only when
            // Init has thrown.
            bool initialized = false;
            try
            {
                this.Init();
                initialized = true;
            }
            finally
            {
                if (!initialized)
                {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// Init joins folder and name with Path.Combine; if either is empty, Init throws
        /// ArgumentException, which reaches the caller after the finally block has disposed the
        /// base.
        /// </summary>
        public VhdStream(string Folder, string Name, FileAccess Access, FileShare Share, FileOptions Options)
        {
            this._Folder = Folder;
            this._Name = Name;
            this._Access = Access;
            this._Share = Share;
            this._Options = Options;
            bool initialized = false;
            try
            {
                this.Init();
                initialized = true;
            }
            finally
            {
                if (!initialized)
                {
                    base.Dispose(true);
                }
            }
        }

        /// <summary>
        /// Uses the same defaults as the single-path overload.
        /// </summary>
        public VhdStream(string Folder, string Name)
        {
            this._Folder = Folder;
            this._Name = Name;
            this._Access = FileAccess.Read;
            this._Share = FileShare.None;
            this._Options = FileOptions.Asynchronous;
            bool initialized = false;
            try
            {
                this.Init();
                initialized = true;
            }
            finally
            {
                if (!initialized)
                {
                    base.Dispose(true);
                }
            }
        }

        private void ReleaseResources()
        {
            this.CloseNativeHandle();
        }

        /// <summary>
        /// Only VMDK and VHD have a native close. With Unknown (a failed open or a handle already
        /// closed) no native call is made, so calling this twice closes the handle once.
        /// </summary>
        private void CloseNativeHandle()
        {
            if (this._VdiskType == VdiskType.VMDK)
            {
                NativeMethods.VmdkClose(this._hVhd);
            }
            else if (this._VdiskType == VdiskType.VHD)
            {
                NativeMethods.VhdClose(this._hVhd);
            }
            this._VdiskType = VdiskType.Unknown;
            this._hVhd = IntPtr.Zero;
        }

        /// <summary>
        /// Only a VHD handle is flushed; for VMDK or Unknown this returns without any native call.
        /// </summary>
        public override void Flush()
        {
            if (this._VdiskType == VdiskType.VMDK)
            {
            }
            else if (this._VdiskType == VdiskType.VHD)
            {
                NativeMethods.VhdFlush(this._hVhd);
            }
        }

        /// <summary>
        /// Begin and Current take the offset as given, with no bounds check. End accepts only zero
        /// or negative offsets: with a length of 1000, an offset of -200 gives 800.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            if (origin == SeekOrigin.Begin)
            {
                this._Position = offset;
            }
            else if (origin == SeekOrigin.Current)
            {
                this._Position += offset;
            }
            else if (origin == SeekOrigin.End)
            {
                if (offset > 0)
                {
                    throw new NotSupportedException("Cannot seek past end of VHD.");
                }
                this._Position = this._Length + offset;
            }
            return this._Position;
        }

        /// <summary>
        /// Reads at the position, never past the end, and moves the position by what was read.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (this._Position >= this._Length)
            {
                return 0;
            }
            // Clamps to the bytes left. With length 1000, position 900 and count 512, count
            // becomes 100; the result never exceeds the original count, so the int cast cannot
            // overflow.
            count = (int)Math.Min(count, this._Length - this._Position);
            int read = 0;
            // If the type is Unknown, read stays 0 and the position does not move.
            if (this._VdiskType == VdiskType.VMDK)
            {
                read = NativeMethods.VmdkRead(this._hVhd, this._Position, buffer, offset, count);
            }
            else if (this._VdiskType == VdiskType.VHD)
            {
                read = NativeMethods.VhdRead(this._hVhd, this._Position, buffer, offset, count);
            }
            // Advances by the count the native call reports, which may be less than requested.
            this._Position += read;
            return read;
        }

        /// <summary>
        /// A VMDK is opened read-only here, so only a VHD is written.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (this._VdiskType == VdiskType.VMDK)
            {
                throw new NotSupportedException("Writing a VMDK is not supported.");
            }
            else if (this._VdiskType == VdiskType.VHD)
            {
                // The native return value is ignored, and the position is advanced by the full
                // requested count.
                NativeMethods.VhdWrite(this._hVhd, this._Position, buffer, offset, count);
                this._Position += count;
            }
        }

        public override void SetLength(long value)
        {
            // Always throws, for every format.
            throw new NotSupportedException("Resizing a VHD is not supported yet.");
        }

        public override bool CanRead
        {
            get
            {
                // Reports true whatever _Access holds.
                return true;
            }
        }

        public override bool CanWrite
        {
            get
            {
                // True for Write and for ReadWrite, since ReadWrite includes the Write bit.
                return (this._Access & FileAccess.Write) != 0;
            }
        }

        public override bool CanSeek
        {
            get
            {
                return true;
            }
        }

        public override long Length
        {
            get
            {
                return this._Length;
            }
        }

        public override long Position
        {
            get
            {
                return this._Position;
            }
            set
            {
                this._Position = value;
            }
        }

        private void Init()
        {
            // Resets handle, type and position first, so nothing from a previous state survives
            // into the open.
            this._hVhd = IntPtr.Zero;
            this._VdiskType = VdiskType.Unknown;
            this._Position = 0L;
            if (string.IsNullOrEmpty(this._Path))
            {
                if (string.IsNullOrEmpty(this._Folder))
                {
                    throw new ArgumentException("Folder is empty.");
                }
                if (string.IsNullOrEmpty(this._Name))
                {
                    throw new ArgumentException("Name is empty.");
                }
                // Rebuilds the full path so that both naming forms end up with all three fields
                // set.
                this._Path = System.IO.Path.Combine(this._Folder, this._Name);
            }
            else
            {
                // Splits the given path, so "C:\vm\disk.vhd" gives folder "C:\vm" and name
                // "disk.vhd".
                this._Folder = System.IO.Path.GetDirectoryName(this._Path);
                this._Name = System.IO.Path.GetFileName(this._Path);
            }
            // The type is set only after the open succeeds, so a failed open closes nothing.
            if (string.Equals(System.IO.Path.GetExtension(this._Path), ".vmdk", StringComparison.OrdinalIgnoreCase))
            {
                this._hVhd = NativeMethods.VmdkOpen(this._Path, this._Access, this._Share, this._Options, out this._Length);
                this._VdiskType = VdiskType.VMDK;
            }
            else
            {
                // Any other extension, including none, is opened as a VHD.
                this._hVhd = NativeMethods.VhdOpen(this._Path, this._Access, this._Share, this._Options, out this._Length);
                this._VdiskType = VdiskType.VHD;
            }
        }

        /// <summary>
        /// Both branches close the native handle: disposing goes through ReleaseResources, and the
        /// finalizer path calls CloseNativeHandle directly. Each finally block runs base disposal
        /// even if the native close throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.ReleaseResources();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    this.CloseNativeHandle();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
