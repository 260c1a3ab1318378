/*
 * Wraps delegates as an ICommand; without a canExecute predicate the command always reports it can
 * run, and Execute passes its parameter straight through.
 */
using System.Windows.Input;
namespace SmartCodeDesigner.Infrastructure;
public sealed class RelayCommand(Action<object?> execute,Func<object?,bool>? canExecute=null):ICommand
{
    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? p)=>canExecute?.Invoke(p)??true;
    public void Execute(object? p)=>execute(p);
}
