/*
 * Runs an asynchronous operation as a WPF command that disables itself while the operation runs.
 * Execute marks the command busy, raises change notifications and calls an optional synchronous
 * gate, then starts the work on a thread-pool task. ExecuteAsync awaits the work and hands
 * completion to the application dispatcher when one exists. Complete runs the post-action only on
 * success, returns the command to idle and passes any failure to ExceptionManager. CanExecute
 * reads the isExecuting flag, and SetIdle clears it.
 */
using Ralmelix.Core;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Ralmelix.ViewModels.Utils
{
	public class AsyncCommand<TAsyncCallResult> : ICommand, INotifyPropertyChanged
	{
		public event EventHandler CanExecuteChanged;
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		private readonly Func<bool> preExecuteFn;
		private readonly Func<object, Task<TAsyncCallResult>> executeFn;
		private readonly Action<TAsyncCallResult> postExecuteAction;
		private readonly Func<bool> canExecuteFn;

		private bool isExecuting = false;

		public bool IsExecuting => isExecuting;

		public AsyncCommand(
			Func<object, Task<TAsyncCallResult>> executeFn,
			Func<bool> preExecuteFn,
			Action<TAsyncCallResult> postExecuteAction)
			: this(executeFn, preExecuteFn, postExecuteAction, null)
		{
		}

		public AsyncCommand(
			Func<object, Task<TAsyncCallResult>> executeFn,
			Action<TAsyncCallResult> postExecuteAction)
			: this(executeFn, null, postExecuteAction, null)
		{
		}

		public AsyncCommand(
			Func<object, Task<TAsyncCallResult>> executeFn,
			Func<bool> preExecuteFn,
			Action<TAsyncCallResult> postExecuteAction,
			Func<bool> canExecuteFn)
		{
			this.executeFn = executeFn;
			this.preExecuteFn = preExecuteFn;
			this.postExecuteAction = postExecuteAction;
			this.canExecuteFn = canExecuteFn;
		}

		/// <summary>
		/// Returns false while a run is in progress. Otherwise the optional predicate decides, and
		/// the result is true when no predicate was given.
		/// </summary>
		public bool CanExecute(object parameter)
		{
			if (isExecuting)
				return false;

			return canExecuteFn?.Invoke() ?? true;
		}

		public void Execute(object parameter)
		{
			// The flag is set and announced before the gate runs, so bound controls disable at
			// once. Each path below ends in SetIdle.
			isExecuting = true;
			CanExecuteChanged?.Invoke(this, EventArgs.Empty);
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsExecuting)));

			bool shouldExecute;
			try
			{
				// If the gate returns false or throws, the run is cancelled and the command goes
				// back to idle.
				shouldExecute = preExecuteFn?.Invoke() ?? true;
			}
			catch (Exception ex)
			{
				ExceptionManager.CaptureException(ex);
				ResetExecutionState();
				return;
			}

			if (shouldExecute)
			{
				// The returned task is discarded because ExecuteAsync catches the work's
				// exceptions itself.
				_ = Task.Run(() => ExecuteAsync(parameter));
				return;
			}

			ResetExecutionState();
		}

		public async Task ExecuteAsync(object parameter)
		{
			TAsyncCallResult execResult = default;
			Exception error = null;

			try
			{
				execResult = await executeFn(parameter);
			}
			catch (Exception ex)
			{
				error = ex;
			}

			// Without a running Application, completion runs on the current thread.
			var dispatcher = Application.Current?.Dispatcher;
			if (dispatcher != null)
			{
				dispatcher.Invoke(() => Complete(execResult, error));
			}
			else
			{
				Complete(execResult, error);
			}
		}

		private void Complete(TAsyncCallResult execResult, Exception error)
		{
			try
			{
				// The post-action gets the result only when executeFn finished without throwing.
				if (error == null)
					postExecuteAction?.Invoke(execResult);
			}
			catch (Exception ex)
			{
				ExceptionManager.CaptureException(ex);
			}
			finally
			{
				// This is in the finally block so the command becomes idle even if the post-action
				// throws.
				SetIdle();
			}

			// The work's own error is passed on only after the command is idle again.
			if (error != null)
				ExceptionManager.CaptureException(error);
		}

		private void ResetExecutionState()
		{
			var dispatcher = Application.Current?.Dispatcher;
			if (dispatcher != null)
			{
				dispatcher.Invoke(() => SetIdle());
			}
			else
			{
				SetIdle();
			}
		}

		private void SetIdle()
		{
			isExecuting = false;
			CanExecuteChanged?.Invoke(this, EventArgs.Empty);
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsExecuting)));
		}

		/// <summary>
		/// Call this when state read by canExecuteFn changes, so that CanExecute is queried again.
		/// </summary>
		public void UpdateCanExecute()
		{
			CanExecuteChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
