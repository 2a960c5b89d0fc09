using System.Windows;
using System.Windows.Controls;


using System.Windows.Threading;
using Newtonsoft.Json;




namespace SWriter
{
}
