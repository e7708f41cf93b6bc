using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

public static class ArvoreDoPatrimonio
{
    private static readonly (string Nome, string Icone, string[] Tipos)[] Grupos =
    {
        ("CONTAS BANCÁRIAS",      "🏦", new[] { "corrente", "poupanca" }),
        ("CARTÃO DE CRÉDITO",     "💳", new[] { "cartao" }),
        ("INVESTIMENTO",          "📈", new[] { "corretora", "investimento" }),
        ("EXTERIOR",              "🌐", new[] { "exterior" }),
        ("CARTEIRA",              "👛", new[] { "dinheiro" }),
        ("OUTRAS",                "📂", new[] { "outra" }),
    };

    public const string RamoDasContasECartoes = "CONTAS E CARTÕES";
    public const string GrupoBens = "BENS";
    public const string GrupoDividas = "DÍVIDAS";
    public const string GrupoCreditos = "CRÉDITOS A RECEBER";
    public const string GrupoEmprestimosNoExterior = "EMPRÉSTIMOS NO EXTERIOR";
    public const string GrupoAplicacoes = "APLICAÇÕES";
    public const string SemCorretora = "Exterior · sem corretora";

    public static string? RamoDoGrupo(string nomeDoGrupo)
        => nomeDoGrupo is "CONTAS BANCÁRIAS" or "CARTÃO DE CRÉDITO"
            ? RamoDasContasECartoes : null;

    public static IReadOnlyList<string> TiposCobertos =>
        Grupos.SelectMany(g => g.Tipos).ToList();

    public static IReadOnlyList<string> NomesDosGrupos => Grupos.Select(g => g.Nome).ToList();

    /// <summary>A instituição de uma conta sai do texto livre que o usuário
    /// digitou — `Nubank`, `NUBANK`, `Nu Pagamentos` são a mesma casa. Colapsa
    /// as variações conhecidas no nome da rede; o que não se reconhece fica
    /// como foi digitado, porque uma instituição nova é dado, não erro.</summary>
    public static string NomeDaInstituicao(string? instituicao)
    {
        var texto = (instituicao ?? "").Trim();
        if (texto.Length == 0) return "Outras";

        // Decomposing to FormD and dropping the combining marks lets "Itaú" and "ITAU" reach the
        // same prefix test.
        var sem_acento = new string(texto.Normalize(System.Text.NormalizationForm.FormD)
            .Where(c => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                        != System.Globalization.UnicodeCategory.NonSpacingMark).ToArray());

        var n = sem_acento.ToUpperInvariant();
        // The "NU " prefix with its space keeps names like "NUCLEO" from turning into Nubank; the
        // bare "NU" is matched exactly.
        if (n.StartsWith("NU ", StringComparison.Ordinal) || n.StartsWith("NUBANK", StringComparison.Ordinal)
            || n == "NU") return "Nubank";
        if (n.StartsWith("ITAU", StringComparison.Ordinal)) return "Itaú";
        if (n.StartsWith("MERCADO PAGO", StringComparison.Ordinal)
            || n.StartsWith("MERCADOPAGO", StringComparison.Ordinal)) return "Mercado Pago";
        // BTG is matched anywhere in the text, not only at the start, so any name containing those
        // letters joins BTG Pactual.
        if (n.Contains("BTG", StringComparison.Ordinal)) return "BTG Pactual";
        if (n.StartsWith("AVENUE", StringComparison.Ordinal)) return "Avenue";

        // The untouched input is returned, keeping its accents and case, not the upper-case form
        // used for matching.
        return texto;
    }

    /// <summary>A posição do tipo na ordem dos grupos; o tipo que nenhum grupo
    /// cobre vai para o fim.</summary>
    private static int OrdemDoTipo(string tipo)
    {
        for (var i = 0; i < Grupos.Length; i++)
            if (Grupos[i].Tipos.Contains(tipo)) return i;
        // An unknown type sorts after all grouped types instead of failing.
        return Grupos.Length;
    }

    /// <summary>As contas, aplicações e papéis de uma entidade agrupados pela
    /// instituição — as conhecidas primeiro, "Outras" e o exterior sem
    /// corretora por último.</summary>
    private static IReadOnlyList<InstituicaoNaArvore> PorInstituicao(
        List<ContaNaArvore> minhas, List<AplicacaoNaArvore> aplicacoes,
        bool mostrarOcultas, List<PapelDoExteriorNaArvore>? papeis = null)
    {
        papeis ??= new List<PapelDoExteriorNaArvore>();
        // A conta de investimento zerada que só guarda aplicações aparece
        // pelas aplicações, e não como conta vazia.
        var guardam = aplicacoes.Where(a => a.ContaId.HasValue)
            .Select(a => a.ContaId!.Value).ToHashSet();

        static string InstituicaoDaConta(ContaNaArvore c) => NomeDaInstituicao(c.Instituicao);
        static string InstituicaoDaAplicacao(AplicacaoNaArvore a) => NomeDaInstituicao(a.Instituicao);
        static string InstituicaoDoPapel(PapelDoExteriorNaArvore p) =>
            p.Instituicao is not null ? NomeDaInstituicao(p.Instituicao) : SemCorretora;

        // Only a zero-balance investment or brokerage account that some application points to is
        // hidden this way; any balance keeps the account visible.
        bool SoGuardaAplicacoes(ContaNaArvore c) =>
            (c.Tipo is "investimento" or "corretora") && c.Saldo == 0m && guardam.Contains(c.Id);

        // Every institution name that appears in accounts, applications or foreign papers becomes
        // a node. Nodes left with no visible account, application or paper are dropped by the
        // Where below.
        return minhas.Select(InstituicaoDaConta)
            .Concat(aplicacoes.Select(InstituicaoDaAplicacao))
            .Concat(papeis.Select(InstituicaoDoPapel))
            .Distinct()
            .Select(nome => new InstituicaoNaArvore(nome,
                minhas.Where(c => InstituicaoDaConta(c) == nome
                        && (mostrarOcultas || !c.Oculta) && !SoGuardaAplicacoes(c))
                    .OrderBy(c => OrdemDoTipo(c.Tipo))
                    .ThenBy(c => c.Nome, StringComparer.CurrentCultureIgnoreCase).ToList(),
                aplicacoes.Where(a => InstituicaoDaAplicacao(a) == nome).ToList(),
                minhas.Where(c => InstituicaoDaConta(c) == nome && !mostrarOcultas && c.Oculta && !c.Encerrada)
                    .Sum(c => c.SaldoBrl ?? 0m),
                minhas.Count(c => InstituicaoDaConta(c) == nome && !mostrarOcultas && c.Oculta && !c.Encerrada),
                papeis.Where(p => InstituicaoDoPapel(p) == nome)
                    .OrderBy(p => p.Ticker, StringComparer.Ordinal).ToList()))
            .Where(i => i.Contas.Count > 0 || i.Aplicacoes.Count > 0 || i.Papeis.Count > 0)
            .OrderBy(i => i.Nome is "Outras" or SemCorretora ? 1 : 0)
            .ThenBy(i => i.Nome, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Os ativos de uma conta que ainda estão nela e ainda não têm
    /// cotação que valha na data — com o número de quantos, para a árvore
    /// poder dizer "2 sem cotação" em vez de um saldo que cala.</summary>
    public static IReadOnlyDictionary<long, int> AtivosSemCotacaoPorConta(
        SqliteConnection conn, string dataIso)
    {
        var r = new Dictionary<long, int>();
        try
        {
            // An asset counts as quoted only when the portfolio gives it a positive market value
            // on the date; a zero value counts as unquoted.
            var comCotacao = new CarteiraService(conn).Carteira(dataIso, dataIso)
                .Where(l => l.ValorMercado is > 0m)
                .Select(l => l.Ativo.Id).ToHashSet();
            var contasDoAtivo = conn.Query<(long Conta, long Ativo)>(
                @"SELECT conta_id, ativo_id FROM operacao WHERE data<=@d AND conta_id IS NOT NULL
                GROUP BY conta_id, ativo_id
                HAVING SUM(CASE tipo WHEN 'compra' THEN CAST(quantidade AS REAL)
                                     WHEN 'venda' THEN -CAST(quantidade AS REAL) ELSE 0 END) > 0.0000001",
                new { d = dataIso });
            foreach (var (c, a) in contasDoAtivo)
                if (!comCotacao.Contains(a)) r[c] = r.GetValueOrDefault(c) + 1;
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException) { }
        return r;
    }

    /// <summary>As contas-cartão cujos lançamentos até a data, fora o
    /// pagamento da fatura (V2-11-05-02), são só créditos — nenhuma compra,
    /// só o que entrou.</summary>
    public static IReadOnlySet<long> CartoesSoComPagamentos(
        SqliteConnection conn, string dataIso)
    {
        var r = new HashSet<long>();
        try
        {
            var catPagamento = conn.ExecuteScalar<long?>(
                "SELECT id FROM categoria WHERE codigo=@k", new { k = "V2-11-05-02" });
            var linhas = conn.Query<(long Conta, string Valor)>(
                $@"SELECT l.conta_id, l.valor FROM lancamento l
                   JOIN conta c ON c.id = l.conta_id
                  WHERE c.tipo='cartao' AND l.data <= @d
                    AND COALESCE(l.categoria_id, 0) <> COALESCE(@cat, 0)
                    AND {DataCalendario.SqlLente("l.data")}",
                new { d = dataIso, cat = catPagamento });
            foreach (var grupo in linhas.GroupBy(l => l.Conta))
            {
                // A value that does not parse counts as zero and is neither a purchase nor a
                // credit.
                var valores = grupo.Select(l => decimal.TryParse(l.Valor,
                    System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0m).ToList();
                // The card needs at least one positive entry and no negative one; a card with no
                // entries, or only zeros, is left out.
                if (valores.Any(v => v > 0m) && !valores.Any(v => v < 0m))
                    r.Add(grupo.Key);
            }
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException) { }
        return r;
    }

    /// <summary>A posição em reais de cada conta nos ativos que ela guarda
    /// na data.</summary>
    public static IReadOnlyDictionary<long, decimal> PosicoesPorConta(
        SqliteConnection conn, string dataIso)
    {
        var r = new Dictionary<long, decimal>();
        foreach (var p in PosicoesDetalhadasPorConta(conn, dataIso))
            r[p.ContaId] = r.GetValueOrDefault(p.ContaId) + p.ValorBrl;
        return r;
    }

    /// <summary>A mesma apuração, por ativo — para a lupa de escopo mostrar do
    /// que veio o valor da conta, e não só o número.</summary>
    public static IReadOnlyList<PosicaoNaConta> PosicoesDetalhadasPorConta(
        SqliteConnection conn, string dataIso)
    {
        var r = new List<PosicaoNaConta>();
        try
        {
            var carteira = new CarteiraService(conn).Carteira(dataIso, dataIso)
                .Where(l => l.ValorMercado is > 0m);
            foreach (var l in carteira)
            {
                // Rateio pela quantidade de cada conta · cada qual fica com a sua
                // parte em reais, e as partes fecham o valor do ativo. Um ativo
                // sem saldo em conta nenhuma fica inteiro na última conta em que
                // foi operado.
                var porConta = conn.Query<(long Conta, double Qt)>(
                    @"SELECT conta_id, SUM(CASE tipo WHEN 'compra' THEN CAST(quantidade AS REAL)
                                                     WHEN 'venda' THEN -CAST(quantidade AS REAL) ELSE 0 END)
                      FROM operacao WHERE ativo_id=@a AND data<=@d AND conta_id IS NOT NULL
                      GROUP BY conta_id", new { a = l.Ativo.Id, d = dataIso })
                    .Where(x => x.Qt > 0).ToList();
                // Only accounts with a positive net quantity enter the total, so sold-out accounts
                // take no share.
                var total = porConta.Sum(x => x.Qt);
                if (total <= 0)
                {
                    var ultima = conn.ExecuteScalar<long?>(
                        "SELECT conta_id FROM operacao WHERE ativo_id=@a AND data<=@d AND conta_id IS NOT NULL ORDER BY data DESC, id DESC LIMIT 1",
                        new { a = l.Ativo.Id, d = dataIso });
                    if (ultima is { } j)
                        r.Add(new(j, l.Ativo.Id, l.Ativo.Ticker, l.Ativo.Classe,
                            l.Posicao.Quantidade, l.ValorMercado!.Value));
                    continue;
                }
                foreach (var (conta, qt) in porConta)
                    r.Add(new(conta, l.Ativo.Id, l.Ativo.Ticker, l.Ativo.Classe,
                        Math.Round((decimal)qt, 8), Math.Round(l.ValorMercado!.Value * (decimal)(qt / total), 2)));
            }
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException) { }
        return r;
    }

    /// <summary>
    /// A árvore do patrimônio na data: por pessoa (o dependente na do seu
    /// titular), os grupos de contas, os bens, as dívidas, as aplicações, os
    /// papéis do exterior e os créditos a receber. Guardada na memória da base.
    /// </summary>
    public static IReadOnlyList<EntidadeNaArvore> Projetar(
        SqliteConnection conn, string dataIso,
        bool mostrarOcultas = false, bool mostrarEncerradas = false)
    {
        // A null connection yields an empty tree instead of throwing.
        if (conn is null) return Array.Empty<EntidadeNaArvore>();
        // The cache key carries the date and both flags, so each combination is projected and
        // remembered separately.
        return MemoriaDaBase.Lembrar(conn,
            $"arvore|{dataIso}|{mostrarOcultas}|{mostrarEncerradas}",
            () => ProjetarDaBase(conn, dataIso, mostrarOcultas, mostrarEncerradas));
    }

    private static IReadOnlyList<EntidadeNaArvore> ProjetarDaBase(
        SqliteConnection conn, string dataIso, bool mostrarOcultas, bool mostrarEncerradas)
    {
        List<LinhaDeContaDaArvore> contas;
        Dictionary<long, long> titularNaData;
        IReadOnlyDictionary<long, string> vidas;
        Dictionary<long, SaldoDeConta> saldos;
        Dictionary<long, decimal> posicoesNaConta;
        HashSet<long> ligadasAoOf;
        IReadOnlyDictionary<long, int> semCotacaoNaConta;
        ILookup<long, PosicaoNaConta> detalhadas;
        IReadOnlySet<long> cartoesSoComPagamentos;
        List<ContaNaArvore> contasComSaldo;
        ILookup<long?, BemNaArvore> bensPorDono;
        ILookup<long?, DividaNaArvore> divPorDono;
        ILookup<long?, AplicacaoNaArvore> aplPorDono;
        ILookup<long?, PapelDoExteriorNaArvore> papPorDono;
        ILookup<long?, CreditoNaArvore> credPorDono;
        List<LinhaDeContaDaArvore> encerradasEscondidas;
        Dictionary<long, string> nomes;
        HashSet<long> empresas = new();
        List<BemNaArvore> bens;
        List<DividaNaArvore> dividas;
        List<AplicacaoNaArvore> aplicacoes;
        List<PapelDoExteriorNaArvore> papeis;
        List<CreditoNaArvore> creditos;

        string Nome(long id) =>
            conn.ExecuteScalar<string>("SELECT nome FROM pessoa WHERE id=@id", new { id })?.Trim() ?? "";

        // Encerrada até a data da posição, e não arquivada antes de encerrar.
        bool LinhaEncerrada(LinhaDeContaDaArvore c)
        {
            var encerradaEm = c.EncerradaEm;
            if (encerradaEm is null || encerradaEm.Length < 10) return false;
            var dia = encerradaEm[..10];
            // The dates are ISO text, so an ordinal comparison of the first ten characters orders
            // them as days.
            if (string.CompareOrdinal(dia, dataIso) > 0) return false;
            var arquivadaEm = c.ArquivadaEm;
            // An account archived before it was closed does not count as closed; with no archive
            // date it does.
            return arquivadaEm is null || arquivadaEm.Length < 10
                || string.CompareOrdinal(dia, arquivadaEm[..10]) <= 0;
        }

        try
        {
            contas = conn.Query<LinhaDeContaDaArvore>(
                "SELECT id AS Id, nome AS Nome, tipo AS Tipo, pessoa_id AS PessoaId, "
              + "moeda AS Moeda, oculta AS Oculta, ativa AS Ativa, "
              + "arquivada_em AS ArquivadaEm, encerrada_em AS EncerradaEm, "
              + "instituicao AS Instituicao FROM conta ORDER BY nome").ToList();
            vidas = ContaRepository.VidasAnteriores(conn);
            empresas = conn.Query<long>(
                "SELECT id FROM pessoa WHERE natureza = 'juridica'").ToHashSet();
            nomes = conn.Query<(long Id, string Nome)>("SELECT id, nome FROM pessoa")
                .ToDictionary(p => p.Id, p => p.Nome);
            titularNaData = conn.Query<(long Dependente, long Titular)>(
                @"SELECT dependente_id, titular_id
                    FROM vinculo_dependencia
                   WHERE vigente_de <= @d AND (vigente_ate IS NULL OR vigente_ate >= @d)",
                new { d = dataIso }).ToDictionary(v => v.Dependente, v => v.Titular);
            // Um único caminho para o saldo (SaldoDeConta).
            saldos = new ExtratoService(conn).SaldosPorContaDeHoje(dataIso)
                .ToDictionary(s => s.Conta.Id, s => s);

        var repoBem = new BemRepository(conn);
        var repoComp = new BemComponenteRepository(conn);
        var nomesCurtos = repoBem.NomesCurtos();
        bens = conn.Query<(long Id, string Descricao, long? PessoaId, string Grupo)>(
            "SELECT id, descricao, pessoa_id, grupo_dirpf FROM bem WHERE situacao='ativo' ORDER BY descricao")
            .Select(b =>
            {
                var historico = repoComp.CustoDeclaravel(b.Id, dataIso, repoBem.ObterPolitica(b.Id)).Total;
                return new BemNaArvore(b.Id, b.Descricao, b.PessoaId, historico,
                    nomesCurtos.TryGetValue(b.Id, out var curto) ? curto : null, b.Grupo);
            })
            .ToList();

            // O que cada contrato deve na data da posição, pelo motor do
            // Financiamento. Se o motor não der conta, vale a soma das parcelas
            // previstas ainda não baixadas.
            var financiamento = new FinanciamentoService(conn);
            // Each unpaid planned installment adds its absolute value, so the fallback debt is
            // positive whatever sign the installment was stored with.
            var abertas = conn.Query<(double Valor, long? Conta, long Contrato)>(
                @"SELECT CAST(p.valor AS REAL), p.conta_id, pa.contrato_id
                    FROM previsto p
                    JOIN parcela pa ON pa.id = p.parcela_id
                   WHERE p.baixado_lancamento_id IS NULL")
                .GroupBy(x => x.Contrato)
                .ToDictionary(g => g.Key,
                    g => (Saldo:  g.Sum(x => Math.Abs((decimal)x.Valor)),
                          Conta:  g.Select(x => x.Conta).FirstOrDefault()));
            dividas = new BRABELIX.Data.Repositories.ContratoFinanciamentoRepository(conn).Todos()
                .Where(ct => string.CompareOrdinal(ct.DataInicio, dataIso) <= 0)
                .Select(ct =>
                {
                    abertas.TryGetValue(ct.Id, out var aberta);
                    decimal saldo;
                    var motorDeuMenos = false;
                    // Only InvalidOperationException falls back to the installment sum and marks
                    // the debt; other errors reach the outer catch.
                    try { saldo = financiamento.SaldoDevedorNaData(ct, dataIso); }
                    catch (InvalidOperationException) { saldo = aberta.Saldo; motorDeuMenos = true; }
                    // With no owner on the contract, the owner of the first installment's account
                    // is used; with no account either, the debt stays unlinked.
                    var dono = ct.PessoaId ?? (aberta.Conta is { } cid
                        ? contas.Where(c => c.Id == cid).Select(c => c.PessoaId).FirstOrDefault()
                        : null);
                    return new DividaNaArvore(ct.Descricao, dono, saldo, motorDeuMenos,
                        ct.Id, ct.BemId, false);
                })
                .Where(d => d.SaldoDevedorBrl != 0m)
                .OrderBy(d => d.Descricao, StringComparer.CurrentCultureIgnoreCase).ToList();

            var metas = new MetaService(conn);
            var aplicacoesLigadasAoOf = new HashSet<long>();
            try
            {
                foreach (var id in conn.Query<long>(
                    "SELECT DISTINCT alvo_id FROM of_vinculo WHERE tipo = 'aplicacao'"))
                    aplicacoesLigadasAoOf.Add(id);
            }
            catch (SqliteException) { }

            var caixinhaDe = new Dictionary<long, string>();
            try
            {
                foreach (var (aid, grupo) in conn.Query<(long Id, string Grupo)>(
                    "SELECT a.id, g.nome FROM aplicacao_financeira a JOIN aplicacao_grupo g ON g.id = a.grupo_id"))
                    caixinhaDe[aid] = grupo;
            }
            catch (SqliteException) { }

            aplicacoes = conn.Query<(long Id, string Nome, long? PessoaId, long? ContaId, string Instituicao)>(
                @"SELECT a.id, a.nome, c.pessoa_id, a.conta_id, c.instituicao
                    FROM aplicacao_financeira a
                    LEFT JOIN conta c ON c.id = a.conta_id
                   WHERE a.ativa = 1 AND a.data_aplicacao <= @d
                     AND (@mostrarOcultas = 1 OR a.oculta = 0)
                   ORDER BY a.nome", new { d = dataIso, mostrarOcultas = mostrarOcultas ? 1 : 0 })
                .Select(a => new AplicacaoNaArvore(a.Id, a.Nome, a.PessoaId,
                    metas.BaseDaAplicacao(a.Id, dataIso),
                    a.ContaId, a.Instituicao,
                    aplicacoesLigadasAoOf.Contains(a.Id),
                    caixinhaDe.TryGetValue(a.Id, out var caixinha) ? caixinha : null))
                .ToList();

            // Os papéis do exterior avaliados na data, com a corretora onde
            // estão — e o dono da conta dela quando o papel não diz o seu.
            try
            {
                var corretoras = AvaliacaoDoExterior.CorretoraDosPapeis(conn);
                // O tipo de cada aplicação, uma leitura por árvore — a frase da
                // confiança precisa dele, e perguntar por papel custava uma ida
                // ao banco a cada papel que a árvore mostra
                var tipoDoPapel = new Dictionary<long, string>();
                try
                {
                    foreach (var (i, t) in conn.Query<(long Id, string Tipo)>(
                        "SELECT id, tipo FROM aplicacao_exterior"))
                        tipoDoPapel[i] = t;
                }
                catch (SqliteException) { }
                papeis = AvaliacaoDoExterior.Avaliar(conn, dataIso, dataIso)
                    .Select(p =>
                    {
                        corretoras.TryGetValue(p.AplicacaoId, out var cor);
                        return new PapelDoExteriorNaArvore(p.AplicacaoId, p.Ticker, p.Quantidade,
                            p.ValorBrl, p.PessoaId ?? cor?.PessoaDaConta,
                            cor is null ? null : string.IsNullOrWhiteSpace(cor.Instituicao) ? "Outras" : cor.Instituicao, p.Falta,
                            tipoDoPapel.GetValueOrDefault(p.AplicacaoId));
                    }).ToList();
            }
            catch (Exception ex) when (ex is InvalidOperationException
                or FormatException or ArgumentException)
            { papeis = new List<PapelDoExteriorNaArvore>(); }

            // Os empréstimos concedidos · um crédito a receber cada um, do dono
            // que o emprestou, com o saldo na data da posição (4C.54).
            creditos = new EmprestimoConcedidoService(conn).ComSaldoEm(dataIso)
                .Select(x => new CreditoNaArvore(x.Item1.Id, x.Item1.Descricao,
                    x.Item1.PessoaId, x.Item2, x.Item3, false))
                .OrderBy(x => x.Descricao, StringComparer.CurrentCultureIgnoreCase).ToList();

            // O sócio que emprestou à empresa: a empresa deve a ele 4C.85 —
            // e quem tem o empréstimo a receber é o sócio, não a empresa.
            foreach (var d in new EntreEmpresaESocioService(conn).CreditosAte(dataIso))
            {
                // Id 0 marks a credit built here, not a stored loan; the same loan also enters as
                // the company's debt, so the two offset across entities.
                creditos.Add(new CreditoNaArvore(0, $"Empréstimo a {Nome(d.Empresa)} (sócio)",
                    d.Socio, d.Valor, false, true));
                dividas.Add(new DividaNaArvore($"Dívida com {Nome(d.Socio)} (empréstimo do sócio)",
                    d.Empresa, d.Valor, false, 0, null, true));
            }
        }
        catch { return Array.Empty<EntidadeNaArvore>(); }

        // O que já não existia na data da posição não existe na árvore da data
        // (4C.87). As escondidas entram na contagem da entidade, separadas
        // entre encerradas e arquivadas.
        encerradasEscondidas = contas
            .Where(c => !mostrarEncerradas && !Conta.ExistiaEm(
                c.Ativa == 1, c.ArquivadaEm, c.EncerradaEm, dataIso,
                vidas.GetValueOrDefault(c.Id)))
            .ToList();
        // Except compares the query rows by equality; the hidden closed accounts are dropped from
        // everything below and only counted per entity.
        contas = contas.Except(encerradasEscondidas).ToList();

        // As contas que nasceram de um arquivo de importação — `of:…` na
        // mapeamento_import.
        ligadasAoOf = new HashSet<long>();
        try
        {
            foreach (var id in conn.Query<long>(
                "SELECT DISTINCT conta_id FROM mapeamento_import WHERE chave_origem LIKE 'of:%' AND conta_id IS NOT NULL"))
                ligadasAoOf.Add(id);
        }
        catch (SqliteException) { }

        // Saldo, e abaixo dele de que ativos é feito · o que a
        // carteira estima em cada ativo, dividido pelas contas onde está
        detalhadas = PosicoesDetalhadasPorConta(conn, dataIso).ToLookup(p => p.ContaId);
        posicoesNaConta = detalhadas.ToDictionary(
            g => g.Key, g => g.Sum(p => p.ValorBrl));
        semCotacaoNaConta = AtivosSemCotacaoPorConta(conn, dataIso);
        cartoesSoComPagamentos = CartoesSoComPagamentos(conn, dataIso);
        contasComSaldo = contas.Select(c =>
        {
            var saldo = saldos.TryGetValue(c.Id, out var s) ? s.Saldo : 0m;
            // With no balance row, a BRL account counts as zero while a foreign one stays without
            // a BRL value and is counted as unvalued.
            decimal? saldoBrl = s is null ? (c.Moeda == "BRL" ? 0m : null) : s.SaldoBrl;
            // Asset positions are added only to BRL accounts; a foreign account holding assets
            // does not show them in its balance.
            if (c.Moeda == "BRL" && posicoesNaConta.TryGetValue(c.Id, out var pos))
            {
                saldo += pos;
                saldoBrl = (saldoBrl ?? 0m) + pos;
            }
            return new ContaNaArvore(c.Id, c.Nome, c.Tipo, c.PessoaId,
                c.Moeda, saldo, saldoBrl,
                Oculta: c.Oculta == 1,
                Encerrada: !Conta.ExistiaEm(c.Ativa == 1, c.ArquivadaEm, c.EncerradaEm, dataIso,
                    vidas.GetValueOrDefault(c.Id)),
                Instituicao: c.Instituicao,
                LigadaAoOf: ligadasAoOf.Contains(c.Id),
                AtivosSemCotacao: semCotacaoNaConta.GetValueOrDefault(c.Id),
                PelaTrocaDeTitular: LinhaEncerrada(c),
                Posicoes: (c.Moeda == "BRL" && detalhadas.Contains(c.Id))
                    ? detalhadas[c.Id].OrderBy(p => p.Ticker, StringComparer.Ordinal).ToList() : null,
                SoPagamentosDeFatura: cartoesSoComPagamentos.Contains(c.Id));
        }).ToList();

        // O dependente entra na árvore do titular vigente na data.
        long? NoDonoAtual(long? pessoaId) =>
            pessoaId is { } id && titularNaData.TryGetValue(id, out var titular) ? titular : pessoaId;

        bensPorDono = bens.ToLookup(b => NoDonoAtual(b.PessoaId));
        divPorDono = dividas.ToLookup(d => NoDonoAtual(d.PessoaId));
        aplPorDono = aplicacoes.ToLookup(a => NoDonoAtual(a.PessoaId));
        papPorDono = papeis.ToLookup(p => NoDonoAtual(p.PessoaId));
        credPorDono = creditos.ToLookup(c => NoDonoAtual(c.PessoaId));
        var chaves = contasComSaldo.Select(c => NoDonoAtual(c.PessoaId))
            .Concat(bensPorDono.Select(g => g.Key)).Concat(divPorDono.Select(g => g.Key))
            .Concat(aplPorDono.Select(g => g.Key)).Concat(papPorDono.Select(g => g.Key))
            .Concat(credPorDono.Select(g => g.Key)).Concat(nomes.Keys.Select(id => NoDonoAtual(id)))
            .Distinct().ToList();
        var resultado = chaves.Select(chave =>
        {
            var minhas = contasComSaldo.Where(c => NoDonoAtual(c.PessoaId) == chave).ToList();

            var bens = bensPorDono[chave].ToList();
            var dividas = divPorDono[chave].ToList();
            var aplicacoes = aplPorDono[chave].ToList();
            var papeis = papPorDono[chave].ToList();
            var creditos = credPorDono[chave].ToList();

            // Papéis e créditos a receber entram na fortuna: uma entidade de
            // papéis puros não pode sumir do Patrimônio como se tivesse
            // patrimônio zero.
            var saldoTotal = minhas.Where(c => c.SaldoBrl.HasValue).Sum(c => c.SaldoBrl!.Value)
                           + bens.Sum(b => b.CustoBrl)
                           + aplicacoes.Sum(a => a.ValorBrl)
                           + papeis.Where(p => p.ValorBrl.HasValue).Sum(p => p.ValorBrl!.Value)
                           + creditos.Sum(c => c.SaldoBrl)
                           - dividas.Sum(d => d.SaldoDevedorBrl);

            var semValor = minhas.Count(c => !c.SaldoBrl.HasValue);
            var grupos = Grupos.Select(gr => new GrupoDeTipo(gr.Nome, gr.Icone,
                minhas.Where(c => gr.Tipos.Contains(c.Tipo) && (mostrarOcultas || !c.Oculta)).ToList(),
                minhas.Where(c => gr.Tipos.Contains(c.Tipo) && !mostrarOcultas && c.Oculta && !c.Encerrada)
                      .Sum(c=>c.SaldoBrl ?? 0m),
                minhas.Where(c => !mostrarOcultas && c.Oculta && !c.Encerrada
                    && gr.Tipos.Contains(c.Tipo)).Count()))
                .Where(gr => gr.Contas.Count > 0).ToList();

            return new EntidadeNaArvore(chave,
                chave is null ? "NÃO VINCULADAS" : (nomes.TryGetValue(chave.Value, out var nome) ? nome : "NÃO VINCULADAS"),
                chave is null ? "📂" : "👤", grupos, bens, dividas, aplicacoes, saldoTotal,
                semValor,
                minhas.Count(c => !mostrarOcultas && c.Oculta)
                + encerradasEscondidas.Count(c=>NoDonoAtual(c.PessoaId) == chave),
                ArvoreDoPatrimonio.PorInstituicao(minhas, aplicacoes, mostrarOcultas, papeis),
                chave is not null && empresas.Contains(chave.Value),
                minhas.Count(c => !mostrarOcultas && c.Oculta),
                encerradasEscondidas.Count(c => NoDonoAtual(c.PessoaId) == chave && !LinhaEncerrada(c)),
                encerradasEscondidas.Count(c => NoDonoAtual(c.PessoaId) == chave && LinhaEncerrada(c)),
                PapeisDoExterior: papeis,
                Creditos: creditos);
        }).ToList();
        // People come first, then companies, then the unlinked group, each part ordered by label.
        return resultado.OrderBy(e => e.PessoaId is null ? 2 : e.EhEmpresa ? 1 : 0).ThenBy(e => e.Rotulo,
            StringComparer.CurrentCultureIgnoreCase).ToList();
    }
}
