/*
 * Builds in code the control for one account row of the setup view: a four-column grid of account
 * and values, a wrapping bar with the seal text and buttons, and a details panel that can be
 * folded away. Every binding is by property name with no source set, so the row reads from
 * whatever DataContext its host gives it. The Detalhes toggle writes DetalhesAbertos back to that
 * item, and the details panel reads the same property to show or hide itself. Automation ids and
 * names on the key elements let tests and screen readers find them.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views
{
    public partial class ImplantacaoView : UserControl
    {
        // Linha de uma conta na implantação: valores, selo de conciliação e detalhes.
        internal static Control CriarLinhaConta()
        {
            // Holds three children in a fixed order: the values grid, the action bar and the
            // details panel.
            var linha = new StackPanel
            {
                Margin = new Thickness(0, 4, 0, 4),
                Spacing = 2
            };

            // The first column takes whatever width is left after the fixed 140, 160 and 130
            // columns. For example, a row 600 wide leaves 600 - 430 = 170 for the account name.
            var valores = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,140,160,130")
            };

            // Wrapping lets a long account name make the row taller instead of being cut off in
            // the star column.
            var conta = new TextBlock { TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(conta, 0);
            conta.Bind(TextBlock.TextProperty, new Binding("Conta"));
            valores.Children.Add(conta);

            var saldoSistema = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetColumn(saldoSistema, 1);
            saldoSistema.Bind(TextBlock.TextProperty, new Binding("SaldoSistema"));
            valores.Children.Add(saldoSistema);

            var saldoExtrato = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetColumn(saldoExtrato, 2);
            saldoExtrato.Bind(TextBlock.TextProperty, new Binding("SaldoExtrato"));
            valores.Children.Add(saldoExtrato);

            // The difference uses a heavier weight than the two balances beside it, so it stands
            // out.
            var diferenca = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                FontWeight = FontWeight.SemiBold
            };
            Grid.SetColumn(diferenca, 3);
            diferenca.Bind(TextBlock.TextProperty, new Binding("Diferenca"));
            AutomationProperties.SetAutomationId(diferenca, "impl-conta-diferenca");
            valores.Children.Add(diferenca);

            linha.Children.Add(valores);

            // A WrapPanel moves the buttons to a new line when the row is too narrow to fit them
            // beside the seal text.
            var acoes = new WrapPanel();
            acoes.Classes.Add("linha");

            var selo = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            selo.Bind(TextBlock.TextProperty, new Binding("SeloTexto"));
            AutomationProperties.SetAutomationId(selo, "impl-conta-selo");
            acoes.Children.Add(selo);

            // The label, enabled state and command all come from the row's item, so the view model
            // decides when sealing is offered.
            var selar = new Button();
            selar.Bind(ContentControl.ContentProperty, new Binding("SelarRotulo"));
            selar.Classes.Add("secondary");
            selar.Bind(InputElement.IsEnabledProperty, new Binding("PodeSelar"));
            selar.Bind(Button.CommandProperty, new Binding("SelarCommand"));
            ToolTip.SetTip(selar, "Marca a conta como conciliada até o último dia que fechou com a diferença em zero");
            AutomationProperties.SetAutomationId(selar, "impl-selar");
            AutomationProperties.SetName(selar, "Selar a conta como conciliada");
            acoes.Children.Add(selar);

            // Visible only while Selada is true, and enabled by a separate PodeAlterar flag, so it
            // can be shown but greyed out.
            var tirarSelo = new Button { Content = "Tirar o selo" };
            tirarSelo.Classes.Add("link");
            tirarSelo.Bind(Visual.IsVisibleProperty, new Binding("Selada"));
            tirarSelo.Bind(InputElement.IsEnabledProperty, new Binding("PodeAlterar"));
            tirarSelo.Bind(Button.CommandProperty, new Binding("TirarSeloCommand"));
            AutomationProperties.SetAutomationId(tirarSelo, "impl-tirar-selo");
            AutomationProperties.SetName(tirarSelo, "Tirar o selo de conciliação desta conta");
            acoes.Children.Add(tirarSelo);

            var detalhes = new ToggleButton
            {
                Content = "Detalhes",
                VerticalAlignment = VerticalAlignment.Center
            };
            detalhes.Classes.Add("detalhe");
            // TwoWay makes a click update DetalhesAbertos on the item, which the details panel
            // below is bound to.
            detalhes.Bind(ToggleButton.IsCheckedProperty, new Binding("DetalhesAbertos") { Mode = BindingMode.TwoWay });
            // The help text reuses Situacao, the same text the details panel shows.
            detalhes.Bind(AutomationProperties.HelpTextProperty, new Binding("Situacao"));
            AutomationProperties.SetAutomationId(detalhes, "impl-conta-detalhes");
            AutomationProperties.SetName(detalhes, "Mostrar a situação desta conta e por que o selo ainda não pode ser posto");
            acoes.Children.Add(detalhes);

            linha.Children.Add(acoes);

            var painelDetalhes = new StackPanel { Spacing = 2 };
            // The panel stays hidden until DetalhesAbertos is true.
            painelDetalhes.Bind(Visual.IsVisibleProperty, new Binding("DetalhesAbertos"));

            var situacao = new TextBlock { TextWrapping = TextWrapping.Wrap };
            situacao.Bind(TextBlock.TextProperty, new Binding("Situacao"));
            situacao.Classes.Add("footnote");
            AutomationProperties.SetAutomationId(situacao, "impl-conta-situacao");
            painelDetalhes.Children.Add(situacao);

            var motivo = new TextBlock { TextWrapping = TextWrapping.Wrap };
            motivo.Bind(TextBlock.TextProperty, new Binding("MotivoSelar"));
            motivo.Classes.Add("footnote");
            // The converter hides this line when MotivoSelar is null or empty, so no blank
            // footnote takes up space.
            motivo.Bind(Visual.IsVisibleProperty, new Binding("MotivoSelar") { Converter = StringConverters.IsNotNullOrEmpty });
            AutomationProperties.SetAutomationId(motivo, "impl-selar-motivo");
            painelDetalhes.Children.Add(motivo);

            linha.Children.Add(painelDetalhes);

            // The row is returned with no DataContext of its own. The caller must supply one for
            // the bindings to resolve.
            return linha;
        }
    }
}
