using System.Globalization;
using System.Text;
using System.Text.Json;
using Dapper;
using BRABELIX.App.ViewModels;
using Microsoft.Data.Sqlite;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;

namespace BRABELIX.App.Services;

public sealed partial class CarteiraDoOpenFinance
{
    readonly SqliteConnection _conn;
    readonly OfVinculoRepository _vinculos;
    readonly OrigemImportRepository _origens;
    readonly AplicacaoFinanceiraRepository _aplicacoes;
    readonly EventoAplicacaoRepository _eventos;
    readonly AtivoRepository _ativos;
    readonly OperacaoRepository _operacoes;
    readonly ContratoFinanciamentoRepository _contratos;
    readonly ParcelaRepository _parcelas;
    readonly BaixaParcelaRepository _baixas;
    readonly string _hojeIso;

    public CarteiraDoOpenFinance(SqliteConnection conn, string hojeIso)
    {
        _conn = conn;
        _hojeIso = hojeIso;
        _vinculos   = new OfVinculoRepository(conn);
        _origens    = new OrigemImportRepository(conn);
        _aplicacoes = new AplicacaoFinanceiraRepository(conn);
        _eventos    = new EventoAplicacaoRepository(conn);
        _ativos     = new AtivoRepository(conn);
        _operacoes  = new OperacaoRepository(conn);
        _contratos  = new ContratoFinanciamentoRepository(conn);
        _parcelas   = new ParcelaRepository(conn);
        _baixas     = new BaixaParcelaRepository(conn);
    }

    //────────────────── JSON → valor ──────────────────

    public static string? S(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public static decimal? N(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : null;

    static int? I(JsonElement e, string n) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;

    /// <summary>Data da instituição sem o horário: <c>2026-03-10T03:00Z</c> → <c>2026-03-10</c>.</summary>
    static string? Dia(string? iso)
    {
        // Fewer than 10 characters cannot hold "yyyy-MM-dd"; an invalid calendar day also yields
        // null.
        if (iso is null || iso.Length < 10) return null;
        var dia = iso[..10];
        return DataCalendario.EhValida(dia) ? dia : null;
    }

    public const string Posicao = "posição informada pela instituição";
    const string PrefixoTituloNoExterior = "of-ext:";
    const string PrefixoMovimentoNoExterior = "of-mov-ext:";

    public const string VozTaxaNaoInformada = "taxa não informada: a instituição não mandou a taxa do contrato nem a próxima parcela, e sem ela as parcelas sairiam sem juros. Informe a taxa mensal do contrato (% ao mês, do contrato ou do extrato do empréstimo) ao lado e clique em «Criar financiamento»";
    public const string VozDoRotativo = "limite rotativo (cheque especial ou adiantamento): o uso aparece como saldo negativo na conta ligada e os juros como lançamento — nada a cadastrar";
    public const string VozDoRotativoEmUso = " (se a conta está positiva, esse número não é dívida no BRABELIX: a dívida do cheque especial é só o saldo negativo da conta; confira com a instituição)";

    static string Fmt(decimal v) => v.ToString("N2", Br);

    /// <summary>Quanto se deve da dívida, conforme a instituição declara: o que falta do contrato
    /// inteiro (<c>payments.contractOutstandingBalance</c>); sem ele, o <c>totalRemainingAmount</c>.</summary>
    public static decimal? SaldoDevedorDe(JsonElement loan)
    {
        // The contract's outstanding balance takes precedence; totalRemainingAmount is used only
        // when payments or that field is missing or not a number.
        if (loan.TryGetProperty("payments", out var pay) && pay.ValueKind == JsonValueKind.Object
            && N(pay, "contractOutstandingBalance") is { } contrato)
            return contrato;
        return N(loan, "totalRemainingAmount");
    }

    //────────────────── Investimentos ──────────────────

    /// <summary>Renda variável: ações e ETFs.</summary>
    public static bool EhRendaVariavel(JsonElement inv)
    {
        var tipo = (S(inv, "type") ?? "").ToUpperInvariant();
        return tipo == "EQUITY" || tipo == "ETF";
    }

    /// <summary>Previdência.</summary>
    static bool EhPrevidencia(JsonElement inv) => (S(inv, "type") ?? "").ToUpperInvariant() == "SECURITY";

    /// <summary>O saldo mais recente que a instituição mandou de cada título (pelo <c>investmentId</c>), com a data
    /// da leitura.</summary>
    readonly Dictionary<string, (decimal Saldo, string Data)> _leitura = new(StringComparer.Ordinal);

    /// <summary>Guarda a leitura que acabou de chegar pela API: o saldo (<c>balance</c>, ou <c>amount</c>) e a data
    /// dela, ou hoje quando a instituição não a manda.</summary>
    public void ConhecerLeitura(IEnumerable<JsonElement> investimentos)
    {
        foreach (var inv in investimentos)
        {
            // Items without a non-empty id or without a numeric balance or amount are ignored,
            // never stored as zero.
            if (S(inv, "id") is not { Length: > 0 } id) continue;
            if ((N(inv, "balance") ?? N(inv, "amount")) is not { } saldo) continue;
            // A later reading of the same id replaces the earlier one; without a valid date the
            // reading is stamped with today.
            _leitura[id] = (saldo, Dia(S(inv, "date")) ?? _hojeIso);
        }
    }

    /// <summary>Os títulos da instituição ligados a esta aplicação do BRABELIX (vínculos <c>of-inv:</c>).</summary>
    IReadOnlyList<string> IdsLigados(long alvo) => _conn.Query<string>(
        "SELECT substr(id_externo, 8) FROM of_vinculo WHERE tipo='aplicacao' AND alvo_id=@alvo AND id_externo LIKE 'of-inv:%'",
        new { alvo }).ToList();

    /// <summary>A soma das leituras conhecidas dos títulos ligados a esta aplicação, a data mais recente entre elas e
    /// quantos títulos entraram; <c>null</c> quando nenhum tem leitura.</summary>
    public (decimal Soma, string DataDaLeitura, int Quantos)? SomaDosLigados(long alvo)
    {
        // Linked titles with no reading in memory are skipped rather than counted as zero, so the
        // sum covers only what the institution has reported in this session.
        var leituras = IdsLigados(alvo).Where(_leitura.ContainsKey).Select(i => _leitura[i]).ToList();
        // Dates are ISO "yyyy-MM-dd", so the string Max gives the latest reading date.
        return leituras.Count == 0 ? null : (leituras.Sum(x => x.Saldo), leituras.Max(x => x.Data), leituras.Count);
    }

    /// <summary>É a aplicação importada da declaração?</summary>
    bool DaDeclaracao(long aplicacaoId) => _conn.ExecuteScalar<long>(
        "SELECT count(*) FROM aplicacao_financeira a JOIN origem_import o ON o.id = a.origem_id "
        + "WHERE a.id=@aplicacaoId AND o.tipo='dirpf'", new { aplicacaoId }) > 0;

    /// <summary>É a aplicação criada pelo Open Finance?</summary>
    bool DoOpenFinance(long aplicacaoId) => _conn.ExecuteScalar<long>(
        "SELECT count(*) FROM aplicacao_financeira a JOIN origem_import o ON o.id = a.origem_id "
        + "WHERE a.id=@aplicacaoId AND o.tipo='open-finance'", new { aplicacaoId }) > 0;

    /// <summary>A posição da aplicação é a soma dos títulos ligados: quando ela veio da declaração ou quando mais
    /// de um título aponta para ela.</summary>
    bool PosicaoPelaSoma(long alvo) => DaDeclaracao(alvo) || IdsLigados(alvo).Count > 1;

    /// <summary>A aplicação da declaração que casa com este título do Open Finance — mesma classe, mesma instituição,
    /// mesma pessoa, ainda sem vínculo automático ou de resgate — com o valor aplicado dela; <c>null</c> quando não
    /// há exatamente uma, quando o título é de renda variável ou previdência, ou quando a instituição tem caixinhas.</summary>
    public (long grupoId, string nome, decimal principal)? CandidataDaDeclaracao(JsonElement inv, string? conector, long? pessoa)
    {
        // Equities, ETFs and pension titles never match a declaration application, and an
        // institution with caixinhas gets no suggestion, so the same money is not matched twice.
        if (string.IsNullOrWhiteSpace(conector) || EhRendaVariavel(inv) || EhPrevidencia(inv)) return null;
        if (CaixinhasDaInstituicao(conector, pessoa).Count > 0) return null;
        var classe = ClasseETipo(inv).natureza;
        try
        {
            var candidatas = _conn.Query<(long Id, string Nome, string ValorAplicado, string? Banco)>("""
                SELECT a.id, a.nome, a.valor_aplicado, ct.instituicao FROM aplicacao_financeira a
                JOIN origem_import o ON o.id = a.origem_id
                LEFT JOIN conta ct ON ct.id = a.conta_id
                WHERE a.ativa=1 AND o.tipo='dirpf' AND a.classe=@classe
                  AND (@pessoa IS NULL OR ct.pessoa_id = @pessoa)
                  AND NOT EXISTS (SELECT 1 FROM of_vinculo v WHERE v.tipo='aplicacao' AND v.alvo_id = a.id
                                  AND (v.id_externo LIKE 'of-auto:%' OR v.id_externo LIKE 'of-res:%'))
                """, new { classe, pessoa })
                .Where(c => OpenFinanceViewModel.DaMesmaInstituicao(c.Nome, conector)
                         || c.Banco is not null && OpenFinanceViewModel.DaMesmaInstituicao(c.Banco, conector))
                .ToList();
            // Mais de uma da mesma instituição: desempata pela palavra do produto (LCI, CDB, LCA, CRI…) que o
            // título do Open Finance e o nome da aplicação da declaração carregam; sem uma só, nenhuma.
            if (candidatas.Count > 1)
            {
                // Either part may be null; concatenation turns it into an empty string, so the
                // text is never null.
                var texto = (S(inv, "subtype") + " " + S(inv, "name")).ToUpperInvariant();
                var produtos = new[] { "CDB", "RDB", "LCA", "LCI", "LTN", "LFT", "NTN", "TESOURO", "CRI", "CRA",
                                       "DEBENTURE", "FUNDO" }
                    .Where(p => texto.Contains(p, StringComparison.Ordinal)).ToList();
                var pelaPalavra = candidatas
                    .Where(c => produtos.Any(p => c.Nome.ToUpperInvariant().Contains(p, StringComparison.Ordinal)))
                    .ToList();
                // The tie-break must leave exactly one candidate; zero or several matches clear
                // the list and the method returns null.
                candidatas = pelaPalavra.Count == 1 ? pelaPalavra : new();
            }
            if (candidatas.Count != 1) return null;
            var c = candidatas[0];
            // valor_aplicado is stored as invariant text; a value that doesn't parse is reported
            // as 0 instead of failing the match.
            return (c.Id, c.Nome, decimal.TryParse(c.ValorAplicado,
                                                   System.Globalization.NumberStyles.Number,
                                                   System.Globalization.CultureInfo.InvariantCulture,
                                                   out var v) ? v : 0m);
        }
        catch (SqliteException) { return null; }
    }

    /// <summary>As caixinhas (com saldo informado ou aplicações ativas) cuja conta é da instituição — pelo nome da
    /// conta ou pela instituição dela —, por nome, sem repetir.</summary>
    public IReadOnlyList<string> CaixinhasDaInstituicao(string? conector, long? pessoa)
    {
        // Without the caixinha tables the list is empty, which lets CandidataDaDeclaracao go on
        // matching.
        if (string.IsNullOrWhiteSpace(conector) || !SaldoEItensDaCaixinha.Disponivel(_conn)) return [];
        try
        {
            return _conn.Query<(string Nome, string? Banco, string? Instituicao)>("""
                SELECT g.nome, ct.nome, ct.instituicao FROM aplicacao_grupo g JOIN conta ct ON ct.id = g.conta_id
                WHERE (@pessoa IS NULL OR ct.pessoa_id = @pessoa)
                  AND (EXISTS (SELECT 1 FROM caixinha_saldo_informado s WHERE s.grupo_id = g.id)
                      OR EXISTS (SELECT 1 FROM aplicacao_financeira a WHERE a.grupo_id = g.id AND a.ativa = 1
                                 AND a.id IS NOT g.resto_id))
                ORDER BY g.nome
                """, new { pessoa })
                .Where(x => x.Banco is not null && OpenFinanceViewModel.DaMesmaInstituicao(x.Banco, conector)
                         || x.Instituicao is not null && OpenFinanceViewModel.DaMesmaInstituicao(x.Instituicao, conector))
                .Select(x => x.Nome)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (SqliteException) { return []; }
    }

    /// <summary>A caixinha a que ela pertence (se a conta é grande), para o texto que explica a recusa.</summary>
    string? CaixinhaDaAplicacao(long aplicacaoId)
    {
        if (!SaldoEItensDaCaixinha.Disponivel(_conn)) return null;
        try
        {
            return _conn.ExecuteScalar<string?>(
                "SELECT g.nome FROM aplicacao_financeira a JOIN aplicacao_grupo g ON g.id = a.grupo_id WHERE a.id=@aplicacaoId",
                new { aplicacaoId });
        }
        catch (SqliteException) { return null; }
    }

    /// <summary>
    /// At most four names are shown; with six names the text ends with "e mais 2".
    /// </summary>
    static string ListaDeNomes(IReadOnlyList<string> nomes) =>
        string.Join(", ", nomes.Take(4).Select(n => $"«{n}»"))
        + (nomes.Count > 4 ? $" e mais {nomes.Count - 4}" : "");

    /// <summary>A equivalência na outra ponta: por aqui o título ganha o vínculo e o valor dele passa a valer
    /// para o cálculo da aplicação. Se a aplicação a que ele estava ligado só existia por causa do Open
    /// Finance e nada foi lançado nela, some.</summary>
    public string LigarADeclaracao(JsonElement inv, long alvoDec)
    {
        var id = S(inv, "id")
            ?? throw new InvalidOperationException("O investimento veio sem id.");
        if (!DaDeclaracao(alvoDec))
            throw new InvalidOperationException("A aplicação escolhida não veio da declaração.");
        var nomeDec = _aplicacoes.Obter(alvoDec)?.Nome ?? "aplicação da declaração";

        // Título que já está numa caixinha não vai para a declaração: o mesmo dinheiro contaria duas vezes.
        if (_vinculos.Obter("of-inv:" + id) is { } daCaixinha
            && daCaixinha.tipo == "aplicacao" && _vinculos.AlvoExiste(daCaixinha.tipo, daCaixinha.alvoId)
            && CaixinhaDaAplicacao(daCaixinha.alvoId) is { } caixinha)
            return $"Este título está na caixinha «{caixinha}»: ele continua nela e não foi ligado a «{nomeDec}». "
                 + "Ligar à aplicação da declaração contaria o mesmo dinheiro duas vezes.";
        // The reading is stored before the link so that SomaDosLigados already sees this title's
        // balance.
        ConhecerLeitura([inv]);
        // The link is written inside one transaction with the cleanup of the old Open Finance
        // application, so the delete and the new link commit or roll back together.
        var trans = _conn.BeginTransaction();
        try
        {
            // A aplicação que o Open Finance criou para este título sai quando nenhum outro título aponta para ela;
            // se ela já tem movimentos, é dado do usuário: nada é apagado e a ligação nova não é feita.
            var ligadoAntes = _vinculos.Obter("of-inv:" + id);
            var faxina = "";
            // Cleanup only applies when the title pointed at a different application that still
            // exists and was created by Open Finance; declaration or user applications are never
            // deleted here.
            if (ligadoAntes is { tipo: "aplicacao" } a && a.alvoId != alvoDec
                && _vinculos.AlvoExiste(a.tipo, a.alvoId) && DoOpenFinance(a.alvoId))
            {
                var movimentos = _conn.ExecuteScalar<long>(
                    "SELECT count(*) FROM evento_aplicacao WHERE aplicacao_id=@a", new { a = a.alvoId }, trans);
                var presos = _conn.ExecuteScalar<long>(
                    "SELECT count(*) FROM of_vinculo WHERE tipo='aplicacao' AND alvo_id=@a AND id_externo<>@k",
                    new { a = a.alvoId, k = "of-inv:" + id }, trans);
                // With movements the old application holds user data: the whole operation rolls
                // back and no link is made, not just the delete.
                if (movimentos > 0)
                {
                    trans.Rollback();
                    return $"Este título já tem a aplicação «{_aplicacoes.Obter(a.alvoId)?.Nome}» com movimentos "
                         + "lançados — apague os movimentos dela em Investimentos › Aplicações (renda fixa e fundos) antes "
                         + "de ligar à da declaração.";
                }
                // The old application is deleted only when no other title still points at it;
                // "presos" excludes this title's own link, which is about to move.
                if (presos == 0)
                {
                    var nomeVelho = _aplicacoes.Obter(a.alvoId)?.Nome;
                    _conn.Execute("DELETE FROM aplicacao_financeira WHERE id=@a", new { a = a.alvoId }, trans);
                    faxina = $" A aplicação «{nomeVelho}» que o Open Finance tinha criado para este título saiu (era a mesma).";
                }
            }

            // criado_em is set only on first insert; on conflict only tipo and alvo_id change, so
            // the original creation time of the link stays.
            var agoraIso = DateTimeOffset.UtcNow.ToString("O");
            _conn.Execute("""
                INSERT INTO of_vinculo(id_externo, tipo, alvo_id, criado_em)
                VALUES(@k, @t, @a, @agoraIso)
                ON CONFLICT(id_externo) DO UPDATE SET tipo=excluded.tipo, alvo_id=excluded.alvo_id
                """, new { k = "of-inv:" + id, t = "aplicacao", a = alvoDec, agoraIso }, trans);
            trans.Commit();
            // The position is recomputed after the commit from all linked titles, not just this
            // one, since a declaration application reads its position as the sum of its titles.
            var soma = SomaDosLigados(alvoDec);
            if (soma is { } somaLeitura)
                PosicaoInformada.Registrar(_conn, alvoDec, somaLeitura.Soma, somaLeitura.DataDaLeitura);
            var aporteEmissao = AporteDaEmissao(inv, alvoDec);
            return $"Título ligado a «{nomeDec}» (da declaração)"
                 + (soma is { } somas
                    ? $": a posição de hoje é {Fmt(somas.Soma)}, a soma de {Plural.De(somas.Quantos, "título", "títulos")} da instituição." : ".")
                 + " O valor de 31/12 da declaração fica guardado para o Espelho."
                 + faxina
                 + (aporteEmissao is { } ap ? $" O título nasceu em {ap.Dia[8..]}/{ap.Dia[5..7]}/{ap.Dia[..4]}, depois "
                    + $"da declaração: os {Fmt(ap.Valor)} aplicados entraram como aporte nessa data (não são rendimento)."
                    : "");
        }
        finally { trans.Dispose(); }
    }

    /// <summary>O título que nasceu depois da aplicação da declaração (e não depois de hoje): o valor aplicado na
    /// emissão entra uma só vez como aporte na data dela, salvo se já há aporte do mesmo valor até 3 dias dessa data.
    /// Devolve a data e o valor lançados, ou <c>null</c>.</summary>
    public (string Dia, decimal Valor)? AporteDaEmissao(JsonElement inv, long alvoDec)
    {
        var id = S(inv, "id") ?? "";
        // The "of-emissao:" link marks that this title's issue was already turned into an aporte;
        // once present, the method returns null on every later call.
        if (id.Length == 0 || !DaDeclaracao(alvoDec) || _vinculos.Obter("of-emissao:" + id) is not null) return null;
        var emissao = Dia(S(inv, "issueDate")) ?? Dia(S(inv, "purchaseDate"));
        var valorOriginal = N(inv, "amountOriginal");
        var aplicadaEm = _conn.ExecuteScalar<string?>(
            "SELECT data_aplicacao FROM aplicacao_financeira WHERE id=@alvoDec", new { alvoDec });
        // Only an issue strictly after the declaration's application date and not after today
        // qualifies; ISO dates compare correctly as ordinal strings, so "2026-03-10" >
        // "2026-01-05".
        if (emissao is null || valorOriginal is not { } valor || valor <= 0m || aplicadaEm is null
            || string.CompareOrdinal(emissao, aplicadaEm) <= 0 || string.CompareOrdinal(emissao, _hojeIso) > 0)
            return null;
        // An aporte of the same value (within half a cent) dated up to 3 days either side of the
        // issue date counts as already posted, so the issue never enters twice; e.g. issue on
        // 2026-03-10 matches aportes from 2026-03-07 to 2026-03-13.
        var jaLancado = _conn.ExecuteScalar<long>("""
            SELECT count(*) FROM evento_aplicacao WHERE aplicacao_id=@alvoDec AND tipo='aporte'
              AND abs(CAST(valor AS REAL) - CAST(@v AS REAL)) < 0.005
              AND data BETWEEN date(@emissao,'-3 day') AND date(@emissao,'+3 day')
            """, new { alvoDec, v = valor.ToString(CultureInfo.InvariantCulture), emissao });
        if (jaLancado > 0) return null;
        var origemId = _origens.Inserir(new OrigemImport(0, "open-finance",
            "Open Finance · emissão do título " + TextoSemDocumento.Mascarar(S(inv, "name") ?? id),
            "of-emissao:" + id, "of:emissao|" + emissao, "")).Id;
        var evento = _eventos.Inserir(EventoAplicacao.Novo(alvoDec, "aporte", emissao, valor, origemId), null);
        // The link is written last so that the title is marked as already posted.
        _vinculos.Definir("of-emissao:" + id, "evento", evento.Id, null);
        return (emissao, valor);
    }

    public Conferencia ConferirInvestimento(JsonElement inv) => ConferirInvestimento(inv, null, null);
}
