using Avalonia.Controls;

namespace BRABELIX.App.Views
{
    public partial class FinanciamentoView : UserControl
    {
        /// <summary>
        /// The screen is built in code (MontarConteudo, FinanciamentoView.Conteudo.axaml.cs).
        /// </summary>
        public FinanciamentoView()
        {
            MontarConteudo();
        }
    }
}
