using System;
using System.Windows.Input;

namespace  Telmevio.Mitano.Configuration.ViewModel
{

    /// <summary>
    /// ICommand that forwards to delegates. A null canExecute means the command is always enabled.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        /// <summary>
        /// Creates a new command that can always execute.
        /// </summary>
        /// <param name="execute">The execution logic.</param>
        public RelayCommand(Action<object> execute)
            : this(execute, null) {
        }

        /// <summary>
        /// Creates a new command.
        /// </summary>
        /// <param name="execute">The execution logic.</param>
        /// <param name="canExecute">The execution status logic.</param>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute) {
            if (execute == null)
                throw new ArgumentNullException("execute");

            _execute = execute;
            _canExecute = canExecute;
        }

        public void Execute(object parameter) {
            _execute(parameter);
        }

        public bool CanExecute(object parameter) {
            return _canExecute == null ? true : _canExecute(parameter);
        }

        /// <summary>
        /// Raises the <see cref="CanExecuteChanged"/> event if the command has changed status.
        /// </summary>
        public void RaiseCanExecuteChanged() {
            // Makes WPF re-query every command, not only this one.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Handlers go to CommandManager.RequerySuggested, which holds them weakly, so a subscriber
        /// must keep its own reference to the delegate.
        /// </summary>
        public event EventHandler CanExecuteChanged {
            add {
                CommandManager.RequerySuggested += value;
            }
            remove {
                CommandManager.RequerySuggested -= value;
            }
        }

    }

}
