/*
 * Adapts delegates to WPF's ICommand. Execute passes its parameter to the stored action.
 * CanExecute returns true when no predicate was given and the predicate's answer otherwise.
 * CanExecuteChanged fires only when RaiseCanExecuteChanged is called. Callers must therefore call
 * it themselves after any state the predicate reads has changed.
 */
using System;
using System.Windows.Input;

namespace GalsaLia.EmailManager.Features.DramevexAddDetails
{
    public class DelegateCommand : ICommand
    {
        #region Constants and Fields

        private readonly Predicate<object> _canExecute;
        private readonly Action<object> _execute;

        #endregion

        #region Constructors

        public DelegateCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        #endregion

        #region Public Events

        public event EventHandler CanExecuteChanged;

        #endregion

        #region Public Methods

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        public virtual bool CanExecute(object parameter)
        {
            // A null predicate means the command is always enabled.
            return _canExecute == null || _canExecute(parameter);
        }

        public virtual void Execute(object parameter)
        {
            _execute(parameter);
        }

        #endregion
    }
}
