using System;
namespace Devices.Communication.Protocol {
  /// <summary>
  /// Result of a toolkit operation; Error is set when the operation failed.
  /// </summary>
  public abstract class ToolkitResult {
    public Exception Error { get; set; }
    /// <summary>
    /// Returns value, or throws Error when the result failed.
    /// </summary>
    public T Throws<T>(T value) {
      if (Error != null) throw Error;
      return value;
    }
  }
}
