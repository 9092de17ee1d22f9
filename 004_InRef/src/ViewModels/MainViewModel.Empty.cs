using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Media;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using InRef.Foundation;
using InRef.Models;
using InRef.Models.Assets;
using InRef.ViewModels;
using SharpDX.Direct3D11;
using Path = System.IO.Path;
using WpfDataFormats = System.Windows.DataFormats;
using WpfDataObject = System.Windows.DataObject;

namespace InRef.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
}
