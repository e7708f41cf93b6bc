using Avalonia.Controls;

namespace BRABELIX.App.Views;

// O ano é lido do que o declarante lançou, item a item, com a origem de cada
// número; a Receita é quem declara. Premissa ÚNICA e DITA na tela: a tabela
// progressiva anual é a soma das tabelas mensais do ano (art. 15 da
// Lei nº 9.250); em ano com duas tabelas cada mês entra com a sua.
// Fora desta tela: rendimentos do exterior, o redutor do art. 16-B, o
// livro-caixa e a pensão judicial paga.
public partial class DaaView : UserControl
{
    public DaaView()
    {
        // Loads DaaView.axaml. Its bindings are compiled against DaaVM, so the DataContext set on
        // this view must be a DaaVM.
        InitializeComponent();
    }
}
