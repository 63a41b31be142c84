using System.Windows;

namespace C2Xpert
{
    /// <summary>
    /// The start: opens C2XpertWindow (StartupUri in App.xaml).
    /// </summary>
    public partial class App : Application
    {
    }
}
