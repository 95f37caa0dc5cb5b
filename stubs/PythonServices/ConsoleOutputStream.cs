// Stand-in for the host's Python services, on IronPython: IronPython writes print output to a
// stream, which this one hands on to whatever Console.Out is at the time of writing.
using System;
using System.IO;
using System.Text;

namespace torneTec.PythonServices
{
    /// <summary>
    /// A write-only stream that decodes UTF-8 and writes the text to Console.Out.
    /// </summary>
    internal class ConsoleOutputStream : Stream
    {
        private readonly Decoder decoder = Encoding.UTF8.GetDecoder();

        public override bool CanRead
        {
            get { return false; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            var chars = new char[decoder.GetCharCount(buffer, offset, count)];
            decoder.GetChars(buffer, offset, count, chars, 0);
            Console.Out.Write(chars);
        }

        public override void Flush()
        {
            Console.Out.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
    }
}
