using System.Windows;
using Newtonsoft.Json;

namespace SWriter;

public partial class App : Application
{
}
