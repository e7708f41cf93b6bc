using Avalonia.Controls;

namespace BRABELIX.App.Views
{
    public partial class FinanciamentoView : UserControl
    {
        /// <summary>
        /// InitializeComponent must run first so the XAML-defined controls exist before use.
        /// </summary>
        public FinanciamentoView()
        {
            InitializeComponent();
        }
    }
}
