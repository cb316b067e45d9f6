using System;
using System.Windows.Input;

namespace Ralmelix.ViewModels.Utils
{
    /// <summary>
    /// Command that runs an action; canExecute, when given, is asked again after UpdateCanExecute.
    /// </summary>
    public class ActionCommand : ICommand
    {
        private readonly Action execute;
        private readonly Func<bool>? canExecute;

        public event EventHandler? CanExecuteChanged;

        public ActionCommand(Action execute) : this(execute, null)
        {
        }

        public ActionCommand(Action execute, Func<bool>? canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;

        public void Execute(object? parameter) => execute();

        public void UpdateCanExecute()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Command whose action takes the command parameter.
    /// </summary>
    public class ActionCommand<T> : ICommand
    {
        private readonly Action<T> execute;
        private readonly Func<T, bool>? canExecute;

        public event EventHandler? CanExecuteChanged;

        public ActionCommand(Action<T> execute) : this(execute, null)
        {
        }

        public ActionCommand(Action<T> execute, Func<T, bool>? canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public bool CanExecute(object? parameter) => canExecute?.Invoke((T)parameter!) ?? true;

        public void Execute(object? parameter) => execute((T)parameter!);

        public void UpdateCanExecute()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
