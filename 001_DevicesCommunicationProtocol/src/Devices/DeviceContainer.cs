using System.IO;
using Devices.Common.Interfaces.Devices;
namespace Devices.Common.Devices {
  /// <summary>
  /// An opened device: its data stream, the observer that tells when data arrives, and its
  /// configurator.
  /// </summary>
  public class DeviceContainer {
    public Stream Data { get; private set; }
    public IDeviceObserver Observer { get; private set; }
    public IDeviceConfigurator Configurator { get; private set; }

    public DeviceContainer(Stream data, IDeviceObserver observer, IDeviceConfigurator configurator) {
      Data = data;
      Observer = observer;
      Configurator = configurator;
    }
  }
}
