/*
 * Adapts a COM IStream to a .NET Stream so that managed code can read and write it. Every member
 * first treats a null stream field as disposed and throws ObjectDisposedException, then forwards
 * to the matching IStream call. Read access, write access and length are queried through Stat on
 * each call, while positions come back through a pointer to a local. Dispose commits pending
 * changes and drops the reference.
 */
using System;
using System.IO;
using System.Runtime.InteropServices.ComTypes;

namespace torneTec.Common.Automation.Events.Manager
{
    /// <summary>
    /// Allow a .NET application to use a COM stream.
    /// </summary>
    internal class ComStream : Stream
    {
        /// <summary>
        /// Rejecting null here means a null field later can only mean the stream was disposed.
        /// </summary>
        public ComStream(IStream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException();
            }
            this.stream = stream;
        }

        #region Stream Members

        /// <summary>
        /// Commits only on explicit disposal, not from a finalizer. Clearing the field makes a
        /// second Dispose skip the commit and makes later calls throw.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (stream != null))
            {
                stream.Commit(STGC_DEFAULT);
                stream = null;
            }
            base.Dispose(disposing);
        }

        public override bool CanRead
        {
            get
            {
                if (stream == null)
                {
                    throw new ObjectDisposedException("ComStream.stream");
                }
                STATSTG stat;
                // NONAME keeps Stat from allocating a name string, which nothing here would free.
                stream.Stat(out stat, STATFLAG_NONAME | STATFLAG_NOOPEN);
                // Only the access bits are kept: grfMode 2 gives 2, which is readable; 1 gives 1,
                // which is not readable; 0 means read-only access.
                int mode = stat.grfMode & (STGM_WRITE | STGM_READWRITE);
                return mode == STGM_READ || mode == STGM_READWRITE;
            }
        }

        public override bool CanSeek
        {
            // Reported without asking the COM stream.
            get { return true; }
        }

        public override bool CanWrite
        {
            get
            {
                if (stream == null)
                {
                    throw new ObjectDisposedException("ComStream.stream");
                }
                STATSTG stat;
                stream.Stat(out stat, STATFLAG_NONAME | STATFLAG_NOOPEN);
                int mode = stat.grfMode & (STGM_WRITE | STGM_READWRITE);
                return mode == STGM_WRITE || mode == STGM_READWRITE;
            }
        }

        public override long Length
        {
            get
            {
                if (stream == null)
                {
                    throw new ObjectDisposedException("ComStream.stream");
                }
                STATSTG stat;
                stream.Stat(out stat, STATFLAG_NONAME | STATFLAG_NOOPEN);
                return stat.cbSize;
            }
        }

        public override void Flush()
        {
            if (stream == null)
            {
                throw new ObjectDisposedException("ComStream.stream");
            }
            stream.Commit(STGC_DEFAULT);
        }

        /// <summary>
        /// Unsafe because IStream.Seek returns the new position through a pointer; it points at a
        /// stack local, which needs no pinning.
        /// </summary>
        public override unsafe long Position
        {
            get
            {
                if (stream == null)
                {
                    throw new ObjectDisposedException("ComStream.stream");
                }
                long position = 0;
                IntPtr pos = new IntPtr(&position);
                // A zero offset from the current position moves nothing and reports where the
                // stream is.
                stream.Seek(0, STREAM_SEEK_CUR, pos);
                return position;
            }
            set
            {
                if (stream == null)
                {
                    throw new ObjectDisposedException("ComStream.stream");
                }
                long position = 0;
                IntPtr pos = new IntPtr(&position);
                stream.Seek(value, STREAM_SEEK_SET, pos);
            }
        }

        public override unsafe long Seek(long offset, SeekOrigin origin)
        {
            if (stream == null)
            {
                throw new ObjectDisposedException("ComStream.stream");
            }
            // SeekOrigin.Begin, and any value not matched below, maps to STREAM_SEEK_SET.
            int seekOrigin = STREAM_SEEK_SET;
            if (origin == SeekOrigin.Current)
            {
                seekOrigin = STREAM_SEEK_CUR;
            }
            else if (origin == SeekOrigin.End)
            {
                seekOrigin = STREAM_SEEK_END;
            }
            long position = 0;
            IntPtr pos = new IntPtr(&position);
            stream.Seek(offset, seekOrigin, pos);
            return position;
        }

        public override void SetLength(long value)
        {
            if (stream == null)
            {
                throw new ObjectDisposedException("ComStream.stream");
            }
            stream.SetSize(value);
        }

        public override unsafe int Read(byte[] buffer, int offset, int count)
        {
            if (stream == null)
            {
                throw new ObjectDisposedException("ComStream.stream");
            }
            if (buffer == null)
            {
                throw new ArgumentNullException();
            }
            if (offset < 0 || count < 0)
            {
                throw new ArgumentOutOfRangeException();
            }
            // Rejects ranges past the end of the buffer: with a 10-byte buffer, offset 4 and count
            // 6 pass, while count 7 throws.
            if (offset + count > buffer.Length)
            {
                throw new ArgumentException();
            }
            int bytesRead = 0;
            IntPtr pcbread = new IntPtr(&bytesRead);
            // IStream.Read has no offset parameter, so a nonzero offset reads into a temporary
            // array of count bytes and copies it into buffer at offset.
            if (offset == 0)
            {
                stream.Read(buffer, count, pcbread);
            }
            else
            {
                byte[] slice = new byte[count];
                stream.Read(slice, count, pcbread);
                slice.CopyTo(buffer, offset);
            }
            // This is the count IStream reported, which may be less than count; zero means nothing
            // was read.
            return bytesRead;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (stream == null)
            {
                throw new ObjectDisposedException("ComStream.stream");
            }
            if (buffer == null)
            {
                throw new ArgumentNullException();
            }
            if (offset < 0 || count < 0)
            {
                throw new ArgumentOutOfRangeException();
            }
            if (offset + count > buffer.Length)
            {
                throw new ArgumentException();
            }
            // A zero count issues no COM call, and a null written-count pointer means the number
            // of bytes written is not reported back.
            if (count > 0)
            {
                if (offset == 0)
                {
                    stream.Write(buffer, count, IntPtr.Zero);
                }
                else
                {
                    byte[] slice = new byte[count];
                    Array.Copy(buffer, offset, slice, 0, count);
                    stream.Write(slice, count, IntPtr.Zero);
                }
            }
        }

        #endregion

        /// <summary>
        /// These values mirror the Windows storage constants that these calls pass to IStream or
        /// compare against its results.
        /// </summary>
        private const int STGM_READ = 0;
        private const int STGM_WRITE = 1;
        private const int STGM_READWRITE = 2;

        private const int STATFLAG_DEFAULT = 0;
        private const int STATFLAG_NONAME = 1;
        private const int STATFLAG_NOOPEN = 2;

        private const int STGC_DEFAULT = 0;

        private const int STREAM_SEEK_SET = 0;
        private const int STREAM_SEEK_CUR = 1;
        private const int STREAM_SEEK_END = 2;

        /// <summary>
        /// Set only in the constructor and cleared by Dispose.
        /// </summary>
        private IStream stream;
    }
} // namespace torneTec.Common.Automation.Events.Manager
