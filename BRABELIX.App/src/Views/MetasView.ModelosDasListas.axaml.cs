/*
 * Builds, in code, the item templates for the lists on the Metas tab; each template creates a
 * control and binds it either to the list item itself (a path-less or empty-path binding) or to a
 * named property of it. The months shortcut button looks past its own item to the enclosing
 * UserControl's DataContext to find its command. The private ModeloTexto helper produces the plain
 * text templates.
 */
using System;
using System.Linq;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

/// <summary>
/// Aba "Metas" do Patrimônio (Opção B do redesenho).
/// </summary>
public partial class MetasView : UserControl
{
    // ================================================================
    //  Modelos de item das listas da aba
    // ================================================================

    public static readonly FuncDataTemplate<object> ModeloLinhaOrdem = new((_, _) =>
    {
        var texto = new TextBlock { TextWrapping = TextWrapping.Wrap };
        texto.Classes.Add("footnote");
        // A binding with no path uses the whole item, so each line shows the item's string form
        // and screen readers announce the same text.
        texto.Bind(TextBlock.TextProperty, new Binding());
        texto.Bind(AutomationProperties.NameProperty, new Binding());
        AutomationProperties.SetAutomationId(texto, "metas-cabe-ordem-linha");
        return texto;
    });

    public static readonly FuncDataTemplate<object> ModeloNome = ModeloTexto("Nome", quebrarLinha: false);

    public static readonly FuncDataTemplate<object> ModeloRotuloSlug = new((_, _) =>
    {
        var texto = new TextBlock();
        // The item goes through the RotuloDoSlug converter before it is displayed.
        texto.Bind(TextBlock.TextProperty, new Binding { Converter = RotuloDoSlug.Instancia });
        return texto;
    });

    /// <summary>
    /// Items panel for lists laid out side by side, with 4 units between items.
    /// </summary>
    public static readonly FuncTemplate<Panel?> PainelHorizontal =
        new(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 });

    public static readonly FuncDataTemplate<object> ModeloAtalhoMeses = new((_, _) =>
    {
        var botao = new Button();
        botao.Classes.Add("muted");
        // For an item of 6, the button reads "6 meses".
        botao.Bind(ContentControl.ContentProperty, new Binding { StringFormat = "{0} meses" });
        // The button's DataContext is only the number, so the command is taken from the nearest
        // UserControl ancestor's DataContext, and the number is passed as its parameter.
        botao.Bind(Button.CommandProperty, new Binding("DataContext.UsarMesesDaReservaCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        botao.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(botao, "Usa este número de meses na conta da reserva");
        AutomationProperties.SetAutomationId(botao, "meta-reserva-atalho");
        botao.Bind(AutomationProperties.NameProperty, new Binding { StringFormat = "Usar {0} meses na conta da reserva" });
        return botao;
    });

    public static readonly FuncDataTemplate<object> ModeloTextoLivre = ModeloTexto(string.Empty, quebrarLinha: true);

    private static FuncDataTemplate<object> ModeloTexto(string caminho, bool quebrarLinha) => new((_, _) =>
    {
        var texto = new TextBlock();
        // With "Nome" this reads that property of the item; an empty path binds the item itself.
        texto.Bind(TextBlock.TextProperty, new Binding(caminho));
        if (quebrarLinha) texto.TextWrapping = TextWrapping.Wrap;
        return texto;
    });
}
