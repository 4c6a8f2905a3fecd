/*
 * ICommand that passes Execute and CanExecute to the delegates it was given. It leaves WPF's
 * CommandManager to decide when availability is checked again, and records each completed run
 * under its description in ProductStatistics.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;
namespace AppLib
{
    public class RelayCommand : ICommand
    {
        protected readonly Action<object> _execute;
        protected readonly Predicate<object> _canExecute;
        readonly string _description;

        public RelayCommand(Action<object> execute, string description)
            : this(execute, null, description)
        {
        }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute, string description)
        {
            if (execute == null)
                throw new ArgumentNullException("execute");

            _execute = execute;
            _canExecute = canExecute;
            _description = description;
        }

        [DebuggerStepThrough]
        public virtual bool CanExecute(object parameter)
        {
            // Without a predicate the command is always enabled.
            return _canExecute == null ? true : _canExecute(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            // Handlers are attached to CommandManager.RequerySuggested, which WPF raises on input
            // and focus changes, so the command never has to raise the event itself.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public virtual void Execute(object parameter)
        {
            _execute(parameter);
            // Logging comes after the action, so a run that throws is not logged. A null
            // description turns logging off.
            if (_description != null)
                ProductStatistics.LogCommandExecute(_description);
        }
    }
}
