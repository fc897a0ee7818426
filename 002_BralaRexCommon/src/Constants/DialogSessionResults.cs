/*
 * Members have implicit numbers by position (INIT_MESSAGE_ERROR is 0, SUCCESS is 5), so inserting
 * or reordering members shifts every later value.
 */
namespace BralaRex.Common.Constants;

/// <summary>
/// Коды, с которыми заканчивается сессия диалогов
/// </summary>
public enum DialogSessionResults
{
    INIT_MESSAGE_ERROR,
    INIT_SESSION_ERROR,
    FLOW_SESSION_ERROR,
    DESTROY_SESSON_ERROR,
    FLOW_MESSAGE_ERROR,
    SUCCESS,
    CLOSED_BY_INFORMER,
    ERROR,
    UNMATCHED_ERROR,
    CONTEXT_ERROR,
    UNKNOWN,
    DIALOG_ERROR,
    SILENCE,
    TIME_TO_LIVE_EXPIRED,
    EMPTY_DESTINATION,
}
