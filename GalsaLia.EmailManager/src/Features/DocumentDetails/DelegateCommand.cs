/*
 * Adapts two delegates to WPF's ICommand: Execute passes the parameter to the action, and
 * CanExecute asks the optional predicate, treating a missing predicate as always allowed.
 */
using System;
using System.Windows.Input;

namespace GalsaLia.EmailManager.Features.DocumentDetails
{
	public class DelegateCommand : ICommand
	{
		private readonly Predicate<object> _canExecute;
		private readonly Action<object> _execute;

		public event EventHandler CanExecuteChanged;

		public DelegateCommand(Action<object> execute, Predicate<object> canExecute = null)
		{
			_execute = execute;
			_canExecute = canExecute;
		}

		/// <summary>
		/// Bound controls check CanExecute again only after this raises CanExecuteChanged.
		/// </summary>
		public void RaiseCanExecuteChanged()
		{
			this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
		}

		public virtual bool CanExecute(object parameter)
		{
			return _canExecute == null || _canExecute(parameter);
		}

		public virtual void Execute(object parameter)
		{
			_execute(parameter);
		}
	}
}
