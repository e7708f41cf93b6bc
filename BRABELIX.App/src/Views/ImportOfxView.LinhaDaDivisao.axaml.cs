/*
 * Builds, in code rather than markup, the controls for splitting an imported entry: text blocks
 * for an item's description or label, an empty wrap panel, and one row per person with a check box
 * and an amount box. Every binding path is relative, so it resolves against whatever data context
 * the created control receives.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;

namespace BRABELIX.App.Views;

public partial class ImportOfxView : UserControl
{
    private static class DivisaoTemplates
    {
        public static TextBlock CriarTextoDescricao()
        {
            var texto = new TextBlock();
            texto.Bind(TextBlock.TextProperty, new Binding("Descricao"));
            return texto;
        }

        public static TextBlock CriarTextoRotulo()
        {
            var texto = new TextBlock();
            texto.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
            return texto;
        }

        public static WrapPanel CriarPainelItens()
        {
            // The panel starts with no children, so anything shown in it has to be added by the
            // code that uses it.
            return new WrapPanel();
        }

        public static StackPanel CriarLinhaDivisao()
        {
            var linha = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(0, 0, 16, 0)
            };
            // The row's accessible name comes from the data item, while the two inner controls get
            // fixed names.
            linha.Bind(AutomationProperties.NameProperty, new Binding("NomeAcessivel"));

            var pessoa = new CheckBox();
            linha.Children.Add(pessoa);
            pessoa.Bind(ToggleButton.IsCheckedProperty, new Binding("Selecionada"));
            pessoa.Bind(ContentControl.ContentProperty, new Binding("Nome"));
            pessoa.VerticalAlignment = VerticalAlignment.Center;
            // These automation ids are fixed strings, so every row repeats them and a lookup by id
            // has to be scoped to one row.
            AutomationProperties.SetAutomationId(pessoa, "ofx-divisao-pessoa");
            AutomationProperties.SetName(pessoa, "Esta pessoa leva uma parte da despesa");

            var valor = new TextBox();
            linha.Children.Add(valor);
            valor.Bind(TextBox.TextProperty, new Binding("ValorTexto"));
            valor.Width = 110;
            valor.Watermark = "ex.: 100,00";
            // Binding IsEnabled to the same Selecionada value as the check box means an amount can
            // be typed only while that person is checked, and unchecking disables the box without
            // clearing its text.
            valor.Bind(InputElement.IsEnabledProperty, new Binding("Selecionada"));
            AutomationProperties.SetAutomationId(valor, "ofx-divisao-valor");
            AutomationProperties.SetName(valor, "Valor da parte desta pessoa");

            return linha;
        }
    }
}
