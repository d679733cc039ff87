namespace Devices.Common {
  public enum RunningStates { NotRunning, Active }

  public enum FailTypes { OpenFailed, ReadFailed, WriteFailed }

  /// <summary>
  /// Kinds of device a caller can be prompted to connect.
  /// </summary>
  public enum DeviceClasses { }

  /// <summary>
  /// Log categories of the device layer. Raw traffic goes under RawRead/RawWrite, and transfers of
  /// at most RawLogSmallSize bytes under the Small categories as well.
  /// </summary>
  public static class DeviceLoggingDiagnosticCategories {
    public const string Connections = "Devices.Connections";
    public const string RawRead = "Devices.RawRead";
    public const string RawReadSmall = "Devices.RawReadSmall";
    public const string RawWrite = "Devices.RawWrite";
    public const string RawWriteSmall = "Devices.RawWriteSmall";
    public const int RawLogSmallSize = 16;
  }
}
