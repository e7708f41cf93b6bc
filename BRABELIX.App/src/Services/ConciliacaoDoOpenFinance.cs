/*
 * Reconciles a person's accounts after a bank statement comes in, working through one open SQLite
 * connection held for the object's life. Text helpers reduce descriptions to space-padded
 * upper-case words, so payment phrases and institution patterns match as whole words. Institution
 * identity resolves to a "bacen:" code key or a "nome:" fallback key, and that key decides which
 * account a loose card-bill payment belongs to. The matchers then pair loose bill payments with
 * card credits and pair "(feito em dd/MM)" lines across accounts; other steps apply category rules
 * and close paid-off loans. The balance methods compare the account total with the institution's
 * balance and use the opening-balance line, found by its category code, as the anchor they adjust
 * or create. Each public action returns a Portuguese sentence for the screen, and an empty string
 * when there is nothing to say.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// O que ficou de fora, depois de trazer o extrato do banco: a conciliação entre contas da mesma pessoa,
/// a categoria que tinha virado regra, o pagamento de fatura que veio solto e o empréstimo quitado.
/// Igual à importação: recebe a ligação aberta, devolve a frase, e a tela decide onde mostrar.
/// </summary>
public sealed partial class ConciliacaoDoOpenFinance
{
    /// <summary>
    /// Category code that marks opening-balance lines. TemSaldoInicial, CategoriaSaldoInicial and
    /// every anchor lookup find the opening line through this value, so changing it detaches the
    /// rows already stored.
    /// </summary>
    public const string CodigoSaldoInicial = "V2-11-05-02";
    /// <summary>
    /// Exact description given to an opening line created by AcertarSaldoInicial. Both absorb
    /// methods move an anchor only when its description equals this text, so openings that came
    /// from the declaration or were typed by hand are left alone.
    /// </summary>
    public const string DescricaoSaldoInicial = "Saldo inicial informado pela instituição";
    /// <summary>
    /// Days on either side of the payment date in which a card credit may match; the value is
    /// spliced into SQLite date() modifiers such as '-5 day'.
    /// </summary>
    public const int JanelaDoPagamentoDeFatura = 5;
    /// <summary>
    /// id_externo prefix that PrimeiroSemHistoricoProprio excludes, through a LIKE pattern built as
    /// prefix + "%".
    /// </summary>
    public const string PrefixoDaFaturaSemDetalhe = "of-fatura:";
    /// <summary>
    /// Description prefix by which RefazerAjusteDoSaldo finds the card adjustment line, also
    /// through a LIKE prefix match.
    /// </summary>
    public const string PrefixoDoAjusteDoSaldo = "Ajuste ao saldo informado pela instituição";
    /// <summary>
    /// Start of the description of an approved adjustment; AcertarComAprovacao appends " em
    /// dd/MM/yyyy".
    /// </summary>
    public const string DescricaoDoAcerto = "Acerto aprovado com o saldo da instituição";

    /// <summary>
    /// Supplied by the caller and never opened or closed here. The transactions in the absorb
    /// methods are begun on it, so it must already be open.
    /// </summary>
    private readonly SqliteConnection _conn;

    /// <summary>
    /// Ids of the transfers made by the latest UnirPagamentos run. They are cleared only after that
    /// method has found payments; a call that finds none returns first and leaves the previous ids
    /// in place.
    /// </summary>
    public List<long> UltimasTransferencias { get; } = new();

    public ConciliacaoDoOpenFinance(SqliteConnection conn) => _conn = conn;

    /// <summary>
    /// Two decimals with pt-BR separators, so 1234.5m prints as "1.234,50".
    /// </summary>
    private static string Fmt(decimal v) => v.ToString("N2", Br);

    /// <summary>Total dos pagamentos que chegaram soltos: sai da conta, então devolve negativo.</summary>
    public static decimal TotalDe(IEnumerable<PagamentoSemPerna> lista)
    { decimal t = 0; foreach (PagamentoSemPerna p in lista) t -= p.Valor; return t; }

    /// <summary>
    /// Private alias used as the description filter in PagamentosSemPerna.
    /// </summary>
    private static bool EhPagamento(string descricao) => EhPagamentoDeFatura(descricao);

    /// <summary>
    /// A descrição é de pagamento de fatura de cartão: um dos padrões escritos («pagamento de
    /// fatura», «pgto fatura»…) no texto em minúsculas, ou uma das expressões em palavras inteiras
    /// («PAGTO CARTAO», «ITAUCARD»…) na forma de <see cref="Palavras"/>.
    /// </summary>
    public static bool EhPagamentoDeFatura(string? descricao)
    {
        // A null description becomes "", which matches no pattern, so null yields false.
        var minusculas = (descricao ?? "").ToLowerInvariant();
        // Plain substring test on the lower-cased text, accents kept: "PGTO FATURA 0412" lowers to
        // "pgto fatura 0412", contains "pgto fatura" and returns true. A pattern may also match
        // inside a longer word.
        if (PadroesDePagamento.Any(minusculas.Contains)) return true;
        var palavras = Palavras(descricao);
        // Second chance through the whole-word form, which drops accents and punctuation: "Pagto.
        // Cartão" becomes " PAGTO CARTAO " and contains " PAGTO CARTAO ".
        return PadroesPorPalavra.Any(p => palavras.Contains(" " + p + " "));
    }

    /// <summary>
    /// Reduces text to upper-case ASCII words separated by single spaces, with a space at both
    /// ends, so callers search for " WORD " and get whole-word matches. "Pgto. Cartão-Crédito"
    /// gives " PGTO CARTAO CREDITO ", and null or empty text gives " ".
    /// </summary>
    public static string Palavras(string? texto)
    {
        // FormD splits an accented letter into its base letter plus a combining mark, so the mark
        // can be dropped on its own in the loop.
        string t = (texto ?? "").Normalize(NormalizationForm.FormD);
        // The leading space lets sb[^1] be read on the first character and lets a pattern at the
        // very start match " X ".
        var sb = new System.Text.StringBuilder(t.Length + 2).Append(' ');
        foreach (char c in t)
        {
            // Combining marks are skipped, so "ã" survives as "a".
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            char u = char.ToUpperInvariant(c);
            // Only A–Z and 0–9 are kept. Any other character, such as punctuation or a letter
            // still outside A–Z, becomes a separator; runs collapse to one space because a space
            // is added only after a non-space.
            if (u is >= 'A' and <= 'Z' or >= '0' and <= '9') sb.Append(u);
            else if (sb[^1] != ' ') sb.Append(' ');
        }
        // Closes the last word so a pattern at the end of the text still matches " X ".
        if (sb[^1] != ' ') sb.Append(' ');
        return sb.ToString();
    }

    /// <summary>A instituição que a descrição comprova sozinha num candidato único.</summary>
    public static (string Nome, string Codigo, string[] Padroes)? InstituicaoNomeada(string? texto)
    {
        // Uses the same whole-word form as the patterns in InstituicoesDeCartao.
        string d = Palavras(texto);
        // Counts institutions, not patterns: a text hitting two patterns of one entry still counts
        // once, while patterns from two entries make the answer ambiguous.
        var achadas = InstituicoesDeCartao.Where(i => i.Padroes.Any(p => d.Contains(" " + p + " "))).ToList();
        // Returns a result only when exactly one institution is named; none or several give null.
        return achadas.Count == 1 ? achadas[0] : null;
    }

    /// <summary>A conta já tem o saldo inicial (a linha da categoria de saldo inicial).</summary>
    public bool TemSaldoInicial(long contaId) =>
        _conn.ExecuteScalar<long>(
            "SELECT count(*) FROM lancamento l JOIN categoria c ON c.id = l.categoria_id WHERE l.conta_id=@contaId AND c.codigo=@codigo",
            new { contaId, codigo = CodigoSaldoInicial }) > 0;

    /// <summary>
    /// Values are stored as text and summed as decimal after an invariant parse, so no
    /// floating-point rounding enters; a non-numeric value throws. Dates are ISO strings, so "&lt;=
    /// ateIso" compares as dates. The sum of RealizadoDaInstituicao.SomaDaConta for the same
    /// cut-off is added on top.
    /// </summary>
    public decimal SaldoAte(long contaId, string ateIso) =>
        _conn.Query<string>($"SELECT valor FROM lancamento WHERE conta_id=@contaId AND data <= @ateIso AND {DataCalendario.SqlLente("data")}", new { contaId, ateIso })
            .Sum(v => decimal.Parse(v, CultureInfo.InvariantCulture))
        + RealizadoDaInstituicao.SomaDaConta(_conn, contaId, ateIso);

    /// <summary>
    /// Tells how the institution's card balance should be read. Limit minus available is the part
    /// of the limit in use. With limit 5000 and available 3800 that is 1200: a balance of 1200.03
    /// is within tolerance and gives LimiteUtilizado, 900 gives FaturaAtual, and 1500 gives
    /// Desconhecida.
    /// </summary>
    public static LeituraDoSaldoDoCartao LerSaldoDoCartao(decimal saldo, decimal? limite, decimal? disponivel)
    {
        // "is not > 0" is also true for a null limit, so a missing or non-positive limit and a
        // missing available amount both give Desconhecida.
        if (limite is not > 0 || disponivel is not { } disp) return LeituraDoSaldoDoCartao.Desconhecida;
        decimal faturaAtual = limite.Value - disp;
        if (Math.Abs(saldo - faturaAtual) <= ToleranciaDoLimiteUtilizado)
            return LeituraDoSaldoDoCartao.LimiteUtilizado;
        if (saldo < faturaAtual)
            return LeituraDoSaldoDoCartao.FaturaAtual;
        return LeituraDoSaldoDoCartao.Desconhecida;
    }

    /// <summary>Soma do que ainda falta cobrar das parcelas de compra já lançadas no cartão.</summary>
    public decimal ParcelasFuturas(long contaId, string hojeIso) =>
        ParcelasDoCartao.ParcelasFuturas(_conn, contaId, hojeIso);

    /// <summary>
    /// Quanto o BRABELIX mostra para comparar com o que a instituição informou: o saldo do cartão, mais as parcelas ainda
    /// não cobradas quando a instituição informou o limite utilizado (que soma as parcelas futuras).
    /// </summary>
    public decimal NoGfp360ParaComparar(long contaId, string hojeIso, LeituraDoSaldoDoCartao leitura) =>
        SaldoAte(contaId, hojeIso) + (leitura == LeituraDoSaldoDoCartao.LimiteUtilizado ? ParcelasFuturas(contaId, hojeIso) : 0);

    /// <summary>
    /// Um cartão sem limite informado não soma: sem saber se a instituição contou as parcelas, a diferença é para conferir.
    /// </summary>
    private string? SemComoComparar(long contaId, string nome, decimal saldoDaInstituicao, string hojeIso, LeituraDoSaldoDoCartao leitura)
    {
        // Null tells the caller to go on with the normal comparison; this guard acts only on the
        // unknown reading.
        if (leitura != LeituraDoSaldoDoCartao.Desconhecida) return null;
        decimal parcelasFuturas = ParcelasFuturas(contaId, hojeIso);
        // Without future instalments both readings agree, so the normal comparison is enough.
        if (parcelasFuturas == 0) return null;
        decimal saldoHoje = SaldoAte(contaId, hojeIso);
        // Returns "" rather than null: callers stop on any non-null value, so "" means there is
        // nothing to report and nothing to change. With 800 today and 300 still to be charged, the
        // institution may show 800 or 1100 and both are accepted.
        if (saldoDaInstituicao == saldoHoje || saldoDaInstituicao == saldoHoje + parcelasFuturas) return "";
        // Any other value yields a message, and no line is created or changed.
        return $"«{nome}»: na instituição {Fmt(saldoDaInstituicao)}; no BRABELIX {Fmt(saldoHoje)} até hoje e {Fmt(saldoHoje + parcelasFuturas)} com as parcelas que faltam cobrar " +
            $"({Fmt(parcelasFuturas)}) — a instituição não informou o limite do cartão, e sem ele não dá para saber se o saldo dela conta as parcelas futuras: " +
             "o BRABELIX não criou o acerto do saldo; confira em Lançamentos › Conferir com o extrato";
    }

    /// <summary>Total dos lançamentos da conta.</summary>
    public decimal Saldo(long contaId) =>
        _conn.Query<string>($"SELECT valor FROM lancamento WHERE conta_id=@contaId AND {DataCalendario.SqlLente("data")}", new { contaId })
             .Sum(v => decimal.Parse(v, CultureInfo.InvariantCulture));

    /// <summary>
    /// Pagamentos de fatura que saíram das contas da mesma pessoa sem a contrapartida no cartão, quando o cartão é o único
    /// da mesma instituição; cada um vem com o crédito solto no cartão que lhe corresponde, se houver.
    /// </summary>
    public IReadOnlyList<PagamentoSemPerna> PagamentosSemPerna(long cartaoId)
    {
        // Runs the card-side checks first. QuerySingleOrDefault on a value tuple gives the default
        // tuple, Id 0, when the row is missing, which is what the next check tests.
        var cartao = _conn.QuerySingleOrDefault<(long Id, string Tipo, string Instituicao, long? InstituicaoId, long? PessoaId, string Nome)>(
            "SELECT id, tipo, instituicao, instituicao_id, pessoa_id, nome FROM conta WHERE id=@cartaoId", new { cartaoId });
        if (cartao.Id == 0 || cartao.Tipo != "cartao") return Array.Empty<PagamentoSemPerna>();
        // A card that cannot be tied to any institution cannot claim payments, so the result is
        // empty.
        string? inst = IdentidadeDaInstituicao(cartao.Instituicao, cartao.InstituicaoId, cartao.Nome);
        if (inst == null) return Array.Empty<PagamentoSemPerna>();
        // Counts the person's active, unarchived cards with the same identity key. COALESCE with
        // -1 makes a card without an owner match only other cards without an owner. The key is
        // computed in C# because it may need the name table.
        int daMesmaInstituicao = _conn.Query<(string Instituicao, long? InstituicaoId, string Nome)>(
                "SELECT instituicao, instituicao_id, nome FROM conta WHERE tipo='cartao' AND ativa=1 AND arquivada_em IS NULL AND COALESCE(pessoa_id,-1)=COALESCE(@p,-1)",
                new { p = cartao.PessoaId })
            .Count(x => IdentidadeDaInstituicao(x.Instituicao, x.InstituicaoId, x.Nome) == inst);
        // With two cards at the same institution a payment cannot be attributed to one of them, so
        // nothing is returned. Zero happens when this card is itself inactive or archived.
        if (daMesmaInstituicao != 1) return Array.Empty<PagamentoSemPerna>();
        // Outgoing lines from the person's non-card accounts that are not in a transfer, ordered
        // by date and id, so earlier payments claim the nearest credits first. The filter keeps
        // bill-payment descriptions and takes the institution named in the text when it is unique,
        // otherwise the account's own institution with its name ignored. A checking account paying
        // a bill that names a different bank is therefore counted for that bank.
        var saidas = _conn.Query<(long Id, long ContaId, string Conta, string Data, string Valor, string Descricao, string Instituicao, long? InstituicaoId)>(
                "SELECT l.id, l.conta_id, c.nome, l.data, l.valor, l.descricao, c.instituicao, c.instituicao_id FROM lancamento l JOIN conta c ON c.id = l.conta_id " +
                "WHERE c.tipo <> 'cartao' AND COALESCE(c.pessoa_id,-1)=COALESCE(@p,-1) AND l.transferencia_id IS NULL AND CAST(l.valor AS REAL) < 0 AND " +
                DataCalendario.SqlLente("l.data") + " ORDER BY l.data, l.id",
                new { p = cartao.PessoaId })
            .Where(s => EhPagamento(s.Descricao) &&
                (InstituicaoNomeada(s.Descricao) is { } nomeada
                    ? "bacen:" + nomeada.Codigo == inst
                    : IdentidadeDaInstituicao(s.Instituicao, s.InstituicaoId, null) == inst))
            .ToList();
        // Card credits already paired in this loop, so one credit is never given to two payments.
        var usados = new HashSet<long>();
        var lista = new List<PagamentoSemPerna>();
        foreach (var s in saidas)
        {
            // Payments are negative, so -valor is the positive credit searched on the card.
            decimal valor = decimal.Parse(s.Valor, CultureInfo.InvariantCulture);
            // Zero stands for "no credit found"; ids are assumed to be positive.
            long credito = CreditoSoltoNoCartao(cartaoId, -valor, s.Data, usados) ?? 0;
            if (credito != 0) usados.Add(credito);
            // A null credit id tells UnirPagamentos that it must create the card line.
            lista.Add(new PagamentoSemPerna(s.Id, s.ContaId, s.Conta, s.Data, valor, s.Descricao ?? "", credito != 0 ? credito : null));
        }
        return lista;
    }

    /// <summary>A instituição da conta: pelo código do BACEN quando se sabe, senão pelo nome.</summary>
    public string? IdentidadeDaInstituicao(string? instituicao, long? instituicaoId, string? nomeDaConta)
    {
        // The order of preference is the registered institution code, then the institution text,
        // then the account name.
        if (instituicaoId is { } iid)
        {
            string? codigo = null;
            try
            {
                // Any SQLite error here is ignored, and the name-based paths below decide.
                codigo = _conn.ExecuteScalar<string>("SELECT codigo FROM instituicao WHERE id=@iid", new { iid });
            }
            catch (SqliteException) { }
            if (!string.IsNullOrEmpty(codigo))
            {
                // Leading zeros are stripped, so "033" and "33" both give "bacen:33", matching the
                // zero-free codes in InstituicoesDeCartao. A code made only of zeros falls through
                // to the names.
                string semZeros = codigo.TrimStart('0');
                if (semZeros.Length > 0) return "bacen:" + semZeros;
            }
        }
        if (!string.IsNullOrWhiteSpace(instituicao))
        {
            // A name found in the table yields the same "bacen:" key as a coded account, so the
            // two compare equal.
            if (InstituicaoNomeada(instituicao) is { } nomeada) return "bacen:" + nomeada.Codigo;
            // Otherwise the key is the trimmed, upper-cased result of
            // ArvoreDoPatrimonio.NomeDaInstituicao. The "nome:" prefix keeps it from ever
            // equalling a code key.
            return "nome:" + ArvoreDoPatrimonio.NomeDaInstituicao(instituicao).Trim().ToUpperInvariant();
        }
        // The account name is the last resort; null means nothing identifies the institution.
        return InstituicaoNomeada(nomeDaConta) is { } pelaConta ? "bacen:" + pelaConta.Codigo : null;
    }

    /// <summary>O crédito do mesmo valor no cartão, ainda fora de transferência, mais perto da data do pagamento.</summary>
    public long? CreditoSoltoNoCartao(long cartaoId, decimal credito, string dataIso, ISet<long>? usados = null)
    {
        // Values are text, so they are cast to REAL and compared within half a cent. The date
        // window is JanelaDoPagamentoDeFatura days each way, and the nearest date wins, then the
        // lower id. For a payment on day 10, credits from day 5 to day 15 qualify, and one on day
        // 9 beats one on day 13. Ids already in usados are passed over.
        long id = _conn.Query<long>(
                "SELECT id FROM lancamento WHERE conta_id=@cartaoId AND transferencia_id IS NULL AND abs(CAST(valor AS REAL) - CAST(@credito AS REAL)) < 0.005 " +
                $"AND data BETWEEN date(@data,'-{JanelaDoPagamentoDeFatura} day') AND date(@data,'+{JanelaDoPagamentoDeFatura} day') AND " +
                DataCalendario.SqlLente("data") + " ORDER BY abs(julianday(data) - julianday(@data)), id",
                new { cartaoId, credito = credito.ToString(CultureInfo.InvariantCulture), data = dataIso })
            .FirstOrDefault(x => usados == null || !usados.Contains(x));
        // FirstOrDefault gives 0 when every candidate is used or there are none.
        return id != 0 ? id : null;
    }

    /// <summary>Se o valor já está numa transferência que veio do extrato: a data dela e a outra conta.</summary>
    public (string Data, string Conta)? JaUnidaNoExtrato(long contaId, decimal valor, string dataIso, int dias)
    {
        // Looks for a line of this account that is already in a transfer and carries an external
        // id, has the same signed value within half a cent and falls within ±dias of the date. The
        // subquery takes the name of the account holding another line of the same transfer.
        var unida = _conn.QueryFirstOrDefault<(long Id, string Data, string? Conta)>(
            "SELECT l.id, l.data, (SELECT co.nome FROM lancamento o JOIN conta co ON co.id = o.conta_id WHERE o.transferencia_id = l.transferencia_id AND o.id <> l.id LIMIT 1) " +
            "FROM lancamento l WHERE l.conta_id=@contaId AND l.transferencia_id IS NOT NULL AND l.id_externo IS NOT NULL AND abs(CAST(l.valor AS REAL) - CAST(@valor AS REAL)) < 0.005 " +
            $"AND l.data BETWEEN date(@data,'-{dias} day') AND date(@data,'+{dias} day') AND " +
            DataCalendario.SqlLente("l.data") + " ORDER BY abs(julianday(l.data) - julianday(@data)), l.id LIMIT 1",
            new { contaId, valor = valor.ToString(CultureInfo.InvariantCulture), data = dataIso });
        // An Id of 0 means there is no such line; a missing other-leg name is shown as "outra
        // conta".
        return unida.Id != 0 ? (unida.Data, unida.Conta ?? "outra conta") : null;
    }

    /// <summary>Junta cada pagamento solto com o crédito no cartão numa transferência, criando o crédito quando falta.</summary>
    public string UnirPagamentos(long cartaoId)
    {
        // The candidates are recomputed on every call, so a payment joined earlier is no longer
        // loose and is not offered again.
        var pagamentos = PagamentosSemPerna(cartaoId);
        if (pagamentos.Count == 0) return "Nenhum pagamento de fatura solto para unir a este cartão.";
        var lancamentos = new LancamentoRepository(_conn, null);
        var transferencias = new TransferenciaRepository(_conn, null);
        // Cleared only once there is work to do (see the property).
        UltimasTransferencias.Clear();
        int unidos = 0;
        int jaNoCartao = 0;
        decimal total = 0;
        var falhas = new List<string>();
        foreach (PagamentoSemPerna p in pagamentos)
        {
            // Remembers a credit created in this iteration so it can be removed if joining fails.
            long? criado = null;
            try
            {
                long creditoId;
                if (p.CreditoNoCartaoId is { } existente) creditoId = existente;
                else
                {
                    // The new card line has the opposite sign of the payment, no category and the
                    // description "Pagamento recebido · " plus the paying account's name.
                    creditoId = lancamentos.Inserir(Lancamento.Novo(cartaoId, p.Data, -p.Valor, null, "Pagamento recebido · " + p.Conta, null, null, null), null).Id;
                    criado = creditoId;
                }
                // AdotarPar links the payment and the credit into one transfer; its id is kept for
                // the screen.
                UltimasTransferencias.Add(transferencias.AdotarPar(p.LancamentoId, creditoId, "Pagamento da fatura").Id);
                unidos++;
                // The total is kept positive, as the amount the card received.
                total += -p.Valor;
                if (p.CreditoNoCartaoId.HasValue) jaNoCartao++;
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
                // Undoes a credit made in this iteration. The transferencia_id IS NULL guard keeps
                // any line that did get linked. Only these two exception types are caught; any
                // other propagates and ends the loop.
                if (criado is { } id)
                    _conn.Execute("DELETE FROM lancamento WHERE id=@id AND transferencia_id IS NULL", new { id });
                // Records the failure; the summary shows only the first three of these.
                falhas.Add($"{p.Data} {Fmt(-p.Valor)}: {ex.Message}");
            }
        }
        string nome = _conn.QuerySingleOrDefault<string>("SELECT nome FROM conta WHERE id=@cartaoId", new { cartaoId }) ?? "o cartão";
        // The message gives the count of joined payments, the total, how many reused an existing
        // card line, and up to three failures.
        return $"{Plural.De(unidos, "pagamento de fatura unido", "pagamentos de fatura unidos")} a «{nome}» ({Fmt(total)}): o cartão ganhou as baixas" +
               (jaNoCartao > 0 ? $" ({jaNoCartao} já tinham a linha no cartão e foram juntadas)" : "") +
               " e nenhum deles conta como despesa." +
               (falhas.Count > 0 ? $" {falhas.Count} ficaram de fora: {string.Join(" · ", falhas.Take(3))}." : "");
    }

    /// <summary>A data em que a operação foi feita, lida do «(feito em dd/MM)» da descrição, no ano do lançamento ou no anterior.</summary>
    public static string? DataFeitoEm(string? descricao, string dataIso)
    {
        // The pattern needs exactly two digits for the day and two for the month, as in "(feito em
        // 07/03)".
        Match? m = descricao == null ? null : FeitoEm.Match(descricao);
        if (m is not { Success: true }) return null;
        // The posting date must be exactly yyyy-MM-dd; any other layout gives null.
        if (!DateTime.TryParseExact(dataIso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime data)) return null;
        int dia = int.Parse(m.Groups[1].Value);
        int mes = int.Parse(m.Groups[2].Value);
        // Impossible dates are rejected, such as month 13 or 31/04; 29/02 is checked against the
        // posting year.
        if (mes < 1 || mes > 12 || dia < 1 || dia > DateTime.DaysInMonth(data.Year, mes)) return null;
        var feito = new DateTime(data.Year, mes, dia);
        // A day and month later than the posting date belong to the year before: a line posted
        // early in January saying "(feito em 30/12)" gets December 30 of the previous year.
        if (feito > data)
        {
            // The previous year is checked again, so "(feito em 29/02)" moved back into a non-leap
            // year gives null.
            if (dia > DateTime.DaysInMonth(data.Year - 1, mes)) return null;
            feito = new DateTime(data.Year - 1, mes, dia);
        }
        return feito.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>Une em transferência os lançamentos «(feito em ...)» que têm um único par de valor oposto noutra conta da mesma pessoa.</summary>
    public IReadOnlyList<long> UnirTransferenciasSoltas()
    {
        var unidas = new List<long>();
        // Candidates are lines not in a transfer, with "(feito em " in the description, from
        // accounts that have a person.
        var soltas = _conn.Query<(long Id, long ContaId, string Data, string Valor, string Descricao, long? PessoaId, string Tipo)>(
            "SELECT l.id, l.conta_id, l.data, l.valor, l.descricao, c.pessoa_id, c.tipo FROM lancamento l JOIN conta c ON c.id = l.conta_id " +
            "WHERE l.transferencia_id IS NULL AND l.descricao LIKE '%(feito em %' AND c.pessoa_id IS NOT NULL").ToList();
        var transferencias = new TransferenciaRepository(_conn, null);
        foreach (var s in soltas)
        {
            // The window for the partner line is centred on this date, not on the posting date.
            string? real = DataFeitoEm(s.Descricao, s.Data);
            if (real == null) continue;
            decimal v = decimal.Parse(s.Valor, CultureInfo.InvariantCulture);
            if (v == 0) continue;
            // Card debits are purchases and are never treated as a leg of a transfer; card credits
            // can be.
            if (s.Tipo == "cartao" && v < 0) continue;
            // Read again because an earlier iteration may already have linked this line as
            // somebody else's pair.
            if (_conn.ExecuteScalar<long?>("SELECT transferencia_id FROM lancamento WHERE id=@id", new { id = s.Id }).HasValue) continue;
            // Partners must be in another account of the same person with the same currency and
            // not in a transfer. They must not be card debits, must hold the opposite value within
            // half a cent and be dated within two days of the real date. The exact decimal check
            // then removes near misses.
            var pares = _conn.Query<(long Id, string Valor)>(
                    "SELECT l.id, l.valor FROM lancamento l JOIN conta c ON c.id = l.conta_id WHERE l.conta_id <> @conta AND l.transferencia_id IS NULL AND c.pessoa_id = @pessoa " +
                    "AND c.moeda = (SELECT moeda FROM conta WHERE id=@conta) AND NOT (c.tipo = 'cartao' AND CAST(l.valor AS REAL) < 0) " +
                    "AND abs(CAST(l.valor AS REAL) + CAST(@valor AS REAL)) < 0.005 AND l.data BETWEEN date(@real,'-2 day') AND date(@real,'+2 day')",
                    new { conta = s.ContaId, pessoa = s.PessoaId, valor = s.Valor, real })
                .Where(p => decimal.Parse(p.Valor, CultureInfo.InvariantCulture) == -v)
                .ToList();
            // No partner or several partners means the match is ambiguous, and the line stays
            // loose.
            if (pares.Count != 1) continue;
            try
            {
                // A failed link is skipped silently, and the line can be tried again on a later
                // run.
                unidas.Add(transferencias.AdotarPar(s.Id, pares[0].Id, "Transferência entre contas").Id);
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException) { }
        }
        return unidas;
    }

    /// <summary>Aplica a regra de categoria às linhas sem categoria de cada descrição, quando as já categorizadas não discordam dela.</summary>
    public int AplicarRegrasNasLinhasSemCategoria()
    {
        var regras = new RegraDeCategoriaRepository(_conn, null);
        // Takes lines outside transfers and instalment plans and groups them by normalized
        // description and by the nature of the account owner, so the same text under two natures
        // forms two groups. Groups whose text normalizes to "" are dropped.
        var grupos = _conn.Query<(long Id, string Descricao, long? CategoriaId, long ContaId, string? Natureza)>(
                "SELECT l.id, l.descricao, l.categoria_id, l.conta_id, p.natureza FROM lancamento l LEFT JOIN conta k ON k.id = l.conta_id " +
                "LEFT JOIN pessoa p ON p.id = k.pessoa_id WHERE l.transferencia_id IS NULL AND l.parcela_id IS NULL")
            .ToList()
            .GroupBy(l => (Texto: RegraDeCategoriaRepository.Normalizar(l.Descricao), l.Natureza))
            .Where(g => g.Key.Texto.Length > 0);
        int aplicadas = 0;
        foreach (var g in grupos)
        {
            // Only lines without a category are changed.
            var semCategoria = g.Where(l => !l.CategoriaId.HasValue).Select(l => l.Id).ToList();
            if (semCategoria.Count == 0) continue;
            // The rule is looked up with the first line's account, so a group spanning several
            // accounts is decided by that one.
            if (regras.CategoriaDe(g.Key.Texto, g.First().ContaId) is not { } cat) continue;
            // Any categorized line in the group that disagrees vetoes it. If the rule says X and
            // the lines hold X and Y, nothing is applied; with only X, or no categories at all,
            // the rule is applied.
            if (g.Where(l => l.CategoriaId.HasValue).Select(l => l.CategoriaId!.Value).Distinct().ToList().Any(u => u != cat)) continue;
            // Adds up the counts returned by Aplicar.
            aplicadas += regras.Aplicar(semCategoria, cat);
        }
        return aplicadas;
    }

    /// <summary>
    /// Null when this database has no opening-balance category; every caller returns early in that
    /// case.
    /// </summary>
    private long? CategoriaSaldoInicial() =>
        _conn.ExecuteScalar<long?>("SELECT id FROM categoria WHERE codigo=@c", new { c = CodigoSaldoInicial });

    /// <summary>
    /// The opening line with the lowest id, which makes it the account's first anchor.
    /// </summary>
    private long? LancamentoDeSaldoInicial(long contaId, long categoria) =>
        _conn.ExecuteScalar<long?>("SELECT id FROM lancamento WHERE conta_id=@contaId AND categoria_id=@categoria ORDER BY id LIMIT 1", new { contaId, categoria });

    /// <summary>
    /// A data mais antiga da conta quando ela só tem transferências (e, no cartão, créditos): sem histórico próprio.
    /// </summary>
    public string? PrimeiroSemHistoricoProprio(long contaId)
    {
        // Null for an unknown account.
        string? tipo = _conn.QuerySingleOrDefault<string>("SELECT tipo FROM conta WHERE id=@contaId", new { contaId });
        if (tipo == null) return null;
        // Opening-balance lines and lines with the PrefixoDaFaturaSemDetalhe external id are left
        // out, so they neither count as history nor block the result.
        var linhas = _conn.Query<(string Data, string Valor, long? Transferencia)>(
            "SELECT data AS Data, valor AS Valor, transferencia_id AS Transferencia FROM lancamento WHERE conta_id=@contaId AND COALESCE(categoria_id,0) <> COALESCE(@cat,0) " +
            "AND COALESCE(id_externo,'') NOT LIKE @sem AND " + DataCalendario.SqlLente("data"),
            new { contaId, cat = CategoriaSaldoInicial(), sem = PrefixoDaFaturaSemDetalhe + "%" }).ToList();
        if (linhas.Count == 0) return null;
        bool cartao = tipo == "cartao";
        // Any line outside a transfer is the account's own history, which gives null, except that
        // on cards positive lines (credits) are tolerated. A card with transfers and credits only
        // gets a date; one with a purchase gets null.
        if (linhas.Any(l => !l.Transferencia.HasValue && (!cartao || decimal.Parse(l.Valor, CultureInfo.InvariantCulture) <= 0))) return null;
        // ISO dates compare correctly as ordinal strings.
        return linhas.Select(l => l.Data).Min(StringComparer.Ordinal);
    }

    /// <summary>
    /// Diferença entre o saldo da instituição e o que o BRABELIX mostra na conta, sem mudar nada: o que vier de diferente fica a conferir.
    /// </summary>
    public string DiferencaComAInstituicao(long contaId, decimal saldoDaInstituicao, string hojeIso, LeituraDoSaldoDoCartao leitura = LeituraDoSaldoDoCartao.NaoInformada)
    {
        // An unknown account yields "" with nothing reported.
        string? tipo = _conn.QuerySingleOrDefault<string>("SELECT tipo FROM conta WHERE id=@contaId", new { contaId });
        if (tipo == null) return "";
        // The institution's card balance comes in with the opposite sign to the sum of the card's
        // lines, so it is flipped before comparing.
        if (tipo == "cartao") saldoDaInstituicao = -saldoDaInstituicao;
        // The balance readings only make sense for cards, and other accounts compare plainly.
        if (tipo != "cartao") leitura = LeituraDoSaldoDoCartao.NaoInformada;
        string nome = _conn.QuerySingleOrDefault<string>("SELECT nome FROM conta WHERE id=@contaId", new { contaId }) ?? "a conta";
        // The unknown-reading guard may answer with "" or with its own message.
        string? semComo = SemComoComparar(contaId, nome, saldoDaInstituicao, hojeIso, leitura);
        if (semComo != null) return semComo;
        decimal noBrabelix = NoGfp360ParaComparar(contaId, hojeIso, leitura);
        // The institution shows 1500 and the app shows 1480: the difference is 20, reported as
        // "20,00". Nothing is written.
        decimal diferenca = saldoDaInstituicao - noBrabelix;
        if (diferenca == 0) return "";
        // The note about instalments appears only when they were actually added to the app's
        // figure.
        string comParcelas = leitura == LeituraDoSaldoDoCartao.LimiteUtilizado && ParcelasFuturas(contaId, hojeIso) != 0 ? " (com as parcelas que faltam cobrar)" : "";
        return $"«{nome}»: na instituição {Fmt(saldoDaInstituicao)}, no BRABELIX {Fmt(noBrabelix)}{comParcelas} — diferença de {Fmt(Math.Abs(diferenca))} a conferir em Lançamentos › Conferir com o extrato (o saldo inicial não muda)";
    }

    public int Pendentes(long contaId)
    {
        try
        {
            // Counts the account's pending rows in of_pendente; a SQLite error gives 0.
            return _conn.ExecuteScalar<int>("SELECT COUNT(*) FROM of_pendente WHERE conta_id=@contaId", new { contaId });
        }
        catch (SqliteException) { return 0; }
    }

    /// <summary>
    /// Tira do saldo inicial informado pela instituição as parcelas de compras anteriores a ele que o Open Finance lançou depois.
    /// </summary>
    public string AbsorverParcelasDoCartao(long contaId, LeituraDoSaldoDoCartao leitura)
    {
        // Only the limit-used reading counts future instalments in the institution balance, so
        // only then can the opening have included them.
        if (leitura != LeituraDoSaldoDoCartao.LimiteUtilizado) return "";
        if (CategoriaSaldoInicial() is not { } cat) return "";
        // The anchor is the account's first opening line by id.
        var ancora = _conn.QuerySingleOrDefault<(long Id, string Valor, string CriadoEm, string Descricao)>(
            "SELECT id AS Id, valor AS Valor, criado_em AS CriadoEm, descricao AS Descricao FROM lancamento WHERE conta_id=@contaId AND categoria_id=@cat ORDER BY id LIMIT 1",
            new { contaId, cat });
        // Only an anchor created by AcertarSaldoInicial, with a creation time at least as long as
        // a date, is moved.
        if (ancora.Id == 0 || ancora.Descricao != DescricaoSaldoInicial || ancora.CriadoEm == null || ancora.CriadoEm.Length < 10) return "";
        List<(long Id, string Valor)> parcelas;
        try
        {
            // Instalment lines from purchases of origin "open-finance", created after the anchor,
            // for purchases made before the anchor's creation day and not yet absorbed. The
            // anchor's value already covered them. A SQLite error gives "".
            parcelas = _conn.Query<(long Id, string Valor)>(
                "SELECT l.id AS Id, l.valor AS Valor FROM lancamento l JOIN compra_parcelada cp ON cp.id = l.compra_parcelada_id WHERE l.conta_id=@contaId AND cp.origem=@o AND l.criado_em > @criado AND cp.data_compra < @corte AND NOT EXISTS (SELECT 1 FROM saldo_inicial_absorvido s WHERE s.lancamento_id = l.id)",
                new { contaId, o = "open-finance", criado = ancora.CriadoEm, corte = ancora.CriadoEm[..10] }).ToList();
        }
        catch (SqliteException) { return ""; }
        if (parcelas.Count == 0) return "";
        decimal somadas = 0;
        foreach (var h in parcelas) somadas += decimal.Parse(h.Valor, NumberStyles.Number, CultureInfo.InvariantCulture);
        decimal antigo = decimal.Parse(ancora.Valor, NumberStyles.Number, CultureInfo.InvariantCulture);
        // With an anchor of -2000 and two instalments of -150, the anchor becomes -1700; the
        // instalment lines add -300 back, so the account total does not change.
        decimal novo = antigo - somadas;
        string agora = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        // The new value and the markers are written together, and the markers stop the same
        // instalments from being subtracted a second time.
        using (var tx = _conn.BeginTransaction())
        {
            _conn.Execute("UPDATE lancamento SET valor=@v WHERE id=@id", new { v = novo.ToString("0.00", CultureInfo.InvariantCulture), id = ancora.Id }, tx);
            foreach (var h in parcelas)
                _conn.Execute("INSERT OR IGNORE INTO saldo_inicial_absorvido(lancamento_id, ancora_id, valor, criado_em) VALUES(@l, @a, @v, @agora)",
                    new { l = h.Id, a = ancora.Id, v = h.Valor, agora }, tx);
            tx.Commit();
        }
        string nome = _conn.QuerySingleOrDefault<string>("SELECT nome FROM conta WHERE id=@contaId", new { contaId }) ?? "o cartão";
        return $"«{nome}»: o saldo inicial informado pela instituição levava {Plural.De(parcelas.Count, "parcela que faltava cobrar", "parcelas que faltavam cobrar")} " +
               $"({Fmt(somadas)}), que agora estão nas faturas seguintes — ele passou de {Fmt(antigo)} para {Fmt(novo)}, e o saldo continua batendo com o da instituição.";
    }

    /// <summary>
    /// Slices a yyyy-MM-dd string into dd/MM/yyyy, so hojeIso needs at least ten characters in that
    /// layout.
    /// </summary>
    public static string DescricaoDoAjusteRefeito(string hojeIso) =>
        $"Diferença com o saldo da instituição, refeita em {hojeIso[8..10]}/{hojeIso[5..7]}/{hojeIso[..4]} com as parcelas que faltam cobrar lançadas";

    /// <summary>
    /// Refaz o ajuste de cartão marcado por <see cref="PrefixoDoAjusteDoSaldo"/>: fica só a diferença que ainda falta
    /// para o BRABELIX bater com a instituição; zerado, o lançamento sai.
    /// </summary>
    public string RefazerAjusteDoSaldo(long contaId, decimal saldoDaInstituicao, string hojeIso, LeituraDoSaldoDoCartao leitura)
    {
        if (CategoriaSaldoInicial() is not { } cat) return "";
        // Only card accounts carry this adjustment.
        if (_conn.QuerySingleOrDefault<string>("SELECT tipo FROM conta WHERE id=@contaId", new { contaId }) != "cartao") return "";
        // The first line by id with the opening category, no external id and the adjustment
        // prefix.
        var ajuste = _conn.QueryFirstOrDefault<(long Id, string Data, string Valor)>(
            "SELECT id AS Id, data AS Data, valor AS Valor FROM lancamento WHERE conta_id=@contaId AND categoria_id=@cat AND id_externo IS NULL AND descricao LIKE @p ORDER BY id LIMIT 1",
            new { contaId, cat, p = PrefixoDoAjusteDoSaldo + "%" });
        if (ajuste.Id == 0) return "";
        // The institution's card balance in the sign of the card's lines.
        decimal aposParcelas = -saldoDaInstituicao;
        // Every reading except FaturaAtual is treated as limit used here, including unknown and
        // not informed.
        var leituraAtual = leitura == LeituraDoSaldoDoCartao.FaturaAtual ? LeituraDoSaldoDoCartao.FaturaAtual : LeituraDoSaldoDoCartao.LimiteUtilizado;
        decimal futuras = leituraAtual == LeituraDoSaldoDoCartao.LimiteUtilizado ? ParcelasFuturas(contaId, hojeIso) : 0;
        decimal antigo = decimal.Parse(ajuste.Valor, NumberStyles.Number, CultureInfo.InvariantCulture);
        // The adjustment keeps its old value plus whatever the account still lacks. A -500
        // adjustment that stood in for instalments now arrived: the app shows -2800 against -2300,
        // so -500 + 500 = 0. If nothing had arrived, 0 is added and it stays -500.
        decimal restante = antigo + (aposParcelas - NoGfp360ParaComparar(contaId, hojeIso, leituraAtual));
        string nome = _conn.QuerySingleOrDefault<string>("SELECT nome FROM conta WHERE id=@contaId", new { contaId }) ?? "o cartão";
        string quando = $"{ajuste.Data[8..10]}/{ajuste.Data[5..7]}/{ajuste.Data[..4]}";
        string oque = futuras != 0 ? "com as parcelas que faltam cobrar lançadas nas faturas seguintes (" + Fmt(-futuras) + ")" : "com o que a instituição já mandou";
        // Every "open-finance" instalment line of the account is marked as absorbed by this
        // adjustment before the decision, so AbsorverParcelasDoCartao will not subtract them from
        // the opening again.
        MarcarParcelasDoAjuste(contaId, ajuste.Id);
        // Below half a cent counts as zero.
        if (Math.Abs(restante) < 0.005m)
        {
            // The line is deleted only when another opening-category line stays; otherwise it is
            // kept at zero, so the account does not lose its only opening line.
            bool naoAderiaALogo = _conn.ExecuteScalar<long>("SELECT count(*) FROM lancamento WHERE conta_id=@contaId AND categoria_id=@cat AND id<>@id", new { contaId, cat, id = ajuste.Id }) > 0;
            bool sumiu = false;
            if (naoAderiaALogo)
                try { sumiu = _conn.Execute("DELETE FROM lancamento WHERE id=@id", new { id = ajuste.Id }) == 1; }
                catch (SqliteException) { }
            if (!sumiu) _conn.Execute("UPDATE lancamento SET valor='0.00', descricao=@d WHERE id=@id", new { d = DescricaoDoAjusteRefeito(hojeIso), id = ajuste.Id });
            return $"«{nome}»: o ajuste de {Fmt(antigo)} de {quando} («{PrefixoDoAjusteDoSaldo}») {(sumiu ? "saiu" : "ficou zerado")}: {oque}, o saldo do BRABELIX bate com o da instituição ({Fmt(aposParcelas)}).";
        }
        else
        {
            // Only the remaining difference stays, and the description records the date of the
            // redo.
            _conn.Execute("UPDATE lancamento SET valor=@v, descricao=@d WHERE id=@id", new { v = restante.ToString("0.00", CultureInfo.InvariantCulture), d = $"{DescricaoDoAjusteRefeito(hojeIso)}", id = ajuste.Id });
            return $"«{nome}»: o ajuste de {Fmt(antigo)} de {quando} («{PrefixoDoAjusteDoSaldo}») foi refeito para {Fmt(restante)}: {oque}, ficou só a diferença que ainda falta " +
                   $"para o saldo do BRABELIX bater com o da instituição ({Fmt(aposParcelas)}) — confira em Lançamentos › Conferir com o extrato.";
        }
    }

    private void MarcarParcelasDoAjuste(long contaId, long ajusteId)
    {
        // Same timestamp layout as in the absorb methods.
        string agora = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        try
        {
            // Marks every "open-finance" instalment line of the account; existing markers are kept
            // and SQLite errors are ignored.
            _conn.Execute(
                "INSERT OR IGNORE INTO saldo_inicial_absorvido(lancamento_id, ancora_id, valor, criado_em) SELECT l.id, @a, l.valor, @agora FROM lancamento l " +
                "JOIN compra_parcelada cp ON cp.id = l.compra_parcelada_id WHERE l.conta_id=@contaId AND cp.origem=@o",
                new { contaId, a = ajusteId, agora, o = "open-finance" });
        }
        catch (SqliteException) { }
    }

    /// <summary>
    /// Absorve pelo saldo inicial os lançamentos antigos que o Open Finance só entregou depois dele
    /// (com <c>id_externo</c> começado em <c>of:</c>), e o saldo continua batendo com o da instituição.
    /// </summary>
    public string AbsorverHistoricoTardio(long contaId)
    {
        // Needs the opening category; without it there is nothing to absorb into.
        if (CategoriaSaldoInicial() is not { } cat) return "";
        var ancora = _conn.QuerySingleOrDefault<(long Id, string Valor, string CriadoEm, string Descricao)>(
            "SELECT id AS Id, valor AS Valor, criado_em AS CriadoEm, descricao AS Descricao FROM lancamento WHERE conta_id=@contaId AND categoria_id=@cat ORDER BY id LIMIT 1",
            new { contaId, cat });
        // Same guard as AbsorverParcelasDoCartao: only the app's own opening line, with a usable
        // creation time.
        if (ancora.Id == 0 || ancora.Descricao != DescricaoSaldoInicial || ancora.CriadoEm == null || ancora.CriadoEm.Length < 10) return "";
        // The cut-off is the creation day of the anchor, as yyyy-MM-dd.
        string corte = ancora.CriadoEm[..10];
        List<(long Id, string Valor)> absorvidos;
        try
        {
            // Lines other than the anchor, created after it but dated before the cut-off, whose
            // own external id or an alias starts with "of:". They must not be absorbed yet, must
            // pass the calendar filter, and their "conhecido:" key must not be listed in
            // of_linha_ignorada. A SQLite error gives "".
            absorvidos = _conn.Query<(long Id, string Valor)>(
                "SELECT l.id AS Id, l.valor AS Valor FROM lancamento l " +
                "WHERE l.conta_id=@contaId AND l.id<>@aid AND l.criado_em > @criado AND l.data < @corte " +
                "AND (l.id_externo LIKE 'of:%' OR EXISTS (SELECT 1 FROM lancamento_id_externo_apelido x WHERE x.lancamento_id = l.id AND x.id_externo LIKE 'of:%')) " +
                "AND NOT EXISTS (SELECT 1 FROM saldo_inicial_absorvido s WHERE s.lancamento_id = l.id) AND " + DataCalendario.SqlLente("l.data") + " " +
                "AND NOT EXISTS (SELECT 1 FROM of_linha_ignorada k WHERE k.chave = @conhecido || l.id_externo)",
                new { contaId, aid = ancora.Id, criado = ancora.CriadoEm, corte, conhecido = "conhecido:" })
            .ToList();
        }
        catch (SqliteException) { return ""; }
        if (absorvidos.Count == 0) return "";
        decimal deles = 0;
        foreach (var h in absorvidos) deles += decimal.Parse(h.Valor, NumberStyles.Number, CultureInfo.InvariantCulture);
        decimal antigo = decimal.Parse(ancora.Valor, NumberStyles.Number, CultureInfo.InvariantCulture);
        // With an anchor of 1000 and late lines of +200 and -50, the anchor becomes 850, and the
        // account total is unchanged.
        decimal novo = antigo - deles;
        string agora = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        // The value and the markers commit together, so the same lines are not absorbed twice.
        using (var tx = _conn.BeginTransaction())
        {
            _conn.Execute("UPDATE lancamento SET valor=@v WHERE id=@id", new { v = novo.ToString("0.00", CultureInfo.InvariantCulture), id = ancora.Id }, tx);
            foreach (var h in absorvidos) _conn.Execute("INSERT OR IGNORE INTO saldo_inicial_absorvido(lancamento_id, ancora_id, valor, criado_em) VALUES(@l, @a, @v, @agora)", new { l = h.Id, a = ancora.Id, v = h.Valor, agora }, tx);
            tx.Commit();
        }
        string nome = _conn.QuerySingleOrDefault<string>("SELECT nome FROM conta WHERE id=@contaId", new { contaId }) ?? "a conta";
        // The cut-off is shown as dd/MM/yyyy, and the verb agrees with the count.
        return $"«{nome}»: {Plural.De(absorvidos.Count, "lançamento antigo", "lançamentos antigos")} que a instituição só mandou agora (de antes de {corte[8..10]}/{corte[5..7]}/{corte[..4]}) {(absorvidos.Count == 1 ? "entrou" : "entraram")} no extrato, e o saldo inicial informado pela instituição " +
               $"passou de {Fmt(antigo)} para {Fmt(novo)} — o saldo continua batendo com o da instituição.";
    }

    /// <summary>
    /// Faz o saldo da conta bater com o da instituição pelo saldo inicial: corrige o lançamento de abertura ou, sem ele,
    /// cria um na véspera do primeiro lançamento (ou na <paramref name="dataAncora"/>). Com abertura vinda da declaração,
    /// o acerto vai para um lançamento à parte.
    /// </summary>
    public string AcertarSaldoInicial(long contaId, decimal saldoDaInstituicao, string hojeIso, string? dataAncora = null, LeituraDoSaldoDoCartao leitura = LeituraDoSaldoDoCartao.NaoInformada)
    {
        // An unknown account returns "".
        string? tipo = _conn.QuerySingleOrDefault<string>("SELECT tipo FROM conta WHERE id=@contaId", new { contaId });
        if (tipo == null) return "";
        if (tipo != "cartao") leitura = LeituraDoSaldoDoCartao.NaoInformada;
        // Flips the card balance to the sign of the card's lines.
        if (tipo == "cartao") saldoDaInstituicao = -saldoDaInstituicao;
        // Without the category the user is asked to update the app.
        if (CategoriaSaldoInicial() is not { } cat) return "A categoria de saldo inicial não existe nesta base — atualize o BRABELIX.";
        string nome = _conn.QuerySingleOrDefault<string>("SELECT nome FROM conta WHERE id=@contaId", new { contaId }) ?? "a conta";
        // An opening from the declaration is never edited; the difference goes to a separate
        // approved line. The value passed is already sign-corrected, and AcertarComAprovacao does
        // not flip it again.
        if (TemAberturaPelaDeclaracao(contaId)) return AcertarComAprovacao(contaId, saldoDaInstituicao, hojeIso, leitura);
        // The existing opening line, if any; its value is the starting point of the correction.
        long? abertura = LancamentoDeSaldoInicial(contaId, cat);
        decimal antigo = abertura is { } aberturaId
            ? decimal.Parse(_conn.QuerySingle<string>("SELECT valor FROM lancamento WHERE id=@id0", new { id0 = aberturaId }), CultureInfo.InvariantCulture)
            : 0;
        // Runs before any write, so an unknown card reading changes nothing.
        string? semComo = SemComoComparar(contaId, nome, saldoDaInstituicao, hojeIso, leitura);
        if (semComo != null) return semComo;
        // The institution shows 3000 and the app 2800, a difference of 200; an opening of 500
        // becomes 700.
        decimal diferenca = saldoDaInstituicao - NoGfp360ParaComparar(contaId, hojeIso, leitura);
        if (diferenca == 0) return "";
        if (abertura is { } id)
        {
            decimal novo = antigo + diferenca;
            _conn.Execute("UPDATE lancamento SET valor=@v WHERE id=@id", new { v = novo.ToString("0.00", CultureInfo.InvariantCulture), id });
            return $"«{nome}»: o saldo inicial informado pela instituição foi corrigido de {Fmt(antigo)} para {Fmt(novo)} — o saldo agora bate com o da instituição ({Fmt(saldoDaInstituicao)}).";
        }
        // The earliest dated line; the new opening goes on the day before it.
        string? primeira = _conn.ExecuteScalar<string>("SELECT min(data) FROM lancamento WHERE conta_id=@contaId AND " + DataCalendario.SqlLente("data"), new { contaId });
        // A ten-character dataAncora wins. Otherwise the day before the first line is used, and
        // with no line or an unparsable date, today.
        string data = dataAncora is { Length: 10 }
            ? dataAncora
            : primeira != null && DateTime.TryParseExact(primeira, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime primeiraData)
                ? primeiraData.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : hojeIso;
        // With no opening line before, the new line carries the whole difference.
        new LancamentoRepository(_conn, null).Inserir(Lancamento.Novo(contaId, data, diferenca, cat, DescricaoSaldoInicial, null, null, null), null);
        return $"«{nome}»: saldo inicial informado pela instituição de {Fmt(diferenca)} em {data[8..10]}/{data[5..7]}/{data[..4]} — o saldo agora bate com o da instituição ({Fmt(saldoDaInstituicao)}).";
    }

    /// <summary>Se a abertura da conta veio do saldo de 31/12 da declaração.</summary>
    public bool TemAberturaPelaDeclaracao(long contaId)
    {
        // Without the category there can be no declaration opening.
        if (CategoriaSaldoInicial() is not { } cat) return false;
        // Declaration openings are recognized by a description starting with "Saldo em 31/12/".
        return _conn.ExecuteScalar<long>(
            "SELECT count(*) FROM lancamento WHERE conta_id=@contaId AND categoria_id=@cat AND descricao LIKE 'Saldo em 31/12/%'",
            new { contaId, cat }) > 0;
    }

    /// <summary>Lança hoje o acerto aprovado pelo usuário, sem mexer no saldo de 31/12 da declaração.</summary>
    public string AcertarComAprovacao(long contaId, decimal saldoDaInstituicao, string hojeIso, LeituraDoSaldoDoCartao leitura = LeituraDoSaldoDoCartao.NaoInformada)
    {
        // Same missing-category message as AcertarSaldoInicial.
        if (CategoriaSaldoInicial() is not { } cat) return "A categoria de saldo inicial não existe nesta base — atualize o BRABELIX.";
        string nome = _conn.QuerySingleOrDefault<string>("SELECT nome FROM conta WHERE id=@contaId", new { contaId }) ?? "a conta";
        // Only cards keep a balance reading.
        if (_conn.QuerySingleOrDefault<string>("SELECT tipo FROM conta WHERE id=@contaId", new { contaId }) != "cartao")
            leitura = LeituraDoSaldoDoCartao.NaoInformada;
        string? semComo = SemComoComparar(contaId, nome, saldoDaInstituicao, hojeIso, leitura);
        if (semComo != null) return semComo;
        // Calling again once the balance matches gives 0 and returns "", so no second line
        // appears.
        decimal acerto = saldoDaInstituicao - NoGfp360ParaComparar(contaId, hojeIso, leitura);
        if (acerto == 0) return "";
        string quando = $"{hojeIso[8..10]}/{hojeIso[5..7]}/{hojeIso[..4]}";
        // A new line dated today, with the opening category and the date in its description, keeps
        // the declaration's figure as it was.
        new LancamentoRepository(_conn, null).Inserir(Lancamento.Novo(contaId, hojeIso, acerto, cat, $"{DescricaoDoAcerto} em {quando}", null, null, null), null);
        return $"«{nome}»: acerto de {Fmt(acerto)} em {quando}, aprovado por você — o saldo agora bate com o da instituição " +
               $"({Fmt(saldoDaInstituicao)}); o saldo de 31/12 da declaração ficou como estava.";
    }

    /// <summary>
    /// Encerra no BRABELIX o contrato de financiamento que a conta mostra quitado na instituição: mesma pessoa, mesma
    /// instituição na descrição, início até 45 dias depois do pagamento e valor entre 30% e 115% do financiado.
    /// </summary>
    public string QuitarEmprestimosPelaConta()
    {
        // Outgoing lines on non-card accounts whose description mentions a payoff, in date order,
        // so earlier payoffs pick contracts first.
        var quitacoes = _conn.Query<(long Id, string Data, string Valor, string Descricao, string Instituicao, long? PessoaId)>(
            "SELECT l.id, l.data, l.valor, l.descricao, c.instituicao, c.pessoa_id FROM lancamento l JOIN conta c ON c.id = l.conta_id WHERE c.tipo <> 'cartao' AND CAST(l.valor AS REAL) < 0 " +
            "AND (lower(l.descricao) LIKE '%quitad%' OR lower(l.descricao) LIKE '%quitação%' OR lower(l.descricao) LIKE '%quitacao%' OR lower(l.descricao) LIKE '%liquidação antecipada%') AND " +
            DataCalendario.SqlLente("l.data") + " ORDER BY l.data, l.id").ToList();
        if (quitacoes.Count == 0) return "";
        // Only active contracts can be closed.
        var contratos = _conn.Query<(long Id, string Descricao, string ValorFinanciado, string DataInicio, long? PessoaId)>(
            "SELECT id, descricao, valor_financiado, data_inicio, pessoa_id FROM contrato_financiamento WHERE ativa = 1").ToList();
        var financiamentos = new FinanciamentoService(_conn);
        var feitos = new List<string>();
        var usados = new HashSet<long>();
        foreach (var q in quitacoes)
        {
            // The size of the payment, compared with the amount financed.
            decimal valor = Math.Abs(decimal.Parse(q.Valor, CultureInfo.InvariantCulture));
            // The account's institution name, which must appear in the contract description
            // regardless of case.
            string inst = ArvoreDoPatrimonio.NomeDaInstituicao(q.Instituicao);
            var escolhido = contratos.Where(c =>
                {
                    if (usados.Contains(c.Id)) return false;
                    // A contract without a person matches any payment; one with a person must have
                    // the same one.
                    if (c.PessoaId.HasValue && c.PessoaId != q.PessoaId) return false;
                    if (!c.Descricao.Contains(inst, StringComparison.OrdinalIgnoreCase)) return false;
                    // The contract must start no later than 45 days after the payment; ISO strings
                    // compare as dates.
                    string ate = DateTime.ParseExact(q.Data, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(45).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    if (string.CompareOrdinal(c.DataInicio, ate) > 0) return false;
                    decimal financiado = decimal.Parse(c.ValorFinanciado, CultureInfo.InvariantCulture);
                    // A 10000 contract accepts payments from 3000 to 11500.
                    return valor >= financiado * 0.30m && valor <= financiado * 1.15m;
                })
                .OrderByDescending(c => c.DataInicio)
                .FirstOrDefault();
            // The default tuple, Id 0, means no contract fits.
            if (escolhido.Id == 0) continue;
            // Each contract is closed at most once per run.
            usados.Add(escolhido.Id);
            // The count returned by Quitar is reported as future instalments removed from the
            // schedule.
            int parcelas = financiamentos.Quitar(escolhido.Id, q.Data);
            feitos.Add($"«{escolhido.Descricao}» quitado em {q.Data[8..10]}/{q.Data[5..7]}/{q.Data[..4]} ({Fmt(valor)})" +
                       (parcelas > 0 ? ", " + Plural.De(parcelas, "parcela futura saiu", "parcelas futuras saíram") + " da agenda" : ""));
        }
        // "" when no payoff matched a contract.
        if (feitos.Count == 0) return "";
        return "Empréstimo quitado na instituição, encerrado no BRABELIX: " + string.Join("; ", feitos) + ".";
    }

    /// <summary>
    /// Culture used only by Fmt for number formatting.
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>
    /// Lower-case substrings tested against the lower-cased description; accented and plain
    /// spellings are both listed because accents are kept there.
    /// </summary>
    private static readonly string[] PadroesDePagamento =
    {
        "pagamento de fatura", "pagamento da fatura", "pagamento fatura", "pgto fatura", "pagto fatura", "pag fatura", "fatura paga",
        "pagamento cartao", "pagamento cartão", "pagamento do cartao", "pagamento do cartão", "pagto cartao", "pagto cartão"
    };

    /// <summary>
    /// Whole-word phrases in the Palavras form, upper case without accents, matched with
    /// surrounding spaces.
    /// </summary>
    private static readonly string[] PadroesPorPalavra =
    {
        "PAGAMENTO DE FATURA", "PAGAMENTO DA FATURA", "PAGAMENTO FATURA", "PGTO FATURA", "PAGTO FATURA", "PAG FATURA", "FATURA PAGA",
        "PAGAMENTO CARTAO", "PAGAMENTO DO CARTAO", "PAGAMENTO DE CARTAO", "PAGTO CARTAO", "PGTO CARTAO", "PAG CARTAO", "PAGTO DO CARTAO",
        "PGTO DO CARTAO", "FATURA CARTAO", "FATURA DO CARTAO", "FATURA DE CARTAO", "ITAUCARD", "BRADESCARD", "OUROCARD FATURA"
    };

    /// <summary>
    /// Display name, code and whole-word patterns for each institution. Codes carry no leading
    /// zeros so they equal the stripped codes in IdentidadeDaInstituicao. Short patterns such as
    /// two-letter ones match only as separate words.
    /// </summary>
    public static readonly (string Nome, string Codigo, string[] Padroes)[] InstituicoesDeCartao =
    {
        ("Nubank", "260", new[] { "NUBANK", "NU PAGAMENTOS", "NU FINANCEIRA", "NUCARD" }),
        ("Itaú", "341", new[] { "ITAU", "ITAUCARD", "ITAU UNIBANCO" }),
        ("BTG Pactual", "208", new[] { "BTG" }),
        ("Mercado Pago", "323", new[] { "MERCADO PAGO", "MERCADOPAGO" }),
        ("Inter", "77", new[] { "BANCO INTER", "INTER" }),
        ("C6", "336", new[] { "C6", "C6 BANK" }),
        ("Santander", "33", new[] { "SANTANDER" }),
        ("Bradesco", "237", new[] { "BRADESCO", "BRADESCARD" }),
        ("Caixa", "104", new[] { "CAIXA", "CEF" }),
        ("Banco do Brasil", "1", new[] { "BANCO DO BRASIL", "OUROCARD", "BB" })
    };

    /// <summary>
    /// Largest gap, in currency units, for which LerSaldoDoCartao still reads the balance as the
    /// used limit.
    /// </summary>
    public const decimal ToleranciaDoLimiteUtilizado = 0.05m;

    /// <summary>
    /// Group 1 is the day and group 2 the month; both are parsed in DataFeitoEm.
    /// </summary>
    private static readonly Regex FeitoEm = new(@"\(feito em (\d{2})/(\d{2})\)", RegexOptions.Compiled);
}
