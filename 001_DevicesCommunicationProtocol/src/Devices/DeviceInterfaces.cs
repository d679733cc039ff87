using System;
using System.IO;
using Common.Interfaces;
using Devices.Common;
using Devices.Common.Devices;
using Devices.Common.Interfaces.Protocol;
namespace Devices.Common.Interfaces.Devices {
  public delegate void DataAvailableDelegate();

  /// <summary>
  /// Tells when a device has data for its stream.
  /// </summary>
  public interface IDeviceObserver {
    IDeviceDetails Details { get; set; }
    event DataAvailableDelegate DataAvailable;
  }

  /// <summary>
  /// An observer that reads a serial port: Open starts reading, Close stops it.
  /// </summary>
  public interface ISerialObserver : IDeviceObserver {
    void Open(ILog logger);
    void Close();
  }

  public interface IDeviceDetails {
    string PrettyName { get; }
    string SerialNumber { get; }
    string Location { get; }
    /// <summary>
    /// The device's unique ID string.
    /// </summary>
    string DeviceID { get; }
    bool IsSameDevice(IDeviceDetails other);
    bool SupportedVIDPID();
  }

  public interface IDeviceConfigurator {
    bool IsOpen { get; }
    bool Open();
    void ToggleThroughputLogging(bool enableReadLogging, bool enableWriteLogging);
    bool CanChangeBaudRate { get; }
    bool SetBaud(UInt32 baudRate);
  }

  /// <summary>
  /// Where a device stream reports its failures.
  /// </summary>
  public interface IDeviceFeedbackReceiver {
    void LogFailure(Stream stream, IDeviceDetails device, FailTypes failType);
  }

  /// <summary>
  /// Watches for devices and hands them to the caller of GetStream.
  /// </summary>
  public interface IDeviceManager {
    bool GetStream(Action<DeviceContainer> connectCallback, Action<IProtocol> reinstateCallback, Func<DeviceContainer, IProtocol> disconnectCallback, Action<IProtocol, DeviceContainer> reattachCallback);
    bool Stop();
    void ScheduleDeviceScan();
    void RemoveDevice(IDeviceDetails byDetails);
    bool IsFrozen(IProtocol proto);
  }
}
