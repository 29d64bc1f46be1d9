/*
 * Wraps the response stream so the number of bytes written through it can be read later.
 * DoincDebugModule installs it as Response.Filter when a request begins and reads BytesWritten
 * when the request ends. Every other member passes straight through to the wrapped stream.
 */
namespace Ms.Jalrenor.Do.Inc.CacheNode.DoincDebugModule
{
    using System.IO;

    public class ContentLengthFilter : Stream
    {
        /// <summary>
        /// Sum of the count argument of every Write call. For example, a 1000-byte write followed
        /// by a 500-byte write gives 1500.
        /// </summary>
        public int BytesWritten { get; set; }

        private Stream ResponseFilter { get; set; }

        public ContentLengthFilter(Stream responseFilter)
        {
            this.ResponseFilter = responseFilter;
        }

        public override void Flush()
        {
            this.ResponseFilter.Flush();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return this.ResponseFilter.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            this.ResponseFilter.SetLength(value);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return this.ResponseFilter.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // The count is added before forwarding, so a write that then throws in the wrapped
            // stream is still counted.
            this.BytesWritten += count;
            this.ResponseFilter.Write(buffer, offset, count);
        }

        public override bool CanRead
        {
            get { return this.ResponseFilter.CanRead; }
        }

        public override bool CanSeek
        {
            get { return this.ResponseFilter.CanSeek; }
        }

        public override bool CanWrite
        {
            get { return this.ResponseFilter.CanWrite; }
        }

        public override long Length
        {
            get { return this.ResponseFilter.Length; }
        }

        public override long Position
        {
            get { return this.ResponseFilter.Position; }
            set { this.ResponseFilter.Position = value; }
        }
    }
}
