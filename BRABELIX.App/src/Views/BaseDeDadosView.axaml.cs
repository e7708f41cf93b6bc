/*
 * Code-behind for the database view: when attached to the visual tree, it gives its view model a
 * file picker bound to the top-level window. It also scrolls to the result text whenever a
 * non-blank result arrives, and acts on the view model's entry intent.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class BaseDeDadosView : UserControl
{
    public BaseDeDadosView()
    {
        AvaloniaXamlLoader.Load(this);

        AttachedToVisualTree += (_, __) =>
        {
            // Wiring happens only if the DataContext is already this view model when the view is
            // attached.
            if (DataContext is not BaseDeDadosViewModel vm) return;
            if (vm.Seletor is null)
                vm.Seletor = new SeletorAvalonia(TopLevel.GetTopLevel(this));

            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(vm.Resultado)) return;
                if (string.IsNullOrWhiteSpace(vm.Resultado)) return;
                // Loaded priority defers the scroll until layout reflects the new result text.
                Dispatcher.UIThread.Post(() =>
                {
                    var bloco = this.FindControl<TextBlock>("VozDoResultado");
                    bloco?.BringIntoView();
                }, DispatcherPriority.Loaded);
            };

            switch (vm.Intencao)
            {
                // Criação pôs o cursor no campo de nome...
                case IntencaoDeEntrada.Criar:
                    // Background priority lets the view finish rendering before focus moves.
                    Dispatcher.UIThread.Post(() =>
                        this.FindControl<TextBox>("CampoNome")?.Focus(),
                        DispatcherPriority.Background);
                    break;
                // ...e a abertura abre quem pediu, sem precisar apertar o botão.
                case IntencaoDeEntrada.Abrir:
                    // Posting runs the file chooser after this attach handler returns.
                    Dispatcher.UIThread.Post(() => vm.EscolherArquivoCommand.Execute(null));
                    break;
            }
        };
    }
}
