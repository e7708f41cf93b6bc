using System.Globalization;
using System.Text;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

public sealed class SaldoEmContaService
{
    /// <summary>
    /// Tipos de conta que movimentam dinheiro de fato. O cartão fica de fora: a compra no cartão só sai da
    /// conta quando a fatura é paga, e contá-la nos dois lados a duplicaria.
    /// </summary>
    public static readonly IReadOnlySet<string> TiposEmConta = new HashSet<string>(StringComparer.Ordinal)
    {
        "corrente", "poupanca", "dinheiro",
    };

    /// <summary>Palavras comuns a qualquer pagamento de fatura, que não identificam o cartão pelo nome.</summary>
    private static readonly HashSet<string> PalavrasGenericas = new(StringComparer.Ordinal)
    {
        "CARTAO", "CREDITO", "FATURA", "PAGAMENTO", "CONTA", "VISA", "MASTERCARD", "ELO",
    };

    /// <summary>Dias de folga para ligar um pagamento de fatura à fatura certa.</summary>
    public const int DiasDoCasamento = 20;

    private readonly SqliteConnection _conn;
    private readonly ExtratoService _extrato;
    private readonly PrevistoRepository _prev;
    private readonly FaturaCartaoService _faturas;
    private readonly Func<string, bool> _ehPagamentoDeFatura;

    public SaldoEmContaService(SqliteConnection conn, Func<string, bool>? ehPagamentoDeFatura = null)
    {
        _conn = conn;
        _extrato = new ExtratoService(conn);
        _prev = new PrevistoRepository(conn);
        _faturas = new FaturaCartaoService(conn);
        // By default, any description that contains "fatura", in any case, counts as a card bill
        // payment. A null description counts as not a payment.
        _ehPagamentoDeFatura = ehPagamentoDeFatura
            ?? (d => (d ?? "").Contains("fatura", StringComparison.OrdinalIgnoreCase));
    }

    private sealed record ContaDoRecorte(long Id, string Nome, string Tipo, string Moeda, bool Ativa,
        long? PessoaId, string? Natureza, int? DiaFechamento, int? DiaVencimento);

    /// <summary>
    /// Todas as contas, lidas por uma leitura crua, ativas ou não. A coluna do pagador é opcional: numa base
    /// sem ela, lê nula e o recorte de empresa cai no padrão conservador de deixar a conta de fora.
    /// </summary>
    private IReadOnlyList<ContaDoRecorte> TodasAsContas()
    {
        // A forma nova (com pagador e os dois dias do cartão) e a anterior: sem a coluna do pagador, lê-se
        // nula, e o recorte de empresa cai no padrão conservador de deixar a conta de fora.
        try
        {
            return LerContas("""
                SELECT c.id, c.nome, c.tipo, c.moeda, c.ativa, c.pessoa_id, p.natureza, c.dia_fechamento, c.dia_vencimento
                  FROM conta c LEFT JOIN pessoa p ON p.id = c.pessoa_id ORDER BY c.id
                """);
        }
        catch (SqliteException)
        {
            // An older database without pessoa fills the payer columns with NULL, so no account
            // counts as a company and none matches a specific person.
            return LerContas("SELECT id, nome, tipo, moeda, ativa, NULL, NULL, dia_fechamento, dia_vencimento FROM conta ORDER BY id");
        }
    }

    private List<ContaDoRecorte> LerContas(string sql)
    {
        // A value that is not an integer, such as text in a numeric column, is read as null
        // instead of throwing.
        static long? Num(SqliteDataReader r, int i) => r.IsDBNull(i)
            ? null : long.TryParse(Texto(r, i), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;
        var contas = new List<ContaDoRecorte>();
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = sql;
        using var r = cmd.ExecuteReader();
        // A missing currency defaults to BRL, and a missing active flag counts as active.
        while (r.Read()) contas.Add(new ContaDoRecorte(Num(r, 0) ?? 0, Texto(r, 1) ?? "", Texto(r, 2) ?? "",
            Texto(r, 3) is { Length: > 0 } mo ? mo : "BRL", (Num(r, 4) ?? 1) != 0, Num(r, 5),
            Texto(r, 6), (int?)Num(r, 7), (int?)Num(r, 8)));
        return contas;
    }

    internal static string? Texto(SqliteDataReader r, int i)
    {
        if (r.IsDBNull(i)) return null;
        // Text stored as a BLOB is decoded as UTF-8 so that it compares the same as TEXT.
        return r.GetValue(i) is byte[] bytes
            ? Encoding.UTF8.GetString(bytes)
            : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture);
    }

    private static bool EhEmpresa(ContaDoRecorte c) => string.Equals(c.Natureza, "juridica", StringComparison.Ordinal);

    /// <summary>Uma conta pertence ao recorte? Decide-se pela pessoa da conta, não pelo lançamento.</summary>
    private static bool NoRecorte(ContaDoRecorte c, string recorte) => recorte switch
    {
        "empresas" => EhEmpresa(c),
        "familia" => !EhEmpresa(c),
        _ => RecorteDaAgenda.PessoaDe(recorte) is { } p ? c.PessoaId == p : !EhEmpresa(c),
    };

    /// <summary>
    /// Um compromisso sem conta vale na família e não vale no recorte de empresa nem no de uma pessoa:
    /// contá-lo nos dois lados duplicaria o total.
    /// </summary>
    private static bool SemContaEntra(string recorte) => recorte switch
    {
        "familia" => true,
        "empresas" => false,
        _ => RecorteDaAgenda.PessoaDe(recorte) is null,
    };

    public IReadOnlyList<OpcaoDeRecorte> Opcoes()
    {
        var r = new List<OpcaoDeRecorte>
        {
            new("familia", "Família (pessoa física)", "da família (pessoa física)"),
        };
        // Pessoas SEM nenhuma conta ficam de fora: um cadastro solto não é um saldo que se olhe.
        List<(long Id, string Nome, string Natureza)> pessoas;
        try
        {
            pessoas = _conn.Query<(long Id, string Nome, string Natureza)>(
                "SELECT p.id, p.nome, p.natureza FROM pessoa p " +
                "WHERE EXISTS (SELECT 1 FROM conta c WHERE c.pessoa_id = p.id) ORDER BY p.nome").AsList();
        }
        catch (SqliteException) { return r; } // uma base sem o pagador segue só com a família
        // Anything not marked juridica, including null, is treated as an individual. Blank names
        // are hidden.
        var fisicas = pessoas.Where(p => p.Natureza != "juridica" && !string.IsNullOrWhiteSpace(p.Nome)).ToList();
        var juridicas = pessoas.Where(p => p.Natureza == "juridica" && !string.IsNullOrWhiteSpace(p.Nome)).ToList();
        foreach (var p in fisicas) r.Add(new OpcaoDeRecorte(RecorteDaAgenda.DaPessoa(p.Id), p.Nome.Trim(), "de " + p.Nome.Trim()));
        if (juridicas.Count > 0) r.Add(new OpcaoDeRecorte("empresas", "Empresas (pessoa jurídica)", "das empresas (pessoa jurídica)"));
        foreach (var p in juridicas) r.Add(new OpcaoDeRecorte(RecorteDaAgenda.DaPessoa(p.Id), p.Nome.Trim() + " (empresa)", "de " + p.Nome.Trim()));
        return r;
    }

    public IReadOnlySet<long> ContasDoRecorte(string recorte) =>
        TodasAsContas().Where(c => NoRecorte(c, recorte)).Select(c => c.Id).ToHashSet();

    /// <summary>Só as que movimentam dinheiro: o cartão de crédito não entra no saldo.</summary>
    public IReadOnlySet<long> ContasEmConta(string recorte) =>
        TodasAsContas().Where(c => NoRecorte(c, recorte) && TiposEmConta.Contains(c.Tipo)).Select(c => c.Id).ToHashSet();

    /// <summary>Um compromisso entra no cálculo? Sem conta, vale na família e não vale nas empresas.</summary>
    public bool CompromissoNoRecorte(Previsto p, IReadOnlySet<long> contasDoRecorte, string recorte) =>
        p.ContaId is long c ? contasDoRecorte.Contains(c) : SemContaEntra(recorte);

    /// <summary>Saldo até uma data nas contas em conta do recorte.</summary>
    public decimal SaldoEmConta(string recorte, string ateIso)
    {
        var mascara = ContasEmConta(recorte);
        // A missing converted balance counts as zero, so an account without a rate adds nothing to
        // the total.
        return _extrato.SaldosPorConta(ateIso).Where(s => mascara.Contains(s.Conta.Id)).Sum(s => s.SaldoBrl ?? 0);
    }

    public decimal SaldoEmContaDeHoje(string recorte, string hojeIso)
    {
        var mascara = ContasEmConta(recorte);
        return _extrato.SaldosPorContaDeHoje(hojeIso).Where(s => mascara.Contains(s.Conta.Id)).Sum(s => s.SaldoBrl ?? 0);
    }

    /// <summary>
    /// Os compromissos em aberto de um recorte, já restritos às contas ativas em conta dele.
    /// </summary>
    public IReadOnlyList<Previsto> CompromissosEmAberto(string recorte)
    {
        var contas = TodasAsContas();
        // Inactive accounts are left out here, but ContasEmConta keeps them, so past balances
        // still include them.
        var emConta = contas.Where(c => c.Ativa && NoRecorte(c, recorte) && TiposEmConta.Contains(c.Tipo)).Select(c => c.Id).ToHashSet();
        var semConta = SemContaEntra(recorte);
        return _prev.Listar()
            .Where(p => PrevisaoService.EhFluxo(p) && !p.Baixado && (p.ContaId is long c ? emConta.Contains(c) : semConta))
            .OrderBy(p => p.Data, StringComparer.Ordinal).ThenBy(p => p.Id).ToList();
    }

    /// <summary>
    /// As faturas em aberto de cada cartão do recorte, por vencimento, em reais e com o sinal de saída
    /// (<see cref="FaturasDaBase"/>); guardadas na memória da base.
    /// </summary>
    public IReadOnlyList<FaturaNoVencimento> Faturas(string recorte, string hojeIso) => MemoriaDaBase.Lembrar(_conn,
        $"emconta.faturas|{_ehPagamentoDeFatura.Method.MetadataToken}|{recorte}|{hojeIso}",
        () => FaturasDaBase(recorte, hojeIso));

    private IReadOnlyList<FaturaNoVencimento> FaturasDaBase(string recorte, string hojeIso)
    {
        // A date that cannot be read, or one before 1900, yields no bills instead of throwing.
        if (!DateTime.TryParseExact(hojeIso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var hoje) || hoje.Year < 1900)
            return Array.Empty<FaturaNoVencimento>();
        var contas = TodasAsContas();
        var cartoes = contas.Where(c => NoRecorte(c, recorte) && string.Equals(c.Tipo, "cartao", StringComparison.Ordinal)).ToList();
        if (cartoes.Count == 0) return Array.Empty<FaturaNoVencimento>();
        // The rate date lies past any real date, so the rate read is taken as the latest one in
        // effect.
        var cot = _extrato.CotacaoDasMoedas("9999-12-31");
        // O par de cada compromisso, se já estiver feito: esses itens não voltam a pesar na fatura.
        var paresDosCartoes = ContaDoParDeCadaCompromisso();
        var compromissos = _prev.Listar();
        var comFatura = new Dictionary<long, SortedDictionary<string, decimal>>();
        foreach (var c in cartoes)
        {
            var taxa = 1m;
            // Um cartão em moeda sem cotação não tem valor em reais, e fica de fora.
            if (!string.Equals(c.Moeda, "BRL", StringComparison.OrdinalIgnoreCase) && !cot.TryGetValue(c.Moeda, out taxa)) continue;
            var total = new SortedDictionary<string, decimal>(StringComparer.Ordinal);
            try
            {
                // Um pagamento pode cobrir mais de uma fatura: o que sobra dele vai às faturas ABERTAS em ordem.
                var sobra = _faturas.PagamentoSobrando(c.Id, hojeIso);
                foreach (var x in _faturas.Faturas(c.Id, hojeIso))
                {
                    var aberto = x.EmAberto;
                    // Only bills still "aberta" take the leftover payment. It is spent in the
                    // order the service returns the bills. For example, a leftover of 300 against
                    // open bills of 200 and 250 leaves 0 and 150.
                    if (x.Situacao == "aberta" && sobra > 0m && aberto > 0m)
                    {
                        var u = Math.Min(aberto, sobra);
                        aberto -= u; sobra -= u;
                    }
                    // Amounts are added per due date, because two cycles of the same card could
                    // share a due date.
                    if (aberto > 0m) total[x.VencimentoIso] = (total.TryGetValue(x.VencimentoIso, out var v) ? v : 0m) + aberto;
                }
            }
            // Uma conta cujo calendário chega ruim não some: segue sem fatura.
            catch (Exception e) when (e is ArgumentException or InvalidOperationException or FormatException or SqliteException) { continue; }
            foreach (var p in compromissos)
            {
                // Only open flow items on this card are netted, skipping paired ones, which the
                // agenda already settles, and zero amounts, which would change nothing.
                if (p.ContaId != c.Id || !PrevisaoService.EhFluxo(p) || p.Baixado || paresDosCartoes.ContainsKey(p.Id) || p.Valor == 0m) continue;
                if (!DateTime.TryParseExact(p.Data, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dataCompromisso)) continue;
                // The day before the commitment is handed to ProximaOcorrencia with the closing
                // day, so a date that falls on the closing day lands in the cycle that closes on
                // it. The card's closing and due days are dereferenced with !, so a card missing
                // either one throws here, outside the try above.
                var vencimentoIso = FaturaCartaoService.VencimentoDaFatura(FaturaCartaoService.ProximaOcorrencia(dataCompromisso.AddDays(-1), c.DiaFechamento!.Value), c.DiaFechamento.Value, c.DiaVencimento!.Value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // The commitment value is subtracted. An outflow (negative value) raises the bill
                // due that day, and a credit such as a refund lowers it.
                total[vencimentoIso] = (total.TryGetValue(vencimentoIso, out var existente) ? existente : 0m) - p.Valor;
            }
            // Only cycles still positive are kept, so a cycle wiped out by payments or credits
            // never shows up as a bill. Amounts are converted at the card's rate and rounded to
            // cents away from zero, for example 10.005 becomes 10.01.
            comFatura[c.Id] = new SortedDictionary<string, decimal>(total.Where(k => k.Value > 0m)
                .ToDictionary(k => k.Key, k => decimal.Round(k.Value * taxa, 2, MidpointRounding.AwayFromZero)), StringComparer.Ordinal);
        }
        // Cada compromisso de pagamento é ligado à fatura ainda livre mais perto da data dele, dentro da folga.
        var pagaPor = new Dictionary<(long, string), long>();
        var nomeDoCartao = cartoes.ToDictionary(c => c.Id, c => c.Nome);
        var historico = PagamentosJaFeitos(contas.Where(c => NoRecorte(c, recorte) && TiposEmConta.Contains(c.Tipo)).Select(c => c.Id).ToHashSet());
        foreach (var p in CompromissosEmAberto(recorte))
        {
            if (p.Valor >= 0m || p.ContaId is null) continue;
            // A payment must be an outflow with an account, tied to a card that has bills left.
            // Otherwise it links to no bill and the bill stays in the projection at full value.
            if (CartaoQuePaga(p, paresDosCartoes, historico, cartoes, comFatura) is not { } cartao || !comFatura.TryGetValue(cartao, out var ciclo)
                || !DateTime.TryParseExact(p.Data, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var data)) continue;
            string? proximo = null;
            var menor = int.MaxValue;
            foreach (var vencimento in ciclo.Keys)
            {
                // Each bill takes at most one payment. The first commitment in date order wins the
                // nearest free due date, so later ones move to the next bill or to none.
                if (pagaPor.ContainsKey((cartao, vencimento))) continue;
                var dias = Math.Abs((DateTime.ParseExact(vencimento, "yyyy-MM-dd", CultureInfo.InvariantCulture) - data).Days);
                // A tie in distance keeps the earlier due date, because only a strictly smaller
                // distance replaces it. Distances over DiasDoCasamento are never linked, so a
                // payment 21 days away from every bill links to none.
                if (dias <= DiasDoCasamento && dias < menor) { menor = dias; proximo = vencimento; }
            }
            if (proximo is not null) pagaPor[(cartao, proximo)] = p.Id;
        }
        var r = new List<FaturaNoVencimento>();
        foreach (var (cartao, ciclo) in comFatura)
            foreach (var (vencimento, valor) in ciclo)
                r.Add(new FaturaNoVencimento(cartao, (nomeDoCartao[cartao] ?? "").Trim(), vencimento, -valor,
                    pagaPor.TryGetValue((cartao, vencimento), out var compromisso) ? compromisso : null));
        return r.OrderBy(f => f.VencimentoIso, StringComparer.Ordinal).ThenBy(f => f.CartaoId).ToList();
    }

    /// <summary>
    /// Qual cartão um compromisso paga: o do par já feito, o que as transferências com a mesma descrição
    /// já pagaram, ou o único cujo nome aparece na descrição; sem certeza, nenhum.
    /// </summary>
    private long? CartaoQuePaga(Previsto c, IReadOnlyDictionary<long, long> pares, IReadOnlyDictionary<(long, string), long> historico, IReadOnlyList<ContaDoRecorte> cartoes, IReadOnlyDictionary<long, SortedDictionary<string, decimal>> comFatura)
    {
        // A known pair decides on its own. If the paired account is not a card in this slice, the
        // answer is "none" and the description is not tried.
        if (pares.TryGetValue(c.Id, out var contaDoPar))
            return cartoes.Any(k => k.Id == contaDoPar) ? contaDoPar : null;
        var semNumero = RegraDeCategoriaRepository.Normalizar(c.Descricao);
        // History is checked before the "fatura" predicate, so a recurring transfer to a card is
        // recognized even when its description lacks the word.
        if (semNumero.Length > 0 && historico.TryGetValue((c.ContaId!.Value, semNumero), out var doHistorico)) return doHistorico;
        if (!_ehPagamentoDeFatura(c.Descricao)) return null;
        var palavras = semNumero.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
        // A card name matches through words of three or more characters that are not generic, so
        // "CARTAO VISA" matches no payment. Only cards that have bills are considered.
        var donosPelaSenha = cartoes.Where(k => comFatura.ContainsKey(k.Id) && RegraDeCategoriaRepository.Normalizar(k.Nome).Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(p => p.Length >= 3 && !PalavrasGenericas.Contains(p) && palavras.Contains(p))).Select(k => k.Id).Distinct().ToList();
        if (donosPelaSenha.Count == 1) return donosPelaSenha[0];
        var quaisComFatura = cartoes.Where(k => comFatura.ContainsKey(k.Id)).Select(k => k.Id).ToList();
        // With no name match, the single card with bills is taken. When two or more cards match by
        // name, the result is none rather than a guess.
        return donosPelaSenha.Count == 0 && quaisComFatura.Count == 1 ? quaisComFatura[0] : null;
    }

    /// <summary>Para cada conta e descrição normalizada, o cartão que as transferências já feitas mais pagaram.</summary>
    private IReadOnlyDictionary<(long, string), long> PagamentosJaFeitos(IReadOnlySet<long> contasEmConta)
    {
        var r = new Dictionary<(long, string), long>();
        if (contasEmConta.Count == 0) return r;
        try
        {
            var pagamentos = _conn.Query<(long Conta, string Descricao, long Cartao)>(
                """
                SELECT l.conta_id, l.descricao, o.conta_id FROM lancamento l
                  JOIN lancamento o ON o.transferencia_id = l.transferencia_id AND o.id <> l.id
                  JOIN conta k ON k.id = o.conta_id AND k.tipo = 'cartao'
                 WHERE l.transferencia_id IS NOT NULL AND l.conta_id IN (SELECT value FROM json_each(@contas))
                """, new { contas = System.Text.Json.JsonSerializer.Serialize(contasEmConta.ToList()) })
                .Select(x => (x.Conta, Descricao: RegraDeCategoriaRepository.Normalizar(x.Descricao), x.Cartao))
                .Where(x => x.Descricao.Length > 0);
            foreach (var g in pagamentos.GroupBy(x => (x.Conta, x.Descricao)))
                r[g.Key] = g.GroupBy(x => x.Cartao).OrderByDescending(x => x.Count()).ThenBy(x => x.Key).First().Key;
        }
        // Uma base sem a coluna de transferência não tem histórico, e segue-se sem ele.
        catch (SqliteException) { r.Clear(); }
        return r;
    }

    /// <summary>A conta do par de cada compromisso pareado na agenda: pelo grupo da recorrência ou pelo previsto apontado.</summary>
    private IReadOnlyDictionary<long, long> ContaDoParDeCadaCompromisso()
    {
        var r = new Dictionary<long, long>();
        try
        {
            var linhas = _conn.Query<(string Chave, string Valor)>(
                "SELECT chave, valor FROM preferencia WHERE chave LIKE 'agenda.par.%'").ToList();
            if (linhas.Count == 0) return r;
            var grupos = new Dictionary<string, long?>(StringComparer.Ordinal);
            var titulos = linhas.Where(p => !p.Chave.StartsWith("agenda.par.titulo.", StringComparison.Ordinal))
                .ToDictionary(p => p.Chave.Substring("agenda.par.".Length), p => p.Valor, StringComparer.Ordinal);
            var itens = linhas.Where(p => p.Chave.StartsWith("agenda.par.titulo.", StringComparison.Ordinal)).ToList();
            foreach (var p in _prev.Listar())
            {
                // Non-title keys map a recurrence group to a title, and the recurrence's account
                // is then looked up by that title. Titles are cached so each one is queried only
                // once.
                if (string.IsNullOrEmpty(p.Grupo) || !titulos.TryGetValue(p.Grupo, out var titulo)) continue;
                // The cache also stores null, so a title with no recurrence is not queried again.
                if (!grupos.TryGetValue(titulo, out var conta)) grupos[titulo] = conta = _conn.QuerySingleOrDefault<long?>("SELECT conta_id FROM recorrencia WHERE grupo=@g", new { g = titulo });
                if (conta is { } ct) r[p.Id] = ct;
            }
            foreach (var (chave, valor) in itens)
            {
                // Title keys carry the source commitment id in the key and the pair's commitment
                // id in the value. Non-numeric ones are skipped, since NumberStyles.None also
                // rejects signs and spaces.
                if (!long.TryParse(chave.Substring("agenda.par.titulo.".Length), NumberStyles.None, CultureInfo.InvariantCulture, out var idOrigem)
                    || !long.TryParse(valor, NumberStyles.None, CultureInfo.InvariantCulture, out var idDoPar)) continue;
                if (_conn.QuerySingleOrDefault<long?>("SELECT conta_id FROM previsto WHERE id=@idDoPar", new { idDoPar }) is { } ct) r[idOrigem] = ct;
            }
        }
        // Uma base sem as tabelas não tem par lido, e segue-se sem ele.
        catch (SqliteException) { r.Clear(); }
        return r;
    }

    /// <summary>
    /// Os lançamentos reais das contas em conta do recorte, em reais pela cotação vigente; lidos uma vez e
    /// guardados na memória da base.
    /// </summary>
    private List<(long Id, string Iso, decimal Reais, long ContaId)> Reais(string recorte) =>
        MemoriaDaBase.Lembrar(_conn, "emconta.reais|" + recorte, () => ReaisDaBase(recorte));

    private List<(long Id, string Iso, decimal Reais, long ContaId)> ReaisDaBase(string recorte)
    {
        var contas = ContasEmConta(recorte);
        var r = new List<(long Id, string Iso, decimal Reais, long ContaId)>();
        if (contas.Count == 0) return r;
        var cot = _extrato.CotacaoDasMoedas("9999-12-31");
        foreach (var (id, data, valor, moeda, conta) in _conn.Query<(long, string, string, string, long)>(
            "SELECT l.id, l.data, l.valor, COALESCE(c.moeda,'BRL'), l.conta_id FROM lancamento l JOIN conta c ON c.id = l.conta_id WHERE l.conta_id IN (SELECT value FROM json_each(@contas))", new { contas = System.Text.Json.JsonSerializer.Serialize(contas.ToList()) }))
        {
            // Rows with an invalid date or a value that cannot be read are dropped. Rows in a
            // currency with no rate are dropped too, not counted at 1:1.
            if (!DataCalendario.EhValida(data) || !decimal.TryParse(valor, NumberStyles.Number, CultureInfo.InvariantCulture, out var v)) continue;
            if (!string.Equals(moeda, "BRL", StringComparison.OrdinalIgnoreCase))
            {
                if (!cot.TryGetValue(moeda, out var taxa)) continue;
                v *= taxa;
            }
            r.Add((id, data, v, conta));
        }
        return r;
    }

    /// <summary>
    /// O saldo projetado: reais, compromissos em aberto e faturas que entram na projeção, com a última data
    /// que entrou e quantos itens já venceram.
    /// </summary>
    public ProjetadoEmConta Projetado(string recorte, string hojeIso)
    {
        decimal total = 0m; string? ate = null;
        // The end date only moves forward and ignores invalid dates. It compares ISO strings
        // ordinally, which for yyyy-MM-dd is the same as date order.
        void Ate(string? iso) { if (DataCalendario.EhValida(iso) && (ate is null || string.CompareOrdinal(iso, ate) > 0)) ate = iso; }
        var faltam = 0;
        foreach (var (id, iso, reais, conta) in Reais(recorte))
        { total += reais; Ate(iso); }
        foreach (var c in CompromissosEmAberto(recorte))
        { total += PrevisaoService.Centavos(c.Valor); Ate(c.Data); if (DataCalendario.EhValida(c.Data) && string.CompareOrdinal(c.Data, hojeIso) < 0) faltam++; }
        foreach (var f in Faturas(recorte, hojeIso))
            if (f.EntraNaProjecao)
            { total += f.Valor; Ate(f.VencimentoIso); if (string.CompareOrdinal(f.VencimentoIso, hojeIso) < 0) faltam++; }
        return new ProjetadoEmConta(total, ate, faltam);
    }

    /// <summary>Quantos compromissos em aberto de um recorte estão atrasados, sem projetar saldo. Alimenta só o banner.</summary>
    public int VencidosEmAberto(string recorte, string hojeIso) =>
        CompromissosEmAberto(recorte).Count(p => DataCalendario.EhValida(p.Data) && string.CompareOrdinal(p.Data, hojeIso) < 0) +
        Faturas(recorte, hojeIso).Count(f => f.EntraNaProjecao && string.CompareOrdinal(f.VencimentoIso, hojeIso) < 0);

    /// <summary>
    /// O saldo projetado acumulado, para cada dia de <paramref name="deIso"/> a <paramref name="ateIso"/>.
    ///
    /// O que cai antes de <paramref name="deIso"/> ou sem data válida entra na abertura; o que passa de
    /// <paramref name="ateIso"/> fica de fora.
    /// </summary>
    public IReadOnlyDictionary<string, decimal> ProjecaoDiaria(string recorte, string hojeIso, string deIso, string ateIso)
    {
        decimal abertura = 0m;
        var porDia = new Dictionary<string, decimal>(StringComparer.Ordinal);
        void Acumular(string? data, decimal v)
        {
            // Invalid dates go into the opening balance, so their money is not lost from the
            // running total.
            if (!DataCalendario.EhValida(data)) { abertura += v; return; }
            if (string.CompareOrdinal(data, ateIso) > 0) return;
            if (string.CompareOrdinal(data, deIso) < 0) { abertura += v; return; }
            porDia[data] = porDia.TryGetValue(data, out var x) ? x + v : v;
        }
        foreach (var (id, iso, reais, conta) in Reais(recorte)) Acumular(iso, reais);
        foreach (var c in CompromissosEmAberto(recorte)) Acumular(c.Data, PrevisaoService.Centavos(c.Valor));
        foreach (var f in Faturas(recorte, hojeIso)) if (f.EntraNaProjecao) Acumular(f.VencimentoIso, f.Valor);
        // ParseExact throws if deIso or ateIso is not yyyy-MM-dd. If de is after ate, the result
        // is empty.
        var dia = DateTime.ParseExact(deIso, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var fim = DateTime.ParseExact(ateIso, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var corrente = abertura;
        var r = new Dictionary<string, decimal>(StringComparer.Ordinal);
        for (; dia <= fim; dia = dia.AddDays(1))
        {
            var iso = dia.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Every day in the range gets an entry, even days with no movement, and each one
            // carries the running balance. For example, an opening of 100 and -30 on the second
            // day gives 100, 70, 70.
            if (porDia.TryGetValue(iso, out var soma)) corrente += soma;
            r[iso] = corrente;
        }
        return r;
    }

    /// <summary>
    /// Quanto da POSIÇÃO de hoje não é de ontem: os lançamentos de hoje. Sem nenhum, nada mudou, e o
    /// aviso não aparece.
    /// </summary>
    public decimal FolgaDeHoje(string recorte, string hojeIso)
    {
        var ids = RealizadoDaInstituicao.Linhas(_conn, hojeIso).Select(l => l.Item1).ToHashSet();
        // Only bank-realized entries for today that also belong to this slice's accounts count.
        return ids.Count == 0 ? 0 : Reais(recorte).Where(r => ids.Contains(r.Id)).Sum(r => r.Reais);
    }

    /// <summary>
    /// Os lançamentos reais por dia entre <paramref name="deIso"/> e <paramref name="ateIso"/>, em quantidade e
    /// total; o que já está na grade na mesma data fica de fora.
    /// </summary>
    public IReadOnlyDictionary<string, LancadosDoDia> LancadosPorDia(string recorte, string deIso, string ateIso,
        IReadOnlyDictionary<long, string>? jaNaGrade = null)
    {
        var r = new Dictionary<string, LancadosDoDia>(StringComparer.Ordinal);
        foreach (var (id, iso, reais, conta) in Reais(recorte))
        {
            // Já está na grade nesta data: não conta de novo.
            if (jaNaGrade is not null && jaNaGrade.TryGetValue(id, out var onde) && onde == iso) continue;
            if (string.CompareOrdinal(iso, deIso) < 0 || string.CompareOrdinal(iso, ateIso) > 0) continue;
            r[iso] = r.TryGetValue(iso, out var x) ? new LancadosDoDia(x.Quantos + 1, x.Total + reais)
                : new LancadosDoDia(1, reais);
        }
        return r;
    }
}
