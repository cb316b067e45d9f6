/*
 * Outcomes of account network calls; Success is value 0, so the default value means success.
 */
namespace Ralmelix.AppLogic
{
    /// <summary>
    /// The result of network action
    /// </summary>
    public enum NetworkActionResult
    {
        Success,
        Failure,
        ConnectionError,
        TooManyRequests,
        LoginTokenHasExpired,
        LoginTokenNotActivated,
        AlreadyExists,
        EmptyInput,
        InvalidCode,
        AlreadyBound,
        CantBindToOwnCode,
        PeriodExpired
    }
}
