using System;

namespace BralaRex.Common.Interfaces.Dialogs
{
    /// <summary>
    /// Represents a request for technical status update.
    /// </summary>
    public interface ITechnicalStatusRequest
    {
        /// <summary>
        /// Gets the session ID of the request.
        /// </summary>
        Guid SessionId { get; }

        /// <summary>
        /// Gets the source of the request.
        /// </summary>
        string Source { get; }

        /// <summary>
        /// Gets the type of the request.
        /// </summary>
        string Type { get; }

        /// <summary>
        /// Gets the value of the request.
        /// </summary>
        object Value { get; }

        /// <summary>
        /// Gets the callback URL of the request.
        /// </summary>
        string CallbackUrl { get; }
    }
}
