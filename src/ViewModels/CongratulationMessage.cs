/*
 * Which success message to show: after registration or after a password change.
 */
using Ralmelix.AppLogic;

namespace Ralmelix.ViewModels
{
    public enum CongratulationMessage
    {
        Registered,
        PasswordChanged
    }
}
