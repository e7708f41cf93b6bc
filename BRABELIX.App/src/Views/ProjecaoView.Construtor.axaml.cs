/*
 * Builds the ProjecaoView control's visual tree by loading its XAML markup when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BRABELIX.App.Views
{
    public partial class ProjecaoView : UserControl
    {
        public ProjecaoView()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
