using Avalonia;
using Avalonia.Controls;

namespace BRABELIX.App.Views;

/// <summary>O resumo do mês: entrou, saiu e o resultado, o orçamento por categoria, onde
/// mais saiu e o que você vigia. Transferência entre as suas contas não conta (a mesma
/// regra do orçamento). Os números grandes mudam com transição; o resultado fica
/// vermelho quando o mês saiu, e a barra do orçamento quando passou do teto.</summary>
public partial class ResumoDoMesView : UserControl
{
    /// <summary>
    /// The DataContext must be a ResumoDoMesViewModel, because the compiled bindings and the item
    /// buttons cast the UserControl's DataContext to that type.
    /// </summary>
    public ResumoDoMesView() => InitializeComponent();
}
