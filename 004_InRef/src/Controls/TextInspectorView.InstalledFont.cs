using InRef.Foundation;
using InRef.Models;

namespace InRef.Controls;

public partial class TextInspectorView
{
}
