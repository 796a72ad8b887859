using System;

namespace Microsoft.SensorServices.Rfid.Dspi.ProviderLibrary
{
	/// <summary>
	/// This class identifies the exception that is thrown in the event connection is somehow not found or not valid.
	/// </summary>
	[Serializable]
	public class TransportException: System.ApplicationException 
	{
		/// <summary>
		/// For constructing a blank exception
		/// </summary>
		public TransportException() {}
		
		/// <summary>
		/// For constructing an exception with a description
		/// </summary>
		public TransportException(string desc) :
			base(desc) 
		{}

		/// <summary>
		/// For constructing an exception with all of the information.
		/// </summary>
		public TransportException(string msg, Exception e) :
			base(msg, e) {}
	}
}
