using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace SyveTix.Infrastructure.Commands
{
    /// <summary>
    /// Command over an async delegate. Owners call RaiseCanExecuteChanged when the state behind
    /// the predicate changes; CommandManager's requery reaches it as well.
    /// </summary>
    public sealed class AsyncRelayCommand : ICommand
    {
        private readonly Func<Task> _execute;
        private readonly Func<bool> _canExecute;
        private EventHandler _canExecuteChanged;

        public AsyncRelayCommand(Func<Task> execute, Func<bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { _canExecuteChanged += value; CommandManager.RequerySuggested += value; }
            remove { _canExecuteChanged -= value; CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute();

        /// <summary>
        /// ICommand.Execute cannot return the task, so it is awaited here; the delegates report
        /// their own failures.
        /// </summary>
        public async void Execute(object parameter) => await _execute();

        public void RaiseCanExecuteChanged() => _canExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
