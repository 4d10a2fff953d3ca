using System;
using System.Windows.Input;

namespace cydetra.Controls.MainMenu.Infrastructure
{
    /// <summary>
    /// A simple non-generic relay command for WPF MVVM.
    /// </summary>
    public sealed class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        /// <summary>
        /// Initializes a new instance of the <see cref="RelayCommand"/> class.
        /// </summary>
        /// <param name="execute">The action to execute when the command is invoked.</param>
        /// <param name="canExecute">Optional function that determines whether the command can execute.</param>
        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            // Adapt parameterless execute to the object-based field
            _execute = _ => execute();

            // Adapt parameterless canExecute if provided
            if (canExecute != null)
                _canExecute = _ => canExecute();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RelayCommand"/> class.
        /// </summary>
        /// <param name="execute">The action to execute when the command is invoked.</param>
        /// <param name="canExecute">Optional function that determines whether the command can execute.</param>
        /// <exception cref="ArgumentNullException">Thrown when execute is null.</exception>
        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            // The object-based overload rejects a null execute at construction time.
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>
        /// Occurs when changes occur that affect whether the command should execute.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Determines whether the command can execute in its current state.
        /// </summary>
        /// <param name="parameter">Data used by the command.</param>
        /// <returns>true if this command can be executed; otherwise, false.</returns>
        public bool CanExecute(object parameter)
        {
            // A null predicate means the command can always execute.
            return _canExecute?.Invoke(parameter) ?? true;
        }

        /// <summary>
        /// Executes the command.
        /// </summary>
        /// <param name="parameter">Data used by the command.</param>
        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        /// <summary>
        /// Raises the CanExecuteChanged event.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            // Nothing raises this automatically; callers must invoke RaiseCanExecuteChanged after
            // state changes, or bound controls keep the old enabled state.
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
