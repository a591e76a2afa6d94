using System;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Errors
{
    /// <summary>
    /// Argument exception for invalid arg types.
    /// </summary>
    [Serializable]
    public class InvalidArgumentException : SkylineRuntimeException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidArgumentException"/> class.
        /// </summary>
        public InvalidArgumentException()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidArgumentException"/> class with provided error code.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        public InvalidArgumentException(int errorCode)
            : base(errorCode)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidArgumentException"/> class
        /// with the specified exception message.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        public InvalidArgumentException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidArgumentException"/> class.
        /// with the specified exception message and error code.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="errorCode">The error code.</param>
        public InvalidArgumentException(string message, int errorCode)
            : base(message, errorCode)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidArgumentException"/> class
        ///  with the specified error code and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        /// <param name="inner">The exception that is the cause of the current exception, or a null reference if no inner
        /// exception is specified.</param>
        public InvalidArgumentException(int errorCode, Exception inner)
            : base(errorCode, inner)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidArgumentException"/>
        /// class with the specified exception message and a reference to the inner exception that is the cause of this
        /// exception.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="inner">The exception that is the cause of the current exception, or a null reference if no inner
        /// exception is specified.</param>
        public InvalidArgumentException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidArgumentException"/> class.
        /// with the specified exception message, error code, and a reference to the inner exception that is the cause of this
        /// exception.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="errorCode">The error code.</param>
        /// <param name="inner">The exception that is the cause of the current exception, or a null reference if no inner
        /// exception is specified.</param>
        public InvalidArgumentException(string message, int errorCode, Exception inner)
            : base(message, errorCode, inner)
        {
        }
    }
}
