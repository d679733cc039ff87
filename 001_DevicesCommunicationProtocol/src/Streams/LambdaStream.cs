using System;
using System.IO;
namespace Devices.Communication.Devices {
  /// <summary>
  /// A stream made of delegates: each member runs its override. A stream can read, write or seek
  /// when it has that override. CloseCallback runs once, on the first Close or Dispose.
  /// </summary>
  public class LambdaStream : Stream {
    public Func<long> GetLengthOverride { get; set; }
    public Func<byte[], int, int, int> ReadOverride { get; set; }
    public Action<byte[], int, int> WriteOverride { get; set; }
    public Func<long, SeekOrigin, long> SeekOverride { get; set; }
    public Action CloseCallback { get; set; }

    public override bool CanRead { get { return ReadOverride != null; } }
    public override bool CanSeek { get { return SeekOverride != null; } }
    public override bool CanWrite { get { return WriteOverride != null; } }

    public override long Length { get { return GetLengthOverride(); } }

    public override long Position {
      get { return Seek(0, SeekOrigin.Current); }
      set { Seek(value, SeekOrigin.Begin); }
    }

    public override int Read(byte[] buffer, int offset, int count) {
      return ReadOverride(buffer, offset, count);
    }

    public override void Write(byte[] buffer, int offset, int count) {
      WriteOverride(buffer, offset, count);
    }

    public override long Seek(long offset, SeekOrigin origin) {
      return SeekOverride(offset, origin);
    }

    public override void Flush() { }

    public override void SetLength(long value) {
      throw new NotSupportedException();
    }

    protected override void Dispose(bool disposing) {
      Action close = CloseCallback;
      CloseCallback = null;
      if (disposing && close != null) close();
      base.Dispose(disposing);
    }
  }
}
