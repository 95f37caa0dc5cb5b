/*
 * Builds a remoting proxy that stands in for a ComEventSink. When COM asks the proxy for the event
 * interface, it answers with the sink's IDispatch, and it executes every method call message
 * directly on that sink.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Remoting;

namespace torneTec.Common.Automation.Events.Sink
{
  /// <summary>
  /// Proxy implementation to create an object implementing IDispatch by using a remote object instance that
  /// provides the Invoke method of IDispatch.
  /// </summary>
  internal sealed class ComEventSinkProxy : RealProxy
  {
    private Guid eventIID;
    private ComEventSink eventSink;

    private ComEventSinkProxy() { }

    public ComEventSinkProxy(ComEventSink eventSink, Guid eventIID)
      : base(typeof(ComEventSink))
    {
      this.eventSink = eventSink;
      this.eventIID = eventIID;
    }

    public override IntPtr SupportsInterface(ref Guid iid)
    {
      IntPtr result = IntPtr.Zero;
      // Only the one event IID passed to the constructor maps to the sink's IDispatch. Every other
      // IID falls through to the RealProxy default.
      if (iid == eventIID)
      {
        result = Marshal.GetIDispatchForObject(eventSink);
      }
      else
      {
        result = base.SupportsInterface(ref iid);
      }
      return result;
    }

    public override IMessage Invoke(IMessage msg)
    {
      IMethodCallMessage methodCall = msg as IMethodCallMessage;
      // Only method calls are forwarded. Any other message kind throws NotSupportedException.
      if (null == methodCall)
      {
        throw new NotSupportedException();
      }

      return RemotingServices.ExecuteMessage(eventSink, methodCall);
    }
  }
}
