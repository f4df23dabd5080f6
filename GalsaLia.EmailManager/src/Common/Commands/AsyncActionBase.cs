/*
 * Base class for asynchronous commands. ExecuteTask returns at once when CanExecute is false.
 * Otherwise it sets IsExecuting, notifies, and raises CanExecuteChanged, awaits the subclass's
 * ExecuteAsync, and clears the flag again in finally whether the run succeeds or throws.
 * CanExecute is true only when CanExecuteFailedReasons yields nothing, and subclasses override
 * that list to block execution.
 */
using Caliburn.Micro;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace GalsaLia.EmailManager.Common.Commands
{
    public abstract class AsyncActionBase : PropertyChangedBase, ICommandEx
    {
        public bool IsExecuting { get; protected set; }
        public virtual bool CanExecute => !CanExecuteFailedReasons.Any();
        public virtual IEnumerable<string> CanExecuteFailedReasons => Enumerable.Empty<string>();

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Through the ICommand interface, the command also reports false while a run is in
        /// progress, so bound controls turn off until it ends.
        /// </summary>
        bool ICommand.CanExecute(object parameter) => !IsExecuting && CanExecute;
 

        /// <summary>
        /// Execute is async void, so callers that invoke it through ICommand cannot await it.
        /// </summary>
        public async void Execute(object parameter)
        {
            await ExecuteTask(parameter);
        }

        public async Task ExecuteTask(object parameter)
        {
            if (!CanExecute)
                return;

            IsExecuting = true;
            NotifyOfPropertyChange(() => IsExecuting);

            RaiseCanExecuteChanged();

            try
            {
                await ExecuteAsync(parameter);
                return;
            }
            catch (Exception ex)
            {   
                // The exception does not reach the awaiting caller, so ExecuteTask completes
                // normally. Instead, the error is wrapped with the command's type name and
                // rethrown on the UI thread.
                Caliburn.Micro.Execute.BeginOnUIThread(() => { throw new Exception($"Failed executing {GetType().Name}: {ex.Message}", ex); });
                return;
            }
            finally
            {
                IsExecuting = false;
                NotifyOfPropertyChange(() => IsExecuting);

                RaiseCanExecuteChanged();
            }
        }

        protected abstract Task ExecuteAsync(object parameter);

        protected void RaiseCanExecuteChanged()
        {
            // Handlers run on the UI thread, and nothing is raised when no handler is attached.
            if (CanExecuteChanged != null)
                Caliburn.Micro.Execute.OnUIThread(() => CanExecuteChanged(this, EventArgs.Empty));
        }
    }
    
}
