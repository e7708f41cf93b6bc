using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BRABELIX.App.Views;

public partial class OpenFinanceView : UserControl
{
}
