using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views
{
    public partial class CalendarioView : UserControl
    {
        /// <summary>
        /// Seven columns to match the week, so the weekday header row lines up with the day grid
        /// built by CriarGradeDias.
        /// </summary>
        private static UniformGrid CriarGradeDiasSemana()
        {
            return new UniformGrid { Columns = 7 };
        }

        private static TextBlock CriarNomeDiaSemana()
        {
            var texto = new TextBlock();
            // A path-less binding shows the item itself, so each item in the header source is
            // expected to be the display text of one weekday.
            texto.Bind(TextBlock.TextProperty, new Binding());
            texto.Classes.Add("footnote");
            texto.HorizontalAlignment = HorizontalAlignment.Center;
            return texto;
        }

        /// <summary>
        /// Must keep the same column count as CriarGradeDiasSemana or the days no longer sit under
        /// their weekday headers.
        /// </summary>
        private static UniformGrid CriarGradeDias()
        {
            return new UniformGrid { Columns = 7 };
        }

        private static Button CriarCelulaDia()
        {
            var botao = new Button();
            botao.Classes.Add("celula");
            // The cell's DataContext is the day, so the command is looked up on the enclosing
            // ItemsControl's DataContext instead.
            botao.Bind(Button.CommandProperty, new Binding("DataContext." + nameof(CalendarioViewModel.AbrirDiaCommand))
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            // The day's own Data value is passed to AbrirDiaCommand as its parameter.
            botao.Bind(Button.CommandParameterProperty, new Binding("Data"));
            ToolTip.SetTip(botao, "Abrir os compromissos deste dia no painel ao lado");
            AutomationProperties.SetAutomationId(botao, "cal-abrir-dia");
            botao.Bind(AutomationProperties.NameProperty, new Binding("AutomationNome"));

            var celula = new Border();
            botao.Content = celula;
            celula.Padding = new Thickness(3, 3, 3, 3);
            celula.MinHeight = 86;
            celula.CornerRadius = new CornerRadius(4, 4, 4, 4);
            celula.Classes.Add("cel");
            celula.BindClass("hoje", new Binding("EhHoje"), null);
            celula.BindClass("fora", new Binding("ForaDoMes"), null);
            AutomationProperties.SetAutomationId(celula, "cal-celula");

            var painel = new DockPanel();
            celula.Child = painel;
            // With no fill, the faixas list docked at the top and the saldo docked at the bottom
            // keep their own sizes, leaving the balance pinned to the cell's lower edge.
            painel.LastChildFill = false;

            var numero = new TextBlock();
            painel.Children.Add(numero);
            DockPanel.SetDock(numero, Dock.Top);
            numero.Bind(TextBlock.TextProperty, new Binding("Numero"));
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
            saldo.Bind(TextBlock.TextProperty, new Binding("Conteudo"));
            // The balance line is hidden whenever TemConteudo is false.
            saldo.Bind(Visual.IsVisibleProperty, new Binding("TemConteudo"));
            saldo.Classes.Add("footnote");
            saldo.BindClass("destaque", new Binding("EhReceita"), null);
            saldo.BindClass("quieto", new Binding("EhAlerta"), null);
            saldo.BindClass("neg", new Binding("EhDespesa"), null);
            saldo.HorizontalAlignment = HorizontalAlignment.Right;
            AutomationProperties.SetAutomationId(saldo, "cal-dia-saldo");

            return botao;
        }
    }
}
