using Avalonia.Controls;
using Avalonia.Interactivity;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

/// <summary>
/// Come-cotas: apuração do semestre para a renda fixa e os fundos, com o
/// resumo do imposto do evento.
/// </summary>
public partial class ComeCotasView : UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML; bindings resolve against ComeCotasViewModel, so behaviour
    /// changes belong there.
    /// </summary>
    public ComeCotasView()
    {
        InitializeComponent();
    }
}
