/*
 * Implements WPF ICommand by forwarding Execute and CanExecute to delegates given at construction.
 * The execute delegate is required. A missing canExecute predicate means the command is always
 * enabled.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;

namespace LORDETEC.Civil3D.Common
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Predicate<object> canExecute;

        /// <summary>
        /// Chains to the two-argument constructor with a null predicate, which makes CanExecute
        /// return true for every parameter.
        /// </summary>
        public RelayCommand(Action<object> execute) : this(execute, null)
        {
            
        }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            // Rejects a null action here, at construction, so Execute never has to check for it.
            if (execute == null)
            {
                throw new ArgumentNullException(nameof(execute));
            }

            this.execute = execute;
            this.canExecute = canExecute;
        }

        [DebuggerStepThrough]
        public bool CanExecute(object parameter)
        {
            // Short-circuits: with no predicate the result is true without calling anything;
            // otherwise the predicate's answer for this parameter is returned.
            return this.canExecute == null || this.canExecute(parameter);
        }

        // Wiring to the built-in RequerySuggested event
        public event EventHandler CanExecuteChanged
        {
            // Handlers are attached to CommandManager.RequerySuggested, so WPF raises them when it
            // re-queries commands; this class never raises the event itself.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public void Execute(object parameter)
        {
            // Exceptions from the delegate propagate to the caller unchanged.
            this.execute(parameter);
        }
    }
}
