using Avalonia.Controls;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class BensView : UserControl
{
}
