using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using BRABELIX.App.ViewModels;
using BRABELIX.App.Services;

namespace BRABELIX.App.Views
{
    public partial class ApuracaoCriptoView : UserControl
    {
        public ApuracaoCriptoView()
        {
            // Builds the controls declared in the matching AXAML; without it the view stays empty.
            AvaloniaXamlLoader.Load(this);
        }
    }
}
