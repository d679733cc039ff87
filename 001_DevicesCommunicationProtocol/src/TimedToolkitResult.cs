/*
 * Abstract toolkit result that stores a Time value and reads it back through Throws.
 */
using System.Diagnostics.Contracts;
namespace Devices.Communication.Protocol {
  public abstract class TimedToolkitResult : ToolkitResult {
    double _Time;
    public double Time { get { return this.Throws(_Time); } set { _Time = value; } }
  }
}
