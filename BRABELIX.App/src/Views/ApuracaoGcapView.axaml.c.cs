/*
 * Builds the whole capital-gains screen in code rather than markup, as one scrolling column of
 * panels whose controls are all bound by property name to the view's DataContext. The top band
 * takes the year, runs the calculation and asks the exemption questions. The list below it picks
 * the asset. That selection decides which questions appear, and the summary cards and calculation
 * memory show the resulting figures. Buttons at the foot save, re-save, delete and prepare the
 * payment slip, each enabled by combining several boolean view-model flags. Small local static
 * helpers build the pieces that repeat: question sections, radio options, summary cards, memory
 * rows and the AND bindings.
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
using Avalonia.Media;
using Avalonia.Styling;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views
{
    public partial class ApuracaoGcapView : UserControl
    {
        /// <summary>
        /// Replaces view.Content with a freshly built tree. Every Binding here names a path as a
        /// string, resolved against the inherited DataContext, so renaming a view-model property is
        /// not caught at compile time and the control just gets no value. Calling this again builds
        /// a new tree and drops the old one, with its bindings.
        /// </summary>
        private static void MontarConteudo(ApuracaoGcapView view)
        {
            // MaxWidth caps the page at 1180 so very wide windows don't stretch the content. The
            // ScrollViewer wrapping it lets the tall stack scroll vertically instead of being
            // clipped.
            var pagina = new StackPanel { Margin = new Thickness(24d, 24d, 24d, 24d), MaxWidth = 1180d, Spacing = 14d };
            // Content is assigned before any children exist. This is fine because Children is a
            // live collection, and everything added to pagina later still appears.
            view.Content = new ScrollViewer { Content = pagina };

            // The title is fixed text. Only the subtitle follows the view model, through
            // SubtituloTxt.
            var cabecalho = new CabecalhoDaTela { Titulo = "Ganho de capital" };
            cabecalho.Bind(CabecalhoDaTela.SubtituloProperty, new Binding("SubtituloTxt"));
            pagina.Children.Add(cabecalho);

            // Faixa do ano e perguntas da isenção
            var faixa = new StackPanel { Spacing = 8d };
            // The Border carries the band's style class, and faixa inside it receives the band's
            // rows in the order they are added below.
            pagina.Children.Add(new Border { Classes = { "faixa-periodo" }, Child = faixa });

            faixa.Children.Add(new TextBlock { Text = "APURAR A VENDA DO ANO", Classes = { "titulo-ficha" } });

            // A WrapPanel lets the year field and the button drop onto a second row when the width
            // is narrow.
            var linhaAno = new WrapPanel { Classes = { "linha" } };
            faixa.Children.Add(linhaAno);

            var campoAno = new StackPanel { Classes = { "campo" } };
            linhaAno.Children.Add(campoAno);
            campoAno.Children.Add(new TextBlock { Classes = { "rotulo" }, Text = "Ano" });
            var caixaAno = new TextBox { Watermark = "ex.: 2026", Width = 90d };
            // The year is bound as plain text with no converter, so whatever the user types
            // reaches Ano as a string.
            caixaAno.Bind(TextBox.TextProperty, new Binding("Ano"));
            // UI automation tools find controls by AutomationId, so these ids must stay stable
            // when the layout or styling changes.
            AutomationProperties.SetAutomationId(caixaAno, "gcap-ano");
            AutomationProperties.SetName(caixaAno, "Ano");
            campoAno.Children.Add(caixaAno);

            // IsDefault makes Enter in the year box run ApurarCommand, without the user
            // reaching for the button.
            var apurar = new Button
            {
                Classes = { "primary" },
                Content = "Apurar o ano",
                IsDefault = true,
                VerticalAlignment = VerticalAlignment.Bottom,
            };
            // No IsEnabled binding is set here, so whether the button is enabled follows only the
            // command's CanExecute.
            apurar.Bind(Button.CommandProperty, new Binding("ApurarCommand"));
            AutomationProperties.SetAutomationId(apurar, "gcap-apurar");
            linhaAno.Children.Add(apurar);

            var semBem = new TextBlock
            {
                Text = "Escolha o bem na lista abaixo: as perguntas da isenção aparecem com ele.",
                Classes = { "muted" },
                TextWrapping = TextWrapping.Wrap,
            };
            // The leading "!" negates TemBemEscolhido, so this hint and the questions panel
            // below are never shown together.
            semBem.Bind(Visual.IsVisibleProperty, new Binding("!TemBemEscolhido"));
            AutomationProperties.SetAutomationId(semBem, "gcap-perguntas-sem-bem");
            faixa.Children.Add(semBem);

            // This panel holds the origin note, the three question sections and the
            // reinvested-amount field, so hiding it hides all of them at once.
            var perguntas = new StackPanel { Spacing = 8d };
            perguntas.Bind(Visual.IsVisibleProperty, new Binding("TemBemEscolhido"));
            AutomationProperties.SetAutomationId(perguntas, "gcap-perguntas");
            faixa.Children.Add(perguntas);

            var origem = new TextBlock { Classes = { "footnote" }, TextWrapping = TextWrapping.Wrap };
            origem.Bind(TextBlock.TextProperty, new Binding("OrigemDasRespostasTxt"));
            // Visibility is bound to TemOrigemDasRespostas while the text comes from
            // OrigemDasRespostasTxt, so the origin note shows only when that property converts to
            // true.
            origem.Bind(Visual.IsVisibleProperty, new Binding("TemOrigemDasRespostas"));
            AutomationProperties.SetAutomationId(origem, "gcap-origem-respostas");
            // With the Polite live setting, screen readers announce changes to the origin text
            // without interrupting what they are reading.
            AutomationProperties.SetLiveSetting(origem, AutomationLiveSetting.Polite);
            perguntas.Children.Add(origem);

            // Único imóvel
            var unicoImovel = Secao("MostraUnicoImovel", "PerguntaUnicoImovelTxt");
            // Secao already put the question label inside the section, so the options added next
            // appear under the label.
            perguntas.Children.Add(unicoImovel);
            // Both radio buttons share the group "gcap-unico-imovel", so checking one unchecks the
            // other. Each one's IsChecked is bound to its own flag, UnicoImovelSim or
            // UnicoImovelNao, and the view model sees two separate booleans, not one answer.
            unicoImovel.Children.Add(new WrapPanel
            {
                Classes = { "linha" },
                Children =
                {
                    Opcao("gcap-unico-imovel", "Sim", "UnicoImovelSim", "gcap-unico-imovel-sim",
                        "Sim: era o único imóvel, vendido por até 440 mil reais, sem outra venda de imóvel em 5 anos"),
                    Opcao("gcap-unico-imovel", "Não", "UnicoImovelNao", "gcap-unico-imovel-nao",
                        "Não: não era o único imóvel, ou a venda passou de 440 mil reais, ou houve outra venda de imóvel em 5 anos"),
                },
            });
            // The suggestion sits inside its section, so it disappears whenever MostraUnicoImovel hides
            // the section.
            unicoImovel.Children.Add(Sugestao("SugestaoUnicoImovelTxt", "TemSugestaoUnicoImovel", "gcap-sugestao-unico-imovel"));

            // Pequeno valor
            var pequenoValor = Secao("MostraPequenoValor", "PerguntaPequenoValorTxt");
            // Same layout as the single-property question. Its distinct group name keeps this
            // Yes/No pair independent of the other questions.
            perguntas.Children.Add(pequenoValor);
            pequenoValor.Children.Add(new WrapPanel
            {
                Classes = { "linha" },
                Children =
                {
                    Opcao("gcap-pequeno-valor", "Sim", "PequenoValorSim", "gcap-pequeno-valor-sim",
                        "Sim: as vendas de bens da mesma natureza no mês somam até 35 mil reais"),
                    Opcao("gcap-pequeno-valor", "Não", "PequenoValorNao", "gcap-pequeno-valor-nao",
                        "Não: as vendas de bens da mesma natureza no mês passam de 35 mil reais"),
                },
            });
            // Each section has its own suggestion line, with text and visibility taken from
            // separate properties.
            pequenoValor.Children.Add(Sugestao("SugestaoPequenoValorTxt", "TemSugestaoPequenoValor", "gcap-sugestao-pequeno-valor"));

            // Reinvestimento
            var reinvestiu = Secao("MostraReinvestiu", "PerguntaReinvestiuTxt");
            // Third question, built the same way. Its answer feeds PedeReinvestido, which the
            // amount field below depends on.
            perguntas.Children.Add(reinvestiu);
            reinvestiu.Children.Add(new WrapPanel
            {
                Classes = { "linha" },
                Children =
                {
                    Opcao("gcap-reinvestiu", "Sim", "ReinvestiuSim", "gcap-reinvestiu-sim",
                        "Sim: comprou outro imóvel residencial em até 180 dias com o dinheiro da venda"),
                    Opcao("gcap-reinvestiu", "Não", "ReinvestiuNao", "gcap-reinvestiu-nao",
                        "Não: não comprou outro imóvel residencial em até 180 dias com o dinheiro da venda"),
                },
            });

            var campoReinvestido = new StackPanel { Classes = { "campo" }, HorizontalAlignment = HorizontalAlignment.Left };
            // The reinvested amount is asked only while PedeReinvestido holds. It is added to
            // the questions panel, not the reinvestment section, so it has its own visibility.
            campoReinvestido.Bind(Visual.IsVisibleProperty, new Binding("PedeReinvestido"));
            perguntas.Children.Add(campoReinvestido);
            campoReinvestido.Children.Add(new TextBlock { Classes = { "rotulo" }, Text = "Quanto da venda foi reinvestido (R$)" });
            // The watermark shows the expected format: dot for thousands and comma for decimals.
            var caixaReinvestido = new TextBox { Watermark = "ex.: 300.000,00", MinWidth = 160d };
            // The money-mask attached flag is switched on for this box before its text binding is
            // attached.
            MascaraDeDinheiro.SetLigada(caixaReinvestido, true);
            // The amount travels as text through ValorReinvestidoTxt. This view does no numeric
            // conversion.
            caixaReinvestido.Bind(TextBox.TextProperty, new Binding("ValorReinvestidoTxt"));
            AutomationProperties.SetAutomationId(caixaReinvestido, "gcap-reinvestido");
            // The accessible name spells out the full question, because the visible label is
            // shorter than what a screen reader user needs.
            AutomationProperties.SetName(caixaReinvestido, "Quanto do valor da venda foi reinvestido em outro imóvel residencial, em reais");
            campoReinvestido.Children.Add(caixaReinvestido);

            var motivo = new TextBlock { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap };
            motivo.Bind(TextBlock.TextProperty, new Binding("MotivoApurar"));
            // Hides the reason line when MotivoApurar is null or empty, so no blank gap is left in
            // the band.
            motivo.Bind(Visual.IsVisibleProperty, new Binding("MotivoApurar") { Converter = StringConverters.IsNotNullOrEmpty });
            AutomationProperties.SetAutomationId(motivo, "gcap-motivo");
            // The reason line is added to the band itself, after the questions panel, so it can
            // still show when no asset is selected.
            faixa.Children.Add(motivo);

            // Bens vendidos no ano
            var bens = new StackPanel { Spacing = 6d };
            // Second card: the list of assets sold in the year, with its empty state above it.
            pagina.Children.Add(new Border { Classes = { "card" }, Child = bens });

            bens.Children.Add(new TextBlock { Text = "BENS VENDIDOS NO ANO", Classes = { "titulo-ficha" } });

            // FraseId is a fixed value. The phrase shown comes from the MensagemVazio binding.
            var vazio = new EstadoVazio { FraseId = "vazio-gcap" };
            vazio.Bind(EstadoVazio.FraseProperty, new Binding("MensagemVazio"));
            // The empty state follows Vazio rather than the list count, so the view
            // model decides when the placeholder replaces the list.
            vazio.Bind(Visual.IsVisibleProperty, new Binding("Vazio"));
            bens.Children.Add(vazio);

            // The transparent background lets the card's own background show through the list.
            var lista = new ListBox { Background = Brushes.Transparent };
            lista.Bind(ItemsControl.ItemsSourceProperty, new Binding("Vendidos"));
            // Two-way selection drives TemBemEscolhido and the question panel above. Changing
            // the selected item changes which questions show.
            lista.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Selecionado"));
            AutomationProperties.SetAutomationId(lista, "bens-vendidos");
            AutomationProperties.SetName(lista, "Bens vendidos no ano");
            // This style applies to every ListBoxItem of this list only. It takes each item's
            // accessible name from NomeAcessivel on the item's data, and FallbackValue is used
            // when that path can't be resolved.
            var estiloItem = new Style(x => x.OfType<ListBoxItem>());
            estiloItem.Setters.Add(new Setter(AutomationProperties.NameProperty, new Binding("NomeAcessivel") { FallbackValue = "" }));
            lista.Styles.Add(estiloItem);
            // Both lambda arguments are ignored. The controls bind by path against the item, a
            // BemVendidoVM, which becomes the template's DataContext. A new panel is built for
            // each item the list realizes.
            lista.ItemTemplate = new FuncDataTemplate<BemVendidoVM>((_, _) =>
            {
                // The bottom margin of 8 separates one asset entry from the next.
                var item = new StackPanel { Spacing = 2d, Margin = new Thickness(0d, 0d, 0d, 8d) };

                var titulo = new TextBlock { Classes = { "campo-grande" } };
                titulo.Bind(TextBlock.TextProperty, new Binding("Descricao"));
                item.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { titulo } });

                var linha1 = new TextBlock { Classes = { "rotulo" }, TextWrapping = TextWrapping.Wrap };
                // Three text lines per item, in order: the description, the label and a second
                // line. Only the footnote below can hide itself.
                linha1.Bind(TextBlock.TextProperty, new Binding("Rotulo"));
                item.Children.Add(linha1);

                var linha2 = new TextBlock { TextWrapping = TextWrapping.Wrap };
                linha2.Bind(TextBlock.TextProperty, new Binding("Linha2"));
                item.Children.Add(linha2);

                var detalhe = new TextBlock { Classes = { "footnote" }, TextWrapping = TextWrapping.Wrap };
                detalhe.Bind(TextBlock.TextProperty, new Binding("Detalhe"));
                // Like the reason line above, the detail footnote disappears when Detalhe is null
                // or empty, so short items leave no blank row.
                detalhe.Bind(Visual.IsVisibleProperty, new Binding("Detalhe") { Converter = StringConverters.IsNotNullOrEmpty });
                AutomationProperties.SetAutomationId(detalhe, "gcap-bem-detalhe");
                item.Children.Add(detalhe);

                return item;
            });
            bens.Children.Add(lista);

            // Resumo
            var resumo = new UniformGrid { Columns = 4 };
            // The whole summary stays hidden until TemApuracao is true, so the cards never show
            // figures before a calculation exists.
            resumo.Bind(Visual.IsVisibleProperty, new Binding("TemApuracao"));
            AutomationProperties.SetAutomationId(resumo, "gcap-resumo");
            pagina.Children.Add(resumo);

            resumo.Children.Add(Cartao("VALOR DE VENDA", "VendaFmt", "gcap-kpi-venda"));
            resumo.Children.Add(Cartao("CUSTO DECLARÁVEL", "CustoFmt", "gcap-kpi-custo"));
            resumo.Children.Add(Cartao("GANHO DE CAPITAL", "GanhoBrutoFmt", "gcap-kpi-ganho"));
            // Only the tax card gets the "destaque" class and a detail line, bound to
            // VencimentoTxt.
            var cartaoImposto = Cartao("IMPOSTO", "ImpostoFmt", "gcap-kpi-imposto");
            cartaoImposto.Classes.Add("destaque");
            cartaoImposto.Bind(CartaoDeNumero.DetalheProperty, new Binding("VencimentoTxt"));
            resumo.Children.Add(cartaoImposto);

            // Memória de cálculo
            var memoria = new StackPanel { Spacing = 0d };
            pagina.Children.Add(new Border { Classes = { "card" }, Child = memoria });

            // A star column for the title and an Auto column for the status pill keep the pill at
            // its natural width on the right.
            var topo = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0d, 0d, 0d, 6d) };
            memoria.Children.Add(topo);

            var tituloMemoria = new StackPanel { Spacing = 2d };
            Grid.SetColumn(tituloMemoria, 0);
            tituloMemoria.Children.Add(new TextBlock { Text = "Memória de cálculo", Classes = { "h3" } });
            topo.Children.Add(tituloMemoria);

            var pilula = new Border { Classes = { "pilula" } };
            Grid.SetColumn(pilula, 1);
            // BindClass adds the class while the bound value is true and removes it otherwise,
            // with a null anchor. "recolher" and "isento" come from separate flags, so the pill's
            // style depends on both being kept consistent.
            pilula.BindClass("recolher", new Binding("SituacaoRecolher"), null);
            pilula.BindClass("isento", new Binding("SituacaoIsento"), null);
            // The pill uses the same TemApuracao gate as the summary cards, so the status label
            // shows only alongside figures.
            pilula.Bind(Visual.IsVisibleProperty, new Binding("TemApuracao"));
            var situacao = new TextBlock();
            situacao.Bind(TextBlock.TextProperty, new Binding("PilulaTxt"));
            AutomationProperties.SetAutomationId(situacao, "gcap-situacao");
            AutomationProperties.SetLiveSetting(situacao, AutomationLiveSetting.Polite);
            pilula.Child = situacao;
            topo.Children.Add(pilula);

            // The rows read as an operation: sale minus cost equals gross gain, then reduced gain,
            // then tax. The first row's operator is a space so its text lines up with the signed
            // rows. The view only shows these formatted strings and computes nothing.
            memoria.Children.Add(LinhaDeMemoria("linha-memoria", " ", "Valor de venda", "VendaFmt", "gcap-venda", false));
            memoria.Children.Add(LinhaDeMemoria("linha-memoria", "−", "Custo declarável", "CustoFmt", "gcap-custo", false));
            memoria.Children.Add(LinhaDeMemoria("linha-memoria", "=", "Ganho bruto", "GanhoBrutoFmt", "gcap-ganho", true));
            memoria.Children.Add(LinhaDeMemoria("linha-memoria", "=", "Ganho depois das reduções e da isenção escolhida", "GanhoReduzidoFmt", "gcap-reduzido", false));
            // Only the tax row uses "total-memoria", which marks the final line apart from the
            // regular rows.
            memoria.Children.Add(LinhaDeMemoria("total-memoria", "=", "Imposto", "ImpostoFmt", "gcap-imposto", false));

            var notas = new StackPanel { Spacing = 4d, Margin = new Thickness(0d, 8d, 0d, 0d) };
            // The notes block sits right after the memory rows and before the footer.
            memoria.Children.Add(notas);

            var politica = new TextBlock { Classes = { "footnote" }, TextWrapping = TextWrapping.Wrap };
            politica.Bind(TextBlock.TextProperty, new Binding("PoliticaTxt"));
            AutomationProperties.SetAutomationId(politica, "gcap-politica");
            notas.Children.Add(politica);

            var avisoIsencao = new TextBlock { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap };
            avisoIsencao.Bind(TextBlock.TextProperty, new Binding("AvisoIsencao"));
            AutomationProperties.SetAutomationId(avisoIsencao, "gcap-aviso-isencao");
            AutomationProperties.SetLiveSetting(avisoIsencao, AutomationLiveSetting.Polite);
            notas.Children.Add(avisoIsencao);

            // Pé da ficha
            var pe = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            memoria.Children.Add(new Border { Classes = { "pe-da-ficha" }, Child = pe });

            var botoes = new WrapPanel { Classes = { "linha" } };
            Grid.SetColumn(botoes, 0);
            pe.Children.Add(botoes);

            // Button enabled state combines the IsEnabled binding with the command's CanExecute.
            // Both must hold for the button to respond.
            var gravarEDarf = new Button { Classes = { "secondary" }, Content = "Gravar e preparar o DARF" };
            gravarEDarf.Bind(Button.CommandProperty, new Binding("GravarEPrepararDarfCommand"));
            AutomationProperties.SetAutomationId(gravarEDarf, "gcap-gravar-e-darf");
            AutomationProperties.SetName(gravarEDarf, "Gravar a apuração do ganho de capital e preparar o DARF do valor calculado");
            // Enabled only when all three flags are true. The actions that prepare a DARF also
            // need TemImpostoAPagar, while plain saving needs only PodeEscrever and TemApuracao.
            gravarEDarf.Bind(InputElement.IsEnabledProperty, Todos("PodeEscrever", "TemApuracao", "TemImpostoAPagar"));
            botoes.Children.Add(gravarEDarf);

            var gravar = new Button { Classes = { "outline" }, Content = "Gravar apuração" };
            gravar.Bind(Button.CommandProperty, new Binding("GravarCommand"));
            AutomationProperties.SetAutomationId(gravar, "gcap-gravar");
            AutomationProperties.SetName(gravar, "Gravar a apuração de ganho de capital do mês da venda");
            // Saving only needs permission to write and a present calculation. There is no tax
            // requirement, so a calculation with no tax can still be saved.
            gravar.Bind(InputElement.IsEnabledProperty, Todos("PodeEscrever", "TemApuracao"));
            botoes.Children.Add(gravar);

            var prepararDarf = new Button { Classes = { "outline" }, Content = "Preparar DARF" };
            prepararDarf.Bind(Button.CommandProperty, new Binding("GerarDarfCommand"));
            AutomationProperties.SetAutomationId(prepararDarf, "gcap-gerar-darf");
            AutomationProperties.SetName(prepararDarf, "Preparar o DARF 4600 do ganho de capital, do valor calculado pelo BRABELIX (quem emite é o Sicalc Web)");
            // Same three-flag gate as the save-and-prepare button, since both produce a slip for
            // the calculated amount.
            prepararDarf.Bind(InputElement.IsEnabledProperty, Todos("PodeEscrever", "TemApuracao", "TemImpostoAPagar"));
            botoes.Children.Add(prepararDarf);

            var regravar = new Button { Classes = { "outline" }, Content = "Regravar a apuração" };
            regravar.Bind(Button.CommandProperty, new Binding("RegravarCommand"));
            AutomationProperties.SetAutomationId(regravar, "gcap-regravar");
            AutomationProperties.SetName(regravar, "Regravar a apuração deste bem com os dados de agora (e atualizar o DARF não pago)");
            // Re-saving and deleting need TemGravadaNoMes instead of TemApuracao, so they depend on a saved
            // calculation rather than a fresh one.
            regravar.Bind(InputElement.IsEnabledProperty, Todos("PodeEscrever", "TemGravadaNoMes"));
            botoes.Children.Add(regravar);

            // The no-slip reason is placed in the buttons' WrapPanel, so it flows next to the
            // buttons and wraps under them when space runs out.
            var semDarf = new TextBlock
            {
                Classes = { "footnote" },
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            };
            semDarf.Bind(TextBlock.TextProperty, new Binding("MotivoSemDarf"));
            // Shown through TemMotivoSemDarf. The text itself comes from MotivoSemDarf.
            semDarf.Bind(Visual.IsVisibleProperty, new Binding("TemMotivoSemDarf"));
            AutomationProperties.SetAutomationId(semDarf, "gcap-sem-darf");
            AutomationProperties.SetLiveSetting(semDarf, AutomationLiveSetting.Polite);
            botoes.Children.Add(semDarf);

            // A composite control configured with a question text and a yes label. Its command and
            // enabled gate are bound like those of the plain buttons.
            var apagar = new BotaoComPergunta
            {
                VerticalAlignment = VerticalAlignment.Top,
                ClasseDoBotao = "secondary",
                Rotulo = "Apagar apuração gravada",
            };
            // Column 1 of the footer grid puts the delete control apart from the other actions.
            Grid.SetColumn(apagar, 1);
            apagar.Bind(BotaoComPergunta.CommandProperty, new Binding("ApagarGravadaCommand"));
            apagar.BotaoId = "gcap-apagar-gravada";
            apagar.NomeAcessivel = "Apagar a apuração gravada deste bem (e o DARF não pago)";
            apagar.Pergunta = "Apagar a apuração gravada?";
            apagar.RotuloDoSim = "Sim, apagar";
            // Same gate as Regravar: both act on the saved calculation, so they unlock together.
            apagar.Bind(InputElement.IsEnabledProperty, Todos("PodeEscrever", "TemGravadaNoMes"));
            pe.Children.Add(apagar);

            var motivoEscrita = new TextBlock
            {
                Classes = { "footnote" },
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0d, 6d, 0d, 0d),
            };
            motivoEscrita.Bind(TextBlock.TextProperty, new Binding("MotivoDaEscrita"));
            // This line explains why the save buttons are locked, and shows only when
            // MotivoDaEscrita has text.
            motivoEscrita.Bind(Visual.IsVisibleProperty, new Binding("MotivoDaEscrita") { Converter = StringConverters.IsNotNullOrEmpty });
            AutomationProperties.SetAutomationId(motivoEscrita, "gcap-motivo-escrita");
            AutomationProperties.SetName(motivoEscrita, "Por que os botões de gravar estão travados");
            // The write-lock reason, the save result, the pay link and the saved-copy notice are
            // stacked under the footer in this order.
            memoria.Children.Add(motivoEscrita);

            var resultado = new TextBlock
            {
                Classes = { "muted" },
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0d, 6d, 0d, 0d),
            };
            resultado.Bind(TextBlock.TextProperty, new Binding("ResultadoGravar"));
            // Visibility follows TemResultadoGravar, not the emptiness of ResultadoGravar, so the
            // view model controls when the result message appears.
            resultado.Bind(Visual.IsVisibleProperty, new Binding("TemResultadoGravar"));
            AutomationProperties.SetAutomationId(resultado, "gcap-resultado-gravar");
            AutomationProperties.SetLiveSetting(resultado, AutomationLiveSetting.Polite);
            memoria.Children.Add(resultado);

            // A link-styled button with zero side padding, so it lines up with the text above it.
            var pagarDarf = new Button
            {
                Classes = { "link" },
                Content = "Pagar este DARF",
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(0d, 2d, 0d, 2d),
            };
            pagarDarf.Bind(Button.CommandProperty, new Binding("PagarEsteDarfCommand"));
            // This link is shown or hidden through TemDarfParaPagar rather than disabled, and has
            // no AND gate of its own.
            pagarDarf.Bind(Visual.IsVisibleProperty, new Binding("TemDarfParaPagar"));
            AutomationProperties.SetAutomationId(pagarDarf, "gcap-pagar-darf");
            AutomationProperties.SetName(pagarDarf, "Abrir a tela de DARFs neste DARF, para registrar o pagamento");
            memoria.Children.Add(pagarDarf);

            var avisoGravada = new TextBlock
            {
                Classes = { "footnote" },
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0d, 6d, 0d, 0d),
            };
            avisoGravada.Bind(TextBlock.TextProperty, new Binding("AvisoDaGravada"));
            // Shown only while the saved calculation differs from the one on screen.
            avisoGravada.Bind(Visual.IsVisibleProperty, new Binding("TemAvisoDaGravada"));
            AutomationProperties.SetAutomationId(avisoGravada, "gcap-aviso-gravada");
            AutomationProperties.SetLiveSetting(avisoGravada, AutomationLiveSetting.Polite);
            memoria.Children.Add(avisoGravada);

            // Builds a question section: a panel whose visibility follows the visivel path and
            // whose first child is the question text from the rotulo path. Callers add the options
            // and the suggestion after it.
            static StackPanel Secao(string visivel, string rotulo)
            {
                var secao = new StackPanel { Spacing = 2d };
                secao.Bind(Visual.IsVisibleProperty, new Binding(visivel));
                var pergunta = new TextBlock { Classes = { "rotulo" }, TextWrapping = TextWrapping.Wrap };
                pergunta.Bind(TextBlock.TextProperty, new Binding(rotulo));
                secao.Children.Add(pergunta);
                return secao;
            }

            // Builds one radio option. grupo ties the pair together, caminho is the boolean path
            // bound to IsChecked, id is the automation id and nome is the long accessible
            // description that replaces the one-word visible text.
            static RadioButton Opcao(string grupo, string texto, string caminho, string id, string nome)
            {
                var opcao = new RadioButton { GroupName = grupo, Content = texto };
                opcao.Bind(ToggleButton.IsCheckedProperty, new Binding(caminho));
                AutomationProperties.SetAutomationId(opcao, id);
                AutomationProperties.SetName(opcao, nome);
                return opcao;
            }

            // Builds a suggestion footnote whose text and visibility come from two different
            // paths, so the view model can keep text ready and still hide it.
            static TextBlock Sugestao(string texto, string visivel, string id)
            {
                var sugestao = new TextBlock { Classes = { "footnote" }, TextWrapping = TextWrapping.Wrap };
                sugestao.Bind(TextBlock.TextProperty, new Binding(texto));
                sugestao.Bind(Visual.IsVisibleProperty, new Binding(visivel));
                AutomationProperties.SetAutomationId(sugestao, id);
                return sugestao;
            }

            // Builds a summary card. Only the value is bound; the label and ValorId are fixed
            // strings set once.
            static CartaoDeNumero Cartao(string rotulo, string valor, string valorId)
            {
                var cartao = new CartaoDeNumero { Rotulo = rotulo };
                cartao.Bind(CartaoDeNumero.ValorProperty, new Binding(valor));
                cartao.ValorId = valorId;
                return cartao;
            }

            // Builds one memory row as three columns, Auto,*,Auto: operator, label taking the
            // remaining width, value at the right edge. For example, ("linha-memoria", "=", "Ganho
            // bruto", "GanhoBrutoFmt", "gcap-ganho", true) gives "=", a semibold "Ganho bruto" and
            // a semibold value bound to GanhoBrutoFmt with id gcap-ganho.
            static Border LinhaDeMemoria(string classe, string operador, string rotulo, string valor, string id, bool negrito)
            {
                var grade = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
                // The operator is left in the default column 0, so it needs no Grid.SetColumn
                // call.
                grade.Children.Add(new TextBlock { Classes = { "operador" }, Text = operador });

                var descricao = new TextBlock { Text = rotulo };
                // negrito bolds both the label and the number, so the whole row stands out, not
                // half of it.
                if (negrito)
                {
                    descricao.FontWeight = FontWeight.SemiBold;
                }
                Grid.SetColumn(descricao, 1);
                grade.Children.Add(descricao);

                var numero = new TextBlock { Classes = { "valor-memoria" } };
                Grid.SetColumn(numero, 2);
                if (negrito)
                {
                    numero.FontWeight = FontWeight.SemiBold;
                }
                numero.Bind(TextBlock.TextProperty, new Binding(valor));
                AutomationProperties.SetAutomationId(numero, id);
                grade.Children.Add(numero);

                // The Border carries the row's class, chosen by the caller between the regular and
                // the total style.
                return new Border { Classes = { classe }, Child = grade };
            }

            // Combines any number of boolean paths with BoolConverters.And, so the result is true
            // only when every bound value is true. For example, with PodeEscrever and TemApuracao
            // true but TemImpostoAPagar false, the result is false and the button stays disabled.
            // Every call here passes two or three paths.
            static MultiBinding Todos(params string[] caminhos)
            {
                var todos = new MultiBinding { Converter = BoolConverters.And };
                foreach (var caminho in caminhos)
                {
                    todos.Bindings.Add(new Binding(caminho));
                }
                return todos;
            }
        }
    }
}
