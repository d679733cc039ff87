/*
 * Holds device details and two events that only code in the same assembly can raise, through the
 * Raise methods. Each one copies the handler to a local before the null check and the call.
 */
namespace Devices.Communication.PC.Devices.USB
{
    using global::Devices.Common.Interfaces.Devices;

    class FtdiDeviceObserver : IDeviceObserver
    {
        public IDeviceDetails Details { get; set; }

        public event DataAvailableDelegate DataAvailable;
        public event DataAvailableDelegate NoActivity;

        internal void RaiseDataAvailable()
        {
            var handler = DataAvailable;
            if (handler != null) handler();
        }

        internal void RaiseNoActivity()
        {
            var handler = NoActivity;
            if (handler != null) handler();
        }
    }
}
