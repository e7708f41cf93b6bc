using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class MetasView : UserControl
{
    /// <summary>
    /// Markup and bindings live in MetasView.axaml; constructor only loads them.
    /// </summary>
    public MetasView()
    {
        // Must run first; named controls are null until the XAML loads.
        InitializeComponent();
        LigarTeclado();
        // As linhas da lista e as pendências do alocar são montadas pelo código.
        ListaDasMetas.ItemTemplate = new FuncDataTemplate<MetaLinha>((_, _) => MontarLinhaDaMeta());
        ListaDePendentes.ItemTemplate = CriarModeloPendencia();
    }
}
