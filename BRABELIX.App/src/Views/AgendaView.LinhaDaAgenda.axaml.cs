/*
 * Builds the agenda row template in code and handles the row actions that settle commitments and
 * undo settled dividends or JCP. Row controls bind their text and visibility to the item. Commands
 * and the Livre flag come from the DataContext of the enclosing ItemsControl, reached through
 * DaAgenda. Each handler has two paths. When Janela.Servico is a GfpServico, it calls the server
 * API and reads the first element of the reply's Data. Otherwise it calls the AgendaViewModel
 * directly. Most handlers then reload the list through Recarregar, fire Janela.AoMudarAgenda and
 * update a coach mark.
 */
using System;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using BRABELIX.App.ViewModels;
using BRABELIX.Contracts;

namespace BRABELIX.App.Views;

public partial class AgendaView : UserControl
{
    /// <summary>
    /// Sets up the header grid and wires filter changes to a reload.
    /// </summary>
    public AgendaView()
    {
        // Runs first so the controls declared in the markup exist before Linhas gets its columns.
        // The five fixed widths below must stay equal to those in CriarLinhaDaAgenda, or header
        // and row cells drift apart. The header's action column starts at width 0 with MinWidth
        // 250 and grows only through the shared group.
        InitializeComponent();
        // SharedSizeGroup alinha as células de ação entre o cabeçalho e cada linha.
        Linhas.ColumnDefinitions = new ColumnDefinitions
        {
            new() { Width = new GridLength(96) },
            new() { Width = new GridLength(92) },
            new() { Width = new GridLength(1, GridUnitType.Star) },
            new() { Width = new GridLength(110) },
            new() { Width = new GridLength(84) },
            new() { Width = new GridLength(0), MinWidth = 250, SharedSizeGroup = "acao" },
        };

        // Recarregar becomes the filter handler, so a filter change reloads through the same
        // method every action below uses after it finishes.
        AoMudarFiltro = Recarregar;
    }

    // Linha de um compromisso: o título do mês, as colunas (data, tipo, descrição, valor,
    // vencimento) e as ações; abaixo, os avisos e os editores de baixa e de ocorrência.
    // Os comandos vêm do AgendaViewModel da lista.
    private Control CriarLinhaDaAgenda()
    {
        // Vertical stack whose child order is the on-screen order: month heading, column grid,
        // extract footnote, settlement editor, result text, occurrence editor.
        var linha = new StackPanel();

        // Heading for the month; it appears only where the item's MostrarMes is true.
        var mes = new TextBlock { Margin = new Thickness(4, 10, 4, 4) };
        mes.Bind(TextBlock.TextProperty, new Binding("Mes"));
        mes.Bind(Visual.IsVisibleProperty, new Binding("MostrarMes"));
        mes.Classes.Add("section-title");
        AutomationProperties.SetAutomationId(mes, "ag-mes");
        linha.Children.Add(mes);

        // A transparent background, unlike a null one, makes the empty parts of the grid
        // hit-testable, so the whole row reacts to the pointer.
        var colunas = new Grid
        {
            MinHeight = 36,
            Margin = new Thickness(4, 0, 4, 0),
            Background = Brushes.Transparent,
        };
        colunas.Classes.Add("linha-agenda");
        // Same widths as the header. The last column is Auto in the "acao" shared group, so the
        // widest action cell in the scope sets the width for every row and the header, never below
        // 250.
        colunas.ColumnDefinitions = new ColumnDefinitions
        {
            new() { Width = new GridLength(96) },
            new() { Width = new GridLength(92) },
            new() { Width = new GridLength(1, GridUnitType.Star) },
            new() { Width = new GridLength(110) },
            new() { Width = new GridLength(84) },
            new() { Width = GridLength.Auto, MinWidth = 250, SharedSizeGroup = "acao" },
        };
        linha.Children.Add(colunas);

        // Each cell gets its column index, a binding path on the item and an automation id.
        colunas.Children.Add(CelulaDaLinha(0, "DataTexto", "ag-data"));
        colunas.Children.Add(CelulaDaLinha(1, "Tipo", "ag-tipo"));
        // The description sits in the star column. Long text is cut with an ellipsis, the full
        // text stays in the tooltip, and the 8-pixel right margin keeps it off the value column.
        var descricao = CelulaDaLinha(2, "Descricao", "ag-desc");
        descricao.TextTrimming = TextTrimming.CharacterEllipsis;
        descricao.Bind(ToolTip.TipProperty, new Binding("Descricao"));
        descricao.Margin = new Thickness(0, 0, 8, 0);
        colunas.Children.Add(descricao);
        colunas.Children.Add(CelulaDaLinha(3, "ValorTexto", "ag-valor"));
        colunas.Children.Add(CelulaDaLinha(4, "VencimentoTexto", "ag-venc"));

        // Holds every action button in column 5. Each button's visibility comes from the item, and
        // only the matching ones show.
        var acoes = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(acoes, 5);
        colunas.Children.Add(acoes);

        // Visibility comes from the item (PodeBaixar). Enabled state and command come from the
        // list view model through DaAgenda, which walks up to the nearest ItemsControl and binds
        // its DataContext. The parameter is the item's Compromisso.
        var baixar = new Button { Content = "Baixar" };
        baixar.Bind(InputElement.IsEnabledProperty, DaAgenda("Livre"));
        baixar.Bind(Visual.IsVisibleProperty, new Binding("PodeBaixar"));
        baixar.Bind(Button.CommandProperty, DaAgenda("BaixarCommand"));
        baixar.Bind(Button.CommandParameterProperty, new Binding("Compromisso"));
        AutomationProperties.SetAutomationId(baixar, "ag-baixar");
        AutomationProperties.SetName(baixar, "Baixar (virar lançamento real)");
        ToolTip.SetTip(baixar, "Baixar este compromisso: ele vira lançamento real");
        acoes.Children.Add(baixar);

        // Same pattern as Baixar, styled as a link and shown only where PodeBaixarComOutroValor is
        // true.
        var outroValor = new Button { Content = "Pago com outro valor" };
        outroValor.Bind(InputElement.IsEnabledProperty, DaAgenda("Livre"));
        outroValor.Classes.Add("link");
        outroValor.Bind(Visual.IsVisibleProperty, new Binding("PodeBaixarComOutroValor"));
        outroValor.Bind(Button.CommandProperty, DaAgenda("BaixarComOutroValorCommand"));
        outroValor.Bind(Button.CommandParameterProperty, new Binding("Compromisso"));
        AutomationProperties.SetAutomationId(outroValor, "ag-parcela-outro-valor");
        AutomationProperties.SetName(outroValor, "Baixar esta parcela com o valor que foi pago (em atraso ou adiantada)");
        ToolTip.SetTip(outroValor, "A parcela foi paga com outro valor: a mais, em atraso, a diferença é encargo (juros e multa); adiantada, a menos, é desconto");
        acoes.Children.Add(outroValor);

        // Label is bound to the item's RotuloDividendo instead of fixed text. Shares the
        // EhProvento condition with the JCP button, so both appear together on proventos.
        var dividendo = new Button();
        dividendo.Bind(InputElement.IsEnabledProperty, DaAgenda("Livre"));
        dividendo.Bind(ContentControl.ContentProperty, new Binding("RotuloDividendo"));
        dividendo.Classes.Add("secondary");
        dividendo.Bind(Visual.IsVisibleProperty, new Binding("EhProvento"));
        dividendo.Bind(Button.CommandProperty, DaAgenda("DividendoCommand"));
        dividendo.Bind(Button.CommandParameterProperty, new Binding("Compromisso"));
        AutomationProperties.SetAutomationId(dividendo, "ag-dividendo");
        AutomationProperties.SetName(dividendo, "Baixar o provento como dividendo");
        ToolTip.SetTip(dividendo, "Baixar o provento como dividendo: o dinheiro entra na conta e o provento é registrado no ativo");
        acoes.Children.Add(dividendo);

        // JCP counterpart of the dividend button, same visibility condition and label binding.
        var jcp = new Button();
        jcp.Bind(InputElement.IsEnabledProperty, DaAgenda("Livre"));
        jcp.Bind(ContentControl.ContentProperty, new Binding("RotuloJcp"));
        jcp.Classes.Add("secondary");
        jcp.Bind(Visual.IsVisibleProperty, new Binding("EhProvento"));
        jcp.Bind(Button.CommandProperty, DaAgenda("JcpCommand"));
        jcp.Bind(Button.CommandParameterProperty, new Binding("Compromisso"));
        AutomationProperties.SetAutomationId(jcp, "ag-jcp");
        AutomationProperties.SetName(jcp, "Baixar o provento como JCP");
        ToolTip.SetTip(jcp, "Baixar o provento como juros sobre capital próprio: o dinheiro entra na conta e o provento é registrado no ativo");
        acoes.Children.Add(jcp);

        // Shown only for DARF items. It does not bind IsEnabled to Livre.
        var darf = new Button { Content = "Pagar o DARF" };
        darf.Classes.Add("secondary");
        darf.Bind(Visual.IsVisibleProperty, new Binding("EhDarf"));
        darf.Bind(Button.CommandProperty, DaAgenda("PagarDarfCommand"));
        darf.Bind(Button.CommandParameterProperty, new Binding("Compromisso"));
        AutomationProperties.SetAutomationId(darf, "ag-pagar-darf");
        AutomationProperties.SetName(darf, "Abrir a tela de DARFs para pagar este DARF");
        ToolTip.SetTip(darf, "Abre a tela de DARFs: lá o pagamento diz a conta, a multa e os juros");
        acoes.Children.Add(darf);

        // Shown where PodeEditar is true. It does not bind IsEnabled to Livre.
        var editar = new Button { Content = "Editar" };
        editar.Classes.Add("muted");
        editar.Classes.Add("gesto");
        editar.Bind(Visual.IsVisibleProperty, new Binding("PodeEditar"));
        editar.Bind(Button.CommandProperty, DaAgenda("EditarCommand"));
        editar.Bind(Button.CommandParameterProperty, new Binding("Compromisso"));
        AutomationProperties.SetAutomationId(editar, "ag-editar");
        AutomationProperties.SetName(editar, "Corrigir o valor, a data e a descrição");
        ToolTip.SetTip(editar, "Corrigir o valor, a data e a descrição");
        acoes.Children.Add(editar);

        // Asks before running. The command and parameter are bound on BotaoComPergunta's own
        // properties, not Button's, and the style classes go in as one space-separated string.
        var excluir = new BotaoComPergunta { Rotulo = "Excluir" };
        excluir.Bind(Visual.IsVisibleProperty, new Binding("PodeExcluir"));
        excluir.ClasseDoBotao = "muted gesto";
        excluir.Bind(InputElement.IsEnabledProperty, DaAgenda("Livre"));
        excluir.Bind(BotaoComPergunta.CommandProperty, DaAgenda("ExcluirCommand"));
        excluir.Bind(BotaoComPergunta.CommandParameterProperty, new Binding("Compromisso"));
        excluir.BotaoId = "ag-excluir";
        excluir.NomeAcessivel = "Excluir este compromisso";
        excluir.Pergunta = "Excluir este compromisso? Ele sai da lista e do saldo projetado.";
        excluir.RotuloDoSim = "Sim, excluir";
        acoes.Children.Add(excluir);

        // Unlike every other action, the parameter is the item's Serie, not its Compromisso, so
        // the command gets the series to cancel.
        var cancelarSerie = new BotaoComPergunta { Rotulo = "Cancelar série" };
        cancelarSerie.Bind(Visual.IsVisibleProperty, new Binding("PodeCancelarSerie"));
        cancelarSerie.ClasseDoBotao = "muted gesto";
        cancelarSerie.Bind(InputElement.IsEnabledProperty, DaAgenda("Livre"));
        cancelarSerie.Bind(BotaoComPergunta.CommandProperty, DaAgenda("CancelarSerieCommand"));
        cancelarSerie.Bind(BotaoComPergunta.CommandParameterProperty, new Binding("Serie"));
        cancelarSerie.BotaoId = "ag-cancelar-serie";
        cancelarSerie.NomeAcessivel = "Cancelar a série (o realizado fica marcado)";
        cancelarSerie.Pergunta = "Cancelar a série inteira?";
        cancelarSerie.RotuloDoSim = "Sim, cancelar a série";
        acoes.Children.Add(cancelarSerie);

        // Footnote text and its visibility both come from the item.
        var talvezNoExtrato = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(4, 0, 4, 6),
        };
        talvezNoExtrato.Bind(TextBlock.TextProperty, new Binding("TalvezNoExtrato"));
        talvezNoExtrato.Bind(Visual.IsVisibleProperty, new Binding("MostrarTalvezNoExtrato"));
        talvezNoExtrato.Classes.Add("footnote");
        AutomationProperties.SetAutomationId(talvezNoExtrato, "ag-talvez-no-extrato");
        linha.Children.Add(talvezNoExtrato);

        // Content comes from the item's EditorDeBaixa. The template only matches when that content
        // is an AgendaViewModel, and the control CriarEditorDeBaixa builds then takes that view
        // model as its DataContext.
        var editorDeBaixa = new ContentControl { Margin = new Thickness(4, 0, 4, 8) };
        editorDeBaixa.Bind(ContentControl.ContentProperty, new Binding("EditorDeBaixa"));
        editorDeBaixa.Bind(Visual.IsVisibleProperty, new Binding("MostrarEditorDeBaixa"));
        AutomationProperties.SetAutomationId(editorDeBaixa, "ag-baixa-editor");
        editorDeBaixa.ContentTemplate = new FuncDataTemplate<AgendaViewModel>((_, _) => CriarEditorDeBaixa());
        linha.Children.Add(editorDeBaixa);

        var resultado = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(4, 0, 4, 8),
        };
        // Result message for this row.
        resultado.Bind(TextBlock.TextProperty, new Binding("Resultado"));
        resultado.Bind(Visual.IsVisibleProperty, new Binding("MostrarResultado"));
        resultado.Classes.Add("footnote");
        AutomationProperties.SetAutomationId(resultado, "ag-item-resultado");
        // A polite live region lets screen readers announce a new result without interrupting the
        // user.
        AutomationProperties.SetLiveSetting(resultado, AutomationLiveSetting.Polite);
        linha.Children.Add(resultado);

        // Same arrangement as the settlement editor, driven by EditorDeOcorrencia and
        // MostrarEditorDeOcorrencia.
        var editorDeOcorrencia = new ContentControl { Margin = new Thickness(4, 0, 4, 8) };
        editorDeOcorrencia.Bind(ContentControl.ContentProperty, new Binding("EditorDeOcorrencia"));
        editorDeOcorrencia.Bind(Visual.IsVisibleProperty, new Binding("MostrarEditorDeOcorrencia"));
        AutomationProperties.SetAutomationId(editorDeOcorrencia, "ag-ocorrencia-editor");
        editorDeOcorrencia.ContentTemplate = new FuncDataTemplate<AgendaViewModel>((_, _) => CriarEditorDeOcorrencia());
        linha.Children.Add(editorDeOcorrencia);

        return linha;
    }

    /// <summary>
    /// Shared builder for the five text cells: vertically centred, placed in the given column,
    /// bound to the given path and tagged with the automation id.
    /// </summary>
    private static TextBlock CelulaDaLinha(int coluna, string caminho, string automationId)
    {
        var celula = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(celula, coluna);
        celula.Bind(TextBlock.TextProperty, new Binding(caminho));
        AutomationProperties.SetAutomationId(celula, automationId);
        return celula;
    }

    // Propriedade do AgendaViewModel da lista que contém a linha.
    private static Binding DaAgenda(string caminho) => new("DataContext." + caminho)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
    };

    // Clique em "Baixar": atualiza este painel e o Extrato.
    private async void Baixar(BRABELIX.Contracts.AgendaCompromissoDto compromisso)
    {
        // Server path: the body names the transaction, installment and schedule ids with the
        // expected date.
        if (Janela.Servico is GfpServico servico)
        {
            var corpo = new System.Collections.Generic.Dictionary<string, object?>
            {
                ["transacaoId"] = compromisso.TransacaoId,
                ["parcelaId"] = compromisso.ParcelaId,
                ["programacaoId"] = compromisso.ProgramacaoId,
                ["data"] = compromisso.DataPrevista,
            };
            // The account goes in only when ContaDaAgenda is non-empty. A null or empty account
            // leaves the key out of the JSON altogether.
            if (AgendaViewModel.ContaDaAgenda is { Length: > 0 } contaDaAgenda)
                corpo["planoDeContas"] = contaDaAgenda;
            // The dictionary is serialized as the request body for the POST.
            var resposta = await servico.ChamarApiAsync(new GerenciadorDeApi.Api(
                "POST", "/api/agenda/baixar", JsonSerializer.Serialize(corpo)));
            // Stays false on an error reply or when Data has no first item, so only a confirmed
            // earlier settlement takes the "ja-estava" branch.
            var jaEstava = false;
            if (resposta.Erro is not null)
                Janela.Status.Text = $"O servidor não baixou o compromisso: {resposta.Erro.Mensagem}";
            else if (resposta.Data?[0] is { } item)
            {
                // True only when jaEstava is a JSON boolean true. A missing key, a string or false
                // all give false.
                jaEstava = item["jaEstava"] is System.Text.Json.Nodes.JsonValue valor
                           && valor.TryGetValue(out bool ja) && ja;
                // Three messages: already settled; settled with the returned transaction id; or a
                // reply without an id.
                Janela.Status.Text = jaEstava
                    ? "Este compromisso já tinha sido baixado: o Web enxerga o mesmo aqui."
                    : item["transacaoId"]?.GetValue<string>() is {} id
                        ? $"Compromisso baixado como lançamento real: {id} (já está no Extrato e no Web)."
                        : "O servidor respondeu sem o id da transação baixada.";
            }
            // Reload and notify even after an error, so the list shows the server's current state
            // either way.
            await Recarregar(AgendaViewModel, Janela);
            Janela.AoMudarAgenda?.Invoke();
            // An earlier settlement is reported to automation. Otherwise the coach mark gets
            // whether the list is now empty.
            if (jaEstava) Janela.AvisarAutomacao("Baixar compromisso", "ja-estava");
            else Janela.CoachMarkPorDado("ag-baixar", AgendaViewModel.Itens.Count == 0);
            // Stops here so the local path below does not also settle the item.
            return;
        }

        // Local path: a null from BaixarCompromisso becomes the "nothing selected" message.
        // Otherwise the returned value goes into the message through RegionalBr.PorOrigem.
        var baixou = AgendaViewModel.BaixarCompromisso(compromisso);
        Janela.Status.Text = baixou is null
            ? "Nenhum compromisso selecionado para baixar."
            : RegionalBr.PorOrigem(Busca.Origem, Busca.Local,
                $"Compromisso baixado como lançamento real: {baixou} (já está no Extrato e na aplicação"
                + ")."
                + RegionalBr.OrigemFim(Busca.Origem));
        // Same reload, notification and coach-mark steps as the server path.
        await Recarregar(AgendaViewModel, Janela);
        Janela.AoMudarAgenda?.Invoke();
        Janela.CoachMarkPorDado("ag-baixar", AgendaViewModel.Itens.Count == 0);
    }

    private async void BaixarComOutroValor(BRABELIX.Contracts.AgendaCompromissoDto compromisso)
    {
        // The value is parsed with the invariant culture and NumberStyles.Float, so "12.50" gives
        // 12.5 while "12,50" fails. Zero or negative values are rejected. A null date from
        // RegionalBr.DataOuHoje also stops here, before any call.
        if (!double.TryParse(ValorEfetivoBox.Text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var valorEfetivo) || valorEfetivo <= 0
            || RegionalBr.DataOuHoje(DataEfetivaBox.Text) is not { } data)
        {
            Janela.Status.Text = "Informe o valor pago (positivo) e a data válida.";
            return;
        }

        // Same request as a plain settlement plus valorEfetivo and dataEfetiva. The expected date
        // stays in "data" beside the actual one.
        if (Janela.Servico is GfpServico servico)
        {
            var corpo = new System.Collections.Generic.Dictionary<string, object?>
            {
                ["transacaoId"] = compromisso.TransacaoId,
                ["parcelaId"] = compromisso.ParcelaId,
                ["programacaoId"] = compromisso.ProgramacaoId,
                ["data"] = compromisso.DataPrevista,
                ["valorEfetivo"] = valorEfetivo,
                ["dataEfetiva"] = data,
            };
            if (AgendaViewModel.ContaDaAgenda is { Length: > 0 } contaDaAgenda)
                corpo["planoDeContas"] = contaDaAgenda;
            var resposta = await servico.ChamarApiAsync(new GerenciadorDeApi.Api(
                "POST", "/api/agenda/baixar", System.Text.Json.JsonSerializer.Serialize(corpo)));
            // An error shows the server message. Otherwise the message uses the returned
            // transactionId, or says it is missing.
            if (resposta.Erro is not null)
                Janela.Status.Text = $"O servidor não baixou o compromisso: {resposta.Erro.Mensagem}";
            else if (resposta.Data?[0] is { } achado)
                Janela.Status.Text = achado["transacaoId"]?.GetValue<string>() is { } id
                    ? $"Compromisso baixado com outro valor: {id} (já está no Extrato e no Web)."
                    : "O servidor respondeu sem o id da transação baixada.";
            // Reloads and notifies, then clears both input boxes. This happens on the error reply
            // too.
            await Recarregar(AgendaViewModel, Janela);
            Janela.AoMudarAgenda?.Invoke();
            Limpar(ValorEfetivoBox, DataEfetivaBox);
            Janela.AvisarAutomacao("Baixar compromisso com outro valor", "ok");
            Janela.CoachMarkPorDado("ag-parcela-outro-valor", AgendaViewModel.Itens.Count == 0);
            return;
        }

        // The item count before the call is handed to ForaDaJanela, which decides whether this
        // handler stops after the local settlement.
        var atual = AgendaViewModel.Itens.Count;
        var rota = AgendaViewModel.BaixarParcelaComOutroValor(
            compromisso, valorEfetivo, data, AgendaViewModel.ContaDaAgenda);
        if (ForaDaJanela(AgendaViewModel, atual)) return;
        // Three outcomes: null means not an installment or not found; the SemTransacao value,
        // compared by reference, means settled without a linked transaction; anything else carries
        // the recurring item, removed pendings, transaction and asset destination for the message.
        Janela.Status.Text = rota is null
            ? "Este compromisso não é uma parcela, ou a parcela não foi achada: selecione uma linha de parcela."
            : rota == SemTransacao
                ? "A parcela está baixada, mas sem transação vinculada (caso fora do comum): não foi possível desfazer por aqui."
                : RegionalBr.PorOrigem(Busca.Origem, Busca.Local,
                    "Parcela baixada com outro valor (a diferença virou encargo ou desconto no saldo"
                    + "); a parcela foi desfeita no recorrente "
                    + $"{rota.Recorrente} e nas pendentes {rota.PendentesRemovidas} (cada uma volta sozinha quando esta" +
                      $" deixar de cobri-la); a baixa efetiva {rota.Transacao} vira lançamento real no Extrato e na aplicação" +
                      RegionalBr.OrigemFim(Busca.Origem) + rota.DestinoNoAtivo);
        // Same reload, notification and clearing steps as the server path.
        await Recarregar(AgendaViewModel, Janela);
        Janela.AoMudarAgenda?.Invoke();
        Limpar(ValorEfetivoBox, DataEfetivaBox);
        Janela.CoachMarkPorDado("ag-parcela-outro-valor", AgendaViewModel.Itens.Count == 0);
    }

    private async void DividendoAcao(BRABELIX.Contracts.AgendaCompromissoDto compromisso)
    {
        // Same invariant-culture rule as above: the provento value must parse and be positive.
        if (!double.TryParse(ValorAcaoBox.Text,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var valor) || valor <= 0)
        {
            Janela.Status.Text = "Informe o valor do provento (positivo).";
            return;
        }
        // A ticker matching ConsolidadoView.RegexFundo after normalization is refused here. A null
        // normalized ticker is tested as an empty string.
        if (System.Text.RegularExpressions.Regex.IsMatch(ConsolidadoView.NormalizarTicker(TickerAcaoBox.Text) ?? "", ConsolidadoView.RegexFundo))
        {
            Janela.Status.Text = "Para fundo, use a tela de Consolidado: lá o provento pode ser reinvestido em cotas.";
            return;
        }
        // Quantity is optional: blank or whitespace leaves 0. Any other text that does not parse
        // stops the handler with a message.
        var quantidade = 0d;
        var quantidadeTexto = (QuantidadeAcaoBox.Text ?? "").Trim();
        if (quantidadeTexto.Length > 0
            && !double.TryParse(quantidadeTexto,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out quantidade))
        {
            Janela.Status.Text = "Informe a quantidade de papéis em número (ou deixe em branco).";
            return;
        }
        // Unlike the other-value handler, this date is used without a null check.
        var data = RegionalBr.DataOuHoje(DataAcaoBox.Text);
        // The server path needs both a GfpServico and a ticker from TickerDeOperacaoBox. Without a
        // ticker, the handler falls through to the local path even when a server is configured.
        if (Janela.Servico is GfpServico servico
            && TickerDeOperacaoBox(ConsolidadoView.TipoDividendo, ConsolidadoView.NormalizarTicker(TickerAcaoBox.Text)) is { } tickerApi)
        {
            var resposta = await servico.ApiBaixarDividendoAcaoAsync(
                compromisso.TransacaoId, tickerApi, valor, data, quantidade, ContaDaAgendaPreenchida());
            if (resposta.Erro is not null)
                Janela.Status.Text = $"O servidor não baixou o provento: {resposta.Erro.Mensagem}";
            else if (resposta.Data?[0] is { } achado)
            {
                // Falls back to the ticker that was sent when the reply has no ativoTicker. When
                // the ticker equals ConsolidadoView.CaixaSeguranca the message says "caixa",
                // otherwise "ativo".
                var ticker = achado["ativoTicker"]?.GetValue<string>() ?? tickerApi;
                Janela.Status.Text =
                    $"{ConsolidadoView.TipoDividendo} de {ticker} baixado no {(ticker == ConsolidadoView.CaixaSeguranca ? "caixa" : "ativo")}: {achado["transacaoId"]?.GetValue<string>()} (já está no Extrato e no Web).";
            }
            // The server path passes false to FinalizarBaixaAcaoAsync; the local path below passes
            // true.
            await FinalizarBaixaAcaoAsync(compromisso, false);
            return;
        }
        var atual = AgendaViewModel.Itens.Count;
        // The view model supplies a dictionary of fields, and the lambda maps four of its keys
        // into AtivoDado. Those key names must match what BaixarDividendoAcao fills in.
        var rota = AgendaViewModel.BaixarDividendoAcao(
            compromisso, ConsolidadoView.NormalizarTicker(TickerAcaoBox.Text) ?? "", valor, data, campos =>
                AtivoDado(campos["ativo_ticker"], campos["ativo_devolver_no_desfazer"],
                    campos["quantidade_provento"], campos["quantidade_informada"]), quantidade,
            AgendaViewModel.ContaDaAgenda);
        if (ForaDaJanela(AgendaViewModel, atual)) return;
        // A null result means the item is not a dividend commitment.
        if (rota is null)
        {
            Janela.Status.Text = "Selecione um compromisso do tipo dividendo.";
            return;
        }
        // BaixaAcaoStatus receives a lambda that takes a text fragment and embeds it, along with
        // the transaction, quantity and adjustment, in the message.
        Janela.Status.Text = BaixaAcaoStatus(ConsolidadoView.TipoDividendo, rota.TickerEfetivo, rota, "ok",
            regien =>
                $"{rota.Transacao} entra na conta como dividendo e {regien}mento {rota.Quantidade} aumenta "
                + $"pelo valor informado (ajuste {rota.Ajuste} no ativo); JCP hoje é tratado como dividendo.");
        await FinalizarBaixaAcaoAsync(compromisso, true);
    }

    /// <summary>
    /// Undo goes through the same settlement endpoint with desfazer true, no value or date, and
    /// quantity 0.
    /// </summary>
    private async void DesfazerDividendo(BRABELIX.Contracts.AgendaCompromissoDto compromisso)
    {
        if (Janela.Servico is GfpServico servico
            && TickerDeOperacaoBox(ConsolidadoView.TipoDividendo, ConsolidadoView.NormalizarTicker(TickerAcaoBox.Text)) is { } tickerApi)
        {
            var resposta = await servico.ApiBaixarDividendoAcaoAsync(
                compromisso.TransacaoId, tickerApi, null, null, 0, ContaDaAgendaPreenchida(), desfazer: true);
            // On success the message shows the returned transactionId as the reversal.
            if (resposta.Erro is not null)
                Janela.Status.Text = $"O servidor não desfez o provento: {resposta.Erro.Mensagem}";
            else if (resposta.Data?[0] is { } achado)
                Janela.Status.Text =
                    $"{ConsolidadoView.TipoDividendo} desfeito e o estoque do ativo voltou (estorno {achado["transacaoId"]?.GetValue<string>()}).";
            await FinalizarBaixaAcaoAsync(compromisso, false);
            return;
        }
        // Local undo. The count is taken first for ForaDaJanela, as in the other handlers.
        var atual = AgendaViewModel.Itens.Count;
        var rota = AgendaViewModel.DesfazerDividendoBaixado(
            compromisso, ConsolidadoView.NormalizarTicker(TickerAcaoBox.Text));
        if (ForaDaJanela(AgendaViewModel, atual)) return;
        // The result may be null, so the ticker is read with ?. and the null case goes to
        // BaixaAcaoStatus with the "confirmada" tag.
        Janela.Status.Text = BaixaAcaoStatus(ConsolidadoView.TipoDividendo, rota?.TickerEfetivo, rota, "confirmada",
            regien => $"Dividendo desfeito: o estorno {rota!.Estorno} voltou o estoque {regien}mentado e o preço médio ao que era.");
        // Called with only the commitment, so FinalizarBaixaAcaoAsync uses its default for the
        // second argument.
        await FinalizarBaixaAcaoAsync(compromisso);
    }

    /// <summary>
    /// Same as undoing a dividend, but uses ConsolidadoView.TipoJcp for the ticker lookup and sends
    /// jcp true.
    /// </summary>
    private async void DesfazerJcp(BRABELIX.Contracts.AgendaCompromissoDto compromisso)
    {
        if (Janela.Servico is GfpServico servico
            && TickerDeOperacaoBox(ConsolidadoView.TipoJcp, ConsolidadoView.NormalizarTicker(TickerAcaoBox.Text)) is { } tickerApi)
        {
            var resposta = await servico.ApiBaixarDividendoAcaoAsync(
                compromisso.TransacaoId, tickerApi, null, null, 0, ContaDaAgendaPreenchida(), desfazer: true, jcp: true);
            if (resposta.Erro is not null)
                Janela.Status.Text = $"O servidor não desfez o JCP: {resposta.Erro.Mensagem}";
            else if (resposta.Data?[0] is { } achado)
                Janela.Status.Text =
                    $"{ConsolidadoView.TipoJcp} desfeito e o estoque do ativo voltou (estorno {achado["transacaoId"]?.GetValue<string>()}).";
            await FinalizarBaixaAcaoAsync(compromisso, false);
            return;
        }
        var atual = AgendaViewModel.Itens.Count;
        // Local JCP undo through DesfazerJcpBaixado. It mirrors the dividend undo, with the JCP
        // type and message.
        var rota = AgendaViewModel.DesfazerJcpBaixado(
            compromisso, ConsolidadoView.NormalizarTicker(TickerAcaoBox.Text));
        if (ForaDaJanela(AgendaViewModel, atual)) return;
        Janela.Status.Text = BaixaAcaoStatus(ConsolidadoView.TipoJcp, rota?.TickerEfetivo, rota, "confirmada",
            regien => $"JCP desfeito: o estorno {rota!.Estorno} voltou o estoque {regien}mentado e o preço médio ao que era.");
        await FinalizarBaixaAcaoAsync(compromisso);
    }
}
