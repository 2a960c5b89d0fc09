using System.Windows;
using System.Windows.Controls;


using WpfViewModel;
using System.Windows.Threading;
using Newtonsoft.Json;




namespace SWriter
{
}
