using InRef.Foundation;
using InRef.Models;
using InRef.Services.Media;

namespace InRef.Controls;

public partial class TextInspectorView
{
}
