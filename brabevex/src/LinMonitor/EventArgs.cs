using System;

namespace brabevex.LinMonitor
{
	// Represents the arguments passed when an event is raised.
	public class EventArgs : System.EventArgs
	{
		/// <summary>
		/// Error reported with the event.
		/// </summary>
		public ErrorCode Error;
		/// <summary>
		/// Payload of the event, if any.
		/// </summary>
		public object Data;
	}
}
