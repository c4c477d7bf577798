using System;
using System.Windows.Input;

namespace TorviLor.Helpers {

    public class RelayCommand : ICommand {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;
        /// <summary>
        /// Set only by the Task constructor; then Execute ignores the parameter and the Action
        /// fields stay null.
        /// </summary>
        private Func<System.Threading.Tasks.Task> _awaitExecute;

        #region Constructors
        /// <summary>
        /// Initializes a new instance of <see cref="RelayCommand" /> that can always execute.
        /// </summary>
        /// <param name="execute">The execution logic.</param>
        /// <exception cref="ArgumentNullException">If the execute argument is null.</exception>
        public RelayCommand(Action<object> execute)
            : this(execute, null) {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="RelayCommand" />.
        /// </summary>
        /// <param name="execute">The execution logic.</param>
        /// <param name="canExecute">The execution status logic.</param>
        /// <exception cref="ArgumentNullException">If the execute argument is null.</exception>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute) {
            if (execute == null) {
                throw new ArgumentNullException("execute");
            }

            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// Leaves _execute null and skips the null check, so a null awaitExecute makes Execute
        /// throw on the else branch.
        /// </summary>
        public RelayCommand(Func<System.Threading.Tasks.Task> awaitExecute) {
            _awaitExecute = awaitExecute;
        }
        #endregion

        #region ICommand Members

        public bool CanExecute(object parameter) {
            // No predicate means always executable.
            return _canExecute == null || _canExecute(parameter);
        }

        public event EventHandler CanExecuteChanged {
            // Forwards to CommandManager, so WPF requeries on its own input events rather than on
            // explicit raises.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter) {
            if (_awaitExecute != null) {
                // Awaited, so a fault is rethrown on the window's thread instead of being lost.
                async void Await() => await _awaitExecute();
                Await();
            } else {
                _execute(parameter);
            }
        }
        #endregion
    }
}
