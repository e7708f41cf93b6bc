/*
 * Builds in code the card that shows each ResumoDaCaixinha item, a bordered panel with its name,
 * balance, applications text and a link-style button that opens it. Every control binds to the
 * item through the DataContext the template host gives the card. The button takes its command from
 * the enclosing UserControl's view model instead, and passes the item itself as the command
 * parameter.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace BRABELIX.App.Views
{
    public partial class AplicacoesView : UserControl
    {
        /// <summary>
        /// Both lambda arguments are discarded, so each card is built without reading the item and
        /// gets its data only through bindings.
        /// </summary>
        public static FuncDataTemplate<ResumoDaCaixinha> ModeloDaCaixinha { get; } = new((_, _) => CriarCartaoCaixinha());

        private static Control CriarCartaoCaixinha()
        {
            var cartao = new Border
            {
                Margin = new Thickness(0d, 0d, 12d, 8d),
                Padding = new Thickness(12d, 8d, 12d, 8d)
            };
            cartao.Classes.Add("card");
            AutomationProperties.SetAutomationId(cartao, "apl-caixinha");

            var painel = new StackPanel { Spacing = 2d };
            cartao.Child = painel;

            var titulo = new TextBlock { FontWeight = FontWeight.SemiBold };
            titulo.Bind(TextBlock.TextProperty, new Binding("Nome"));
            painel.Children.Add(titulo);

            var saldo = new TextBlock();
            saldo.Bind(TextBlock.TextProperty, new Binding("SaldoFmt"));
            AutomationProperties.SetAutomationId(saldo, "apl-caixinha-saldo");
            painel.Children.Add(saldo);

            var detalhe = new TextBlock();
            detalhe.Bind(TextBlock.TextProperty, new Binding("AplicacoesFmt"));
            detalhe.Classes.Add("footnote");
            painel.Children.Add(detalhe);

            var abrir = new Button
            {
                Content = "Abrir a caixinha",
                Padding = new Thickness(0d, 0d, 0d, 0d),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            abrir.Classes.Add("link");
            // The item has no AbrirCaixinhaCommand, so the binding walks up to the nearest
            // UserControl and reads the command from that control's DataContext.
            abrir.Bind(Button.CommandProperty, new Binding("DataContext.AbrirCaixinhaCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // A Binding with no path yields the card's own DataContext, so the command receives
            // the clicked ResumoDaCaixinha.
            abrir.Bind(Button.CommandParameterProperty, new Binding());
            AutomationProperties.SetAutomationId(abrir, "apl-caixinha-abrir");
            AutomationProperties.SetName(abrir, "Abrir a caixinha: o saldo informado e os CDBs e RDBs dela");
            painel.Children.Add(abrir);

            return cartao;
        }

        /// <summary>
        /// Returns a bare TextBlock whose text follows the Rotulo property of whatever DataContext
        /// it ends up with.
        /// </summary>
        private static Control CriarRotulo()
        {
            var rotulo = new TextBlock();
            rotulo.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
            return rotulo;
        }
    }
}
