/*
 * Builds, in code rather than markup, the row template used for each account in ContasView's list.
 * Each row is a vertical stack with a group header band on top and a two-row grid below it. The
 * grid's first row holds the identification, balance and action columns, and its second row holds
 * the inline deletion panels. Text and visibility come from bindings to the row item. Commands and
 * the PodeEscrever flag come from the enclosing ItemsControl's DataContext through DaTela, and
 * LigarComando passes the item itself as the command parameter. Deletion is a small state machine:
 * item flags such as SemPergunta, TemPergunta, TemRecusa and TemPerguntaJunto are switched by the
 * screen's commands, and the template only shows the panel that matches.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace BRABELIX.App.Views
{
    public partial class ContasView : UserControl
    {
        /// <summary>
        /// Template handed to the list as its item template. The builder ignores both the data and
        /// the name scope and builds a fresh, data-free control tree each time; every value arrives
        /// later through DataContext bindings. The second argument turns on recycling, so a built
        /// row may be reused for a different item. That works because nothing in the tree is set
        /// from a particular item at build time. Typed on object, it accepts any item type.
        /// </summary>
        internal static readonly FuncDataTemplate<object> ModeloDaConta =
            new FuncDataTemplate<object>((_, _) => MontarLinhaDaConta(), true);

        /// <summary>
        /// Row controls have the account item as DataContext, but the commands and the PodeEscrever flag
        /// belong to the screen. This binding climbs to the nearest ItemsControl and reads its
        /// DataContext. If the template is hosted anywhere other than inside an ItemsControl, these
        /// bindings resolve to nothing and the buttons have no command.
        /// </summary>
        private static Binding DaTela(string caminho) => new Binding("DataContext." + caminho)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        };

        /// <summary>
        /// Wires a row button to a screen-level command. The command is found by name on the
        /// ItemsControl's DataContext, and the parameter is the row item, so one command instance
        /// serves every row and learns which account was clicked from the parameter.
        /// </summary>
        private static void LigarComando(Button botao, string comando)
        {
            botao.Bind(Button.CommandProperty, DaTela(comando));
            // A Binding with no path binds to the DataContext itself, here the account item of
            // this row.
            botao.Bind(Button.CommandParameterProperty, new Binding());
        }

        /// <summary>
        /// Every row carries a group header above the account. The header is shown only when the
        /// item's TemTituloDoGrupo is true. This lets a flat list look grouped by institution without
        /// nested ItemsControls.
        /// </summary>
        private static Control MontarLinhaDaConta()
        {
            // StackPanel defaults to vertical orientation, so the header sits directly above the
            // account grid. When the header is hidden it takes no space, and the row shows only
            // the account.
            var linha = new StackPanel();
            linha.Children.Add(MontarCabecalhoDoGrupo());
            linha.Children.Add(MontarConta());
            return linha;
        }

        private static Control MontarCabecalhoDoGrupo()
        {
            // Band holding the institution's badge, name, status and connection button. Every
            // binding inside it reads from the row item, mostly through its Grupo property.
            var faixa = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 10, 0, 4)
            };
            // Only the first account of each group should have TemTituloDoGrupo set; otherwise the header
            // repeats on every row.
            faixa.Bind(Visual.IsVisibleProperty, new Binding("TemTituloDoGrupo"));
            // The brush is taken as a resource observable rather than read once. It resolves after
            // the band joins the visual tree and follows later resource changes such as a theme
            // switch. The same pattern is used for the badge and the warning text.
            faixa.Bind(Border.BackgroundProperty, faixa.GetResourceObservable("FaixaBrush"));
            AutomationProperties.SetAutomationId(faixa, "contas-grupo");

            // LastChildFill is on by default, so the last child added, the text stack, takes
            // whatever width the docked children leave. Docking runs in insertion order. The badge
            // claims the left edge, the button the far right, and the status pill the space just
            // left of the button; the texts fill the middle.
            var dock = new DockPanel();
            faixa.Child = dock;

            var sigla = new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(6),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            DockPanel.SetDock(sigla, Dock.Left);
            sigla.Bind(Border.BackgroundProperty, sigla.GetResourceObservable("BotaoPrimarioBrush"));
            var textoDaSigla = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                FontSize = 12,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The badge shows Grupo.Sigla in white over the primary brush; the text is centred
            // inside the fixed 30 by 30 box.
            textoDaSigla.Bind(TextBlock.TextProperty, new Binding("Grupo.Sigla"));
            sigla.Child = textoDaSigla;
            dock.Children.Add(sigla);

            // Unlike the row buttons, this one passes Grupo as the command parameter rather than
            // the account item. AbrirInstituicaoNoOfCommand therefore receives the institution
            // group. The button appears only when Grupo.PodeLigar is true.
            var botaoOpenFinance = new Button
            {
                Width = 200,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(botaoOpenFinance, Dock.Right);
            botaoOpenFinance.Bind(ContentControl.ContentProperty, new Binding("Grupo.RotuloDoBotao"));
            botaoOpenFinance.Classes.Add("secondary");
            botaoOpenFinance.Bind(Visual.IsVisibleProperty, new Binding("Grupo.PodeLigar"));
            botaoOpenFinance.Bind(Button.CommandProperty, DaTela("AbrirInstituicaoNoOfCommand"));
            botaoOpenFinance.Bind(Button.CommandParameterProperty, new Binding("Grupo"));
            AutomationProperties.SetAutomationId(botaoOpenFinance, "contas-grupo-of");
            // Content varies with Grupo.RotuloDoBotao, so the accessible name is bound to its own
            // property instead of being fixed.
            botaoOpenFinance.Bind(AutomationProperties.NameProperty, new Binding("Grupo.NomeAcessivelDoBotao"));
            dock.Children.Add(botaoOpenFinance);

            var pilula = new Border
            {
                Width = 250,
                Margin = new Thickness(12, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(pilula, Dock.Right);
            pilula.Classes.Add("pilula");
            // IsNotNullOrEmpty hides the pill when Grupo.Situacao is null or empty, so a group
            // with no status leaves no empty bordered box. The fixed width of 250 keeps the layout
            // steady, and CharacterEllipsis cuts longer text.
            pilula.Bind(Visual.IsVisibleProperty, new Binding("Grupo.Situacao") { Converter = StringConverters.IsNotNullOrEmpty });
            var situacao = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            situacao.Bind(TextBlock.TextProperty, new Binding("Grupo.Situacao"));
            situacao.Classes.Add("footnote");
            AutomationProperties.SetAutomationId(situacao, "contas-grupo-situacao");
            // Polite live setting asks screen readers to announce status changes once the current
            // speech ends, without interrupting it.
            AutomationProperties.SetLiveSetting(situacao, AutomationLiveSetting.Polite);
            pilula.Child = situacao;
            dock.Children.Add(pilula);

            var textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

            var titulo = new TextBlock();
            titulo.Bind(TextBlock.TextProperty, new Binding("TituloDoGrupo"));
            titulo.Classes.Add("h3");
            AutomationProperties.SetAutomationId(titulo, "contas-grupo-titulo");
            textos.Children.Add(titulo);

            var subtitulo = new TextBlock();
            subtitulo.Bind(TextBlock.TextProperty, new Binding("Grupo.Subtitulo"));
            subtitulo.Classes.Add("footnote");
            AutomationProperties.SetAutomationId(subtitulo, "contas-grupo-subtitulo");
            textos.Children.Add(subtitulo);

            // Warning text wraps at 640 wide and is shown only when Grupo.TemAvisoDaPluggy is
            // true. Its text and visibility come from separate properties.
            var avisoPluggy = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 640
            };
            avisoPluggy.Bind(TextBlock.TextProperty, new Binding("Grupo.AvisoDaPluggy"));
            avisoPluggy.Bind(Visual.IsVisibleProperty, new Binding("Grupo.TemAvisoDaPluggy"));
            avisoPluggy.Classes.Add("footnote");
            avisoPluggy.Bind(TextBlock.ForegroundProperty, avisoPluggy.GetResourceObservable("WarningDeepBrush"));
            AutomationProperties.SetAutomationId(avisoPluggy, "contas-grupo-pluggy");
            textos.Children.Add(avisoPluggy);

            dock.Children.Add(textos);
            return faixa;
        }

        private static Control MontarConta()
        {
            // Two rows and three columns. Column 0 is star-sized and takes the remaining width.
            // Columns 1 and 2 are Auto and join the shared size groups contasSaldo and
            // contasGestos. Those groups take effect only when an ancestor sets
            // Grid.IsSharedSizeScope. In that case each account's balance and action columns get
            // the width of the widest one across rows, so the columns line up down the list.
            var grade = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto")
            };
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "contasSaldo" });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "contasGestos" });

            // The three builders place themselves, using Grid.SetColumn 0, 1 and 2 on row 0, so
            // the order of these Add calls does not decide their position.
            grade.Children.Add(MontarIdentificacao());
            grade.Children.Add(MontarSaldo());
            grade.Children.Add(MontarGestos());
            // The confirmation and the refusal share row 1. If both were visible at once they
            // would overlap, so TemPergunta and TemRecusa are expected to be mutually
            // exclusive.
            grade.Children.Add(MontarPerguntaDeExclusao());
            grade.Children.Add(MontarRecusaDeExclusao());
            return grade;
        }

        private static Control MontarIdentificacao()
        {
            // WrapPanel lets the name, owner, card days, badge and link buttons flow onto extra
            // lines when column 0 is narrow, instead of being clipped.
            var painel = new WrapPanel { Orientation = Orientation.Horizontal };
            Grid.SetColumn(painel, 0);
            // The selector matches any Control whose parent is a WrapPanel, giving each direct
            // child an 8-unit right gap. Setters from a style lose to local values, so a child
            // that sets its own Margin keeps it.
            painel.Styles.Add(new Style(x => x.OfType<WrapPanel>().Child().Is<Control>())
            {
                Setters = { new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 8, 0)) }
            });

            // Logo and icon both dock left ahead of the name, which fills the rest. The logo has
            // no visibility binding. The text icon shows only when the item's SemMarca is true.
            var nomeDock = new DockPanel();

            var logo = new LogoDaInstituicao
            {
                Tamanho = 24,
                Margin = new Thickness(0, 0, 8, 0)
            };
            DockPanel.SetDock(logo, Dock.Left);
            logo.Bind(LogoDaInstituicao.MarcaProperty, new Binding("Marca"));
            AutomationProperties.SetAutomationId(logo, "conta-logo");
            nomeDock.Children.Add(logo);

            var icone = new TextBlock { Margin = new Thickness(0, 0, 8, 0) };
            DockPanel.SetDock(icone, Dock.Left);
            icone.Bind(TextBlock.TextProperty, new Binding("Icone"));
            icone.Bind(Visual.IsVisibleProperty, new Binding("SemMarca"));
            nomeDock.Children.Add(icone);

            var nome = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 460
            };
            nome.Bind(TextBlock.TextProperty, new Binding("Nome"));
            // Adds the inativa class to the name while Conta.Ativa is false, so styles can dim
            // archived accounts. The same negated Conta.Ativa drives the out-of-use badge below.
            nome.BindClass("inativa", new Binding("Conta.Ativa") { Converter = BoolConverters.Not }, null);
            nomeDock.Children.Add(nome);

            painel.Children.Add(nomeDock);

            var deQuem = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            deQuem.Bind(TextBlock.TextProperty, new Binding("DeQuemTxt"));
            deQuem.Classes.Add("footnote");
            AutomationProperties.SetAutomationId(deQuem, "conta-de-quem");
            painel.Children.Add(deQuem);

            var diasDoCartao = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            diasDoCartao.Bind(TextBlock.TextProperty, new Binding("DiasDoCartaoFmt"));
            diasDoCartao.Classes.Add("footnote");
            // Card days and the limit bar in the balance column share TemResumoDoCartao and the
            // ResumoDoCartaoFmt tooltip, so both appear and disappear together.
            diasDoCartao.Bind(Visual.IsVisibleProperty, new Binding("TemResumoDoCartao"));
            diasDoCartao.Bind(ToolTip.TipProperty, new Binding("ResumoDoCartaoFmt"));
            AutomationProperties.SetAutomationId(diasDoCartao, "conta-cartao-dias");
            painel.Children.Add(diasDoCartao);

            var selo = new Border();
            selo.Classes.Add("badge");
            selo.Bind(Visual.IsVisibleProperty, new Binding("Conta.Ativa") { Converter = BoolConverters.Not });
            var textoDoSelo = new TextBlock();
            textoDoSelo.Bind(TextBlock.TextProperty, new Binding("SeloForaDeUso"));
            textoDoSelo.Classes.Add("footnote");
            AutomationProperties.SetAutomationId(textoDoSelo, "conta-selo-fora-de-uso");
            selo.Child = textoDoSelo;
            painel.Children.Add(selo);

            // Visible only while the item's PodeLigarAoOf is true, and the unlink button uses
            // PodeDesligarDoOf. Each visibility comes from its own item property.
            var ligar = new Button { Content = "Ligar ao Open Finance" };
            ligar.Classes.Add("link");
            ligar.Bind(Visual.IsVisibleProperty, new Binding("PodeLigarAoOf"));
            LigarComando(ligar, "LigarAoOfCommand");
            AutomationProperties.SetAutomationId(ligar, "conta-ligar-of");
            // Fixed accessible name that is longer than the visible link text, so screen readers
            // describe what the action does.
            AutomationProperties.SetName(ligar, "Ligar esta conta a uma conta do Open Finance");
            painel.Children.Add(ligar);

            var desligar = new Button { Content = "Desligar do Open Finance" };
            desligar.Classes.Add("link");
            desligar.Bind(Visual.IsVisibleProperty, new Binding("PodeDesligarDoOf"));
            // Changing the link is blocked while the screen cannot write (PodeEscrever). This keeps a second
            // operation from starting during one already running. Ligar has no such guard.
            desligar.Bind(InputElement.IsEnabledProperty, DaTela("PodeEscrever"));
            LigarComando(desligar, "DesligarDoOfCommand");
            AutomationProperties.SetAutomationId(desligar, "conta-desligar-of");
            AutomationProperties.SetName(desligar, "Esta conta deixa de receber o Open Finance; o que já veio fica");
            painel.Children.Add(desligar);

            return painel;
        }

        /// <summary>
        /// Balance column, placed in column 1. Its items run left to right in this order:
        /// sparkline, balance text, card-limit bar and available amount, 8 units apart.
        /// </summary>
        private static Control MontarSaldo()
        {
            var painel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(12, 0, 12, 0)
            };
            Grid.SetColumn(painel, 1);

            var grafico = new GraficoPequeno
            {
                Width = 96,
                Height = 28,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Sparkline drawing comes from LinhaCurta; VozDaLinhaCurta is its tooltip text.
            grafico.Bind(GraficoPequeno.DesenhoProperty, new Binding("LinhaCurta"));
            grafico.Bind(ToolTip.TipProperty, new Binding("VozDaLinhaCurta"));
            AutomationProperties.SetAutomationId(grafico, "conta-linha-curta");
            painel.Children.Add(grafico);

            // MinWidth 110 and right alignment keep balances aligned on the right even when short.
            // Text longer than 300 wide wraps rather than widening the column.
            var saldo = new TextBlock
            {
                MaxWidth = 300,
                TextWrapping = TextWrapping.Wrap,
                MinWidth = 110,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            saldo.Bind(TextBlock.TextProperty, new Binding("SaldoFmt"));
            // Adds the neg class while Negativo is true, for negative-balance styling.
            saldo.BindClass("neg", new Binding("Negativo"), null);
            painel.Children.Add(saldo);

            // Range 0 to 100 means PercentualDoCartao is read as a percentage. Avalonia's range
            // controls clamp Value into Minimum and Maximum, so a value of 130 draws a full bar
            // and -5 draws an empty one. Equal MinWidth and Width, and equal MinHeight and Height,
            // hold the bar at 64 by 6.
            var limite = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Width = 64,
                Height = 6,
                MinHeight = 6,
                MinWidth = 64,
                VerticalAlignment = VerticalAlignment.Center
            };
            limite.Bind(ProgressBar.ValueProperty, new Binding("PercentualDoCartao"));
            limite.Bind(Visual.IsVisibleProperty, new Binding("TemResumoDoCartao"));
            limite.Bind(ToolTip.TipProperty, new Binding("ResumoDoCartaoFmt"));
            AutomationProperties.SetAutomationId(limite, "conta-cartao-limite");
            // The bar has no visible text, so the card summary is also bound as its accessible
            // name.
            limite.Bind(AutomationProperties.NameProperty, new Binding("ResumoDoCartaoFmt"));
            painel.Children.Add(limite);

            var disponivel = new TextBlock();
            disponivel.Bind(TextBlock.TextProperty, new Binding("DisponivelFmt"));
            disponivel.Classes.Add("footnote");
            disponivel.Bind(Visual.IsVisibleProperty, new Binding("TemDisponivel"));
            AutomationProperties.SetAutomationId(disponivel, "conta-disponivel");
            painel.Children.Add(disponivel);

            return painel;
        }

        /// <summary>
        /// Action column, placed in column 2. The gestos class is there for styling. Every button
        /// sends the row item to its screen command through LigarComando.
        /// </summary>
        private static Control MontarGestos()
        {
            var painel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            Grid.SetColumn(painel, 2);
            painel.Classes.Add("gestos");

            // Edit has no enabled binding, unlike archive, reactivate and hide, which are tied to
            // the screen's PodeEscrever.
            var editar = new Button { Content = "Editar" };
            LigarComando(editar, "AlterarCommand");
            AutomationProperties.SetAutomationId(editar, "conta-alterar");
            AutomationProperties.SetName(editar, "Editar esta conta");
            ToolTip.SetTip(editar, "Editar esta conta");
            painel.Children.Add(editar);

            var arquivar = new Button { Content = "Arquivar" };
            arquivar.Classes.Add("muted");
            // Archive binds to Ativa and reactivate to the negated Ativa, so exactly one of the
            // two shows for any account.
            arquivar.Bind(Visual.IsVisibleProperty, new Binding("Ativa"));
            arquivar.Bind(InputElement.IsEnabledProperty, DaTela("PodeEscrever"));
            LigarComando(arquivar, "ArquivarCommand");
            AutomationProperties.SetAutomationId(arquivar, "conta-arquivar");
            AutomationProperties.SetName(arquivar, "Arquivar (some das escolhas; o passado fica de pé)");
            ToolTip.SetTip(arquivar, "Arquivar esta conta: ela some das escolhas e o passado fica de pé");
            painel.Children.Add(arquivar);

            var reativar = new Button { Content = "Reativar" };
            reativar.Classes.Add("muted");
            reativar.Bind(Visual.IsVisibleProperty, new Binding("!Ativa"));
            reativar.Bind(InputElement.IsEnabledProperty, DaTela("PodeEscrever"));
            LigarComando(reativar, "ReativarCommand");
            AutomationProperties.SetAutomationId(reativar, "conta-reativar");
            AutomationProperties.SetName(reativar, "Reativar a conta arquivada");
            ToolTip.SetTip(reativar, "Reativar esta conta arquivada");
            painel.Children.Add(reativar);

            var ocultar = new Button();
            // Label comes from RotuloOcultar, so the same button and OcultarCommand serve both
            // hiding and showing.
            ocultar.Bind(ContentControl.ContentProperty, new Binding("RotuloOcultar"));
            ocultar.Classes.Add("muted");
            ocultar.Bind(InputElement.IsEnabledProperty, DaTela("PodeEscrever"));
            LigarComando(ocultar, "OcultarCommand");
            AutomationProperties.SetAutomationId(ocultar, "conta-ocultar");
            AutomationProperties.SetName(ocultar, "Ocultar ou mostrar a conta na lateral (continua somada)");
            painel.Children.Add(ocultar);

            var excluir = new Button { Content = "Excluir" };
            excluir.Classes.Add("muted");
            // Enabled state comes from the item's own PodeExcluir, not from the screen's
            // PodeEscrever. The button hides while SemPergunta is false, so it stays hidden while
            // a deletion question is open.
            excluir.Bind(InputElement.IsEnabledProperty, new Binding("PodeExcluir"));
            excluir.Bind(Visual.IsVisibleProperty, new Binding("SemPergunta"));
            LigarComando(excluir, "ExcluirCommand");
            AutomationProperties.SetAutomationId(excluir, "conta-excluir");
            AutomationProperties.SetName(excluir, "Excluir esta conta");
            ToolTip.SetTip(excluir, "Excluir esta conta (só se ela não tiver lançamento)");
            painel.Children.Add(excluir);

            return painel;
        }

        /// <summary>
        /// First step of deletion. It asks for confirmation inside the row itself instead of
        /// opening a dialog. Cancel stays enabled even when the screen cannot write, so the
        /// question can always be closed.
        /// </summary>
        private static Control MontarPerguntaDeExclusao()
        {
            // Row 1, spanning all three columns, so the question runs the full width under the
            // account line.
            var painel = new StackPanel
            {
                Spacing = 4,
                Margin = new Thickness(0, 4, 0, 4)
            };
            Grid.SetRow(painel, 1);
            Grid.SetColumnSpan(painel, 3);
            painel.Bind(Visual.IsVisibleProperty, new Binding("TemPergunta"));

            var pergunta = new TextBlock { TextWrapping = TextWrapping.Wrap };
            pergunta.Bind(TextBlock.TextProperty, new Binding("Pergunta"));
            AutomationProperties.SetAutomationId(pergunta, "conta-excluir-pergunta");
            painel.Children.Add(pergunta);

            var botoes = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };

            var sim = new Button { Content = "Sim, excluir a conta" };
            sim.Classes.Add("danger");
            // Only the confirming button waits on PodeEscrever, so a confirmation cannot be sent
            // while the screen cannot write.
            sim.Bind(InputElement.IsEnabledProperty, DaTela("PodeEscrever"));
            LigarComando(sim, "ConfirmarExcluirCommand");
            AutomationProperties.SetAutomationId(sim, "conta-excluir-sim");
            AutomationProperties.SetName(sim, "Confirmar: excluir esta conta");
            botoes.Children.Add(sim);

            var cancelar = new Button { Content = "Cancelar" };
            cancelar.Classes.Add("secondary");
            // CancelarExcluirCommand is also used by both close and cancel buttons in the refusal
            // panel. One command closes every stage of the deletion flow.
            LigarComando(cancelar, "CancelarExcluirCommand");
            AutomationProperties.SetAutomationId(cancelar, "conta-excluir-cancelar");
            AutomationProperties.SetName(cancelar, "Cancelar sem excluir");
            botoes.Children.Add(cancelar);

            painel.Children.Add(botoes);
            return painel;
        }

        /// <summary>
        /// Shown when simple deletion is refused. It offers to delete along with what remains, or
        /// to close the notice. Choosing "delete along" first swaps the options for a second
        /// confirmation driven by TemPerguntaJunto. The two stacks bind to opposite values
        /// of that flag, so only one of them is visible.
        /// </summary>
        private static Control MontarRecusaDeExclusao()
        {
            // Same placement as the question panel, row 1 across three columns, shown while
            // TemRecusa is true.
            var painel = new StackPanel
            {
                Spacing = 4,
                Margin = new Thickness(0, 4, 0, 4)
            };
            Grid.SetRow(painel, 1);
            Grid.SetColumnSpan(painel, 3);
            painel.Bind(Visual.IsVisibleProperty, new Binding("TemRecusa"));

            var recusa = new TextBlock { TextWrapping = TextWrapping.Wrap };
            recusa.Bind(TextBlock.TextProperty, new Binding("Recusa"));
            AutomationProperties.SetAutomationId(recusa, "conta-excluir-recusa");
            // Polite live setting lets screen readers announce the refusal text when it appears.
            AutomationProperties.SetLiveSetting(recusa, AutomationLiveSetting.Polite);
            painel.Children.Add(recusa);

            var opcoes = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            // Option stack and the confirmation stack below bind to opposite values of
            // TemPerguntaJunto.
            opcoes.Bind(Visual.IsVisibleProperty, new Binding("!TemPerguntaJunto"));

            var excluirJunto = new Button { Content = "Excluir junto" };
            excluirJunto.Classes.Add("secondary");
            // Shown only when the item's OfereceExcluirJunto is true. Otherwise only the close
            // button is offered.
            excluirJunto.Bind(Visual.IsVisibleProperty, new Binding("OfereceExcluirJunto"));
            excluirJunto.Bind(InputElement.IsEnabledProperty, DaTela("PodeEscrever"));
            LigarComando(excluirJunto, "ExcluirJuntoCommand");
            ToolTip.SetTip(excluirJunto, "Excluir a conta com os lançamentos e a agenda que faltam; antes, a linha pergunta");
            AutomationProperties.SetAutomationId(excluirJunto, "conta-excluir-junto");
            AutomationProperties.SetName(excluirJunto, "Excluir a conta junto com o que falta");
            opcoes.Children.Add(excluirJunto);

            var fechar = new Button { Content = "Fechar o aviso" };
            fechar.Classes.Add("secondary");
            LigarComando(fechar, "CancelarExcluirCommand");
            AutomationProperties.SetAutomationId(fechar, "conta-excluir-recusa-fechar");
            AutomationProperties.SetName(fechar, "Fechar o aviso sem excluir");
            opcoes.Children.Add(fechar);

            painel.Children.Add(opcoes);

            var confirmacao = new StackPanel { Spacing = 4 };
            confirmacao.Bind(Visual.IsVisibleProperty, new Binding("TemPerguntaJunto"));

            var perguntaJunto = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeight.SemiBold
            };
            perguntaJunto.Bind(TextBlock.TextProperty, new Binding("PerguntaJunto"));
            AutomationProperties.SetAutomationId(perguntaJunto, "conta-excluir-junto-pergunta");
            confirmacao.Children.Add(perguntaJunto);

            var botoes = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };

            var simJunto = new Button();
            // Label of the final button comes from the item's RotuloSimJunto rather than being
            // fixed; the danger class marks it as the destructive choice.
            simJunto.Bind(ContentControl.ContentProperty, new Binding("RotuloSimJunto"));
            simJunto.Classes.Add("danger");
            simJunto.Bind(InputElement.IsEnabledProperty, DaTela("PodeEscrever"));
            LigarComando(simJunto, "ConfirmarExcluirJuntoCommand");
            AutomationProperties.SetAutomationId(simJunto, "conta-excluir-junto-sim");
            AutomationProperties.SetName(simJunto, "Confirmar: excluir a conta e o que falta, de vez");
            botoes.Children.Add(simJunto);

            var cancelarJunto = new Button { Content = "Cancelar" };
            cancelarJunto.Classes.Add("secondary");
            // Cancelling here sends the same CancelarExcluirCommand as closing the notice, so
            // backing out of the second confirmation follows the same path as closing the refusal.
            LigarComando(cancelarJunto, "CancelarExcluirCommand");
            AutomationProperties.SetAutomationId(cancelarJunto, "conta-excluir-junto-cancelar");
            AutomationProperties.SetName(cancelarJunto, "Cancelar sem excluir");
            botoes.Children.Add(cancelarJunto);

            confirmacao.Children.Add(botoes);
            painel.Children.Add(confirmacao);
            return painel;
        }
    }
}
