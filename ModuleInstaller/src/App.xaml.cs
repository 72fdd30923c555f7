using System.Windows;

namespace ModuleInstaller
{
    public partial class App : Application
    {
    }
}
