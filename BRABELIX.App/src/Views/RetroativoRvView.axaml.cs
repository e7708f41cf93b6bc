using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BRABELIX.App.Views;

/// <summary>A tela do plano para sair do atraso: os meses em atraso, a
/// confirmação da data de pagamento e o resultado do plano.</summary>
public partial class RetroativoRvView : UserControl
{
    public RetroativoRvView()
    {
        // Builds the control tree from the paired XAML; with compiled bindings, binding errors
        // surface when the XAML is compiled.
        AvaloniaXamlLoader.Load(this);
    }
}
