/*
 * Holds a four-character verification code entered for an email address and confirms it through a
 * check supplied by the caller, calling proceedAction only when that check returns true. It raises
 * no property change notifications, so the view only pushes CodeText into it.
 */
using Ralmelix.ViewModels.Utils;
using System;
using System.Threading.Tasks;
using System.Windows.Input;


namespace Ralmelix.ViewModels
{
    public class VmVerificationCode
    {
        public string Email { get; }

        private string _CodeText;
        public string CodeText
        {
            get => _CodeText;
            set
            {
                _CodeText = value;
                // Re-evaluates the length rule so Confirm becomes available at exactly four
                // characters.
                ConfirmCommand.UpdateCanExecute();
            }
        }

        public AsyncCommand<bool> ConfirmCommand { get; }
        public ICommand CancelCommand { get; }

        public VmVerificationCode(string email, Func<string, Task<bool>> verifyCodeFunc, Action proceedAction, Action cancelAction)
        {
            Email = email;

            // No before-step is given, and a null CodeText fails the length test because
            // null?.Length does not equal 4.
            ConfirmCommand = new AsyncCommand<bool>(
                par => verifyCodeFunc(CodeText),
                null,
                codeVerified =>
                {
                    if (codeVerified) proceedAction();
                },
                () => CodeText?.Length == 4
            );

            CancelCommand = new ActionCommand(cancelAction);
        }
    }
}
