using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

/// <summary>Importar um arquivo em um lugar só: escolha o arquivo, vários arquivos ou uma pasta.</summary>
public partial class ImportarArquivoView : UserControl
{
    public ImportarArquivoView()
    {
        InitializeComponent();

        // Liga o seletor de arquivo à janela quando a tela entra na árvore.
        AttachedToVisualTree += (_, _) =>
        {
            // Runs on attach because GetTopLevel needs the control in a window; the null check
            // keeps an existing selector when the view is reattached.
            if (DataContext is ImportarArquivoViewModel vm && vm.Seletor is null)
                vm.Seletor = new SeletorAvalonia(TopLevel.GetTopLevel(this));
        };
    }
}
