/*
 * Holds a verification-code prompt: ConfirmCommand runs the supplied check on the entered code and
 * calls proceedAction only when the check returns true, while CancelCommand runs cancelAction.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Ralmelix.ViewModels.Utils;

namespace Ralmelix.ViewModels
{
    public class VmVerificationCode
    {
        private string _CodeText;

        public string Email { get; }

        public string CodeText
        {
            get { return _CodeText; }
            set
            {
                _CodeText = value;

                ConfirmCommand.UpdateCanExecute();
            }
        }

        public AsyncCommand<bool> ConfirmCommand { get; }

        public ICommand CancelCommand { get; }

        public VmVerificationCode(string email, Func<string, Task<bool>> verifyCodeFunc, Action proceedAction,
            Action cancelAction)
        {
            Email = email;

            // The command is enabled only when the code has exactly four characters, null text
            // counting as disabled, and each CodeText edit refreshes this check.
            ConfirmCommand = new AsyncCommand<bool>(
                par => verifyCodeFunc(CodeText),
                null,
                codeVerified =>
                {
                    if (codeVerified)
                    {
                        proceedAction();
                    }
                },
                () => CodeText?.Length == 4);

            CancelCommand = new ActionCommand(cancelAction);
        }
    }
}
