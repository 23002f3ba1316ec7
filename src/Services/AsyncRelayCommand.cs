/*
 * Adapts an asynchronous delegate to WPF's ICommand. Unless concurrency is allowed, a flag marks a
 * run in progress, so CanExecute reports false until the run ends. CanExecuteChanged is raised at
 * the start and at the end, so bound controls disable and then re-enable. Exceptions from the
 * delegate are logged through AppLog instead of escaping the async void method.
 */
using System.Windows.Input;

namespace zensaRix.Services;

public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    private readonly bool _allowConcurrent;
    private bool _isExecuting;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null, bool allowConcurrent = false)
    {
        _execute = execute;
        _canExecute = canExecute;
        _allowConcurrent = allowConcurrent;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// The optional predicate is consulted only when no run is blocking; without a predicate, the
    /// command is enabled whenever it is idle.
    /// </summary>
    public bool CanExecute(object? parameter) =>
        (_allowConcurrent || !_isExecuting) && (_canExecute?.Invoke() ?? true);

    /// <summary>
    /// ICommand requires a void method, and the catch below keeps exceptions from being raised as
    /// unhandled on the synchronization context.
    /// </summary>
    public async void Execute(object? parameter)
    {
        // The check is repeated because Execute can be called directly, bypassing a control's
        // enabled state.
        if (!CanExecute(parameter))
        {
            return;
        }

        if (!_allowConcurrent)
        {
            _isExecuting = true;
            RaiseCanExecuteChanged();
        }

        try
        {
            await _execute();
        }
        catch (Exception exception)
        {
            AppLog.Error(exception, "Command execution failed.");
        }
        finally
        {
            // The flag is reset in finally, so a run that throws does not leave the command
            // disabled.
            if (!_allowConcurrent)
            {
                _isExecuting = false;
                RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Public so that owners can prompt re-evaluation when the predicate's inputs change.
    /// </summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
