/*
 * Adds a readable in-progress flag to the standard ICommand interface.
 */
using System.Windows.Input;

namespace GalsaLia.EmailManager.Common.Commands
{
    public interface ICommandEx : ICommand
    {
        bool IsExecuting { get; }
    }

}
