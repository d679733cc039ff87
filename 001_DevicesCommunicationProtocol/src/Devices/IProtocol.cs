using Devices.Common.Interfaces.Devices;
namespace Devices.Common.Interfaces.Protocol {
  /// <summary>
  /// A protocol running over a device.
  /// </summary>
  public interface IProtocol {
    /// <summary>
    /// The device the protocol talks to; the graveyard gives the protocol back when it returns.
    /// </summary>
    IDeviceDetails Details { get; }
  }
}
