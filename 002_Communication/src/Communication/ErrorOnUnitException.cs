using System;

namespace Communication
{
    /// <summary>
    /// Exception for error on stable and unstable units.
    /// </summary>
    public class ErrorOnUnitException : Exception
    {
        ///<summary>
        ///Initializes a new instance of the <see cref="N:System.Exception"/> class.
        ///</summary>
        protected ErrorOnUnitException()
        {
        }

        /// <summary>
        /// This is the only public constructor, so outside callers must supply a message.
        /// </summary>
        public ErrorOnUnitException(string message) : base(message)
        {
        }
    }

}
