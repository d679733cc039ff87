using System;
using System.IO;
namespace Devices.Communication.Devices {
  /// <summary>
  /// A buffer between a writer and a reader on other threads: Read gives back the bytes written, in
  /// order, once. Length is the number of unread bytes and Position is always 0, because read bytes
  /// are gone; Seek only skips forward over unread bytes. bufferSize is the starting capacity: the
  /// buffer grows rather than lose bytes.
  /// </summary>
  public class TypewriterMemoryStream : Stream {
    readonly object Sync = new object();
    byte[] Buffer;
    int Start, End;

    public TypewriterMemoryStream(int bufferSize) {
      Buffer = new byte[bufferSize];
    }

    public override bool CanRead { get { return true; } }
    public override bool CanSeek { get { return true; } }
    public override bool CanWrite { get { return true; } }

    public override long Length { get { lock (Sync) return End - Start; } }

    public override long Position {
      get { return 0; }
      set { Seek(value, SeekOrigin.Begin); }
    }

    public override int Read(byte[] buffer, int offset, int count) {
      lock (Sync) {
        int n = Math.Min(count, End - Start);
        Array.Copy(Buffer, Start, buffer, offset, n);
        Start += n;
        return n;
      }
    }

    public override void Write(byte[] buffer, int offset, int count) {
      lock (Sync) {
        if (End + count > Buffer.Length) {
          // Drop the bytes already read, then grow if that is not room enough.
          Array.Copy(Buffer, Start, Buffer, 0, End - Start);
          End -= Start;
          Start = 0;
          if (End + count > Buffer.Length)
            Array.Resize(ref Buffer, Math.Max(2 * Buffer.Length, End + count));
        }
        Array.Copy(buffer, offset, Buffer, End, count);
        End += count;
      }
    }

    /// <summary>
    /// Skips unread bytes: offset bytes from the next unread one (Begin, Current), or up to offset
    /// bytes before the last one (End). Returns the new Position, 0.
    /// </summary>
    public override long Seek(long offset, SeekOrigin origin) {
      lock (Sync) {
        long skip = origin == SeekOrigin.End ? End - Start + offset : offset;
        if (skip < 0 || skip > End - Start)
          throw new IOException("Seek outside the unread bytes of a TypewriterMemoryStream");
        Start += (int)skip;
        return 0;
      }
    }

    public override void Flush() { }

    public override void SetLength(long value) {
      throw new NotSupportedException();
    }
  }
}
