/*
 * Builds, in code, two Avalonia control trees for the calendar: one row for a posted adjustment
 * and one question card that offers candidates for a link. Each builder returns the root control,
 * and every binding is a relative path that resolves against whatever DataContext the host gives
 * that root. The card shows its candidates through an ItemsControl whose template builds each row
 * with CriarLinhaDaPergunta. Fixed automation ids give UI tests and assistive tools stable handles
 * on each part.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using BRABELIX.App.ViewModels;
using System;

namespace BRABELIX.App.Views;

public partial class CalendarioView : UserControl
{
    private partial class XamlClosure_20
    {
        /// <summary>Linha de um acerto lançado pelo calendário: descrição,
        /// caixa e valor.</summary>
        public static object Build_12(IServiceProvider serviceProvider)
        {
            var linha = new StackPanel
            {
                Spacing = 2,
                Margin = new Thickness(0, 2, 0, 2)
            };
            // Binding the row's accessible name to NomeAcessivel lets a screen reader announce the
            // whole line as one label instead of three separate texts.
            linha.Bind(AutomationProperties.NameProperty, new Binding("NomeAcessivel"));

            var descricao = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap
            };
            descricao.Bind(TextBlock.TextProperty, new Binding("Descricao"));
            AutomationProperties.SetAutomationId(descricao, "cal-lancado-desc");
            linha.Children.Add(descricao);

            // A WrapPanel lets the value move under the detail text when the row is narrow,
            // instead of being clipped.
            var detalhes = new WrapPanel
            {
                Orientation = Orientation.Horizontal
            };

            // The right margin of 8 keeps the detail and the value apart when both sit on the same
            // line.
            var conta = new TextBlock
            {
                Margin = new Thickness(0, 0, 8, 0)
            };
            conta.Bind(TextBlock.TextProperty, new Binding("Detalhe"));
            // The muted class only tags the control, so a style selector can dim the secondary
            // text.
            conta.Classes.Add("muted");
            AutomationProperties.SetAutomationId(conta, "cal-lancado-conta");
            detalhes.Children.Add(conta);

            var valor = new TextBlock();
            valor.Bind(TextBlock.TextProperty, new Binding("ValorFmt"));
            AutomationProperties.SetAutomationId(valor, "cal-lancado-valor");
            detalhes.Children.Add(valor);

            linha.Children.Add(detalhes);
            return linha;
        }

        /// <summary>Cartão da pergunta: título, explicação, os candidatos à
        /// ligação e as ações de registrar o pagamento ou fechar.</summary>
        public static object Build_13(IServiceProvider serviceProvider)
        {
            // The padding of 12 horizontally and 8 vertically, plus the card class, frames the
            // whole question as one block.
            var cartao = new Border
            {
                Padding = new Thickness(12, 8, 12, 8)
            };
            cartao.Classes.Add("card");

            var conteudo = new StackPanel
            {
                Spacing = 6
            };
            cartao.Child = conteudo;

            var titulo = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap
            };
            titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
            titulo.Classes.Add("section-title");
            AutomationProperties.SetAutomationId(titulo, "cal-pergunta-titulo");
            conteudo.Children.Add(titulo);

            var explicacao = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap
            };
            explicacao.Bind(TextBlock.TextProperty, new Binding("Explicacao"));
            AutomationProperties.SetAutomationId(explicacao, "cal-pergunta-explicacao");
            conteudo.Children.Add(explicacao);

            // The template ignores the candidate and the name scope it receives; the ItemsControl
            // sets each candidate as the row's DataContext, so the row's bindings resolve against
            // that candidate.
            var linhas = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<CandidatoDaLigacaoVM>(
                    (_, _) => CriarLinhaDaPergunta())
            };
            // While Candidatos is null or empty, the list renders no rows, but the title and the
            // actions still show.
            linhas.Bind(ItemsControl.ItemsSourceProperty, new Binding("Candidatos"));
            AutomationProperties.SetAutomationId(linhas, "cal-pergunta-linhas");
            conteudo.Children.Add(linhas);

            var acoes = new WrapPanel();
            acoes.Classes.Add("linha");

            var naoEsta = new Button
            {
                Content = "Não está no extrato: registrar o pagamento",
                Margin = new Thickness(0, 0, 8, 0)
            };
            naoEsta.Classes.Add("secondary");
            // Avalonia disables the button while the bound command reports it cannot execute.
            naoEsta.Bind(Button.CommandProperty, new Binding("NaoEstaCommand"));
            AutomationProperties.SetAutomationId(naoEsta, "cal-pergunta-nao-esta");
            // The explicit accessible name overrides the shorter visible caption, so assistive
            // tools read the full intent.
            AutomationProperties.SetName(naoEsta, "O pagamento não está no extrato: registrar o pagamento do compromisso");
            acoes.Children.Add(naoEsta);

            var fechar = new Button
            {
                Content = "Agora não"
            };
            fechar.Classes.Add("muted");
            fechar.Bind(Button.CommandProperty, new Binding("FecharCommand"));
            AutomationProperties.SetAutomationId(fechar, "cal-pergunta-fechar");
            AutomationProperties.SetName(fechar, "Fechar a pergunta sem gravar nada");
            acoes.Children.Add(fechar);

            conteudo.Children.Add(acoes);
            // Returning the Border instead of the inner panel keeps the card styling around every
            // child.
            return cartao;
        }
    }
}
