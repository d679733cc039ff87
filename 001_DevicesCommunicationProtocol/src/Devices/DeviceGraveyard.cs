using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common.Interfaces;
using Devices.Common.Interfaces.Devices;
using Protocol = Devices.Common.Interfaces.Protocol.IProtocol;
namespace Devices.Common.Devices {
  /// <summary>
  /// Keeps the protocols of dropped devices for a while, so that a device that comes back soon
  /// gets its old protocol back instead of a new one.
  /// </summary>
  public class DeviceGraveyard : IDisposable {
    readonly TimeSpan KeepFor;
    readonly Action<Protocol, DeviceContainer> Reattach;
    readonly ILog Log;
    readonly Dictionary<Protocol, DateTime> Frozen = new Dictionary<Protocol, DateTime>();

    public DeviceGraveyard(int seconds, Action<Protocol, DeviceContainer> reattach, ILog log) {
      KeepFor = TimeSpan.FromSeconds(seconds);
      Reattach = reattach;
      Log = log;
    }

    /// <summary>
    /// Keeps protocol until its time is up. A null protocol (the caller kept none) is ignored.
    /// </summary>
    public void Track(Protocol protocol) {
      if (protocol == null) return;
      lock (Frozen) Frozen[protocol] = DateTime.UtcNow + KeepFor;
      Log.Diag(DeviceLoggingDiagnosticCategories.Connections, "Graveyard: keeping the protocol of {0} for {1} s", Name(protocol.Details), KeepFor.TotalSeconds);
    }

    /// <summary>
    /// If a kept protocol belongs to the device that the observer's details name, stops keeping it,
    /// hands it and the device's new container to the reattach callback and returns it; else null.
    /// </summary>
    public Protocol Resurrect(Stream data, IDeviceObserver observer, IDeviceConfigurator configurator) {
      Protocol protocol;
      lock (Frozen) {
        protocol = Frozen.Keys.FirstOrDefault(p => p.Details != null && p.Details.IsSameDevice(observer.Details));
        if (protocol == null) return null;
        Frozen.Remove(protocol);
      }
      Log.Diag(DeviceLoggingDiagnosticCategories.Connections, "Graveyard: {0} is back, reattaching its protocol", Name(observer.Details));
      Reattach(protocol, new DeviceContainer(data, observer, configurator));
      return protocol;
    }

    /// <summary>
    /// Drops the protocols whose time is up.
    /// </summary>
    public void Tick() {
      List<Protocol> expired;
      lock (Frozen) {
        DateTime now = DateTime.UtcNow;
        expired = Frozen.Where(f => f.Value <= now).Select(f => f.Key).ToList();
        expired.ForEach(p => Frozen.Remove(p));
      }
      foreach (Protocol p in expired)
        Log.Diag(DeviceLoggingDiagnosticCategories.Connections, "Graveyard: {0} did not come back, its protocol is dropped", Name(p.Details));
    }

    public bool Contains(Protocol protocol) {
      lock (Frozen) return protocol != null && Frozen.ContainsKey(protocol);
    }

    public void Dispose() {
      lock (Frozen) Frozen.Clear();
    }

    static string Name(IDeviceDetails details) {
      return details == null ? "an anonymous device" : details.PrettyName + " (" + details.DeviceID + ")";
    }
  }
}
