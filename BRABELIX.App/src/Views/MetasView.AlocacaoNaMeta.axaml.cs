/*
 * Builds, in code, three Avalonia data templates for the goals screen: a row for an application
 * allocated to a goal, a name-only list item, and a pending-allocation note. Each template creates
 * a new control tree for each item and binds it by property name to that item's DataContext. The
 * row's remove link also reads from the enclosing UserControl's DataContext, which supplies both
 * the command and the write permission, and passes the item itself to the command.
 */
using System;
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

/// <summary>
/// Tela de Metas: a lista de metas e a área de alocação das aplicações em cada meta.
/// </summary>
public partial class MetasView : UserControl
{
    /// <summary>Linha de uma aplicação alocada na meta: nome, valor, data e o link para tirá-la da meta.</summary>
    private static IDataTemplate CriarModeloAplicacaoAlocada() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            // The name column takes the remaining width, while the value, date and link columns
            // size to their content.
            var linha = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
                Margin = new Thickness(0, 1, 0, 1),
            };
            // Gives the whole row one accessible name taken from the item's NomeAcessivel,
            // separate from the texts of its cells.
            linha.Bind(AutomationProperties.NameProperty, new Binding("NomeAcessivel"));

            // Wrapping lets a long name make the row taller instead of pushing the other columns
            // aside.
            var nome = new TextBlock { TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(nome, 0);
            nome.Bind(TextBlock.TextProperty, new Binding("NomeTxt"));
            AutomationProperties.SetAutomationId(nome, "meta-alocadas-nome");
            linha.Children.Add(nome);

            var valor = new TextBlock
            {
                TextAlignment = TextAlignment.Right,
                Margin = new Thickness(12, 0, 0, 0),
            };
            Grid.SetColumn(valor, 1);
            valor.Bind(TextBlock.TextProperty, new Binding("ValorFmt"));
            AutomationProperties.SetAutomationId(valor, "meta-alocadas-valor");
            linha.Children.Add(valor);

            var data = new TextBlock
            {
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            data.Classes.Add("footnote");
            Grid.SetColumn(data, 2);
            data.Bind(TextBlock.TextProperty, new Binding("DataFmt"));
            AutomationProperties.SetAutomationId(data, "meta-alocadas-data");
            linha.Children.Add(data);

            var tirar = new Button
            {
                Content = "Tirar da meta",
                Margin = new Thickness(12, 0, 0, 0),
                Padding = new Thickness(0, 2, 0, 2),
                VerticalAlignment = VerticalAlignment.Center,
            };
            tirar.Classes.Add("link");
            Grid.SetColumn(tirar, 3);
            // Inside the template the DataContext is the row item, so FindAncestor climbs to the
            // enclosing UserControl and reads PodeEscrever from the view's data context; the link
            // is disabled when that value is false.
            tirar.Bind(InputElement.IsEnabledProperty, new Binding("DataContext.PodeEscrever")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
            });
            // The command is resolved the same way, from the view's data context rather than from
            // the row item.
            tirar.Bind(Button.CommandProperty, new Binding("DataContext.TirarDaMetaCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
            });
            // An empty Binding passes the row's own DataContext, the allocated application, so the
            // shared command knows which row to remove.
            tirar.Bind(Button.CommandParameterProperty, new Binding());
            ToolTip.SetTip(tirar, "Tira esta aplicação da meta sem resgatar: o dinheiro continua na aplicação, livre para outra meta");
            AutomationProperties.SetAutomationId(tirar, "meta-alocadas-tirar");
            AutomationProperties.SetName(tirar, "Tirar esta aplicação da meta, sem resgatar");
            linha.Children.Add(tirar);

            return linha;
        });

    /// <summary>Item de lista que mostra só o nome.</summary>
    private static IDataTemplate CriarModeloNome() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var texto = new TextBlock();
            // Reads Nome from whatever object the list supplies.
            texto.Bind(TextBlock.TextProperty, new Binding("Nome"));
            return texto;
        });

    /// <summary>Nota de uma alocação pendente.</summary>
    private static IDataTemplate CriarModeloPendencia() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var texto = new TextBlock();
            // An empty Binding shows the item itself as the note text.
            texto.Bind(TextBlock.TextProperty, new Binding());
            texto.Classes.Add("footnote");
            // The screen reader hears the same text that is displayed.
            texto.Bind(AutomationProperties.NameProperty, new Binding());
            AutomationProperties.SetAutomationId(texto, "meta-alocar-pendente");
            return texto;
        });
}
