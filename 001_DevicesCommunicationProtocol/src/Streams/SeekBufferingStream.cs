using System.IO;
namespace Devices.Communication.Devices {
  /// <summary>
  /// Gives a stream that cannot seek or tell its length (the piped stream) a buffer of up to
  /// bufferSize bytes: reads, Length and Seek first move what the piped stream has into the buffer,
  /// then work as on a TypewriterMemoryStream. The piped stream's Read must give what it has without
  /// waiting. Writes and Close go to the piped stream.
  /// </summary>
  public class SeekBufferingStream : TypewriterMemoryStream {
    readonly byte[] Chunk;

    public Stream PipedStream { get; private set; }

    public SeekBufferingStream(Stream pipedStream, int bufferSize) : base(bufferSize) {
      PipedStream = pipedStream;
      Chunk = new byte[bufferSize];
    }

    void Fill() {
      lock (Chunk) {
        int room = Chunk.Length - (int)base.Length;
        int n = room > 0 ? PipedStream.Read(Chunk, 0, room) : 0;
        if (n > 0) base.Write(Chunk, 0, n);
      }
    }

    public override long Length { get { Fill(); return base.Length; } }

    public override int Read(byte[] buffer, int offset, int count) {
      Fill();
      return base.Read(buffer, offset, count);
    }

    public override long Seek(long offset, SeekOrigin origin) {
      Fill();
      return base.Seek(offset, origin);
    }

    public override void Write(byte[] buffer, int offset, int count) {
      PipedStream.Write(buffer, offset, count);
    }

    public override void Flush() {
      PipedStream.Flush();
    }

    protected override void Dispose(bool disposing) {
      if (disposing) PipedStream.Dispose();
      base.Dispose(disposing);
    }
  }
}
