/*
 * Wraps one parameter's text, which starts empty unless the constructor supplies it, and routes
 * every assignment through ObservableObject.Set.
 */
using SmartCodeDesigner.Infrastructure;

namespace SmartCodeDesigner.Models
{
    public sealed class ParameterValue : ObservableObject
    {
        private string _text="";
        public ParameterValue(){}
        public ParameterValue(string text){_text=text;}
        public string Text { get=>_text; set=>Set(ref _text,value); }
    }
}
