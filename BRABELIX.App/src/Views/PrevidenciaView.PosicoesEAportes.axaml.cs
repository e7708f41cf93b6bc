/*
 * Builds the row templates of the previdência screen in code rather than markup. Each public
 * template wraps a private factory in a FuncDataTemplate that ignores its arguments, so every item
 * gets fresh controls. The controls bind by property name to the item they display. Position and
 * contribution rows add a link-style button that runs a command on the item.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace BRABELIX.App.Views;

/// <summary>
/// Tela de previdência: as posições qualificadas que o titular pode usar para preencher o cadastro
/// sem redigitar, e os aportes da empresa, que podem ser desfeitos.
/// </summary>
public partial class PrevidenciaView : UserControl
{
    /// <summary>Posição do Open Finance, com o botão que a usa no cadastro.</summary>
    internal static readonly IDataTemplate PosicaoOpenFinanceTemplate =
        new FuncDataTemplate<object>((_, _) => CriarLinhaPosicao());

    /// <summary>
    /// Shows the item's Descricao property as plain text. The template accepts any object, so the
    /// path is only looked up against the actual item at runtime.
    /// </summary>
    internal static readonly IDataTemplate DescricaoTemplate =
        new FuncDataTemplate<object>((_, _) => CriarTexto("Descricao"));

    internal static readonly IDataTemplate LinhaTemplate =
        new FuncDataTemplate<object>((_, _) => CriarTexto("Linha"));

    /// <summary>Aporte da empresa, com o botão que o desfaz.</summary>
    internal static readonly IDataTemplate AporteEmpresaTemplate =
        new FuncDataTemplate<object>((_, _) => CriarLinhaAporte());

    internal static readonly IDataTemplate ObservacaoTemplate =
        new FuncDataTemplate<object>((_, _) => CriarObservacao());

    /// <summary>
    /// Text bound to Texto comes first, then the button that runs the item's UsarCommand. The
    /// WrapPanel moves the button to a new line when the text is too wide.
    /// </summary>
    private static Control CriarLinhaPosicao()
    {
        var linha = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
        linha.Classes.Add("linha");

        var texto = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        texto.Bind(TextBlock.TextProperty, new Binding("Texto"));
        linha.Children.Add(texto);

        var usar = new Button { Content = "Usar esta posição" };
        usar.Classes.Add("link");
        usar.Bind(Button.CommandProperty, new Binding("UsarCommand"));
        // The automation id is a fixed string, so each position row carries the same id. The name
        // tells screen readers what the button does.
        AutomationProperties.SetAutomationId(usar, "previdencia-of-usar");
        AutomationProperties.SetName(usar, "Preencher o cadastro com esta posição do Open Finance");
        linha.Children.Add(usar);

        return linha;
    }

    /// <summary>
    /// Shared by DescricaoTemplate and LinhaTemplate. The caminho argument is the binding path read
    /// from the item.
    /// </summary>
    private static Control CriarTexto(string caminho)
    {
        var texto = new TextBlock();
        texto.Bind(TextBlock.TextProperty, new Binding(caminho));
        return texto;
    }

    private static Control CriarLinhaAporte()
    {
        var linha = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
        linha.Classes.Add("linha");

        var texto = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        texto.Bind(TextBlock.TextProperty, new Binding("Texto"));
        linha.Children.Add(texto);

        var desfazer = new Button { Content = "Desfazer o aporte" };
        desfazer.Classes.Add("link");
        desfazer.Bind(Button.CommandProperty, new Binding("DesfazerCommand"));
        // IsEnabled does not come from the item. It comes from the DataContext of the nearest
        // enclosing UserControl, so one PodeEscrever value on the view's model controls the undo
        // buttons of all rows under it.
        desfazer.Bind(Button.IsEnabledProperty, new Binding("DataContext.PodeEscrever")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        AutomationProperties.SetAutomationId(desfazer, "previdencia-aporte-desfazer");
        AutomationProperties.SetName(desfazer, "Desfazer este aporte da empresa");
        linha.Children.Add(desfazer);

        return linha;
    }

    /// <summary>
    /// Wrapped explanatory text bound to PorQue, given the "secundario" style class and some
    /// vertical spacing.
    /// </summary>
    private static Control CriarObservacao()
    {
        var texto = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 4)
        };
        texto.Bind(TextBlock.TextProperty, new Binding("PorQue"));
        texto.Classes.Add("secundario");
        return texto;
    }
}
