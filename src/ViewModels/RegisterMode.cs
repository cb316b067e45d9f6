/*
 * Selects the flow: new registration, changing one's own password, or a reset by email.
 */
using Ralmelix.AppLogic;

namespace Ralmelix.ViewModels
{
    public enum RegisterMode
    {
        Register,
        ChangeMyPassword,
        ChangePasswordByEmail
    }
}
