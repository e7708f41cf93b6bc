/*
 * Builds, in code, the controls for a monthly calendar grid: a seven-column header of weekday
 * names, seven-column day cells, the coloured strips inside each cell and a card invoice line with
 * a shortcut button. Each builder returns a control whose bindings resolve against the item it is
 * templated for. Commands are taken from the nearest enclosing ItemsControl's DataContext.
 * Situation colours reach the strips through a shared lookup table that maps each situation to a
 * style class.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views
{
    public partial class CalendarioView : UserControl
    {
        private static UniformGrid CriarGradeDiasSemana()
        {
            // With Columns fixed at 7, UniformGrid derives the row count from the item count, e.g.
            // 35 days give 5 rows and 42 give 6.
            return new UniformGrid { Columns = 7 };
        }

        private static TextBlock CriarNomeDiaSemana()
        {
            var texto = new TextBlock();
            // A Binding with no path binds to the DataContext itself, so each header item is shown
            // as it is.
            texto.Bind(TextBlock.TextProperty, new Binding());
            texto.Classes.Add("footnote");
            texto.HorizontalAlignment = HorizontalAlignment.Center;
            return texto;
        }

        private static UniformGrid CriarGradeDias()
        {
            return new UniformGrid { Columns = 7 };
        }

        private static Button CriarCelulaDia()
        {
            var botao = new Button();
            botao.Classes.Add("celula");
            // The button's own DataContext is the day item, so the command is looked up on the
            // DataContext of the nearest ItemsControl ancestor, which must expose AbrirDiaCommand.
            // The strips' ItemsControl sits inside the button and is not an ancestor of it.
            botao.Bind(Button.CommandProperty, new Binding("DataContext." + nameof(CalendarioViewModel.AbrirDiaCommand))
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            // The day's DataIso value is passed to the command, which is how it knows which day
            // was clicked.
            botao.Bind(Button.CommandParameterProperty, new Binding("DataIso"));
            ToolTip.SetTip(botao, "Abrir os compromissos deste dia no painel ao lado");
            AutomationProperties.SetAutomationId(botao, "cal-abrir-dia");
            botao.Bind(AutomationProperties.NameProperty, new Binding("NomeAcessivel"));

            var celula = new Border();
            botao.Content = celula;
            celula.Padding = new Thickness(3, 3, 3, 3);
            celula.MinHeight = 86;
            celula.CornerRadius = new CornerRadius(4, 4, 4, 4);
            celula.Classes.Add("cel");
            // Each BindClass adds the class while the bound value is true and removes it when it
            // is false.
            celula.BindClass("hoje", new Binding("EhHoje"), null);
            celula.BindClass("fora", new Binding("ForaDoMes"), null);
            AutomationProperties.SetAutomationId(celula, "cal-celula");

            var painel = new DockPanel();
            celula.Child = painel;
            // With LastChildFill on, the last child (the balance) would fill the space left over
            // instead of keeping to the bottom edge.
            painel.LastChildFill = false;

            var numero = new TextBlock();
            painel.Children.Add(numero);
            // The number and the strips are both docked at the top, so they stack in the order
            // they were added.
            DockPanel.SetDock(numero, Dock.Top);
            numero.Bind(TextBlock.TextProperty, new Binding("DiaFmt"));
            numero.Classes.Add("footnote");
            AutomationProperties.SetAutomationId(numero, "cal-dia");

            var faixas = new ItemsControl();
            painel.Children.Add(faixas);
            DockPanel.SetDock(faixas, Dock.Top);
            faixas.Bind(ItemsControl.ItemsSourceProperty, new Binding("Faixas"));
            faixas.ItemTemplate = new FuncDataTemplate<FaixaDoDia>((_, _) => CriarFaixaDoDia());

            var saldo = new TextBlock();
            painel.Children.Add(saldo);
            DockPanel.SetDock(saldo, Dock.Bottom);
            saldo.Bind(TextBlock.TextProperty, new Binding("SaldoFmt"));
            saldo.Bind(Visual.IsVisibleProperty, new Binding("MostraSaldo"));
            saldo.Classes.Add("footnote");
            saldo.BindClass("destaque", new Binding("SaldoEmDestaque"), null);
            saldo.BindClass("quieto", new Binding("SaldoQuieto"), null);
            saldo.BindClass("neg", new Binding("SaldoNegativo"), null);
            saldo.HorizontalAlignment = HorizontalAlignment.Right;
            AutomationProperties.SetAutomationId(saldo, "cal-dia-saldo");

            return botao;
        }

        // A classe de cor de cada situação da faixa (os estilos de CalendarioView.axaml).
        private static readonly Dictionary<string, string> ClasseDaSituacao = new()
        {
            ["previsto"] = "cal-faixa-futura",
            ["vencido"] = "cal-faixa-vencida",
            ["realizado"] = "cal-faixa-quitado",
            ["lancado"] = "cal-faixa-quitado",
            ["parcela"] = "cal-faixa-agendada",
            ["lembrete"] = "cal-faixa-agendar",
        };

        /// <summary>Uma faixa da célula do dia: o valor e a descrição, na cor da situação.</summary>
        private static Border CriarFaixaDoDia()
        {
            var faixa = new Border { Margin = new Thickness(0, 1, 0, 0) };
            faixa.Classes.Add("cal-faixa");
            faixa.DataContextChanged += (_, _) =>
            {
                // Cleared first because a recycled control keeps its classes. Without this, a
                // strip that moves from a "vencido" item to a "previsto" item would carry both
                // colours. A situation missing from the table leaves only "cal-faixa".
                foreach (var classe in ClasseDaSituacao.Values) faixa.Classes.Remove(classe);
                // Example: Situacao "lancado" adds "cal-faixa-quitado", the same class as
                // "realizado".
                if (faixa.DataContext is FaixaDoDia f && ClasseDaSituacao.TryGetValue(f.Situacao, out var daSituacao))
                    faixa.Classes.Add(daSituacao);
            };
            // The description line is cut with an ellipsis, so the tooltip shows it in full.
            faixa.Bind(ToolTip.TipProperty, new Binding("Descricao"));

            var valor = new TextBlock();
            valor.Classes.Add("num");
            valor.Bind(TextBlock.TextProperty, new Binding("ValorFmt"));
            var descricao = new TextBlock { TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
            descricao.Bind(TextBlock.TextProperty, new Binding("Descricao"));
            faixa.Child = new StackPanel { Children = { valor, descricao } };
            return faixa;
        }

        /// <summary>Uma fatura de cartão que vence no dia, com o atalho para o cartão.</summary>
        private static Control LinhaDaFatura()
        {
            // A WrapPanel lets the button move below the sentence when the column is too narrow
            // for both.
            var linha = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
            var frase = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            frase.Bind(TextBlock.TextProperty, new Binding("Frase"));
            frase.BindClass("neg", new Binding("Vencida"), null);
            linha.Children.Add(frase);

            var abrir = new Button { Content = "Abrir o cartão", Margin = new Thickness(8, 0, 0, 0) };
            abrir.Classes.Add("link");
            // AbrirCartaoCommand is resolved the same way as AbrirDiaCommand. It has to exist on
            // the DataContext of whichever ItemsControl holds these lines, and CartaoId is passed
            // as its parameter.
            abrir.Bind(Button.CommandProperty, new Binding("DataContext." + nameof(CalendarioViewModel.AbrirCartaoCommand))
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            abrir.Bind(Button.CommandParameterProperty, new Binding("CartaoId"));
            AutomationProperties.SetAutomationId(abrir, "cal-fatura-abrir");
            linha.Children.Add(abrir);
            return linha;
        }
    }
}
