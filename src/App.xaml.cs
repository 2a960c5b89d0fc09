using System.Windows;
using Newtonsoft.Json;

namespace SWriter;

public partial class App : Application
{
    /// <summary>
    /// MainWindow is built in code, so it is started here rather than by a StartupUri.
    /// </summary>
    private void Application_Startup(object sender, StartupEventArgs e)
    {
        new MainWindow().Show();
    }
}
