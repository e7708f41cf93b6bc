/*
 * Builds, in code instead of markup, a small vertical panel for a cryptocurrency position summary,
 * with every visible value bound by name to the panel's inherited DataContext. Four text lines are
 * stacked in a fixed order: title, limit, summary and caveat. Each line gets a constant automation
 * id, and the caveat's visibility is bound separately from its text.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace BRABELIX.App.Views
{
    /// <summary>Apuração de IR em criptomoedas por consulta (CPF).</summary>
    public partial class ApuracaoCriptoView : UserControl
    {
        /// <summary>
        /// Static and reads no instance state, so each call yields an independent panel whose
        /// relative binding paths resolve only once it is placed under a DataContext.
        /// </summary>
        private static Control BuildPosicaoCriptoPorCpf()
        {
            var painel = new StackPanel
            {
                Spacing = 2,
                Margin = new Thickness(0, 6, 0, 0),
            };
            // The panel's accessible name is the block's own NomeAcessivel.
            painel.Bind(AutomationProperties.NameProperty, new Binding("NomeAcessivel"));

            var nome = new TextBlock();
            // The order of the Children.Add calls fixes the top-to-bottom order: title, limit,
            // summary, caveat.
            painel.Children.Add(nome);
            nome.Bind(TextBlock.TextProperty, new Binding("Titulo"));
            nome.FontWeight = FontWeight.SemiBold;
            AutomationProperties.SetAutomationId(nome, "cripto-por-cpf-nome");

            var limite = new TextBlock();
            painel.Children.Add(limite);
            limite.Bind(TextBlock.TextProperty, new Binding("LimiteTxt"));
            // Only the limit and caveat lines carry the footnote class, so any style selecting
            // that class touches just those two.
            limite.Classes.Add("footnote");
            limite.TextWrapping = TextWrapping.Wrap;
            AutomationProperties.SetAutomationId(limite, "cripto-por-cpf-limite");

            var resumo = new TextBlock();
            painel.Children.Add(resumo);
            resumo.Bind(TextBlock.TextProperty, new Binding("ResumoTxt"));
            resumo.TextWrapping = TextWrapping.Wrap;
            AutomationProperties.SetAutomationId(resumo, "cripto-por-cpf-resumo");

            var ressalva = new TextBlock();
            painel.Children.Add(ressalva);
            ressalva.Bind(TextBlock.TextProperty, new Binding("Ressalva"));
            // The caveat line's visibility comes only from TemRessalva, not from whether
            // Ressalva is empty. The two must be kept consistent.
            ressalva.Bind(Visual.IsVisibleProperty, new Binding("TemRessalva"));
            ressalva.Classes.Add("footnote");
            ressalva.TextWrapping = TextWrapping.Wrap;
            AutomationProperties.SetAutomationId(ressalva, "cripto-por-cpf-ressalva");

            // The caller must insert the panel into a tree whose DataContext exposes these
            // property names.
            return painel;
        }
    }
}
