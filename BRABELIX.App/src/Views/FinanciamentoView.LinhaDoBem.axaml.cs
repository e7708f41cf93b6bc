using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace BRABELIX.App.Views;

/// <summary>
/// Lista de financiamentos do bem. Cada item mostra a frase do contrato, o
/// botão que abre a tela do bem para ver as parcelas e o link que exclui um
/// contrato criado errado, com a confirmação logo abaixo.
///
/// <para>Não tem lógica: é só layout. Os comandos ficam no
/// <see cref="BRABELIX.App.ViewModels.FinanciamentoViewModel"/> do ItemsControl, e o
/// item só entrega os textos prontos e o parâmetro de cada comando.</para>
/// </summary>
public partial class FinanciamentoView : UserControl
{
    /// <summary>Monta o item de um financiamento do bem.</summary>
    private static Control CriarLinhaFinanciamento()
    {
        // The "*" column lets the sentence wrap and take the leftover width, and "Auto" sizes the
        // buttons. Row 1 is kept for the confirmation card, which spans both columns.
        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new Thickness(0, 2, 0, 2),
        };

        var frase = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        grade.Children.Add(frase);
        Grid.SetColumn(frase, 0);
        frase.Bind(TextBlock.TextProperty, new Binding("Frase"));
        AutomationProperties.SetAutomationId(frase, "fin-bem-frase");

        var acoes = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        grade.Children.Add(acoes);
        Grid.SetColumn(acoes, 1);
        // The "!" negates the bound value, so this row of actions and the confirmation card at
        // line 81 are never visible together. Hiding the delete link while confirming keeps a
        // second request from being made for the same item.
        acoes.Bind(Visual.IsVisibleProperty, new Binding("!TemPergunta"));

        var abrir = new Button { Content = "Ver as parcelas no bem" };
        abrir.Classes.Add("secondary");
        acoes.Children.Add(abrir);
        // Commands live on the ItemsControl's view-model, while this item's DataContext is the row
        // itself. The parameter, BemId here and Id below, tells the shared command which row was
        // clicked.
        abrir.Bind(Button.CommandProperty, DoFinanciamento("AbrirBemCommand"));
        abrir.Bind(Button.CommandParameterProperty, new Binding("BemId"));
        AutomationProperties.SetAutomationId(abrir, "fin-bem-abrir");
        AutomationProperties.SetName(abrir, "Abrir o bem para ver as parcelas do financiamento");

        var excluir = new Button
        {
            Content = "Excluir contrato",
            Padding = new Thickness(6, 0, 6, 0),
        };
        excluir.Classes.Add("link");
        acoes.Children.Add(excluir);
        // PodeEditar is read from the list's view-model, not from the item. It enables or disables
        // the delete link on every row at once.
        excluir.Bind(InputElement.IsEnabledProperty, DoFinanciamento("PodeEscrever"));
        excluir.Bind(Button.CommandProperty, DoFinanciamento("ExcluirEmprestimoCommand"));
        excluir.Bind(Button.CommandParameterProperty, new Binding("ContratoId"));
        ToolTip.SetTip(excluir, "Exclui um financiamento criado errado, com as parcelas e os compromissos da agenda — pede confirmação");
        AutomationProperties.SetAutomationId(excluir, "fin-bem-excluir");
        AutomationProperties.SetName(excluir, "Excluir este financiamento criado errado");

        var confirmacao = new Border { Margin = new Thickness(0, 4, 0, 0) };
        grade.Children.Add(confirmacao);
        Grid.SetRow(confirmacao, 1);
        Grid.SetColumnSpan(confirmacao, 2);
        confirmacao.Classes.Add("card");
        // Shown only while this row has a pending question (TemPergunta).
        confirmacao.Bind(Visual.IsVisibleProperty, new Binding("TemPergunta"));
        AutomationProperties.SetAutomationId(confirmacao, "fin-bem-confirmacao");

        var corpo = new StackPanel { Spacing = 6 };
        confirmacao.Child = corpo;

        var pergunta = new TextBlock { TextWrapping = TextWrapping.Wrap };
        corpo.Children.Add(pergunta);
        pergunta.Bind(TextBlock.TextProperty, new Binding("Pergunta"));
        AutomationProperties.SetAutomationId(pergunta, "fin-bem-pergunta");

        var botoes = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        corpo.Children.Add(botoes);

        var confirmar = new Button { Content = "Sim, excluir contrato" };
        confirmar.Classes.Add("danger");
        botoes.Children.Add(confirmar);
        confirmar.Bind(Button.CommandProperty, DoFinanciamento("ConfirmarEmprestimoCommand"));
        confirmar.Bind(Button.CommandParameterProperty, new Binding("ContratoId"));
        AutomationProperties.SetAutomationId(confirmar, "fin-bem-confirmar");
        AutomationProperties.SetName(confirmar, "Confirmar a exclusão deste financiamento");

        var cancelar = new Button { Content = "Cancelar" };
        cancelar.Classes.Add("secondary");
        botoes.Children.Add(cancelar);
        // No CommandParameter is passed here, unlike confirm and open. The list view-model has to
        // know on its own which item is waiting for confirmation.
        cancelar.Bind(Button.CommandProperty, DoFinanciamento("CancelarEmprestimoCommand"));
        AutomationProperties.SetAutomationId(cancelar, "fin-bem-cancelar");
        AutomationProperties.SetName(cancelar, "Cancelar sem alterar nada");

        return grade;
    }

    /// <summary>Liga ao view-model do ItemsControl que contém o item.</summary>
    private static Binding DoFinanciamento(string caminho) => new("DataContext." + caminho)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
        {
            AncestorType = typeof(ItemsControl),
        },
    };
}
