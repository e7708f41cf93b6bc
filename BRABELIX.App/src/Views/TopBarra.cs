using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace BRABELIX.App.Views;

/// <summary>
/// A barra do topo de uma tela: uma faixa com as ações da tela (o conteúdo vem do XAML).
/// </summary>
public sealed class TopBarra : ContentControl
{
    protected override System.Type StyleKeyOverride => typeof(ContentControl);
}
