/*
 * Base for view models that notify bindings: Set stores a value and raises PropertyChanged only
 * when the value actually changes.
 */
namespace SmartCodeDesigner.Infrastructure;

public abstract class ObservableObject : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    protected void Raise(string? name) => PropertyChanged?.Invoke(this,new(name));
    protected bool Set<T>(ref T field,T value,[System.Runtime.CompilerServices.CallerMemberName] string name="")
    {
        // Returning false on an equal value lets callers skip their follow-up work.
        if(EqualityComparer<T>.Default.Equals(field,value)) return false;
        field=value; Raise(name); return true;
    }
}
