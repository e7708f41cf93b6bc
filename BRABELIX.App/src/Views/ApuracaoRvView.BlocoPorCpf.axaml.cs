/*
 * Supplies the data template that draws one block of the RV calculation for each BlocoRvDoCpf
 * item, as a vertical stack of a bold title and three wrapping lines. Each text comes from a
 * string-path binding resolved against the item Avalonia sets as the panel's DataContext, so
 * renaming a view-model property without updating these paths is not caught by the compiler.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using BRABELIX.App.ViewModels;
using BRABELIX.Motores;

namespace BRABELIX.App.Views;

/// <summary>
/// Visão detalhada da Apuração RV por CPF e nome.
/// </summary>
public partial class ApuracaoRvView : UserControl
{
    /// <summary>
    /// Both lambda arguments are ignored, so every item gets a freshly built panel rather than a
    /// shared one.
    /// </summary>
    public static readonly FuncDataTemplate<BlocoRvDoCpf> ModeloDoBlocoPorCpf = new((_, _) => BuildRvPorCpfPanel());

    private static Control BuildRvPorCpfPanel()
    {
        var panel = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(0, 6, 0, 0)
        };
        // Gives the whole block one accessible name, taken from the item's NomeAcessivel value.
        panel.Bind(AutomationProperties.NameProperty, new Binding("NomeAcessivel"));

        var nome = new TextBlock
        {
            FontWeight = FontWeight.SemiBold
        };
        nome.Bind(TextBlock.TextProperty, new Binding("Titulo"));
        // Automation ids let UI automation find each line independently of its displayed text.
        AutomationProperties.SetAutomationId(nome, "rv-por-cpf-nome");
        panel.Children.Add(nome);

        var limite = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        limite.Bind(TextBlock.TextProperty, new Binding("LimiteTxt"));
        limite.Classes.Add("footnote");
        AutomationProperties.SetAutomationId(limite, "rv-por-cpf-limite");
        panel.Children.Add(limite);

        var resumo = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        resumo.Bind(TextBlock.TextProperty, new Binding("ResumoTxt"));
        AutomationProperties.SetAutomationId(resumo, "rv-por-cpf-resumo");
        panel.Children.Add(resumo);

        var ressalva = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        ressalva.Bind(TextBlock.TextProperty, new Binding("Ressalva"));
        ressalva.Classes.Add("footnote");
        AutomationProperties.SetAutomationId(ressalva, "rv-por-cpf-ressalva");
        panel.Children.Add(ressalva);

        return panel;
    }
}
