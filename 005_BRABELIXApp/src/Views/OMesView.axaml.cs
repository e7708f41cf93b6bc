using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BRABELIX.App.Views
{
    public class OMesView : UserControl
    {
        public OMesView() => InitializeComponent();
        /// <summary>
        /// Passing false skips loading the XAML markup entirely.
        /// </summary>
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml) AvaloniaXamlLoader.Load(this);
        }
    }
}
