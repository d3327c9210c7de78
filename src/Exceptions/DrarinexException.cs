using System;

namespace drarinex.shared.Exceptions
{
    /// <summary>
    /// Base class for Drarinex related exceptions
    /// </summary>
    public class DrarinexException : ApplicationException
    {
        public DrarinexException(string message) : base(message)
        {
        }

        /// <summary>
        /// message is a composite format string whose placeholders are filled from args by
        /// string.Format.
        /// </summary>
        public DrarinexException(string message, params object[] args) : base(string.Format(message, args))
        {
        }
    }
}
