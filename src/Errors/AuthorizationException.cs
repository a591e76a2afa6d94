using System;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Errors
{
    /// <summary>
    /// Exception type for authorization errors.
    /// </summary>
    [Serializable]
    public class AuthorizationException : SkylineRuntimeException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AuthorizationException"/> class.
        /// </summary>
        public AuthorizationException()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AuthorizationException"/> class with provided error code.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        public AuthorizationException(int errorCode)
            : base(errorCode)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AuthorizationException"/> class
        /// with the specified exception message.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        public AuthorizationException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AuthorizationException"/> class.
        /// with the specified exception message and error code.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="errorCode">The error code.</param>
        public AuthorizationException(string message, int errorCode)
            : base(message, errorCode)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AuthorizationException"/> class
        ///  with the specified error code and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        /// <param name="inner">The exception that is the cause of the current exception, or a null reference if no inner
        /// exception is specified.</param>
        public AuthorizationException(int errorCode, Exception inner)
            : base(errorCode, inner)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AuthorizationException"/>
        /// class with the specified exception message and a reference to the inner exception that is the cause of this
        /// exception.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="inner">The exception that is the cause of the current exception, or a null reference if no inner
        /// exception is specified.</param>
        public AuthorizationException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AuthorizationException"/> class.
        /// with the specified exception message, error code, and a reference to the inner exception that is the cause of this
        /// exception.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="errorCode">The error code.</param>
        /// <param name="inner">The exception that is the cause of the current exception, or a null reference if no inner
        /// exception is specified.</param>
        public AuthorizationException(string message, int errorCode, Exception inner)
            : base(message, errorCode, inner)
        {
        }
    }
}
