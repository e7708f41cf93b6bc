/*
 * Builds the asset screen entirely in code, with no markup. MontarLayout creates every control,
 * stacks them from top to bottom in one DockPanel inside a ScrollViewer, and binds each one by
 * property-name string to whatever DataContext the view inherits. Decisions stay in the view
 * model: action buttons bind to its commands, and visibility and enablement bind to its flags,
 * while two-way bindings carry toggle states back to it. The four static builders at the end serve
 * as item templates for the class combos, the catalog suggestions and the asset rows, so each item
 * gets a fresh control whose bindings resolve against that item. The ⋯ toggle is the only state
 * kept purely in the view: it opens the extra-actions panel directly and is registered by name in
 * a scope created at the end of MontarLayout.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views
{
    public partial class AtivosView : UserControl
    {
        /// <summary>
        /// Only one binding in this method has an explicit Source (the extra-actions panel). Every
        /// other binding resolves against the inherited DataContext and is re-evaluated when that
        /// changes. A renamed view-model property still builds; the binding just stays empty.
        /// Content is replaced with the new ScrollViewer, so anything set as Content before this
        /// runs is dropped.
        /// </summary>
        private void MontarLayout()
        {
            // Matches TextBlocks that carry the inativa class. The colour is looked up dynamically
            // from the TextSecondary resource, so it follows a theme change without rebuilding the
            // view.
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("inativa"))
            {
                Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary")) }
            });

            // Every child is docked to the top except the final list, so blocks appear in the
            // order their Children.Add calls run; moving a call moves the block on screen. The
            // undocked list, as the last child, gets the remaining space. MaxWidth caps the whole
            // layout at 1400 on wider windows.
            var painel = new DockPanel { Margin = new Thickness(24), MaxWidth = 1400 };
            // The outer ScrollViewer lets the whole screen scroll vertically when several optional
            // sections are open at once.
            Content = new ScrollViewer { Content = painel };

            var cabecalho = new CabecalhoDaTela { Titulo = "Ativos", Margin = new Thickness(0, 0, 0, 4) };
            DockPanel.SetDock(cabecalho, Dock.Top);
            painel.Children.Add(cabecalho);

            var motivo = new TextBlock { Classes = { "footnote" }, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(motivo, Dock.Top);
            // Text and visibility both read MotivoDaEscrita. When it is null or empty,
            // IsNotNullOrEmpty returns false and the line is hidden instead of leaving a blank
            // footnote.
            motivo.Bind(TextBlock.TextProperty, new Binding("MotivoDaEscrita"));
            motivo.Bind(Visual.IsVisibleProperty, new Binding("MotivoDaEscrita") { Converter = StringConverters.IsNotNullOrEmpty });
            // Automation ids like this one are how UI automation locates a control; changing one
            // breaks any lookup that uses the old id.
            AutomationProperties.SetAutomationId(motivo, "ativos-motivo-escrita");
            AutomationProperties.SetName(motivo, "Por que os botões de gravar estão travados");
            painel.Children.Add(motivo);

            // Catálogo
            var linhaCatalogo = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 0, 0, 12) };
            // The columns are Auto, star, Auto: the export stamp and the refresh link keep their
            // natural widths, and the sync stamp in the middle takes whatever width is left
            // between them.
            DockPanel.SetDock(linhaCatalogo, Dock.Top);
            painel.Children.Add(linhaCatalogo);

            var carimbo = new TextBlock { Classes = { "footnote" }, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 300 };
            Grid.SetColumn(carimbo, 0);
            // The export text wraps within MaxWidth 300 and is repeated as the tooltip.
            carimbo.Bind(TextBlock.TextProperty, new Binding("TextoExportacao"));
            carimbo.Bind(ToolTip.TipProperty, new Binding("TextoExportacao"));
            AutomationProperties.SetAutomationId(carimbo, "carimbo-catalogo");
            linhaCatalogo.Children.Add(carimbo);

            var carimboSync = new TextBlock
            {
                Classes = { "footnote" },
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 2,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 12, 0)
            };
            Grid.SetColumn(carimboSync, 1);
            // MaxLines 2 with CharacterEllipsis cuts a long stamp to two lines. The tooltip bound
            // to the same CarimboCatalogo is where the full text stays readable.
            carimboSync.Bind(TextBlock.TextProperty, new Binding("CarimboCatalogo"));
            carimboSync.Bind(ToolTip.TipProperty, new Binding("CarimboCatalogo"));
            AutomationProperties.SetAutomationId(carimboSync, "catalogo-carimbo-sync");
            linhaCatalogo.Children.Add(carimboSync);

            var atualizarCatalogo = new Button { Content = "Atualizar catálogo", Classes = { "link" }, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(atualizarCatalogo, 2);
            atualizarCatalogo.Bind(Button.CommandProperty, new Binding("AtualizarCatalogoCommand"));
            // The leading ! negates Atualizando. The link is disabled while a refresh is in
            // progress, so it cannot be started again from here until the flag clears.
            atualizarCatalogo.Bind(InputElement.IsEnabledProperty, new Binding("!Atualizando"));
            AutomationProperties.SetAutomationId(atualizarCatalogo, "catalogo-atualizar");
            AutomationProperties.SetName(atualizarCatalogo, "Atualizar catálogo");
            linhaCatalogo.Children.Add(atualizarCatalogo);

            // Inclusão e edição
            var edicao = new StackPanel { Spacing = 8, Margin = new Thickness(0, 0, 0, 12) };
            DockPanel.SetDock(edicao, Dock.Top);
            painel.Children.Add(edicao);

            // The term field takes the star width and the class combo a fixed 180. Two Auto
            // columns hold the action buttons, which size to their captions.
            var linhaEdicao = new Grid { ColumnDefinitions = new ColumnDefinitions("*,180,Auto,Auto") };
            edicao.Children.Add(linhaEdicao);

            var campoTermo = new StackPanel { Classes = { "campo" }, Margin = new Thickness(0, 0, 8, 0) };
            Grid.SetColumn(campoTermo, 0);
            campoTermo.Children.Add(new TextBlock { Classes = { "rotulo" }, Text = "Código ou nome da empresa" });
            var termo = new TextBox { Watermark = "ex.: PETR" };
            // TextBox.Text binds two-way by default, so Termo follows what the user types without
            // an explicit Mode.
            termo.Bind(TextBox.TextProperty, new Binding("Termo"));
            AutomationProperties.SetAutomationId(termo, "ativo-termo");
            AutomationProperties.SetName(termo, "Código ou nome da empresa (ex.: PETR)");
            campoTermo.Children.Add(termo);
            linhaEdicao.Children.Add(campoTermo);

            var campoClasse = new StackPanel { Classes = { "campo" }, Margin = new Thickness(0, 0, 8, 0) };
            Grid.SetColumn(campoClasse, 1);
            campoClasse.Children.Add(new TextBlock { Classes = { "rotulo" }, Text = "Classe do ativo" });
            var classe = new ComboBox
            {
                MinWidth = 160,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                PlaceholderText = "escolha a classe",
                ItemTemplate = new FuncDataTemplate<string>((_, _) => MontarItemDaClasse())
            };
            // Items are the view model's Classes, shown as plain strings by MontarItemDaClasse.
            // SelectedItem binds two-way by default to Classe, so the combo and the property track
            // the same string; the placeholder shows while nothing is selected.
            classe.Bind(ItemsControl.ItemsSourceProperty, new Binding("Classes"));
            classe.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Classe"));
            AutomationProperties.SetAutomationId(classe, "ativo-classe");
            AutomationProperties.SetName(classe, "Classe do ativo");
            campoClasse.Children.Add(classe);
            linhaEdicao.Children.Add(campoClasse);

            var criar = new Button { Content = "Criar o ativo", VerticalAlignment = VerticalAlignment.Bottom };
            Grid.SetColumn(criar, 2);
            // Creating requires PodeEscrever. When writes are locked, the footnote at the top
            // explains why through MotivoDaEscrita.
            criar.Bind(InputElement.IsEnabledProperty, new Binding("PodeEscrever"));
            criar.Bind(Button.CommandProperty, new Binding("CriarCommand"));
            criar.Bind(Visual.IsVisibleProperty, new Binding("NaoEmEdicao"));
            AutomationProperties.SetAutomationId(criar, "ativo-criar");
            linhaEdicao.Children.Add(criar);

            // Criar and Gravar share column 2 and are shown by NaoEmEdicao and EmEdicao
            // respectively. The layout relies on those two flags not being true together,
            // otherwise both buttons would render in the same cell.
            var gravar = new Button { Content = "Gravar a edição", Classes = { "primary" }, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Bottom };
            Grid.SetColumn(gravar, 2);
            gravar.Bind(InputElement.IsEnabledProperty, new Binding("PodeEscrever"));
            gravar.Bind(Button.CommandProperty, new Binding("SalvarEdicaoCommand"));
            gravar.Bind(Visual.IsVisibleProperty, new Binding("EmEdicao"));
            AutomationProperties.SetAutomationId(gravar, "ativo-salvar-edicao");
            linhaEdicao.Children.Add(gravar);

            var cancelar = new Button { Content = "Cancelar", VerticalAlignment = VerticalAlignment.Bottom };
            Grid.SetColumn(cancelar, 3);
            // Cancel has no IsEnabled binding, so leaving edit mode stays possible even while
            // PodeEscrever is false.
            cancelar.Bind(Button.CommandProperty, new Binding("CancelarEdicaoCommand"));
            cancelar.Bind(Visual.IsVisibleProperty, new Binding("EmEdicao"));
            AutomationProperties.SetAutomationId(cancelar, "ativo-cancelar-edicao");
            linhaEdicao.Children.Add(cancelar);

            var campoCnpj = new StackPanel { Classes = { "campo" }, HorizontalAlignment = HorizontalAlignment.Left };
            // The CNPJ field appears only in edit mode, under the edit row, and is left-aligned so
            // the fixed 220 width does not stretch.
            campoCnpj.Bind(Visual.IsVisibleProperty, new Binding("EmEdicao"));
            campoCnpj.Children.Add(new TextBlock { Classes = { "rotulo" }, Text = "CNPJ (do catálogo da CVM)" });
            var cnpj = new TextBox { IsReadOnly = true, Width = 220 };
            // OneWay together with IsReadOnly: the CNPJ of the asset being edited is displayed,
            // but nothing typed here could flow back to CnpjDoEditado.
            cnpj.Bind(TextBox.TextProperty, new Binding("CnpjDoEditado") { Mode = BindingMode.OneWay });
            AutomationProperties.SetAutomationId(cnpj, "ativo-cnpj");
            AutomationProperties.SetName(cnpj, "CNPJ do ativo, do catálogo da CVM (somente leitura)");
            campoCnpj.Children.Add(cnpj);
            edicao.Children.Add(campoCnpj);

            var sugestoes = new ListBox
            {
                MaxHeight = 180,
                Background = Brushes.Transparent,
                ItemTemplate = new FuncDataTemplate<SugestaoAtivo>((_, _) => MontarItemDaSugestao())
            };
            // Sugestoes supplies the items, and the highlighted suggestion is written to
            // SugestaoSelecionada. The list is hidden whenever TemSugestoes is false, and
            // MaxHeight 180 makes a long list scroll inside itself.
            sugestoes.Bind(ItemsControl.ItemsSourceProperty, new Binding("Sugestoes"));
            sugestoes.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SugestaoSelecionada"));
            sugestoes.Bind(Visual.IsVisibleProperty, new Binding("TemSugestoes"));
            AutomationProperties.SetAutomationId(sugestoes, "sugestoes-ativo");
            AutomationProperties.SetName(sugestoes, "Sugestões de ativo");
            // Each ListBoxItem takes its automation name from its item's NomeAcessivel. The empty
            // FallbackValue is used whenever the binding cannot resolve, for example before the
            // item's DataContext is in place.
            sugestoes.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
            {
                Setters = { new Setter(AutomationProperties.NameProperty, new Binding("NomeAcessivel") { FallbackValue = "" }) }
            });
            edicao.Children.Add(sugestoes);

            var usarSugestao = new Button { Content = "Usar a sugestão escolhida", HorizontalAlignment = HorizontalAlignment.Left };
            usarSugestao.Bind(Button.CommandProperty, new Binding("UsarSugestaoCommand"));
            // Shares TemSugestoes with the list above, so the button appears and disappears
            // together with the suggestions it acts on.
            usarSugestao.Bind(Visual.IsVisibleProperty, new Binding("TemSugestoes"));
            AutomationProperties.SetAutomationId(usarSugestao, "ativo-usar-sugestao");
            edicao.Children.Add(usarSugestao);

            var avisoForaDoCatalogo = new TextBlock { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap };
            avisoForaDoCatalogo.Bind(TextBlock.TextProperty, new Binding("AvisoForaDoCatalogo"));
            // The text comes from AvisoForaDoCatalogo, but visibility comes from the separate
            // ForaDoCatalogo flag. The warning can therefore be hidden while its text is still
            // set.
            avisoForaDoCatalogo.Bind(Visual.IsVisibleProperty, new Binding("ForaDoCatalogo"));
            AutomationProperties.SetAutomationId(avisoForaDoCatalogo, "aviso-fora-catalogo");
            // A polite live region lets assistive technology announce a new warning without
            // interrupting what it is already reading.
            AutomationProperties.SetLiveSetting(avisoForaDoCatalogo, AutomationLiveSetting.Polite);
            edicao.Children.Add(avisoForaDoCatalogo);

            var resultado = new TextBlock { Classes = { "footnote" }, TextWrapping = TextWrapping.Wrap };
            resultado.Bind(TextBlock.TextProperty, new Binding("Resultado"));
            resultado.Bind(Visual.IsVisibleProperty, new Binding("Resultado") { Converter = StringConverters.IsNotNullOrEmpty });
            AutomationProperties.SetAutomationId(resultado, "ativo-resultado");
            // The outcome message is announced the same polite way, and hidden while Resultado is
            // null or empty.
            AutomationProperties.SetLiveSetting(resultado, AutomationLiveSetting.Polite);
            edicao.Children.Add(resultado);

            // Pendência
            var caixaPendencia = new Border { Classes = { "card" }, Padding = new Thickness(12), Margin = new Thickness(0, 4, 0, 0) };
            // The pending-question card shows only while TemPendencia is true. It is added to the
            // edit stack after the result line, so it stays inside the inclusion section rather
            // than the main panel.
            caixaPendencia.Bind(Visual.IsVisibleProperty, new Binding("TemPendencia"));
            AutomationProperties.SetAutomationId(caixaPendencia, "pendencia-caixa");
            var pendencia = new StackPanel { Spacing = 8 };
            caixaPendencia.Child = pendencia;

            var pergunta = new TextBlock { TextWrapping = TextWrapping.Wrap };
            pergunta.Bind(TextBlock.TextProperty, new Binding("TextoDaPendencia"));
            AutomationProperties.SetAutomationId(pergunta, "pendencia-pergunta");
            pendencia.Children.Add(pergunta);

            var detalhe = new TextBlock { Classes = { "footnote" }, TextWrapping = TextWrapping.Wrap };
            detalhe.Bind(TextBlock.TextProperty, new Binding("EnvioDaPendencia"));
            AutomationProperties.SetAutomationId(detalhe, "pendencia-envio");
            pendencia.Children.Add(detalhe);

            var respostas = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var aceitar = new Button { Content = "Sim, pode avisar" };
            // Neither answer button has an IsEnabled binding; each is enabled or disabled only by
            // its bound command's CanExecute, as Avalonia buttons do with commands.
            aceitar.Bind(Button.CommandProperty, new Binding("AceitarPendenciaCommand"));
            AutomationProperties.SetAutomationId(aceitar, "pendencia-aceitar");
            respostas.Children.Add(aceitar);
            var recusar = new Button { Content = "Não enviar" };
            recusar.Bind(Button.CommandProperty, new Binding("RecusarPendenciaCommand"));
            AutomationProperties.SetAutomationId(recusar, "pendencia-recusar");
            respostas.Children.Add(recusar);
            pendencia.Children.Add(respostas);
            edicao.Children.Add(caixaPendencia);

            // Estado vazio
            var vazio = new EstadoVazio { FraseId = "vazio-ativos", Margin = new Thickness(0, 0, 0, 8) };
            // FraseId stays a fixed identifier, while the sentence itself comes from
            // MensagemVazio.
            vazio.Bind(EstadoVazio.FraseProperty, new Binding("MensagemVazio"));
            DockPanel.SetDock(vazio, Dock.Top);
            // This placeholder uses Vazio; the actions block and the list header use !Vazio. For
            // any value of the flag, exactly one of the two is visible.
            vazio.Bind(Visual.IsVisibleProperty, new Binding("Vazio"));
            painel.Children.Add(vazio);

            // Ações do ativo selecionado
            var acoes = new StackPanel { Spacing = 6, Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(acoes, Dock.Top);
            acoes.Bind(Visual.IsVisibleProperty, new Binding("!Vazio"));
            painel.Children.Add(acoes);

            var linhaSelecionado = new WrapPanel { Classes = { "linha" } };
            linhaSelecionado.Children.Add(new TextBlock { Text = "Ativo selecionado:", VerticalAlignment = VerticalAlignment.Center, Classes = { "footnote" } });

            var editar = new Button { Content = "Editar o ativo" };
            editar.Bind(Button.CommandProperty, new Binding("EditarCommand"));
            // PodeAgirNoSelecionado gates Editar, Inativar, the Mover toggle, Excluir and the move
            // button. The Conversão toggle and the ⋯ toggle carry no such binding and stay
            // clickable.
            editar.Bind(InputElement.IsEnabledProperty, new Binding("PodeAgirNoSelecionado"));
            AutomationProperties.SetAutomationId(editar, "ativo-editar");
            linhaSelecionado.Children.Add(editar);

            var abrirConversao = new ToggleButton { Classes = { "detalhe" }, Content = "Conversão de classe", VerticalAlignment = VerticalAlignment.Center };
            // TwoWay: a click writes MostrarConversao, and clearing it in the view model unchecks
            // the toggle. The conversion section further down shows from the same property.
            abrirConversao.Bind(ToggleButton.IsCheckedProperty, new Binding("MostrarConversao") { Mode = BindingMode.TwoWay });
            AutomationProperties.SetAutomationId(abrirConversao, "ativo-conversao-abrir");
            AutomationProperties.SetName(abrirConversao, "Registrar que um evento societário mudou a classe do ativo a partir de uma data");
            linhaSelecionado.Children.Add(abrirConversao);

            // The Name set here matches the string registered in the name scope at the end of this
            // method. The panel below reads IsChecked straight from this toggle, so opening or
            // closing it never touches the view model.
            var maisAcoes = new ToggleButton { Name = "MaisAcoesDoAtivo", Content = "⋯", VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(maisAcoes, "Mais ações do ativo selecionado: inativar, mover a movimentação ou excluir");
            AutomationProperties.SetAutomationId(maisAcoes, "ativos-mais-acoes");
            AutomationProperties.SetName(maisAcoes, "Mais ações do ativo selecionado: inativar, mover ou excluir");
            linhaSelecionado.Children.Add(maisAcoes);
            acoes.Children.Add(linhaSelecionado);

            var painelMaisAcoes = new WrapPanel { Classes = { "linha" } };
            // Source = maisAcoes makes this the one binding that ignores DataContext, following
            // the toggle's IsChecked directly.
            painelMaisAcoes.Bind(Visual.IsVisibleProperty, new Binding("IsChecked") { Source = maisAcoes });
            AutomationProperties.SetAutomationId(painelMaisAcoes, "ativos-mais-acoes-painel");

            var inativar = new Button { Classes = { "secondary" } };
            inativar.Bind(InputElement.IsEnabledProperty, new Binding("PodeAgirNoSelecionado"));
            // The caption comes from RotuloInativar instead of a fixed string, so one button
            // covers both inactivating and reactivating the selected asset.
            inativar.Bind(ContentControl.ContentProperty, new Binding("RotuloInativar"));
            inativar.Bind(Button.CommandProperty, new Binding("InativarCommand"));
            AutomationProperties.SetAutomationId(inativar, "ativo-inativar");
            AutomationProperties.SetName(inativar, "Inativar ou reativar o ativo selecionado — o histórico e a apuração ficam");
            painelMaisAcoes.Children.Add(inativar);

            var abrirMover = new ToggleButton { Classes = { "detalhe" }, Content = "Mover a movimentação", VerticalAlignment = VerticalAlignment.Center };
            // Two-way on MostrarMudanca, which also drives the move card's visibility below.
            // Checking the toggle opens that card, and clearing the property closes both.
            abrirMover.Bind(ToggleButton.IsCheckedProperty, new Binding("MostrarMudanca") { Mode = BindingMode.TwoWay });
            abrirMover.Bind(InputElement.IsEnabledProperty, new Binding("PodeAgirNoSelecionado"));
            AutomationProperties.SetAutomationId(abrirMover, "ativo-mover-abrir");
            AutomationProperties.SetName(abrirMover, "Mover as operações e os proventos do ativo selecionado para outro ativo da mesma classe");
            painelMaisAcoes.Children.Add(abrirMover);

            var excluir = new BotaoComPergunta
            {
                Rotulo = "Excluir o ativo",
                ClasseDoBotao = "danger",
                BotaoId = "ativo-excluir",
                Pergunta = "Excluir este ativo e tudo que ele registra?",
                RotuloDoSim = "Sim, excluir o ativo"
            };
            excluir.Bind(InputElement.IsEnabledProperty, new Binding("PodeAgirNoSelecionado"));
            // BotaoComPergunta has its own CommandProperty, so the command is bound through that
            // property and not Button.CommandProperty.
            excluir.Bind(BotaoComPergunta.CommandProperty, new Binding("ExcluirCommand"));
            painelMaisAcoes.Children.Add(excluir);
            acoes.Children.Add(painelMaisAcoes);

            // Mover a movimentação
            var cartaoMover = new Border { Classes = { "card" }, Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(cartaoMover, Dock.Top);
            // Visible with the same MostrarMudanca flag as the Mover toggle above, so the card and
            // the toggle's checked state stay in step.
            cartaoMover.Bind(Visual.IsVisibleProperty, new Binding("MostrarMudanca"));
            var mover = new StackPanel { Spacing = 6 };
            cartaoMover.Child = mover;
            mover.Children.Add(new TextBlock { Text = "Mover a movimentação para o ativo certo", Classes = { "h3" } });
            mover.Children.Add(new NotaRecolhida
            {
                Texto = "Para o cadastro feito errado que já tem operação: as operações, os proventos e os eventos do ativo selecionado passam para o ativo escolhido (da mesma classe), e as apurações gravadas a partir do mês da primeira operação são refeitas. Depois disso o ativo errado pode ser excluído.",
                Chamada = "Para o cadastro feito errado que já tem operação.",
                NotaId = "ativos-nota-mover"
            });

            var linhaMover = new WrapPanel { Classes = { "linha" } };
            var campoDestino = new StackPanel { Classes = { "campo" } };
            campoDestino.Children.Add(new TextBlock { Classes = { "rotulo" }, Text = "Ativo que vai receber" });
            var destino = new ComboBox { MinWidth = 220 };
            // Candidate destinations come from DestinosDaMudanca. The chosen one is written to
            // DestinoDaMudanca through the default two-way SelectedItem binding.
            destino.Bind(ItemsControl.ItemsSourceProperty, new Binding("DestinosDaMudanca"));
            destino.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("DestinoDaMudanca"));
            AutomationProperties.SetAutomationId(destino, "ativo-mover-destino");
            AutomationProperties.SetName(destino, "Ativo que vai receber a movimentação");
            campoDestino.Children.Add(destino);
            linhaMover.Children.Add(campoDestino);

            var moverMovimentacao = new Button { Content = "Mover a movimentação", Classes = { "primary" }, VerticalAlignment = VerticalAlignment.Bottom };
            moverMovimentacao.Bind(Button.CommandProperty, new Binding("MoverMovimentacaoCommand"));
            // Enablement depends only on PodeAgirNoSelecionado, the same flag as the toggle that
            // opened this card.
            moverMovimentacao.Bind(InputElement.IsEnabledProperty, new Binding("PodeAgirNoSelecionado"));
            AutomationProperties.SetAutomationId(moverMovimentacao, "ativo-mover");
            linhaMover.Children.Add(moverMovimentacao);
            mover.Children.Add(linhaMover);
            painel.Children.Add(cartaoMover);

            // Conversão de classe
            var conversao = new StackPanel { Spacing = 6, Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(conversao, Dock.Top);
            // The whole conversion section, including its explanation and note, shows or hides as
            // one block with MostrarConversao.
            conversao.Bind(Visual.IsVisibleProperty, new Binding("MostrarConversao"));
            AutomationProperties.SetAutomationId(conversao, "ativo-conversao");

            var explica = new TextBlock
            {
                Classes = { "footnote" },
                TextWrapping = TextWrapping.Wrap,
                Text = "Use quando um evento societário muda a classe do ativo selecionado a partir de um dia."
            };
            AutomationProperties.SetAutomationId(explica, "ativo-conversao-explica");
            conversao.Children.Add(explica);

            conversao.Children.Add(new NotaRecolhida
            {
                Chamada = "O que muda na apuração.",
                Texto = "Por exemplo, um fundo imobiliário que passa a ser ação. As vendas anteriores a esse dia continuam apuradas na classe antiga; as desse dia em diante, na nova. Para corrigir um cadastro que nasceu errado, o caminho é «Editar o ativo».",
                NotaId = "ativo-conversao-nota"
            });

            var linhaConversao = new WrapPanel { Classes = { "linha" } };

            var campoNovaClasse = new StackPanel { Classes = { "campo" } };
            campoNovaClasse.Children.Add(new TextBlock { Classes = { "rotulo" }, Text = "Nova classe" });
            var novaClasse = new ComboBox
            {
                MinWidth = 110,
                ItemTemplate = new FuncDataTemplate<string>((_, _) => MontarItemDaNovaClasse())
            };
            // Same Classes source as the edit combo, but a separate selected property,
            // NovaClasseDaConversao. Picking a conversion target does not change Classe in the
            // edit row.
            novaClasse.Bind(ItemsControl.ItemsSourceProperty, new Binding("Classes"));
            novaClasse.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("NovaClasseDaConversao"));
            AutomationProperties.SetAutomationId(novaClasse, "ativo-conversao-classe");
            AutomationProperties.SetName(novaClasse, "Classe que o ativo passa a ter depois do evento");
            campoNovaClasse.Children.Add(novaClasse);
            linhaConversao.Children.Add(campoNovaClasse);

            var campoData = new StackPanel { Classes = { "campo" } };
            campoData.Children.Add(new TextBlock { Classes = { "rotulo" }, Text = "A partir de" });
            var dataConversao = new TextBox { Width = 130, Watermark = "dd/mm/aaaa" };
            dataConversao.Bind(TextBox.TextProperty, new Binding("DataDaConversao"));
            // The MascaraDeData attached property is switched on for this TextBox only; the
            // watermark shows the expected dd/mm/aaaa layout while the box is empty.
            MascaraDeData.SetLigada(dataConversao, true);
            AutomationProperties.SetAutomationId(dataConversao, "ativo-conversao-data");
            AutomationProperties.SetName(dataConversao, "Dia em que o evento passou a valer");
            campoData.Children.Add(dataConversao);
            linhaConversao.Children.Add(campoData);

            var registrar = new Button { Classes = { "primary" }, Content = "Registrar a conversão", VerticalAlignment = VerticalAlignment.Bottom };
            // Registering and undoing a conversion both require PodeEscrever, like the other write
            // buttons, even though the toggle that opens this section does not.
            registrar.Bind(InputElement.IsEnabledProperty, new Binding("PodeEscrever"));
            registrar.Bind(Button.CommandProperty, new Binding("ConverterClasseCommand"));
            AutomationProperties.SetAutomationId(registrar, "ativo-conversao-registrar");
            linhaConversao.Children.Add(registrar);

            var desfazer = new Button { Content = "Desfazer a última conversão", Classes = { "secondary" }, VerticalAlignment = VerticalAlignment.Bottom };
            desfazer.Bind(InputElement.IsEnabledProperty, new Binding("PodeEscrever"));
            desfazer.Bind(Button.CommandProperty, new Binding("DesfazerConversaoCommand"));
            // The undo button and the list of conversions below both use TemConversoes, so they
            // always appear and disappear together.
            desfazer.Bind(Visual.IsVisibleProperty, new Binding("TemConversoes"));
            AutomationProperties.SetAutomationId(desfazer, "ativo-conversao-desfazer");
            linhaConversao.Children.Add(desfazer);
            conversao.Children.Add(linhaConversao);

            var conversoes = new TextBlock { Classes = { "footnote" }, TextWrapping = TextWrapping.Wrap };
            conversoes.Bind(TextBlock.TextProperty, new Binding("ConversoesTxt"));
            conversoes.Bind(Visual.IsVisibleProperty, new Binding("TemConversoes"));
            AutomationProperties.SetAutomationId(conversoes, "ativo-conversoes");
            conversao.Children.Add(conversoes);
            painel.Children.Add(conversao);

            // Filtro
            var linhaFiltro = new WrapPanel { Classes = { "linha" }, Margin = new Thickness(0, 0, 0, 8) };
            DockPanel.SetDock(linhaFiltro, Dock.Top);
            // The filter row shows only while TemFiltro is true. Its text is announced politely
            // when FiltroTxt changes, and the link clears the filter through
            // MostrarTodosOsAtivosCommand.
            linhaFiltro.Bind(Visual.IsVisibleProperty, new Binding("TemFiltro"));

            var textoFiltro = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 760, VerticalAlignment = VerticalAlignment.Center };
            textoFiltro.Bind(TextBlock.TextProperty, new Binding("FiltroTxt"));
            AutomationProperties.SetAutomationId(textoFiltro, "ativos-filtro-txt");
            AutomationProperties.SetLiveSetting(textoFiltro, AutomationLiveSetting.Polite);
            linhaFiltro.Children.Add(textoFiltro);

            var mostrarTodos = new Button { Classes = { "link" }, Content = "Mostrar todos os ativos", VerticalAlignment = VerticalAlignment.Center };
            mostrarTodos.Bind(Button.CommandProperty, new Binding("MostrarTodosOsAtivosCommand"));
            AutomationProperties.SetAutomationId(mostrarTodos, "ativos-filtro-limpar");
            AutomationProperties.SetName(mostrarTodos, "Tirar o filtro e mostrar todos os ativos");
            linhaFiltro.Children.Add(mostrarTodos);
            painel.Children.Add(linhaFiltro);

            // Cabeçalho da lista
            var cabecalhoLista = new Grid { ColumnDefinitions = new ColumnDefinitions("110,70,2*,150,*,130"), Margin = new Thickness(12, 0, 12, 2) };
            // Star columns share the leftover width 2 to 1. With 300 units left after the fixed
            // columns, Nome da empresa gets 200 and Setor gets 100.
            DockPanel.SetDock(cabecalhoLista, Dock.Top);
            cabecalhoLista.Bind(Visual.IsVisibleProperty, new Binding("!Vazio"));
            AutomationProperties.SetAutomationId(cabecalhoLista, "lista-ativos-cabecalho");

            // Adds one caption to cabecalhoLista in the given column. recuo adds an 8-unit left
            // margin, which the calls below use for the CNPJ, Setor and De onde veio captions.
            void Coluna(int coluna, string texto, bool recuo)
            {
                var titulo = new TextBlock { Text = texto, Classes = { "footnote" }, FontWeight = FontWeight.SemiBold };
                if (recuo)
                    titulo.Margin = new Thickness(8, 0, 0, 0);
                Grid.SetColumn(titulo, coluna);
                cabecalhoLista.Children.Add(titulo);
            }

            Coluna(0, "Código", false);
            Coluna(1, "Classe", false);
            Coluna(2, "Nome da empresa", false);
            Coluna(3, "CNPJ", true);
            Coluna(4, "Setor", true);
            Coluna(5, "De onde veio", true);
            painel.Children.Add(cabecalhoLista);

            // Lista de ativos
            var lista = new ListBox
            {
                Background = Brushes.Transparent,
                MaxHeight = 640,
                ItemTemplate = new FuncDataTemplate<AtivoLinha>((_, _) => MontarLinhaDoAtivo())
            };
            // MaxHeight 640 bounds the list. Inside the outer ScrollViewer it would otherwise be
            // measured with unlimited height, so the cap gives the list its own scrolling region.
            // Selection binds to Selecionado, which the action buttons above act on.
            lista.Bind(ItemsControl.ItemsSourceProperty, new Binding("Ativos"));
            lista.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Selecionado"));
            AutomationProperties.SetAutomationId(lista, "lista-ativos");
            AutomationProperties.SetName(lista, "Lista de ativos");
            lista.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
            {
                Setters = { new Setter(AutomationProperties.NameProperty, new Binding("NomeAcessivel") { FallbackValue = "" }) }
            });
            // NthChild(2, 0) matches items at positions 2, 4, 6 and so on, giving every second row
            // the ZebraBrush background, looked up dynamically.
            lista.Styles.Add(new Style(x => x.OfType<ListBoxItem>().NthChild(2, 0))
            {
                Setters = { new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("ZebraBrush")) }
            });
            painel.Children.Add(lista);

            // A new NameScope is set on this view with only maisAcoes registered, so a name lookup
            // of MaisAcoesDoAtivo through this view finds the toggle. Complete is called after
            // registration, so any other control that must be found by name has to be registered
            // before that call.
            var escopo = new NameScope();
            escopo.Register("MaisAcoesDoAtivo", maisAcoes);
            NameScope.SetNameScope(this, escopo);
            escopo.Complete();
        }

        // Um texto do item (as classes na escolha e na conversão).
        private static Control MontarItemDaClasse() => new TextBlock { [!TextBlock.TextProperty] = new Binding() };

        /// <summary>
        /// The indexer form [!TextBlock.TextProperty] binds Text. A Binding with no path targets
        /// the DataContext itself, here the class string supplied by Classes.
        /// </summary>
        private static Control MontarItemDaNovaClasse() => new TextBlock { [!TextBlock.TextProperty] = new Binding() };

        // Uma sugestão do catálogo: o rótulo (ticker, nome e classe).
        private static Control MontarItemDaSugestao()
        {
            // CharacterEllipsis with the default no-wrap keeps each suggestion on a single line,
            // so long company names are cut rather than growing the row.
            var texto = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            texto.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
            // The automation name repeats what the ListBoxItem style already takes from the same
            // NomeAcessivel, here on the text element itself.
            texto.Bind(AutomationProperties.NameProperty, new Binding("NomeAcessivel"));
            return texto;
        }

        // Uma linha da lista: as seis colunas do cabeçalho (código, classe, nome, CNPJ, setor, de onde veio).
        private static Control MontarLinhaDoAtivo()
        {
            // Fixed widths for five columns and one star column for the name, which takes the
            // width left over and ellipsizes when it runs out.
            var linha = new Grid { ColumnDefinitions = new ColumnDefinitions("90,110,*,150,140,140") };
            // BindClass adds the inativa class to this row Grid while Inativo is true and removes
            // it when Inativo becomes false, with no anchor.
            linha.BindClass("inativa", new Binding("Inativo"), null);
            // Each cell is a single-line, ellipsized TextBlock placed in its column and bound by
            // path to the row's AtivoLinha.
            void Celula(int coluna, string caminho)
            {
                var texto = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(texto, coluna);
                texto.Bind(TextBlock.TextProperty, new Binding(caminho));
                linha.Children.Add(texto);
            }
            // Nothing ties a cell to its header caption except the column index. Reordering these
            // calls without reordering the Coluna calls above puts data under the wrong titles.
            Celula(0, "Ticker");
            Celula(1, "Classe");
            Celula(2, "Nome");
            Celula(3, "CnpjFmt");
            Celula(4, "SetorFmt");
            Celula(5, "Procedencia");
            return linha;
        }
    }
}
