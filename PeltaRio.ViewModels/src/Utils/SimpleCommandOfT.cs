/*
 * Adapts an Action<T> to ICommand, with an optional parameterless predicate that decides whether
 * it can run; replacing the predicate through CanExexcute raises CanExecuteChanged so listeners
 * query CanExecute again.
 */
using System;
using System.Windows.Input;

namespace PeltaRio.ViewModels.Utils
{
    public class SimpleCommand<T> : ICommand where T : class
    {
        private Action<T> _action;
        private Func<Boolean> _canExecute;

        public event EventHandler CanExecuteChanged;

        public object Parameter { get; set; }

        public SimpleCommand(Action<T> execute) : 
            this(execute, null)
        {

        }

        public SimpleCommand(Action<T> action, Func<bool> canExecute)
        {
            if (action == null)
            {
                throw new ArgumentNullException("execute");
            }

            _action = action;
            if (canExecute != null)
            {
                _canExecute = canExecute;
            }
        }

        public Func<bool> CanExexcute
        {
            get
            {
                return _canExecute;
            }

            // Any assignment notifies listeners, including setting null, which makes the command
            // always executable.
            set
            {
                _canExecute = value;
                if (CanExecuteChanged != null)
                {
                    CanExecuteChanged(this, null);
                }
            }
        }

        public bool CanExecute(object parameter)
        {
            // Each query stores the parameter it was given, whatever the predicate returns.
            Parameter = parameter;
            return _canExecute == null || _canExecute();
        }

        public void Execute(object parameter)
        {
            // A parameter that is not a T, or is null, reaches the action as null.
            _action(parameter as T);
        }
    }
}
