/*
 * Connects the Open Finance screen to the local base for loans, investments and pending card
 * charges. Loans become local financings only after the write check, a paying current account, a
 * person (when any are registered) and a typed rate (when the contract needs one) are all in
 * place. Loading the portfolio fills the investment and loan lists, and selecting an investment
 * starts a paged read of its movements, guarded by a generation counter. The static helpers turn
 * single transaction JSON elements into scheduled items or document numbers. The pending-charge
 * methods use the of_pendente and of_marca_dagua tables to track card authorizations across
 * imports and to offer the vanished ones for deletion.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using Microsoft.Data.Sqlite;
using BRABELIX.Import.Ofx;
using BRABELIX.Motores.Monitoramento;

namespace BRABELIX.App.ViewModels;

public sealed partial class OpenFinanceViewModel : ViewModelBase
{
    /// <summary>Cria o espelho local de um financiamento: a pagadora é a conta corrente desta conexão e a taxa
    /// digitada vai junto quando o contrato a pede.</summary>
    public void CriarFinanciamento(EmprestimoOfVM emp)
    {
        if (emp is null) return;
        // If the write check throws, its message goes to AvisoDaCarteira and nothing else runs.
        try { ExigirEscrita(); }
        catch (System.Exception ex) { AvisoDaCarteira = BRABELIX.App.Services.MensagemDeErroDaBase.Para(ex, "gravação"); return; }
        try
        {
            // Without a paying account the financing is not created, since its installments would
            // have no source account.
            if (ContaPagadoraDaConexao() is not { } contaCheque)
            {
                AvisoDaCarteira = "Ligue uma conta corrente DESTA conexão a uma conta do BRABELIX antes de criar o financiamento — é dela que as parcelas saem (com uma única conta corrente na casa, ela serve).";
                return;
            }
            // A missing person only blocks creation when the house has people registered; with
            // none, the financing is created with a null person.
            if (PessoaDaConexao(_conexaoDoGesto ?? ItemSelecionado) is null && HaPessoas())
            { AvisoDaCarteira = VozSemPessoa; return; }
            decimal? taxa = null;
            // The rate is read only when the contract asks for one; otherwise a null rate is
            // passed on, and an unreadable rate stops creation before anything is written.
            if (emp.PedeTaxa)
            {
                var lida = BRABELIX.Data.Domain.DinheiroDigitado.LerTaxa(emp.TaxaDigitada);
                if (!lida.EhOk)
                { AvisoDaCarteira = "Taxa não informada: digite a taxa mensal do contrato (% ao mês, por exemplo 1,85) ao lado de «Criar financiamento». Nada foi criado."; return; }
                taxa = lida.Valor;
            }
            // The person is looked up again here and, like the check above, prefers the connection
            // of the current gesture over the selected item.
            AvisoDaCarteira = Carteira.CriarFinanciamento(emp.Json, contaCheque, PessoaDaConexao(_conexaoDoGesto ?? ItemSelecionado), ConectorDoGesto, taxa);
            // Conferir runs on the same row, as LerCarteiraAsync does for each row it loads.
            Conferir(emp);
        }
        catch (System.Exception ex) when (ex is not System.OutOfMemoryException)
        { AvisoDaCarteira = "Não deu para criar: " + BRABELIX.App.Services.MensagemDeErroDaBase.Para(ex, "gravação"); }
    }

    /// <summary>Aceita o saldo devedor que a instituição informa para o empréstimo.</summary>
    public void AceitarSaldoInformado(EmprestimoOfVM emp)
    {
        if (emp is null) return;
        try { ExigirEscrita(); }
        catch (System.Exception ex) { AvisoDaCarteira = BRABELIX.App.Services.MensagemDeErroDaBase.Para(ex, "gravação"); return; }
        try
        {
            // Carteira's return value is shown to the user as the result message.
            AvisoDaCarteira = Carteira.AceitarSaldoInformado(emp.Json);
            Conferir(emp);
        }
        catch (System.Exception ex) when (ex is not System.OutOfMemoryException)
        { AvisoDaCarteira = "Não deu para aceitar o saldo: " + BRABELIX.App.Services.MensagemDeErroDaBase.Para(ex, "gravação"); }
    }

    /// <summary>Acha a conta CORRENTE desta conexão para servir de pagadora: a que o aparelho lembrou ao ler o painel.
    /// Sem lembrança: com uma única conta corrente ativa na casa, ela é a que serve.</summary>
    private long? ContaPagadoraDaConexao()
    {
        // First stage: for the connection of the current gesture, takes non-card accounts from its
        // panel rows and returns the first remembered link that still points to an active account.
        var conexao = _conexaoDoGesto;
        if (conexao is not null)
            foreach (var conta in conexao.Secoes.SelectMany(s => s.Linhas)
                         .Where(l => l.Conta is { EhCartao: false }).Select(l => l.Conta!))
            {
                var lembrada = Importacao.ContaLembradaDe(ChaveDe(conexao, conta));
                if (lembrada is long id && _conn.ExecuteScalar<long>(
                        "SELECT count(*) FROM conta WHERE id=@ligada AND ativa=1", new { ligada = id }) > 0)
                    return id;
            }
        // Second stage, only when there is no gesture connection: checks the selected item's
        // accounts the same way.
        if (_conexaoDoGesto is null && ItemSelecionado is { } item)
            foreach (var conta in Contas)
            {
                if (Importacao.ContaLembradaDe(ChaveDe(item, conta)) is not long lembrada) continue;
                if (_conn.ExecuteScalar<long>(
                        "SELECT count(*) FROM conta WHERE id=@lembrada AND ativa=1", new { lembrada }) > 0)
                    return lembrada;
            }
        // Last stage: with no remembered link, an account is used only if exactly one active,
        // unarchived current account exists. With zero or two such accounts the result is null, so
        // the caller asks the user to link one.
        var contasCorrentes = System.Linq.Enumerable.ToList(_conn.Query<long>(
            "SELECT id FROM conta WHERE ativa=1 AND arquivada_em IS NULL AND tipo='corrente' ORDER BY id"));
        return contasCorrentes.Count == 1 ? contasCorrentes[0] : (long?)null;
    }

    /// <summary>O investimento escolhido na carteira; trocar de investimento dispara a leitura das movimentações dele.</summary>
    public InvestimentoOfVM? InvestimentoSelecionado
    {
        get => _investimentoSelecionado;
        set
        {
            // SetProperty is true only when the value changed, so choosing the same investment
            // again or clearing the selection starts no read; the task is kept in UltimaCarga.
            if (SetProperty(ref _investimentoSelecionado, value) && value is not null)
                UltimaCarga = LerMovimentosAsync(value);
        }
    }

    /// <summary>Lê, do servidor, o que está na conexão selecionada na lista: investimentos (id, nome, tipo,
    /// valor) e empréstimos (contrato, principal).</summary>
    public async Task LerCarteiraAsync()
    {
        if (_cliente is null) { AvisoDaCarteira = "Sem conexão com o servidor nesta sessão."; return; }
        if (ItemSelecionado is null) { AvisoDaCarteira = "Escolha a conexão na lista acima."; return; }
        // LendoCarteira stops a second read while one is running and is reset in finally, even on
        // error.
        if (LendoCarteira) return;
        LendoCarteira = true;
        try
        {
            // The lists are emptied before the requests, so if a request fails no rows from the
            // previous connection stay on screen.
            Investimentos.Clear(); Emprestimos.Clear(); Movimentos.Clear(); TituloDosMovimentos = "";
            // The selected item is captured once so both requests and the message refer to the
            // same connection.
            var item = ItemSelecionado;
            var inv = await _cliente.InvestimentosAsync(Jwt, InstallId, item.ItemId);
            var emp = await _cliente.EmprestimosAsync(Jwt, InstallId, item.ItemId);
            // Each list is filled only from a successful response; a failure in one still lets the
            // other load and is reported in the message.
            if (inv.Ok)
                foreach (var i in Resultados(inv.Json))
                {
                    // Name falls back from name to code to «investimento», and value from balance
                    // to amount. Clone keeps the element valid after the response document is
                    // gone.
                    var linha = new InvestimentoOfVM(Str(i, "id") ?? "", Str(i, "name") ?? Str(i, "code") ?? "investimento",
                        Str(i, "type") ?? "", Str(i, "subtype"), Num(i, "balance") ?? Num(i, "amount"), Num(i, "quantity"), Str(i, "date"), Str(i, "dueDate"), i.Clone());
                    Conferir(linha);
                    Investimentos.Add(linha);
                }
            if (emp.Ok)
                foreach (var e in Resultados(emp.Json))
                {
                    var linha = new EmprestimoOfVM(Str(e, "id") ?? "", RotuloDoEmprestimo(e), e.Clone());
                    Conferir(linha);
                    Emprestimos.Add(linha);
                }
            // Both counts are always shown; the reason for each failed request is appended, then
            // the fixed caveat.
            AvisoDaCarteira = $"«{item.Conector}»: {BRABELIX.App.Services.Plural.De(Investimentos.Count, "investimento", "investimentos")} e {BRABELIX.App.Services.Plural.De(Emprestimos.Count, "empréstimo ou financiamento", "empréstimos ou financiamentos")}. "
                + (inv.Ok ? "" : $"Investimentos: {inv.Mensagem ?? inv.Razao}. ")
                + (emp.Ok ? "" : $"Empréstimos: {emp.Mensagem ?? emp.Razao}. ")
                + RessalvaDaCarteira;
        }
        catch (System.Exception ex) when (ex is not System.OutOfMemoryException)
        { AvisoDaCarteira = "Não deu para ler: " + BRABELIX.App.Services.MensagemDeErroDaBase.Para(ex, "gravação"); }
        finally { LendoCarteira = false; }
    }

    /// <summary>Quantas páginas a resposta paginada declara (<c>totalPages</c>).
    /// Com totalPages ausente ou ilegível, 1.</summary>
    public static int TotalDePaginas(string json)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            // Any deviation gives 1: a root that is not an object, a missing property, a string
            // such as "3", zero or a negative number. For example {"totalPages":3} gives 3.
            return doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                && doc.RootElement.TryGetProperty("totalPages", out var p)
                && p.ValueKind == System.Text.Json.JsonValueKind.Number
                && p.TryGetInt32(out var n) && n > 0 ? n : 1;
        }
        catch (System.Text.Json.JsonException) { return 1; }
    }

    /// <summary>
    /// Generation counter for movement reads: each read takes a new number, and a read whose number
    /// is no longer current drops its results.
    /// </summary>
    private int _geracaoDosMovimentos;

    /// <summary>Lê do servidor os movimentos (transactions) de um investimento, página a página, e lista as linhas
    /// que a carteira pré-calculou.</summary>
    private async Task LerMovimentosAsync(InvestimentoOfVM investimento)
    {
        // Incremented before the null check, so even a call that returns at once invalidates any
        // earlier read still in flight.
        var geracao = ++_geracaoDosMovimentos;
        if (_cliente is null || ItemSelecionado is null) return;
        Movimentos.Clear();
        OnPropertyChanged(nameof(TemMovimentos));
        var br = CultureInfo.GetCultureInfo("pt-BR");
        var res = await _cliente.MovimentosDoInvestimentoAsync(Jwt, InstallId, ItemSelecionado.ItemId, investimento.Id, 1);
        // Checked after every await: if the user picked another investment meanwhile, this read
        // stops without touching the lists.
        if (geracao != _geracaoDosMovimentos) return;
        if (!res.Ok)
        {
            TituloDosMovimentos = $"Movimentações de «{investimento.Nome}»: não deu para ler ({res.Mensagem ?? res.Razao}).";
            return;
        }
        // Page 1 is already read, so the loop below starts at page 2.
        var todos = Resultados(res.Json).ToList();
        var paginas = TotalDePaginas(res.Json);
        bool paginaFalhou = false;
        // Reads at most 50 pages, whatever totalPages says.
        for (int pg = 2; pg <= System.Math.Min(paginas, 50); pg++)
        {
            var outra = await _cliente.MovimentosDoInvestimentoAsync(Jwt, InstallId, ItemSelecionado.ItemId, investimento.Id, pg);
            if (geracao != _geracaoDosMovimentos) return;
            // A failed page stops paging; the pages already read are still shown and the title
            // asks for a new read.
            if (!outra.Ok) { paginaFalhou = true; break; }
            todos.AddRange(Resultados(outra.Json));
        }
        IReadOnlyList<CarteiraDoOpenFinance.LinhaDaPrevia> linhas;
        // Carteira computes the preview rows from all pages; an error here shows in the title and
        // leaves the list empty.
        try { linhas = Carteira.PreviaDosMovimentos(investimento.Json, todos); }
        catch (System.Exception ex) when (ex is not System.OutOfMemoryException)
        { TituloDosMovimentos = $"Movimentações de «{investimento.Nome}»: não deu para conferir ({BRABELIX.App.Services.MensagemDeErroDaBase.Para(ex, "gravação")})."; return; }
        foreach (var l in linhas)
        {
            // Known types get Portuguese labels, an empty type becomes «movimento» and any other
            // type is shown lowercased.
            var tipo = l.Tipo switch { "BUY" => "compra/aplicação", "SELL" => "venda/resgate", "TAX" => "imposto", "TRANSFER" => "transferência", "" => "movimento", var t => t.ToLowerInvariant() };
            // The date is shown only when it has at least 10 characters, quantity only when
            // non-zero (up to 8 decimals, so 1.5 shows as 1,5), and Total, or Valor when Total is
            // null, in pt-BR N2, so 1234.5 shows as 1.234,50.
            var rotulo = $"{(l.Data.Length >= 10 ? Br(l.Data) : "—")} · {tipo}" + (l.Quantidade is { } qtd && qtd != 0 ? $" · {qtd.ToString("0.########", br)}" : "")
                         + ((l.Total ?? l.Valor) is { } tot ? $" · {tot.ToString("N2", br)}" : "");
            Movimentos.Add(new MovimentoOfVM(l, rotulo));
        }
        // Raised again after filling, since TemMovimentos was last raised while the list was
        // empty.
        OnPropertyChanged(nameof(TemMovimentos));
        // The import hint is added only when at least one row has Entra set, with their count.
        TituloDosMovimentos = $"Movimentações de «{investimento.Nome}»: {Movimentos.Count}"
                              + (paginaFalhou ? " (uma página não veio: leia de novo)" : "")
                              + (Movimentos.Any(m => m.Entra) ? $" · {Movimentos.Count(m => m.Entra)} pode(m) entrar — marque e clique em «Importar movimentações marcadas»."
                                                             : ".");
    }

    /// <summary>Rótulo legível de um empréstimo: o nome do produto (ou o contrato, ou o tipo), o tipo quando
    /// difere do nome, o saldo devedor e o valor contratado.</summary>
    private static string RotuloDoEmprestimo(JsonElement e)
    {
        var br = CultureInfo.GetCultureInfo("pt-BR");
        // Name falls back from productName to contractNumber to type to «empréstimo».
        var nome = Str(e, "productName") ?? Str(e, "contractNumber") ?? Str(e, "type") ?? "empréstimo";
        var tipo = Str(e, "type");
        // The type is appended only when it differs from the name, lowercased with underscores
        // turned into spaces; when the name itself came from the type it is not repeated.
        var tipoTexto = tipo is not null && tipo != nome ? " · " + tipo.ToLowerInvariant().Replace('_', ' ') : "";
        var saldo = BRABELIX.App.Services.CarteiraDoOpenFinance.SaldoDevedorDe(e);
        var contratado = Num(e, "contractAmount");
        // Each amount is included only when present, so the label can be just the name.
        var campos = (saldo is { } s ? "saldo devedor " + s.ToString("N2", br) : null,
                      contratado is { } c ? "contratado " + c.ToString("N2", br) : null);
        return nome + tipoTexto + (campos.Item1 is null ? "" : " · " + campos.Item1) + (campos.Item2 is null ? "" : " · " + campos.Item2);
    }

    /// <summary>
    /// Only JSON numbers count; a numeric value sent as a string gives null.
    /// </summary>
    private static decimal? Num(JsonElement e, string nome) =>
        e.TryGetProperty(nome, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetDecimal() : (decimal?)null;

    /// <summary>Uma transação PENDENTE com data depois de hoje vira um agendado da instituição (id «of:…»,
    /// valor com sinal pelo tipo). Qualquer outra, nada.</summary>
    public static AgendadoDaInstituicao? AgendadoDe(JsonElement t, string hojeIso)
    {
        // Only PENDING transactions (any case) with a non-empty id pass.
        if (!string.Equals(Str(t, "status"), "PENDING", System.StringComparison.OrdinalIgnoreCase)
            || Str(t, "id") is not { Length: > 0 } id)
            return null;
        // A missing or non-numeric amount discards the transaction.
        if (!t.TryGetProperty("amount", out var valor) || valor.ValueKind != JsonValueKind.Number) return null;
        // The date is taken as a Brasília day before comparing.
        var dia = DiaEmBrasilia(Str(t, "date") ?? "");
        // Ordinal comparison of the first 10 characters, so hojeIso must be yyyy-MM-dd as well; a
        // day equal to today or earlier is not a scheduled item.
        if (dia.Length < 10 || string.CompareOrdinal(dia.Substring(0, 10), hojeIso) <= 0) return null;
        var tipo = (Str(t, "type") ?? "").ToUpperInvariant();
        var bruto = valor.GetDecimal();
        // DEBIT forces a negative value and CREDIT a positive one, so 150 DEBIT gives -150 and
        // -150 CREDIT gives 150; any other type keeps the sign sent.
        var assinado = tipo == "DEBIT" ? -System.Math.Abs(bruto) : tipo == "CREDIT" ? System.Math.Abs(bruto) : bruto;
        var descricao = (DescricaoDe(t) ?? "").Trim();
        // The «of:» prefix is added to the id; a blank description falls back to a fixed text.
        return new AgendadoDaInstituicao("of:" + id, dia.Substring(0, 10), assinado,
            descricao.Length > 0 ? descricao : "agendado na instituição");
    }

    /// <summary>O CNPJ do estabelecimento (14 dígitos), quando a transação traz um.</summary>
    public static string? CnpjDoEstabelecimento(JsonElement t)
    {
        if (t.TryGetProperty("merchant", out var estabelecimento) && estabelecimento.ValueKind == JsonValueKind.Object
            && Str(estabelecimento, "cnpj") is { } cnpj)
        {
            // Punctuation is removed, so a formatted CNPJ is reduced to its 14 digits; any other
            // length gives null.
            var digitos = new string(cnpj.Where(char.IsDigit).ToArray());
            if (digitos.Length == 14) return digitos;
        }
        return null;
    }

    /// <summary>O CPF ou CNPJ da outra ponta do pagamento: o recebedor numa saída, o pagador numa entrada.</summary>
    public static string? DocumentoDaContraparte(JsonElement t)
    {
        if (!t.TryGetProperty("paymentData", out var pagamento) || pagamento.ValueKind != JsonValueKind.Object) return null;
        // DEBIT means an outgoing payment, so the receiver is the counterparty; any other type,
        // including a missing one, reads the payer.
        var saida = string.Equals(Str(t, "type"), "DEBIT", System.StringComparison.OrdinalIgnoreCase);
        if (!pagamento.TryGetProperty(saida ? "receiver" : "payer", out var parte) || parte.ValueKind != JsonValueKind.Object) return null;
        // documentNumber must be an object whose value holds the number.
        if (!parte.TryGetProperty("documentNumber", out var documento) || documento.ValueKind != JsonValueKind.Object) return null;
        var digitos = new string((Str(documento, "value") ?? "").Where(char.IsDigit).ToArray());
        // 11 digits (CPF) or 14 (CNPJ) are accepted; any other length gives null.
        return digitos.Length is 11 or 14 ? digitos : null;
    }

    private void MarcarPendentes()
    {
        // Flags import items whose external id is in the current set of pending card ids.
        foreach (var item in Importacao.Itens)
            if (item.Item.IdExterno is { } id && _pendentesDoCartao.Contains(id))
                item.Nota = "pendente — fatura em formação";
    }

    public bool PodeExcluirPendentesSumidas => _pendentesSumidas.Count > 0;

    /// <summary>
    /// Singular label for exactly one candidate, otherwise the count.
    /// </summary>
    public string RotuloExcluirSumidas =>
        _pendentesSumidas.Count == 1 ? "Excluir a cancelada" : $"Excluir as {_pendentesSumidas.Count} canceladas";

    private void RegistrarPendentes(long contaDestino)
    {
        // For each pending id, copies the matching entry of the destination account into
        // of_pendente; this must run after the entries are written, or nothing matches. Rows that
        // hit a constraint of of_pendente are skipped instead of failing.
        foreach (var fit in _pendentesDoCartao)
            _conn.Execute(
                "INSERT OR IGNORE INTO of_pendente(lancamento_id, conta_id, id_externo, data) SELECT id, conta_id, id_externo, data FROM lancamento WHERE conta_id=@contaDestino AND id_externo=@fit",
                new { contaDestino, fit });
    }

    /// <summary>Grava até que dia o extrato desta chave já entrou. Com erros (que começam pelo mês, «MM/yyyy»),
    /// a marca recua para a véspera do mês mais antigo com erro; sem mês legível, nada é gravado.</summary>
    private void GravarMarca(string chave, long destino, IReadOnlyList<string> erros)
    {
        // With no errors the mark is today.
        var ate = _hojeIso;
        if (erros.Count > 0)
        {
            // Only errors whose first 7 characters parse as MM/yyyy count; the others are ignored.
            var meses = erros
                .Select(e => e.Length >= 7 && System.DateTime.TryParseExact(e.Substring(0, 7), "MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                    ? d : (System.DateTime?)null)
                .Where(m => m.HasValue)
                .Select(m => m!.Value)
                .ToList();
            // If no error has a readable month the mark is left as it was.
            if (meses.Count == 0) return;
            // The mark goes back to the day before the first of the oldest month with an error;
            // errors in months 03 and 05 of one year give the last day of February.
            ate = meses.Min().AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        // One row per key: an existing key gets its date, timestamp and account replaced.
        _conn.Execute(
            "INSERT INTO of_marca_dagua(chave, ate, atualizado_em, conta_id) VALUES(@chave, @ate, @agora, @destino) ON CONFLICT(chave) DO UPDATE SET ate=excluded.ate, atualizado_em=excluded.atualizado_em, conta_id=excluded.conta_id",
            new { chave, ate, agora = _hojeIso, destino });
    }

    /// <summary>Confere as pendentes de cartão registradas contra o extrato que chegou: as que voltaram saem do
    /// registro (ou deixam de estar ausentes); as que sumiram viram candidatas a exclusão quando voltaram
    /// liquidadas com outro número ou outro valor, ou quando estão fora da instituição há 4 dias ou mais.</summary>
    private void ConferirPendentes(long contaDestino, OfxDocument doc, System.DateTime? desde)
    {
        // FitIds of the statement just received, compared ordinally.
        var vistos = doc.Transacoes.Select(t => t.FitId).ToHashSet(System.StringComparer.Ordinal);
        var desdeIso = desde?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Counts Open Finance mappings into this account; with more than one, missing pendings are
        // not judged below.
        var mapeadas = _conn.ExecuteScalar<long>(
            "SELECT count(*) FROM mapeamento_import WHERE conta_id=@contaDestino AND chave_origem LIKE 'of:%'",
            new { contaDestino });
        var br = CultureInfo.GetCultureInfo("pt-BR");
        var gemeasUsadas = new HashSet<long>();
        // Formats a stored invariant value in pt-BR N2 (-1234.5 becomes -1.234,50); text that does
        // not parse is shown unchanged.
        string Valor(string v) =>
            decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out var x) ? x.ToString("N2", br) : v;

        // The registry is read into a list before the loop, because the loop deletes and updates
        // of_pendente.
        foreach (var (lanc, ide, data, descricao, valor) in _conn.Query<(long, string, string, string, string)>(
                     "SELECT p.lancamento_id, p.id_externo, p.data, l.descricao, l.valor FROM of_pendente p JOIN lancamento l ON l.id = p.lancamento_id WHERE p.conta_id=@contaDestino",
                     new { contaDestino }).ToList())
        {
            if (vistos.Contains(ide))
            {
                // Seen again and no longer pending, so it leaves the registry; still pending, it
                // is only marked present again.
                if (!_pendentesDoCartao.Contains(ide))
                    _conn.Execute("DELETE FROM of_pendente WHERE lancamento_id=@lanc", new { lanc });
                else
                    _conn.Execute("UPDATE of_pendente SET ausente_desde=NULL WHERE lancamento_id=@lanc", new { lanc });
                continue;
            }
            // With several mappings or statement errors, an absence is not reliable evidence, so
            // the entry is left alone.
            if (mapeadas > 1 || doc.Erros.Count > 0) continue;
            // Pendings dated before the statement's start are outside what it covers.
            if (desdeIso is not null && string.CompareOrdinal(data, desdeIso) < 0) continue;

            // Twin: a different non-pending entry of the same account with another external id,
            // the same stored value and a date from 2 days before to 5 after the pending (day 10
            // gives days 8 to 15), nearest date first, then lowest id.
            var gemea = _conn.Query<(long Id, string Descricao, string Data)>(
                    "SELECT l.id, l.descricao, l.data FROM lancamento l WHERE l.conta_id=@contaDestino AND l.id<>@lanc AND l.valor=@valor AND l.id_externo IS NOT NULL AND l.id_externo<>@ide AND NOT EXISTS (SELECT 1 FROM of_pendente q WHERE q.lancamento_id=l.id) AND julianday(l.data) BETWEEN julianday(@data) - 2 AND julianday(@data) + 5 ORDER BY abs(julianday(l.data) - julianday(@data)), l.id",
                    new { contaDestino, lanc, valor, ide, data })
                .FirstOrDefault(g => !gemeasUsadas.Contains(g.Id));
            // An Id of 0 is the default tuple, meaning no twin was found. Each twin is used only
            // once, so one settled entry cannot mark two pendings.
            if (gemea.Id != 0)
            {
                gemeasUsadas.Add(gemea.Id);
                _pendentesSumidas.Add((lanc, $"{Br(data)} {descricao} {Valor(valor)} (voltou liquidada com outro número, «{gemea.Descricao}» de {Br(gemea.Data)}, que já está no cartão: a pendente ficou repetida)"));
                continue;
            }

            // A different value is looked for only when there is a description to match.
            if (!string.IsNullOrWhiteSpace(descricao))
            {
                // Same window and ordering, with the same description ignoring case and edge
                // spaces, the same sign and a different value.
                var outroValor = _conn.Query<(long Id, string Descricao, string Data, string Valor)>(
                        "SELECT l.id, l.descricao, l.data, l.valor FROM lancamento l WHERE l.conta_id=@contaDestino AND l.id<>@lanc AND l.valor<>@valor AND l.id_externo IS NOT NULL AND l.id_externo<>@ide AND NOT EXISTS (SELECT 1 FROM of_pendente q WHERE q.lancamento_id=l.id) AND upper(trim(l.descricao)) = upper(trim(@descricao)) AND (CAST(l.valor AS REAL) < 0) = (CAST(@valor AS REAL) < 0) AND julianday(l.data) BETWEEN julianday(@data) - 2 AND julianday(@data) + 5 ORDER BY abs(julianday(l.data) - julianday(@data)), l.id",
                        new { contaDestino, lanc, valor, ide, data, descricao })
                    .FirstOrDefault(g => !gemeasUsadas.Contains(g.Id));
                if (outroValor.Id != 0)
                {
                    gemeasUsadas.Add(outroValor.Id);
                    _pendentesSumidas.Add((lanc, $"{Br(data)} {descricao} {Valor(valor)} (voltou liquidada com outro valor, {Valor(outroValor.Valor)} em {Br(outroValor.Data)}, que já está no cartão: a pendente ficou repetida)"));
                    continue;
                }
            }

            // With no settled counterpart, the entry is judged by how long it has been missing.
            var ausenteDesde = _conn.ExecuteScalar<string?>(
                "SELECT ausente_desde FROM of_pendente WHERE lancamento_id=@lanc", new { lanc });
            // The first absence only records today; once 4 or more days have passed since then,
            // the pending becomes a candidate, so one marked on day 1 qualifies from day 5.
            if (ausenteDesde is null)
                _conn.Execute("UPDATE of_pendente SET ausente_desde=@hoje WHERE lancamento_id=@lanc", new { hoje = _hojeIso, lanc });
            else if (System.DateTime.TryParseExact(ausenteDesde, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var ausenteEm)
                     && System.DateTime.TryParseExact(_hojeIso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var hojeData)
                     && (hojeData - ausenteEm).TotalDays >= 4)
                _pendentesSumidas.Add((lanc, $"{Br(data)} {descricao} {Valor(valor)} (fora da instituição desde {Br(ausenteDesde)}: a autorização foi cancelada)"));
        }
    }
}
