using System;

namespace WirelessUSB
{
    /// <summary>
    /// The exception that is thrown when an error occurs while accessing the device.
    /// </summary>
    [Serializable]
    public class WirelessException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WirelessException"/> class.
        /// </summary>
        public WirelessException() : base() { }
        /// <summary>
        /// Initializes a new instance of the <see cref="WirelessException"/> class with a specified error message.
        /// </summary>
        /// <param name="message"></param>
        public WirelessException(string message) : base(message) { }
        /// <summary>
        /// Initializes a new instance of the <see cref="WirelessException"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public WirelessException(string message, Exception innerException) : base(message, innerException) { }
        /// <summary>
        /// Initializes a new instance of the <see cref="WirelessException"/> class.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        protected WirelessException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

    }
}
