/*
 * Defines two exception types, each built with a fixed message about the Planning Analytics
 * server's state.
 */
using System;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.API
{
	public class TM1NotAvailableException : Exception
	{
		/// <summary>
		/// Takes no arguments, so every instance carries this same message.
		/// </summary>
		public TM1NotAvailableException() : base("The Planning Analytics server is not available.")
		{
		}
	}
	
	public class TM1NotConnectedException : Exception
	{
		public TM1NotConnectedException() : base("The Planning Analytics server is not connected.")
		{
		}
	}
}
