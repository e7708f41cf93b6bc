/*
 * Supplies static item templates for lists and pickers in the view. Each is a FuncDataTemplate
 * that ignores its arguments and calls a builder method, which creates a fresh control every time
 * the template is applied. The controls get their values only through bindings, resolved against
 * the item the host sets as DataContext. So they work with any item type that has the bound
 * property names. The per-type row puts a colour dot, a formatted balance and a trimmed label in
 * one DockPanel.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using BRABELIX.App.ViewModels;
using BRABELIX.Motores;

namespace BRABELIX.App.Views;

public partial class AplicacoesView : UserControl
{
    // Modelos de item: rótulo traduzido do slug técnico (CDB/LCA/...).
    public static readonly IDataTemplate ModeloRotuloDoSlug =
        new FuncDataTemplate<object?>((_, _) => MontarTextoDoSlug());

    /// <summary>
    /// A separate template instance whose output is identical to ModeloRotuloDoSlug, since it calls
    /// the same builder.
    /// </summary>
    private static readonly IDataTemplate ModeloRotuloDoSlugItem =
        new FuncDataTemplate<object?>((_, _) => MontarTextoDoSlug());

    private static readonly IDataTemplate ModeloRotuloDoSlugSelecao =
        new FuncDataTemplate<object?>((_, _) => MontarTextoDoSlug());

    public static readonly IDataTemplate ModeloRotulo =
        new FuncDataTemplate<object?>((_, _) => MontarTextoDoRotulo());

    private static readonly IDataTemplate ModeloNomeAparado =
        new FuncDataTemplate<object?>((_, _) => MontarNomeAparado());

    private static readonly IDataTemplate ModeloDescricao =
        new FuncDataTemplate<object?>((_, _) => MontarDescricao());

    // Linha da quebra por tipo: bolinha da cor, saldo à direita e rótulo aparado.
    public static readonly IDataTemplate ModeloItemPorTipo =
        new FuncDataTemplate<object?>((_, _) => MontarItemPorTipo());

    private static Control MontarTextoDoSlug()
    {
        var texto = new TextBlock();
        // A Binding with no path binds the whole DataContext, so the converter receives the item
        // itself rather than one of its properties.
        texto.Bind(TextBlock.TextProperty, new Binding { Converter = RotuloDoSlug.Instancia });
        return texto;
    }

    private static Control MontarTextoDoRotulo()
    {
        var texto = new TextBlock();
        texto.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
        return texto;
    }

    private static Control MontarNomeAparado()
    {
        // CharacterEllipsis trims only when the parent limits the width; with unlimited width the
        // full name shows.
        var texto = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        texto.Bind(TextBlock.TextProperty, new Binding("Nome"));
        return texto;
    }

    private static Control MontarDescricao()
    {
        var texto = new TextBlock();
        texto.Bind(TextBlock.TextProperty, new Binding("Descricao"));
        return texto;
    }

    private static Control MontarItemPorTipo()
    {
        var linha = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };

        var bolinha = new BolinhaDaCor
        {
            Width = 10,
            Height = 10,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The left and right children must be added before the label, so the label ends up as the
        // last child.
        DockPanel.SetDock(bolinha, Dock.Left);
        bolinha.Bind(BolinhaDaCor.CorProperty, new Binding("Cor"));
        linha.Children.Add(bolinha);

        var saldo = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(8, 0, 0, 0),
        };
        DockPanel.SetDock(saldo, Dock.Right);
        saldo.Bind(TextBlock.TextProperty, new Binding("SaldoFmt"));
        // Gives UI automation a stable identifier for each row's balance text.
        AutomationProperties.SetAutomationId(saldo, "apl-por-tipo-saldo");
        linha.Children.Add(saldo);

        // Added last, so under DockPanel's default LastChildFill it takes the space between dot
        // and balance, and long labels get an ellipsis instead of pushing the balance out.
        var rotulo = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        rotulo.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
        AutomationProperties.SetAutomationId(rotulo, "apl-por-tipo-rotulo");
        linha.Children.Add(rotulo);

        return linha;
    }
}
