/*
 * Holds a congratulation message for display and exposes a proceed command that only runs the
 * caller's action; it raises no change notifications.
 */
using System;
using System.Windows.Input;
using Ralmelix.API;
using Ralmelix.AppLogic;
using Ralmelix.ViewModels.Utils;

namespace Ralmelix.ViewModels
{
    public class VmCongratulationMessage
    {
        public ICommand ProceedCommand { get; }

        public CongratulationMessage Message { get; }

        public VmCongratulationMessage(CongratulationMessage message, Action proceed)
        {
            Message = message;
            ProceedCommand = new ActionCommand(proceed);
        }
    }
}
