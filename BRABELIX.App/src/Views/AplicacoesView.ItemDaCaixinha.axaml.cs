/*
 * Builds the controls for one item row in the caixinha list, plus two small text templates. Every
 * binding resolves against the row's DataContext, so that object must expose Nome, Pessoa,
 * Detalhe, SaldoAtual, SaldoTexto, SaldoEditando, AtualizarSaldoCmd and TirarCmd. The row is a
 * five-column grid with text details, today's balance, an editable balance field, an update link
 * and a remove link. Build_13 and Build_14 each return a TextBlock that shows the DataContext
 * itself, converted to text by RotuloDoSlug.Instancia.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using BRABELIX.App.ViewModels;
using BRABELIX.Motores;

namespace BRABELIX.App.Views;

public partial class AplicacoesView : UserControl
{
    private partial class XamlClosure_7
    {
        public static object Build_12(global::System.IServiceProvider serviceProvider)
        {
            // The star column takes whatever width the 110 px and 130 px columns and the two
            // auto-sized button columns leave. For example, in a 600 px row with buttons 120 px
            // and 110 px wide, the text column gets 600 - 110 - 130 - 120 - 110 = 130 px.
            var linha = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(110.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(130.0, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
                },
                Margin = new Thickness(0.0, 4.0, 0.0, 4.0)
            };

            // Name, person and detail stack vertically in column 0 and wrap, so long text grows
            // the row's height instead of pushing the other columns aside.
            var textos = new StackPanel { Spacing = 1.0 };
            Grid.SetColumn(textos, 0);
            linha.Children.Add(textos);

            var nome = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            // A bare property path binds to the row's DataContext, and the automation id gives UI
            // automation a fixed handle on this text.
            nome.Bind(TextBlock.TextProperty, new Binding("Nome"));
            AutomationProperties.SetAutomationId(nome, "apl-cx-item-nome");
            textos.Children.Add(nome);

            var pessoa = new TextBlock { TextWrapping = TextWrapping.Wrap };
            pessoa.Classes.Add("secundario");
            pessoa.Bind(TextBlock.TextProperty, new Binding("Pessoa"));
            textos.Children.Add(pessoa);

            var detalhe = new TextBlock { TextWrapping = TextWrapping.Wrap };
            detalhe.Classes.Add("secundario");
            detalhe.Bind(TextBlock.TextProperty, new Binding("Detalhe"));
            AutomationProperties.SetAutomationId(detalhe, "apl-cx-item-detalhe");
            textos.Children.Add(detalhe);

            var saldoHoje = new TextBlock
            {
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(saldoHoje, 1);
            saldoHoje.Bind(TextBlock.TextProperty, new Binding("SaldoAtual"));
            AutomationProperties.SetAutomationId(saldoHoje, "apl-cx-item-saldo-hoje");
            linha.Children.Add(saldoHoje);

            var campo = new StackPanel
            {
                Margin = new Thickness(8.0, 0.0, 0.0, 0.0),
                VerticalAlignment = VerticalAlignment.Center
            };
            campo.Classes.Add("campo");
            Grid.SetColumn(campo, 2);
            // The leading "!" negates the boolean, so this field shows only while SaldoEditando is
            // false. The update link at column 3 uses the same binding, so the two always appear
            // and hide together.
            campo.Bind(Visual.IsVisibleProperty, new Binding("!SaldoEditando"));
            linha.Children.Add(campo);

            var rotulo = new TextBlock { Text = "Saldo de hoje" };
            rotulo.Classes.Add("rotulo");
            campo.Children.Add(rotulo);

            var saldo = new TextBox();
            // TextBox text binds two-way by default, so typed input goes back into SaldoTexto,
            // where the update command can read it.
            saldo.Bind(TextBox.TextProperty, new Binding("SaldoTexto"));
            AutomationProperties.SetAutomationId(saldo, "apl-cx-item-saldo");
            AutomationProperties.SetName(saldo, "Saldo de hoje do item");
            campo.Children.Add(saldo);

            var atualizar = new Button
            {
                Content = "Atualizar o saldo",
                Margin = new Thickness(8.0, 0.0, 0.0, 0.0),
                VerticalAlignment = VerticalAlignment.Center
            };
            atualizar.Classes.Add("link");
            Grid.SetColumn(atualizar, 3);
            // As with any ICommand, the button is enabled only while the command's CanExecute
            // returns true.
            atualizar.Bind(Button.CommandProperty, new Binding("AtualizarSaldoCmd"));
            atualizar.Bind(Visual.IsVisibleProperty, new Binding("!SaldoEditando"));
            ToolTip.SetTip(atualizar, "Grava o saldo de hoje deste item (o que vem pelo Open Finance segue a instituição sozinho)");
            AutomationProperties.SetAutomationId(atualizar, "apl-cx-item-atualizar");
            AutomationProperties.SetName(atualizar, "Atualizar o saldo de hoje do item");
            linha.Children.Add(atualizar);

            var tirar = new Button
            {
                Content = "Tirar da caixinha",
                Margin = new Thickness(8.0, 0.0, 0.0, 0.0),
                VerticalAlignment = VerticalAlignment.Center
            };
            tirar.Classes.Add("link");
            Grid.SetColumn(tirar, 4);
            // Unlike the balance controls, this link has no visibility binding, so it stays
            // visible whatever SaldoEditando is.
            tirar.Bind(Button.CommandProperty, new Binding("TirarCmd"));
            AutomationProperties.SetAutomationId(tirar, "apl-cx-item-tirar");
            AutomationProperties.SetName(tirar, "Tirar o item da caixinha (ele segue nas suas aplicações)");
            linha.Children.Add(tirar);

            return linha;
        }

        public static object Build_13(global::System.IServiceProvider serviceProvider)
        {
            var texto = new TextBlock();
            // A binding with no path hands the whole DataContext to the converter, and the
            // converter's result becomes the displayed text.
            texto.Bind(TextBlock.TextProperty, new Binding { Converter = RotuloDoSlug.Instancia });
            return texto;
        }

        public static object Build_14(global::System.IServiceProvider serviceProvider)
        {
            var texto = new TextBlock();
            texto.Bind(TextBlock.TextProperty, new Binding { Converter = RotuloDoSlug.Instancia });
            return texto;
        }
    }
}
