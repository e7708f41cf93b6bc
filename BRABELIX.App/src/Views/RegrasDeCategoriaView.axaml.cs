using Avalonia.Controls;
using Avalonia.Interactivity;

namespace BRABELIX.App.Views;

/// <summary>Regras de categoria: as condições que decidem a que categoria vai um lançamento.</summary>
public partial class RegrasDeCategoriaView : UserControl
{
    public RegrasDeCategoriaView()
    {
        // Loads the paired XAML; without it the view shows nothing and bindings never attach.
        InitializeComponent();
    }
}
