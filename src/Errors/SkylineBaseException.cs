using System;
using System.Runtime.Serialization;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Errors
{
    /// <summary>
    /// The base exception for Skyline exceptions that include error codes.
    /// All exceptions defined in this assembly are serializable.
    /// </summary>
    [Serializable]
    public class SkylineBaseException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SkylineBaseException"/> class.
        /// </summary>
        public SkylineBaseException()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SkylineBaseException"/> class with provided error code.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        public SkylineBaseException(int errorCode)
        {
            // This overload and the inner-only overload leave Message at the framework default.
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SkylineBaseException"/> class
        /// with the specified exception message.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        public SkylineBaseException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SkylineBaseException"/> class.
        /// with the specified exception message and error code.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="errorCode">The error code.</param>
        public SkylineBaseException(string message, int errorCode)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SkylineBaseException"/> class
        ///  with the specified error code and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        /// <param name="inner">The exception that is the cause of the current exception, or a null reference if no inner
        /// exception is specified.</param>
        public SkylineBaseException(int errorCode, Exception inner)
            : base(null, inner)
        {
            // A null message makes Exception fall back to its default message text.
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SkylineBaseException"/>
        /// class with the specified exception message and a reference to the inner exception that is the cause of this
        /// exception.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="inner">The exception that is the cause of the current exception, or a null reference if no inner
        /// exception is specified.</param>
        public SkylineBaseException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SkylineBaseException"/> class.
        /// with the specified exception message, error code, and a reference to the inner exception that is the cause of this
        /// exception.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="errorCode">The error code.</param>
        /// <param name="inner">The exception that is the cause of the current exception, or a null reference if no inner
        /// exception is specified.</param>
        public SkylineBaseException(string message, int errorCode, Exception inner)
            : base(message, inner)
        {
            ErrorCode = errorCode;
        }

        /// <summary>
        /// Gets the error code.
        /// </summary>
        /// <value>
        /// The error code.
        /// </value>
        public int ErrorCode { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SkylineBaseException"/> class with serialized data.
        /// </summary>
        /// <param name="info">The <see cref="SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="StreamingContext"/> that contains contextual information about the source or destination.</param>
        protected SkylineBaseException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Requires "ErrorCode" in the serialized data, as written by GetObjectData. Data
            // without that key throws during deserialization.
            ErrorCode = (int)info.GetValue("ErrorCode", typeof(int));
        }

        /// <summary>
        /// When overridden in a derived class, sets the <see cref="SerializationInfo"/>
        /// with information about the exception.
        /// </summary>
        /// <param name="info">The <see cref="SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="StreamingContext"/> that contains contextual information about the source or destination.</param>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Checked before base.GetObjectData so the parameter name in the exception is reported
            // consistently.
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            base.GetObjectData(info, context);
            // The key name must match the one read in the serialization constructor.
            info.AddValue("ErrorCode", ErrorCode);
        }
    }
}
