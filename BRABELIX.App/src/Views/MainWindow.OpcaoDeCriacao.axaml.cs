/*
 * Builds in code the button shown for each creation option. Most bindings resolve against the item
 * the button represents (tooltip, enabled state, label, reason and accessible name). The command
 * comes from the enclosing ItemsControl's DataContext and receives the item's Tipo as its
 * parameter.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace BRABELIX.App.Views;

public partial class MainWindow
{
    // O botão de cada opção de criação: o rótulo em cima e, quando houver, o motivo em nota.
    private static Button CriarBotaoDaOpcao()
    {
        var botao = new Button();
        botao.Classes.Add("secondary");
        botao.HorizontalAlignment = HorizontalAlignment.Stretch;
        botao.Margin = new Thickness(0, 0, 0, 8);
        // With a stretched button, left-aligned content keeps the text at the start while the
        // button fills the row.
        botao.HorizontalContentAlignment = HorizontalAlignment.Left;
        botao.Padding = new Thickness(14, 9, 14, 9);
        botao.Bind(ToolTip.TipProperty, new Binding("Dica"));
        botao.Bind(InputElement.IsEnabledProperty, new Binding("Disponivel"));
        // The button's own DataContext is the item, so the command is looked up on the nearest
        // ItemsControl ancestor's DataContext.
        botao.Bind(Button.CommandProperty, new Binding("DataContext.CriarOpcaoCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        botao.Bind(Button.CommandParameterProperty, new Binding("Tipo"));
        botao.Bind(AutomationProperties.NameProperty, new Binding("NomeAcessivel"));

        var pilha = new StackPanel { Spacing = 2 };
        botao.Content = pilha;

        var rotulo = new TextBlock();
        pilha.Children.Add(rotulo);
        rotulo.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
        // Fixed automation IDs let the label and reason be found no matter which option they
        // belong to.
        AutomationProperties.SetAutomationId(rotulo, "criar-opcao-rotulo");

        var motivo = new TextBlock();
        pilha.Children.Add(motivo);
        motivo.Bind(TextBlock.TextProperty, new Binding("Motivo"));
        motivo.Classes.Add("footnote");
        motivo.TextWrapping = TextWrapping.Wrap;
        // The reason line is hidden when Motivo is null or empty, so the button shows no blank
        // gap.
        motivo.Bind(Visual.IsVisibleProperty, new Binding("Motivo")
        {
            Converter = StringConverters.IsNotNullOrEmpty
        });
        AutomationProperties.SetAutomationId(motivo, "criar-opcao-motivo");

        return botao;
    }
}
