/*
 * Avalonia user control whose constructor builds its content from the paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BRABELIX.App.Views;

public partial class InflacaoPessoalView : UserControl
{
    public InflacaoPessoalView()
    {
        // Without this load, the control would show no content.
        AvaloniaXamlLoader.Load(this);
    }
}
