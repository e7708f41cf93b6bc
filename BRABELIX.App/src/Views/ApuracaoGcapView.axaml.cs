using Avalonia.Controls;

namespace BRABELIX.App.Views;

public partial class ApuracaoGcapView : UserControl
{
    /// <summary>
    /// Code-behind only; the layout is built in code by MontarConteudo.
    /// </summary>
    public ApuracaoGcapView()
    {
        // The screen is built in code (ApuracaoGcapView.axaml.c.cs).
        MontarConteudo(this);
    }
}
