using Avalonia.Controls;

namespace BRABELIX.App.Views;

/// <summary>O carnê-leão do mês: o que entrou de pessoa física e do exterior, o imposto e o DARF.</summary>
public partial class CarneView : UserControl
{
    public CarneView() => InitializeComponent();
}
