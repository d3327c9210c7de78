using System;

namespace drarinex.shared
{
    /// <summary>
    /// Creates a new instance of a TimerStartException.
	/// </summary>
	public class TimerStartException : ApplicationException
	{
		/// <summary>
		/// Create a new instance of the TimerStartException class.
		/// </summary>
		/// <param name="message">The message to associate with the exception.</param>
		public TimerStartException(string message) : base(message)
		{
		}
	}
}
