/*
 * Builds, in code, the row layouts for two item lists: loan rows and movement rows. Each static
 * template ignores its arguments and calls a builder that returns a new Grid of fixed and
 * star-sized columns. Texto adds one TextBlock per column, places it and binds its text by path to
 * the row's data context. The builders then set each block's weight, alignment, trimming, style
 * classes and, for loan rows, automation ids.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace BRABELIX.App.Views;

public partial class EmprestimosConcedidosView : UserControl
{
    /// <summary>
    /// Both template arguments are discarded, so every item gets a fresh row whose bindings resolve
    /// against that row's data context.
    /// </summary>
    public static readonly FuncDataTemplate<object> EmprestimoTemplate =
        new((_, _) => CriarLinhaEmprestimo());

    public static readonly FuncDataTemplate<object> MovimentoTemplate =
        new((_, _) => CriarLinhaMovimento());

    private static Control CriarLinhaEmprestimo()
    {
        // The two star columns split what the fixed 200, 130 and 130 leave. For example, at 1060
        // pixels wide each star column gets 300.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,200,130,130") };

        var devedor = Texto(grid, "Devedor", 0);
        devedor.FontWeight = FontWeight.SemiBold;
        devedor.TextTrimming = TextTrimming.CharacterEllipsis;
        AutomationProperties.SetAutomationId(devedor, "empc-devedor");

        var credor = Texto(grid, "Credor", 1);
        credor.TextTrimming = TextTrimming.CharacterEllipsis;
        AutomationProperties.SetAutomationId(credor, "empc-credor");

        var abertura = Texto(grid, "AberturaFmt", 2);
        abertura.Classes.Add("footnote");
        AutomationProperties.SetAutomationId(abertura, "empc-abertura");

        var recebido = Texto(grid, "RecebidoFmt", 3);
        recebido.HorizontalAlignment = HorizontalAlignment.Right;
        AutomationProperties.SetAutomationId(recebido, "empc-recebido");

        var saldo = Texto(grid, "SaldoFmt", 4);
        saldo.FontWeight = FontWeight.SemiBold;
        saldo.HorizontalAlignment = HorizontalAlignment.Right;
        AutomationProperties.SetAutomationId(saldo, "empc-saldo");

        return grid;
    }

    private static Control CriarLinhaMovimento()
    {
        // The fixed columns take 330 pixels, and description and account split the rest equally.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("100,*,*,110,120") };

        var data = Texto(grid, "DataFmt", 0);
        data.Classes.Add("footnote");

        var descricao = Texto(grid, "Descricao", 1);
        descricao.TextTrimming = TextTrimming.CharacterEllipsis;

        var observacao = Texto(grid, "ContaFmt", 2);
        observacao.Classes.Add("muted");
        observacao.TextTrimming = TextTrimming.CharacterEllipsis;
        // The tooltip binds to the same ContaFmt value, so text cut off by the ellipsis can
        // still be read in full.
        observacao.Bind(ToolTip.TipProperty, new Binding("ContaFmt"));

        var valor = Texto(grid, "ValorFmt", 3);
        valor.HorizontalAlignment = HorizontalAlignment.Right;

        var tipo = Texto(grid, "ComoFmt", 4);
        tipo.Classes.Add("footnote");
        // The left margin keeps this text apart from the right-aligned value in the column before
        // it.
        tipo.Margin = new Thickness(12, 0, 0, 0);

        return grid;
    }

    /// <summary>
    /// A binding given only a path reads from the DataContext that the TextBlock inherits from the
    /// grid.
    /// </summary>
    private static TextBlock Texto(Grid grid, string caminho, int coluna)
    {
        var texto = new TextBlock();
        grid.Children.Add(texto);
        Grid.SetColumn(texto, coluna);
        texto.Bind(TextBlock.TextProperty, new Binding(caminho));
        return texto;
    }
}
