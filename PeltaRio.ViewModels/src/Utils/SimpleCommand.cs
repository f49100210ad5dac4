/*
 * Wraps a parameterless action as an ICommand for binding, with an optional predicate that decides
 * whether it can run; without a predicate, CanExecute always returns true.
 */
using System;
using System.Windows.Input;

namespace PeltaRio.ViewModels.Utils
{
    public class SimpleCommand : ICommand
    {
        readonly Action _action;
        /// <summary>
        /// Holds the last parameter passed to CanExecute; Execute ignores its own parameter.
        /// </summary>
        public object Parameter { get; set; }

        public event EventHandler CanExecuteChanged;

        Func<bool> _canExecute;



        public SimpleCommand(Action execute)
            : this(execute, null)
        {
            
        }

        /// <summary>
        /// A null action throws when the command is built, and a null predicate leaves the command
        /// always enabled.
        /// </summary>
        public SimpleCommand(Action action, Func<bool> canExecute)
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

        /// <summary>
        /// Replacing the predicate raises CanExecuteChanged with null args so bound controls query
        /// CanExecute again. A predicate passed to the constructor raises nothing.
        /// </summary>
        public Func<bool> CanExexcute
        {
            get
            {
                return _canExecute;
            }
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
            Parameter = parameter;

            if (_canExecute == null)
                return true;

            return _canExecute();
        }

        public void Execute(object parameter)
        {
            _action();
        }
    }
}
