/*
 * Builds one row of an installment list: a text bound to the item's Frase and, docked right, a
 * button that asks for confirmation before undoing a payment. The row expects a DataContext
 * exposing Paga, Id and Frase. The command comes from the nearest enclosing UserControl's
 * DataContext and receives the row's Id.
 */
namespace BRABELIX.App.Views;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

public partial class FinanciamentoView : Avalonia.Controls.UserControl
{
    private static partial class ModelosDaParcela
    {
        public static Control CriarLinhaDoPagamento()
        {
            var linha = new DockPanel();
            linha.Margin = new Thickness(0, 1, 0, 1);

            var desfazer = new BotaoComPergunta();
            linha.Children.Add(desfazer);
            // The button is added and docked right before the text, so the text, added last, fills
            // the remaining width.
            DockPanel.SetDock(desfazer, Dock.Right);
            desfazer.Rotulo = "Desfazer o pagamento";
            // The undo button appears only while the installment's Paga is true.
            desfazer.Bind(Visual.IsVisibleProperty, new Binding("Paga"));
            desfazer.ClasseDoBotao = "muted";
            // Walks up to the UserControl because the row's own DataContext is the installment,
            // which does not hold the command.
            desfazer.Bind(BotaoComPergunta.CommandProperty, new Binding("DataContext.DesfazerPagamentoCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            desfazer.Bind(BotaoComPergunta.CommandParameterProperty, new Binding("Id"));
            desfazer.BotaoId = "emp-desfazer-pagamento";
            desfazer.NomeAcessivel = "Desfazer o pagamento desta parcela";
            desfazer.Pergunta = "Desfazer este pagamento? A parcela volta a ficar em aberto, e o que ele lançou no extrato sai.";
            desfazer.RotuloDoSim = "Sim, desfazer";

            var texto = new TextBlock();
            linha.Children.Add(texto);
            texto.Bind(TextBlock.TextProperty, new Binding("Frase"));
            texto.Classes.Add("footnote");
            texto.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetAutomationId(texto, "emp-parcela");

            return linha;
        }
    }
}
