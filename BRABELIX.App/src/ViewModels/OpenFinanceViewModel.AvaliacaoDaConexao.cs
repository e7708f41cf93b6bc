/*
 * Works out, for each Open Finance connection, a status sentence and one suggested gesture, and
 * then carries that gesture out. AvaliarConexao checks conditions in a fixed priority order and
 * passes the first match to MostrarEstado together with a gesture key. FazerProximoPassoAsync
 * switches on that key and then evaluates the connection again. The file also handles
 * disconnecting, guarded by the Desconectando flag, and loads accounts and credit-card invoices
 * into Contas and Faturas. ImportarAsync builds an import preview without writing anything.
 * TrazerTudoAsync(soEsta) sets _soEsta, which AvaliarConexao reads to tell whether this particular
 * connection is the one being read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Import.Ofx;
using BRABELIX.Import.Pipeline;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

public sealed partial class OpenFinanceViewModel : ViewModelBase
{
    /// <summary>Mostra o estado de uma conexão e o próximo passo sugerido para ela.</summary>
    public void AvaliarConexao(ConexaoOfVM item)
    {
        // _hojeIso must be an exact yyyy-MM-dd string, otherwise ParseExact throws; the parsed
        // value is midnight of that day.
        var hoje = DateTime.ParseExact(_hojeIso, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        string status = (item.Item.Status ?? "").ToUpperInvariant();
        // The connection counts as "being read" when an import is running and either no single
        // connection was targeted or _soEsta is this same instance, compared by reference.
        bool lendoEsta = Importando && (_soEsta is null || ReferenceEquals(_soEsta, item));
        // Counts found accounts plus lines with no destination; for example, 2 found accounts and
        // 1 unassigned line give 3.
        int semDestino = item.ContasEncontradas.Count + item.Linhas.Count(SemDestino);
        // Counts linked, non-ignored lines whose action is still "bring now";
        // FazerProximoPassoAsync's "trazer" case uses the same filter.
        int semLancamentos = item.Linhas.Count(l => l.Conta is not null && !l.Ignorada && l.Acao == AcaoTrazerAgora);
        DateTime? vence = item.VenceEm;

        // The checks run in priority order and the first match wins, so a suspension hides every
        // problem below it and a login error hides an expired consent.
        if (item.Suspensa)
        {
            item.MostrarEstado("Suspensa: a licença não inclui mais o Open Finance; o que já entrou fica.",
                "Contratar o Open Finance para religar", "licenca");
            return;
        }
        if (status is "LOGIN_ERROR" or "WAITING_USER_INPUT" or "INVALID_CREDENTIALS")
        {
            item.MostrarEstado("A instituição pede que você entre de novo na página dela: nada é lido até lá.",
                "Renovar a autorização", "renovar");
            return;
        }
        // The consent counts as expired only when its date is strictly before today; a consent
        // ending today falls through to the 30-day warning with "hoje".
        if (vence is { } venceu && venceu < hoje)
        {
            item.MostrarEstado($"O consentimento venceu em {venceu:dd/MM/yyyy}: a instituição parou de entregar os dados.",
                "Renovar a autorização", "renovar");
            return;
        }
        // Reading in progress ranks above UPDATING and the monthly limit, so a running import
        // always shows its progress.
        if (lendoEsta)
        {
            string? progresso = Progresso;
            // Any trailing ellipsis and spaces are trimmed from Progresso so the sentence ends
            // cleanly before the queue text or the final period.
            item.MostrarEstado("Lendo agora"
                + (!string.IsNullOrEmpty(progresso) ? ": " + progresso.TrimEnd('…', ' ') : "")
                + (TemFila ? ". " + VozDaFila : "."),
                "Nada a fazer: espere a leitura terminar.", "nada");
            return;
        }
        if (status == "UPDATING")
        {
            item.MostrarEstado("A instituição está preparando os dados novos.",
                "Nada a fazer: o BRABELIX lê quando ela terminar.", "nada");
            return;
        }
        if (item.LimiteDoMes)
        {
            var volta = AvisosDaInstituicao.VoltaDoLimite(hoje);
            string coletado = item.AtualizadaEm is { } emLimite ? " em " + DataLegivel(emLimite) : "";
            item.MostrarEstado(
                $"A instituição limita as consultas do mês; tudo o que ela deixou foi coletado{coletado}. As consultas voltam em {volta:dd/MM/yyyy}.",
                $"Nada a fazer até {volta:dd/MM/yyyy}: pedir antes gasta o limite sem trazer nada.", "nada");
            return;
        }
        // Example: with the consent 10 days away, TotalDays is 10, which is at most 30, so dias
        // becomes 10; the cast truncates any fractional day.
        if (vence is { } limite && (limite - hoje).TotalDays <= 30d)
        {
            int dias = (int)(limite - hoje).TotalDays;
            item.MostrarEstado(
                $"{(semDestino > 0 ? Plural.De(semDestino, "conta ainda sem destino", "contas ainda sem destino") + "; o" : "Em dia; o")} consentimento vence em {limite:dd/MM/yyyy} ({(dias == 0 ? "hoje" : Plural.De(dias, "dia", "dias"))}).",
                "Renovar a autorização", "renovar");
            return;
        }
        if (status is "OUTDATED" or "ERROR")
        {
            // Offering a new request depends on PedidosRecentes having fewer than four entries:
            // with 3 it suggests "atualizar", with 4 it suggests "nada".
            bool podePedir = PedidosRecentes(item.ItemId).Count < 4;
            string valeA = item.AtualizadaEm is { } emFalha ? " (a de " + DataLegivel(emFalha) + " é a que vale)" : "";
            item.MostrarEstado("A última atualização da instituição não terminou" + valeA + ": nada novo foi lido.",
                podePedir
                    ? "Pedir à instituição agora"
                    : "Nada a fazer: os pedidos de hoje acabaram; o BRABELIX lê sozinho ao abrir a base.",
                podePedir ? "atualizar" : "nada");
            return;
        }

        int investimentos = item.InvestimentosEncontrados.Count;
        // Accounts without a destination are handled here only when there are no investments;
        // otherwise the next branch names both counts in a single sentence.
        if (semDestino > 0 && investimentos == 0)
        {
            item.MostrarEstado(Plural.De(semDestino,
                    "conta desta instituição ainda sem destino no BRABELIX.",
                    "contas desta instituição ainda sem destino no BRABELIX."),
                "Confirmar as contas encontradas, logo abaixo", "confirmar");
            return;
        }
        if (investimentos > 0)
        {
            string oQue = semDestino > 0
                ? Plural.De(semDestino, "conta", "contas") + " e " + Plural.De(investimentos, "investimento", "investimentos")
                : Plural.De(investimentos, "investimento", "investimentos");
            item.MostrarEstado(oQue + " desta instituição ainda sem destino no BRABELIX.",
                "Confirmar a tabela, logo abaixo", "confirmar");
            return;
        }
        if (semLancamentos > 0)
        {
            item.MostrarEstado(Plural.De(semLancamentos,
                    "conta ligada ainda sem lançamentos.", "contas ligadas ainda sem lançamentos."),
                "Trazer os lançamentos agora", "trazer");
            return;
        }
        // A partial update is flagged either directly by the item or by any institution notice
        // that AvisosDaInstituicao.EhIncompleto recognizes; a null notice list counts as none.
        if (item.AtualizadaEmParte || (item.Item.Avisos?.Any(AvisosDaInstituicao.EhIncompleto) ?? false))
        {
            string emParte = item.AtualizadaEm is { } parcial ? " em " + DataLegivel(parcial) : "";
            item.MostrarEstado(
                $"Atualizada em parte{emParte}: a instituição não entregou tudo nesta leitura{(item.TemAvisoDaInstituicao ? " (o aviso dela está logo abaixo)" : "")}.",
                "Nada a fazer: a coleta se completa nas próximas atualizações, sozinha.", "nada");
            return;
        }
        string atualizada = item.AtualizadaEm is { } ultima ? ": atualizada em " + DataLegivel(ultima) : "";
        item.MostrarEstado("Em dia" + atualizada + ".", "Nada a fazer.", "nada");
    }

    /// <summary>
    /// The command is created on first access and cached in the field, so every binding shares one
    /// instance.
    /// </summary>
    public RelayCommand<ConexaoOfVM> FazerProximoPassoCommand =>
        _cmdFazerProximoPasso ??= new RelayCommand<ConexaoOfVM>(async item => await FazerProximoPassoAsync(item));

    /// <summary>Executa o gesto sugerido para a conexão e a reavalia em seguida.</summary>
    public async Task FazerProximoPassoAsync(ConexaoOfVM? item)
    {
        if (item is null) return;
        // The keys match those set by AvaliarConexao; "nada" matches no case and goes straight to
        // the re-evaluation.
        switch (item.GestoDoProximoPasso)
        {
            case "renovar":
                await ReautorizarCommand.ExecuteAsync(item.ItemId);
                break;
            case "atualizar":
                await PedirAgoraAsync(item.ItemId);
                break;
            case "confirmar":
                // "confirmar" does nothing unless the connection has a table to confirm.
                if (item.TemTabela) await ConfirmarContasAsync(item);
                break;
            case "trazer":
                // The filter is copied into a list before the loop, so changes that
                // ExecutarAcaoAsync makes to Linhas do not disturb the iteration; the actions run
                // one after another.
                foreach (var linha in item.Linhas
                             .Where(l => l.Conta is not null && !l.Ignorada && l.Acao == AcaoTrazerAgora)
                             .ToList())
                    await ExecutarAcaoAsync(linha);
                break;
            case "licenca":
                IrParaLicenca?.Invoke();
                break;
        }
        // Re-evaluating afterwards replaces the state message with one that reflects what the
        // gesture changed.
        AvaliarConexao(item);
    }

    public RelayCommand<string> DesconectarCommand =>
        _cmdDesconectarCommand ??= new RelayCommand<string>(async itemId => await DesconectarAsync(itemId));

    public bool Desconectando
    {
        get => _desconectando;
        private set
        {
            // GestosDaConexaoLiberados is derived from this flag, so its change notice is raised
            // only when the value actually changed.
            if (SetProperty(ref _desconectando, value))
                OnPropertyChanged(nameof(GestosDaConexaoLiberados));
        }
    }

    public bool GestosDaConexaoLiberados => !Desconectando;

    public async Task DesconectarAsync(string? itemId)
    {
        // Returns quietly without a client or an id, and also while another disconnect is running,
        // so two cannot overlap.
        if (_cliente is null || string.IsNullOrWhiteSpace(itemId) || Desconectando) return;
        // The connector name is looked up only to label the message; an unknown id leaves the
        // label out.
        string? conector = Itens.FirstOrDefault(i => i.ItemId == itemId)?.Conector;
        Desconectando = true;
        Resultado = "Desconectando" + (string.IsNullOrWhiteSpace(conector) ? "" : $" «{conector}»")
            + " na instituição… isso leva alguns segundos.";
        try
        {
            var resposta = await _cliente.DesconectarAsync(Jwt, InstallId, itemId);
            // On failure the panel is not reloaded; the message prefers Mensagem, then Razao, then
            // a fixed fallback.
            if (!resposta.Ok)
            {
                Resultado = "Não deu para desconectar: " + (resposta.Mensagem ?? resposta.Razao ?? "sem razão");
                return;
            }
            Resultado = "Conexão desfeita na instituição; relendo o painel…";
            // The panel is reloaded and re-evaluated before the final message, so the removed
            // connection is already gone when the success text appears.
            await CarregarAsync();
            ReavaliarPainel();
            Resultado = "Conexão desfeita: a instituição foi revogada e nada mais é puxado. "
                + "Os lançamentos já importados continuam no seu arquivo.";
        }
        finally
        {
            // Clearing the flag in finally re-enables the connection gestures even when the call
            // throws.
            Desconectando = false;
        }
    }

    private async Task CarregarContasAsync(ConexaoOfVM item)
    {
        if (_cliente is null) return;
        var rj = await LerNaPassadaAsync("contas", item.ItemId,
            () => _cliente.ContasAsync(Jwt, InstallId, item.ItemId));
        // Contas is emptied before the result is checked, so a failed load leaves an empty list
        // rather than the previous connection's accounts.
        Contas.Clear();
        // A suspended connection gets its own message; any other failure shows the server's
        // message or reason.
        if (!rj.Ok && rj.Razao == "conexao-suspensa")
            Resultado = "Esta conexão está suspensa: contrate um produto com Open Finance para religar.";
        else if (!rj.Ok)
            Resultado = $"Não deu para listar as contas: {rj.Mensagem ?? rj.Razao}";
        else
        {
            foreach (var conta in Resultados(rj.Json))
                Contas.Add(ContaDe(conta));
            if (Contas.Count == 1) ContaSelecionada = Contas[0]; // auto-selecionar se só há uma conta
            // An empty answer shows the institution's notice when there is one, and otherwise
            // general guidance.
            if (Contas.Count == 0)
                Resultado = $"«{item.Conector}» ainda não devolveu contas. " + (item.TemAvisoDaInstituicao
                    ? $"{item.AvisoDaInstituicao}."
                    : "Se acabou de conectar, espere alguns minutos e clique em «Atualizar tudo». "
                      + "Se é conta de EMPRESA com mais de um representante, ela não é suportada pelo "
                      + "BRABELIX (premissa do produto): desconecte e conecte uma conta com um representante só.");
        }
    }

    private async Task CarregarFaturasAsync(ConexaoOfVM item, ContaOfVM conta)
    {
        if (_cliente is null) return;
        var rj = await _cliente.FaturasAsync(Jwt, InstallId, item.ItemId, conta.Id);
        Faturas.Clear();
        // A failed request leaves Faturas empty and sets no message.
        if (!rj.Ok) return;
        var pt = CultureInfo.GetCultureInfo("pt-BR");
        var ignoradas = 0;
        foreach (var f in Resultados(rj.Json))
        {
            // Invoices with a future due date and no amount are only counted, so they can be
            // summarized in one line at the end.
            if (FaturaFuturaSemValor(f, _hojeIso)) { ignoradas++; continue; }
            var due = Str(f, "dueDate");
            // A missing or non-numeric totalAmount is shown as zero.
            var total = f.TryGetProperty("totalAmount", out var tot) && tot.ValueKind == JsonValueKind.Number
                ? tot.GetDecimal() : 0m;
            // Exibir a data como o analista vê o extrato — «dd/MM/aaaa» (nunca o ISO cru da rota);
            // se a instituição mandar um formato que não saber ler, ao menos não explode o relógio.
            string? dueLegivel = due is { Length: >= FolgaDoTrazerTudoDias } s
                && DateTime.TryParseExact(s[..FolgaDoTrazerTudoDias], "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                ? d.ToString("dd/MM/yyyy", pt) : due;
            // When the date prefix cannot be parsed, the raw dueDate text is shown instead; the
            // total uses pt-BR grouping with two decimals.
            Faturas.Add($"Fatura com vencimento {dueLegivel} · total {total.ToString("N2", pt)}");
        }
        if (ignoradas > 0)
            Faturas.Add(Plural.De(ignoradas,
                "fatura futura ainda sem valor ficou de fora",
                "faturas futuras ainda sem valor ficaram de fora"));
    }

    /// <summary>
    /// Both dates are in yyyy-MM-dd form, so an ordinal string comparison orders them by date; a
    /// due date equal to today is not treated as future, and a missing dueDate returns false.
    /// </summary>
    public static bool FaturaFuturaSemValor(JsonElement f, string hojeIso) =>
        (f.TryGetProperty("totalAmount", out var tot) && tot.ValueKind == JsonValueKind.Number
            ? tot.GetDecimal() : 0m) == 0m &&
        Str(f, "dueDate") is { Length: >= FolgaDoTrazerTudoDias } due &&
        string.CompareOrdinal(due[..FolgaDoTrazerTudoDias], hojeIso) > 0;

    /// <summary>Investimento resgatado totalmente: status=TOTAL_WITHDRAWAL e saldo zero (sem saldo,
    /// vale o valor).</summary>
    public static bool InvestimentoResgatado(JsonElement i)
    {
        if (!string.Equals(Str(i, "status"), "TOTAL_WITHDRAWAL", StringComparison.OrdinalIgnoreCase))
            return false;
        // balance is used when present, then amount, then zero; for example, a missing balance
        // with amount 0 counts as withdrawn, but a balance of 5 does not.
        return (Num(i, "balance") ?? Num(i, "amount") ?? 0m) == 0m;
    }

    public AsyncRelayCommand ImportarCommand => _cmdImportarCommand ??= new AsyncRelayCommand(ImportarAsync);

    /// <summary>Lê as movimentações da conta selecionada e monta a prévia da importação; nada é gravado aqui.</summary>
    public async Task ImportarAsync()
    {
        if (_cliente is null)
        {
            Resultado = "Sem cliente do servidor nesta sessão.";
            return;
        }
        if (ItemSelecionado is null || ContaSelecionada is null)
        {
            Resultado = "Escolha a conexão e a conta antes de importar.";
            return;
        }
        // A second call while an import is running is ignored without a message.
        if (Importando) return;

        Importando = true;
        Progresso = "";
        Resultado = "";
        _cts = new CancellationTokenSource();
        // The selected connection and account are captured before any await, so a change of
        // selection during the read does not mix two accounts.
        var item = ItemSelecionado;
        var conta = ContaSelecionada;
        LendoA(item.Conector, conta.Nome, 0, 0);
        try
        {
            AvisoDoFim = "";
            DateTime inicioDaPrevia = InicioDaPrevia(item, conta);
            OfxDocument documento = await MontarDocumentoAsync(item, conta, null, _cts.Token, inicioDaPrevia);
            Previa previa = new ImportService(_conn)
                .Analisar(documento, $"Open Finance · {item.Conector} · {conta.Rotulo}", HashDe(documento));
            // The institution dictionaries are copied into new instances, so later changes to the
            // originals do not alter this preview.
            Importacao.SugestoesExternas = new Dictionary<string, string>(_categoriaDaInstituicao);
            Importacao.DocumentosExternos = new Dictionary<string, string>(_documentoDaContraparte);
            Importacao.EstabelecimentosExternos = new Dictionary<string, string>(_cnpjDoEstabelecimento);

            var contaAberta = LinhaEmDetalhe?.Conta;
            // If the detail panel is showing a different account when the read ends, the preview
            // is thrown away instead of being attached to the wrong line.
            if (contaAberta is not null && contaAberta.Id != conta.Id)
            {
                Resultado = $"A leitura de «{conta.Rotulo}» terminou com outra linha aberta — a prévia foi descartada; "
                    + "clique «Ligar a uma conta» de novo nessa linha.";
                return;
            }

            Importacao.AnalisarPrevia(previa);
            // The preview is tagged with the connection/account key and the document's parse
            // errors for later use.
            _marcaDaPrevia = (ChaveDe(item, conta), documento.Erros.ToList());
            MarcarPendentes();
            NotificarPrevia();
            Progresso = $"lido desde {inicioDaPrevia:dd/MM/yyyy}: {Plural.De(previa.Importaveis, "importável", "importáveis")} · {previa.Duplicatas} já no arquivo."
                + TextoDasPendentes();
            Resultado = previa.Itens.Count == 0
                ? "A instituição não devolveu movimentações nesse período (o histórico varia por instituição)."
                : "Confira a prévia abaixo e clique em «Importar para a conta». Nada foi gravado ainda.";
        }
        catch (OperationCanceledException)
        {
            // Cancelling through _cts lands here, and the message keeps saying that nothing was
            // written.
            Progresso = "Importação cancelada — nada foi gravado.";
        }
        catch (Exception erro)
        {
            Progresso = "";
            Resultado = "Não deu para ler as movimentações: " + MensagemDeErroDaBase.Para(erro, "gravação");
        }
        finally
        {
            // The finally block resets the reading label, the Importando flag and the token source
            // whether the import succeeded, failed or was cancelled.
            LendoA(null, null, 0, 0);
            Importando = false;
            _cts = null;
        }
    }

    public bool TrazerTudoFalhou { get; private set; }

    public async Task TrazerTudoAsync(ConexaoOfVM soEsta)
    {
        // _soEsta limits the "reading now" state in AvaliarConexao to this one connection and is
        // cleared in finally, even if the read throws.
        _soEsta = soEsta;
        try { await TrazerTudoAsync(); }
        finally { _soEsta = null; }
    }
}
