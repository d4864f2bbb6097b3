// Stands in for zlib.NET (ZInputStream, ZOutputStream, zlibConst), which no registry here serves.
// Only the members that Program.cs calls; the work is handed on to System.IO.Compression.ZLibStream.
using System;
using System.IO;
using System.IO.Compression;

namespace dcjhelper
{
    class zlibConst
    {
        public const int Z_DEFAULT_COMPRESSION = -1;
    }

    /// <summary>
    /// 解压zlib流，每次读一个字节
    /// </summary>
    class ZInputStream
    {
        private ZLibStream stream;

        public ZInputStream(Stream input)
        {
            stream = new ZLibStream(input, CompressionMode.Decompress);
        }

        /// <summary>
        /// 读一个解压后的字节，结束时返回-1
        /// </summary>
        public int Read()
        {
            return stream.ReadByte();
        }

        public void Close()
        {
            stream.Close();
        }
    }

    /// <summary>
    /// 写入的数据压缩成zlib格式写到给定的流
    /// </summary>
    class ZOutputStream : Stream
    {
        private ZLibStream stream;

        public ZOutputStream(Stream output, int level)
        {
            stream = new ZLibStream(output, new ZLibCompressionOptions { CompressionLevel = level });
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            stream.Write(buffer, offset, count);
        }

        public override void Flush()
        {
            stream.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                stream.Dispose();
            }
            base.Dispose(disposing);
        }

        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }
}
