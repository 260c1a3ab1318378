using System.Windows;

namespace SmartCodeDesigner
{
    public partial class App : Application
    {
    }
}
