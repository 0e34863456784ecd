/*
 * Event data carrying a ConnectionState, set once through an internal constructor.
 */
namespace TorvaVia.Core.Uplink;

public class UplinkStateEventArgs : EventArgs
{
	public ConnectionState ConnectionState { get; }

	internal UplinkStateEventArgs(ConnectionState state)
	{
		ConnectionState = state;
	}
}
