using Avalonia.Controls;

namespace BRABELIX.App.Views;

public partial class DarfView : UserControl
{
}
