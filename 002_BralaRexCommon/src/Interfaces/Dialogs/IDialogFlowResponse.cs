using System;
using System.Collections.Generic;
using BralaRex.Common.Constants;
using BralaRex.Common.Models.Requests;

namespace BralaRex.Common.Interfaces.Dialogs
{
    /// <summary>
    /// Represents a response from a dialog flow.
    /// </summary>
    public interface IDialogFlowResponse
    {
        /// <summary>
        /// Gets the dialog ID associated with the response.
        /// </summary>
        int? DialogId { get; }

        /// <summary>
        /// Gets a value indicating whether the dialog flow has finished.
        /// </summary>
        bool Finished { get; }

        /// <summary>
        /// Gets the current context parameters of the dialog flow.
        /// </summary>
        Dictionary<string, object> CurrentContextParams { get; }

        /// <summary>
        /// Gets the output parameters of the dialog flow.
        /// </summary>
        Dictionary<string, string> Output { get; }

        /// <summary>
        /// Gets the commands associated with the dialog flow.
        /// </summary>
        IEnumerable<ExternalDialogCommand> Commands { get; }

        /// <summary>
        /// Gets the result of the dialog session.
        /// </summary>
        DialogSessionResults? DialogResult { get; }

        /// <summary>
        /// Gets the session ID of the dialog flow.
        /// </summary>
        Guid SessionId { get; }
    }
}
