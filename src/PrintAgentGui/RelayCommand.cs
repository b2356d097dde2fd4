/*
 * Runs a stored task-returning delegate; synchronous actions are wrapped to return a completed
 * task.
 */
using System.Windows.Input;

namespace PrintAgentGui;

/// <summary>ICommand from an action or an async function, with an optional can-execute check.</summary>
public class RelayCommand : ICommand
{
    private readonly Func<Task> _run;
    private readonly Func<bool> _canRun;

    public RelayCommand(Action run, Func<bool> canRun = null) : this(() => { run(); return Task.CompletedTask; }, canRun) { }

    public RelayCommand(Func<Task> run, Func<bool> canRun = null)
    {
        _run = run;
        _canRun = canRun;
    }

    public event EventHandler CanExecuteChanged;

    /// <summary>
    /// Without a check the command is always enabled.
    /// </summary>
    public bool CanExecute(object parameter) => _canRun?.Invoke() ?? true;

    /// <summary>
    /// Being async void, this rethrows any exception from the task on the caller's synchronization
    /// context instead of returning it.
    /// </summary>
    public async void Execute(object parameter) => await _run();

    /// <summary>
    /// Bound controls recheck CanExecute only when this is called.
    /// </summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
