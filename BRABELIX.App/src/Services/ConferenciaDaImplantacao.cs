using System.Globalization;
using System.Text.Json;
using Dapper;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Import.Avenue;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// A conferência do que a implantação trouxe (o corte da declaração) contra as contas ligadas ao
/// Open Finance, a custódia informada e os extratos. Nada é apagado: a conferência liga custódia,
/// sela contas e registra, a pedido, as compras sem detalhe dos cartões.
/// </summary>
public sealed class ConferenciaDaImplantacao
{
    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>A preferência onde a data de corte fica guardada.</summary>
    public const string ChaveDoCorte = "implantacao.corte";

    private readonly SqliteConnection _c;
    private readonly string _hojeIso;

    public ConferenciaDaImplantacao(SqliteConnection conn, string hojeIso)
    {
        DataMapping.Ensure();
        _c = conn;
        _hojeIso = hojeIso;
    }

    /// <summary>
    /// Shorter or null text shows "—". Longer text is cut to its date part.
    /// </summary>
    private static string Dia(string? iso) =>
        iso is { Length: >= 10 } ? DataDoDominio.ParaTela(iso[..10]) : "—";

    private static string Fmt(decimal v) => v.ToString("N2", Br);

    /// <summary>
    /// Shows up to eight decimals and drops trailing zeros.
    /// </summary>
    private static string Qtd(decimal v) => v.ToString("0.########", Br);

    /// <summary>O caminho do menu de importação, citado nos avisos.</summary>
    public const string CaminhoDaImportacao = "Arquivo › Importar arquivo…";

    private T Ler<T>(Func<T> f, T vazio)
    {
        try { return f(); }
        catch (SqliteException) { return vazio; }   // base antiga sem a tabela consultada
    }

    /// <summary>Linhas de <see cref="Ler{T}(Func{T}, T)"/>: base antiga, vazio.</summary>
    private static List<T> Lista<T>(Func<IEnumerable<T>> f)
    {
        // A missing table gives an empty list.
        try { return f().ToList(); }
        catch (SqliteException) { return []; }
    }

    /// <summary>A data de corte, em ISO. A guardada vale primeiro; na base sem ela, a data mais
    /// recente do que veio da declaração.</summary>
    public string? Corte()
    {
        var guardado = Ler(() => new PreferenciaRepository(_c).Obter(ChaveDoCorte), (string?)null);
        // A stored cut that is a valid date always wins over the derived one.
        if (DataCalendario.EhValida(guardado)) return guardado;
        // Without a stored cut, the latest date among entries, operations and investments from the
        // declaration is used. An empty base gives null.
        var ultimo = Ler(() => _c.ExecuteScalar<string>(
            $@"SELECT max(d) FROM (SELECT max(data) AS d FROM lancamento WHERE origem_id IN {Dirpf}
                                   UNION ALL SELECT max(data) FROM operacao WHERE origem_id IN {Dirpf}
                                   UNION ALL SELECT max(data_aplicacao) FROM aplicacao_financeira WHERE origem_id IN {Dirpf})"), (string?)null);
        return ultimo is not null && DataCalendario.EhValida(ultimo) ? ultimo : null;
    }

    /// <summary>Guarda a data de corte, para a tela não pedir de novo.</summary>
    public void GuardarCorte(string iso)
    {
        // Only a valid calendar date is stored, so Corte never returns a malformed stored value.
        if (!DataCalendario.EhValida(iso))
            throw new ArgumentException($"A data de corte não é uma data válida: «{iso}».");
        new PreferenciaRepository(_c).Definir(ChaveDoCorte, iso);
    }

    /// <summary>As origens da importação da declaração (DIRPF): a base do corte.</summary>
    private const string Dirpf = "(SELECT id FROM origem_import WHERE tipo='dirpf')";

    /// <summary>Onde conectar a instituição, num enunciado só, para os avisos.</summary>
    private const string CaminhoDoOf =
        "Cadastros › Contas, no botão da instituição («Conectar ao Open Finance» ou «Conferir as ligações»)";

    /// <summary>Os períodos de operação de cada conta: à vista, opção, futuro (até zerar ou vencer),
    /// termo e aluguel.</summary>
    private const string OperacoesDoMes =
        "SELECT o.data AS ini, o.data AS fim, o.conta_id AS cid FROM operacao o " +
        "UNION ALL SELECT x.data, x.data, x.conta_id FROM opcao_operacao x " +
        "UNION ALL SELECT min(f.data), CASE WHEN abs(sum(CASE f.tipo WHEN 'compra' THEN CAST(f.quantidade AS REAL) ELSE -CAST(f.quantidade AS REAL) END)) < 0.0000001 " +
        "THEN max(f.data) ELSE max(max(f.data), COALESCE(fc.vencimento, max(f.data))) END, f.conta_id " +
        "FROM futuro_operacao f JOIN futuro_contrato fc ON fc.id = f.contrato_id GROUP BY f.contrato_id, f.conta_id " +
        "UNION ALL SELECT t.data_contratacao, t.data_liquidacao, t.conta_id FROM termo_contrato t " +
        "UNION ALL SELECT a.data_inicio, COALESCE(a.data_fim, '9999-12-31'), a.conta_id FROM aluguel_contrato a";

    public const string DescricaoDasComprasSemDetalhe = "Compras do cartão (sem detalhe)";

    private HashSet<long> ContasDoOpenFinance() => OpenFinanceViewModel.ContasLigadas(_c);

    private bool TemMovimento(long contaId) =>
        Ler(() => _c.ExecuteScalar<long>("SELECT count(*) FROM lancamento WHERE conta_id=@contaId", new { contaId }) > 0, false);

    /// <summary>A custódia está ligada quando a conta recebe o Open Finance ou já tem movimento.</summary>
    private bool CustodiaLigada(long contaId, HashSet<long> doOf) => doOf.Contains(contaId) || TemMovimento(contaId);

    public IReadOnlyList<ItemDeAbertura> ItensDeAbertura()
    {
        var itens = new List<ItemDeAbertura>();
        var doOf = ContasDoOpenFinance();
        // Contas da declaração que podem estar em dobro com as do Open Finance, da mesma pessoa e
        // da mesma instituição.
        var paresPossiveis = new JuncaoDeContas(_c, _hojeIso).Pares()
            .GroupBy(p => p.ContaDaDeclaracao)
            .ToDictionary(g => g.Key, g => g.Select(p => p.NomeDoOpenFinance).ToList());

        // 1. Saldos de conta do corte.
        foreach (var (id, nome, tipo, valor) in Lista(() => _c.Query<(long Id, string Nome, string Tipo, string Valor)>(
            $@"SELECT c.id, c.nome, c.tipo, l.valor FROM lancamento l
               JOIN conta c ON c.id = l.conta_id WHERE l.origem_id IN {Dirpf} ORDER BY c.nome")))
        {
            var v = Dec(valor);
            // A possible double is raised only for non-cash accounts that do not receive Open
            // Finance and that JuncaoDeContas paired. Item ok is false, and the last argument
            // flags it.
            if (tipo != "dinheiro" && !doOf.Contains(id) && paresPossiveis.TryGetValue(id, out var possiveis))
            {
                itens.Add(new ItemDeAbertura("Saldo de conta", "saldo de abertura", id, nome, v, false,
                    "possível conta em dobro: o Open Finance trouxe " + string.Join(", ", possiveis.Select(o => "«" + o + "»")) +
                    ", da mesma pessoa e da mesma instituição. Se for a mesma conta, «Juntar as duas contas» abaixo deixa uma só, " +
                    "com o saldo de 31/12 da declaração", true));
            }
            else
            {
                // The checks run in order: cash first, then foreign accounts without Open Finance,
                // then any account without Open Finance, and otherwise linked.
                var (ok, por) = tipo == "dinheiro" ? (true, "dinheiro em espécie: não há instituição a conferir; confira à mão")
                    : tipo == "exterior" && !doOf.Contains(id) ? (false, "conta no exterior: o Open Finance não a traz; " +
                        "confira com o extrato da corretora em Lançamentos › Conferir com o extrato")
                    : !doOf.Contains(id) ? (false, "não ligado: a conta não recebe o Open Finance. " +
                        "Ligue em Cadastros › Contas («Ligar ao Open Finance») ou confira com o extrato em Lançamentos › Conferir com o extrato")
                    : (true, "ligada ao Open Finance: o saldo é conferido abaixo");
                itens.Add(new ItemDeAbertura("Saldo de conta", "saldo de abertura", id, nome, v, ok, por));
            }
        }

        // 2. Aplicações financeiras da declaração, ligadas ou não a títulos do Open Finance.
        var aplica = AplicacoesDoOpenFinance();
        foreach (var (id, nome, classe, valor, ctaId, ctaNome, ctaInst, ctaPessoa) in Lista(() => _c.Query<(long Id, string Nome, string Classe, string Valor, long? Cta, string? CtaNome, string? CtaInst, long? CtaPessoa)>(
            $@"SELECT a.id, a.nome, a.classe, a.valor_aplicado, a.conta_id, ct.nome, ct.instituicao, ct.pessoa_id FROM aplicacao_financeira a
               LEFT JOIN conta ct ON ct.id = a.conta_id
               WHERE a.ativa=1 AND a.origem_id IN {Dirpf} ORDER BY a.nome")))
        {
            var v = Dec(valor);
            // Vínculo do «of-inv:» mora em 'of_vinculo', com o id da aplicação em 'alvo_id'.
            var comVinculo = Ler(() => _c.ExecuteScalar<long>(
                "SELECT count(*) FROM of_vinculo WHERE tipo='aplicacao' AND alvo_id=@id AND id_externo LIKE 'of-inv:%'", new { id }), 0L);
            // Pension funds are checked against the Open Finance balances, whatever links they
            // have.
            if (classe == "previdencia")
            {
                itens.Add(ConferirPrevidencia(id, nome, ctaId, ctaNome, ctaInst, ctaPessoa, v));
                continue;
            }

            // An 'of-auto:' link is considered only when there is no 'of-inv:' link, which takes
            // precedence.
            if (comVinculo == 0 && Ler(() => _c.ExecuteScalar<long>(
                    "SELECT count(*) FROM of_vinculo WHERE tipo='aplicacao' AND alvo_id=@id AND id_externo LIKE 'of-auto:%'", new { id }), 0L) > 0)
            {
                // Ligada à aplicação automática da conta pelo Open Finance: a posição de hoje é a que
                // a instituição informa.
                itens.Add(new ItemDeAbertura("Aplicação", nome, ctaId ?? 0, ctaNome ?? "—", v, true,
                    "ligada à aplicação automática da conta pelo Open Finance: a posição de hoje é a que a instituição informa"));
                continue;
            }

            if (comVinculo > 0)
            {
                itens.Add(new ItemDeAbertura("Aplicação", nome, ctaId ?? 0, ctaNome ?? "—", v, true,
                    $"ligada a {Plural.De(comVinculo, "título", "títulos")} do Open Finance: a posição de hoje é a soma deles"));
                continue;
            }

            // Sem vínculo: uma aplicação da mesma classe, da mesma pessoa e da mesma instituição
            // trazida pelo Open Finance é possível duplicidade. A instituição é a da conta, ou o
            // próprio nome da aplicação.
            string instAplicacao = (ctaInst is { Length: > 0 } && ctaInst != "Investimentos") ? ctaInst : nome;
            // When either side has no holder, the holder does not exclude a candidate.
            var duplicidade = aplica.Where(o => o.Classe == classe
                                                && (ctaPessoa is null || o.Pessoa is null || o.Pessoa == ctaPessoa)
                                                && OpenFinanceViewModel.DaMesmaInstituicao(instAplicacao, o.Conector)).ToList();
            if (duplicidade.Count > 0)
            {
                itens.Add(new ItemDeAbertura("Aplicação", nome, ctaId ?? 0, ctaNome ?? "—", v, false,
                    $"possível duplicidade: o Open Finance trouxe {Plural.De(duplicidade.Count, "aplicação", "aplicações")} da mesma instituição " +
                    $"({Fmt(duplicidade.Sum(g => g.Valor))} hoje) ao lado desta, de 31/12. Se for o mesmo produto, " +
                    $"«Ligar à aplicação da declaração» em {CaminhoDoOf} junta os dois; nada é apagado aqui", true));
                continue;
            }

            itens.Add(new ItemDeAbertura("Aplicação", nome, ctaId ?? 0, ctaNome ?? "—", v, false,
                $"não ligado a um título do Open Finance: com a instituição conectada, «Ligar à aplicação da declaração» " +
                $"em {CaminhoDoOf} liga os títulos a ela"));
        }

        // 3. Posições de operação (ação, FII, BDR) do corte.
        foreach (var (contaId, nome, ticker, qtd, preco, data) in Lista(() => _c.Query<(long ContaId, string Nome, string Ticker, decimal Qtd, decimal Preco, string Data)>(
            $@"SELECT o.conta_id, c.nome, a.ticker, o.quantidade, o.preco_unitario, o.data FROM operacao o
               JOIN ativo a ON a.id = o.ativo_id JOIN conta c ON c.id = o.conta_id
               WHERE o.origem_id IN {Dirpf} ORDER BY a.ticker")))
        {
            // Custody counts as linked when the account receives Open Finance or already has any
            // ledger entry.
            var ok = CustodiaLigada(contaId, doOf);
            itens.Add(new ItemDeAbertura("Ação ou FII", $"{ticker}: {Qtd(qtd)} em {Dia(data)}", contaId, nome,
                Math.Round(qtd * preco, 2), ok, ok ? "na conta da corretora"
                    : "não ligado: a custódia da declaração está numa conta que não é a da corretora. Use «Ligar à corretora» abaixo"));
        }

        // 4. Bens e direitos (com seus componentes, do mesmo corte).
        foreach (var bem in Lista(() => _c.Query<(long Id, string Desc, string Grupo, string Valor)>(
            $@"SELECT b.id, b.descricao, b.grupo_dirpf, k.valor FROM bem b
               JOIN bem_componente k ON k.bem_id = b.id WHERE k.origem_id IN {Dirpf} ORDER BY b.descricao, k.id"))
            .GroupBy(x => x.Id))
        {
            var primeiro = bem.First();
            var rotulo = primeiro.Grupo == "imovel" ? "Imóvel" : primeiro.Grupo == "participacao" ? "Quotas" : "Bem móvel";
            // A good's value is the sum of its components from the declaration, grouped by the
            // good's id.
            itens.Add(new ItemDeAbertura(rotulo, primeiro.Desc, 0, "—", bem.Sum(x => Dec(x.Valor)), true,
                "não há instituição a ligar: confira o valor com a declaração (Investimentos › Bens)", ConfiraComADeclaracao: true));
        }

        // 5. Criptoativos do corte.
        foreach (var (simbolo, qtd, preco, data) in Lista(() => _c.Query<(string Simbolo, string Qtd, string Preco, string Data)>(
            $@"SELECT a.simbolo, o.quantidade, o.preco_unitario, o.data FROM cripto_operacao o
               JOIN cripto_ativo a ON a.id = o.cripto_ativo_id WHERE o.origem_id IN {Dirpf} ORDER BY a.simbolo")))
        {
            itens.Add(new ItemDeAbertura("Criptoativo", $"{simbolo}: {Qtd(Dec(qtd))} em {Dia(data)}", 0, "—",
                Math.Round(Dec(qtd) * Dec(preco), 2), true,
                "não há instituição a ligar: confira o valor com a declaração e com o extrato da corretora ou da carteira (Investimentos › Criptos)",
                ConfiraComADeclaracao: true));
        }

        // 6. Aplicação no exterior do corte.
        foreach (var (nome, valor, data) in Lista(() => _c.Query<(string Nome, string Valor, string Data)>(
            $@"SELECT a.nome, e.valor_brl, e.data FROM evento_exterior e
               JOIN aplicacao_exterior a ON a.id = e.aplicacao_exterior_id
               WHERE e.origem_id IN {Dirpf} AND e.tipo='aporte' ORDER BY a.nome")))
        {
            itens.Add(new ItemDeAbertura("Exterior", $"{nome} em {Dia(data)}", 0, "—", Dec(valor), true,
                "não há instituição a ligar: confira o valor com a declaração e com o extrato da corretora no exterior (IRPF › Bens e renda no exterior)",
                ConfiraComADeclaracao: true));
        }

        // 7. Crédito a receber (empréstimo concedido) do corte, pelo saldo inicial.
        foreach (var (desc, saldoIni) in Lista(() => _c.Query<(string Desc, string SaldoIni)>(
            $@"SELECT descricao, saldo_inicial FROM emprestimo_concedido WHERE origem_id IN {Dirpf} ORDER BY descricao")))
        {
            itens.Add(new ItemDeAbertura("Crédito a receber", desc, 0, "—", Dec(saldoIni), true,
                "não há instituição a ligar: confira o valor com a declaração e com o devedor (Investimentos › Empréstimos concedidos)",
                ConfiraComADeclaracao: true));
        }

        return itens;
    }

    /// <summary>Aplicação trazida pelo «open-finance»: classe, valor aplicado, instituição (tirada do
    /// nome do arquivo de origem, depois de « · ») e titular.</summary>
    private sealed record AplicacaoDoOf(string Classe, decimal Valor, string Conector, long? Pessoa);

    /// <summary>Uma posição de previdência do Open Finance: o saldo, a data do saldo, a instituição e
    /// o titular.</summary>
    public sealed record PrevidenciaDoOf(string Id, string Nome, decimal Valor, string Data, string Conector, long? Pessoa);

    /// <summary>
    /// As posições de previdência do Open Finance, uma por registro. O saldo é o «balance» (ou o
    /// «amount», na falta dele), e a data é a do saldo, ou a do recebimento, ou hoje.
    /// </summary>
    public IReadOnlyList<PrevidenciaDoOf> PrevidenciasDoOpenFinance()
    {
        var lista = new List<PrevidenciaDoOf>();
        foreach (var (itemId, item, json, recebidoEm) in Lista(() => _c.Query<(string IdExterno, string? Item, string Json, string RecebidoEm)>(
            "SELECT id_externo, item, json, recebido_em FROM of_bruto WHERE recurso='investimentos'")))
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var ativo = doc.RootElement;
                // Only records typed SECURITY are treated as pension positions, compared without
                // regard to case.
                if ((CarteiraDoOpenFinance.S(ativo, "type") ?? "").ToUpperInvariant() != "SECURITY") continue;
                // Saldo: o «balance» vale primeiro; «amount» é o sinônimo.
                var saldo = CarteiraDoOpenFinance.N(ativo, "balance") ?? CarteiraDoOpenFinance.N(ativo, "amount");
                // A record with neither balance nor amount is left out rather than counted as
                // zero.
                if (saldo is not decimal valor)
                    continue;
                // The balance date falls back to the receipt date, then to today. Only the first
                // ten characters are used, and only when they are a valid date.
                var data = CarteiraDoOpenFinance.S(ativo, "date") is { Length: >= 10 } d
                           && DataCalendario.EhValida(d[..10]) ? d[..10]
                    : recebidoEm is { Length: >= 10 } r && DataCalendario.EhValida(r[..10]) ? r[..10]
                    : _hojeIso;
                string instituicao = "";
                long? conta = null;
                if (item is { Length: > 0 })
                    foreach (var (chave, contaLigada) in Lista(() => _c.Query<(string Chave, long? Pessoa)>(
                        "SELECT m.chave_origem, ct.pessoa_id FROM of_bruto b " +
                        "JOIN mapeamento_import m ON m.chave_origem LIKE 'of:%|' || b.id_externo " +
                        "JOIN conta ct ON ct.id = m.conta_id WHERE b.recurso='contas' AND b.item=@item", new { item })))
                    {
                        // Keys have the form "of:<institution>|<id>". An index of 3 or less means
                        // no institution text sits between the prefix and '|', so the key is
                        // skipped.
                        var i = chave.IndexOf('|');
                        if (i <= 3) continue;
                        // With several mapped accounts, the last key's institution wins.
                        instituicao = chave[3..i];
                        // The holder comes from the first linked account that has one.
                        if (conta is null) conta = contaLigada;
                    }
                // The record's own institution name is used only when no mapped account supplied
                // one.
                if (instituicao.Length == 0 && ativo.TryGetProperty("institution", out var inst)
                    && CarteiraDoOpenFinance.S(inst, "name") is { Length: > 0 } nomeInst)
                    instituicao = nomeInst;
                lista.Add(new PrevidenciaDoOf(itemId, CarteiraDoOpenFinance.S(ativo, "name") ?? "previdência",
                    valor, data, instituicao, conta));
            }
            catch (JsonException) { /* registro bruto inválido */ }
        }
        return lista;
    }

    private AplicacaoDoOf[] AplicacoesDoOpenFinance()
    {
        var lista = new List<AplicacaoDoOf>();
        foreach (var (classe, valor, orig, pessoa) in Lista(() => _c.Query<(string Classe, string Valor, string Arq, long? Pessoa)>(
            $@"SELECT a.classe, a.valor_aplicado, o.arquivo_nome, ct.pessoa_id FROM aplicacao_financeira a
               JOIN origem_import o ON o.id = a.origem_id
               LEFT JOIN conta ct ON ct.id = a.conta_id
               WHERE a.ativa=1 AND o.tipo='open-finance'")))
        {
            var partes = (orig ?? "").Split(" · ");
            // The institution is the text after " · " in the import file name. Without it, the
            // whole name is used.
            lista.Add(new AplicacaoDoOf(classe, Dec(valor), partes is { Length: >= 2 } ? partes[1] : orig ?? "", pessoa));
        }
        return [.. lista];
    }

    /// <summary>
    /// Text is parsed invariantly, and empty or unparsable values count as zero.
    /// </summary>
    private static decimal Dec(string? s) =>
        decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m;

    /// <summary>A previdência da declaração contra as posições do Open Finance da mesma instituição
    /// (e do mesmo titular, quando os dois lados o têm).</summary>
    private ItemDeAbertura ConferirPrevidencia(long aplicacaoId, string nome, long? contaId, string? conta,
        string? instituicao, long? pessoa, decimal valor)
    {
        var carteira = PrevidenciasDoOpenFinance();
        var ligadas = carteira.Where(p =>
        {
            // The holder excludes a candidate only when both sides know it and they differ.
            if (pessoa is not null && p.Pessoa is not null && p.Pessoa != pessoa) return false;
            return Ligada(nome, p.Conector) || Ligada(instituicao, p.Conector) || Ligada(nome, p.Nome) || Ligada(p.Nome, instituicao!);
        }).ToList();
        if (ligadas.Count == 0)
            return new ItemDeAbertura("Previdência", nome, contaId ?? 0, conta ?? "—", valor, false,
                "sem posição de previdência da mesma instituição no Open Finance: confira o saldo de 31/12 com o " +
                "extrato da seguradora, ou conecte a seguradora em Cadastros › Contas, no botão da instituição " +
                "(«Conectar ao Open Finance» ou «Conferir as ligações»)");

        var soma = ligadas.Sum(g => g.Valor);
        var dia = ligadas.Max(g => g.Data);
        // Without a cut, the institution's day doubles as the cut, so the carried value equals the
        // BRABELIX position on that day.
        var corte = Corte() ?? dia;
        var meta = new MetaService(_c);
        var atDia = Ler(() => (decimal?)meta.BaseDaAplicacao(aplicacaoId, dia), null);
        var atCorte = Ler(() => (decimal?)meta.BaseDaAplicacao(aplicacaoId, corte), null);
        // If either position cannot be read, the item is not ok and no difference is computed.
        if (atDia is not { } doDia || atCorte is not { } doCorte)
            return new ItemDeAbertura("Previdência", nome, contaId ?? 0, conta ?? "—", valor, false,
                $"o Open Finance informa {Fmt(soma)} em {Dia(dia)}, mas a posição desta previdência no BRABELIX não pôde ser lida");

        // Positive when the BRABELIX position on the institution's day is above the sum of the
        // linked positions. Example: BRABELIX 10,000.00 and Open Finance 10,200.00 give -200.00.
        var dif = doDia - soma;                       // diferença no dia informado
        // The institution's figure carried back to the cut by the same gap. Example: the
        // declaration's 9,800.00 minus -200.00 gives 10,000.00 at the cut.
        var aCorte = doCorte - dif;                   // o saldo da instituição levado ao corte
        // Half a cent is the tolerance, so rounding alone never counts as a difference.
        var bate = Math.Abs(dif) < 0.005m;
        var por = $"o Open Finance informa {Fmt(soma)} em {Dia(dia)} ({Plural.De(ligadas.Count, "posição", "posições")}); " +
                  $"no BRABELIX, {Fmt(doDia)} nesse dia. " +
                  (bate ? "Confere."
                        : $"Diferença de {Fmt(dif)}: levado ao corte, a instituição dá {Fmt(aCorte)} em {Dia(corte)} contra {Fmt(doCorte)} da declaração. " +
                          "Parte da diferença pode ser o rendimento depois do corte, que só entra quando a posição é atualizada " +
                          "em Investimentos › Previdência (PGBL/VGBL)");
        // The item is always marked ok once both positions are read, even with a difference. The
        // difference goes to the user through the text, ValorDaInstituicao and Diferenca.
        return new ItemDeAbertura("Previdência", nome, contaId ?? 0, conta ?? "—", valor, true, por, ValorDaInstituicao: aCorte, Diferenca: dif);

        static bool Ligada(string? a, string? b) =>
            a is { Length: > 0 } && b is { Length: > 0 } && OpenFinanceViewModel.DaMesmaInstituicao(a, b);
    }

    /// <summary>
    /// As contas com custódia da declaração que não está ligada: a conta não recebe o Open Finance
    /// e não tem movimento. Por conta: o número de ativos, o custo e a data mais recente.
    /// </summary>
    public IReadOnlyList<CustodiaSemLigacao> CustodiasSemLigacao()
    {
        var doOf = ContasDoOpenFinance();
        var pendentes = Lista(() => _c.Query<(long ContaId, string Conta, long Ativo, decimal Qtd, decimal Preco, string Data)>(
            $@"SELECT o.conta_id, c.nome, o.ativo_id, o.quantidade, o.preco_unitario, o.data FROM operacao o
               JOIN conta c ON c.id = o.conta_id WHERE o.origem_id IN {Dirpf} ORDER BY c.nome"))
            .Where(x => !CustodiaLigada(x.ContaId, doOf));
        return pendentes.GroupBy(x => (x.ContaId, x.Conta)).Select(g => new CustodiaSemLigacao(
            g.Key.ContaId, g.Key.Conta, g.Select(x => x.Ativo).Distinct().Count(),
            Math.Round(g.Sum(x => x.Qtd * x.Preco), 2), g.Max(x => x.Data))).ToList();
    }

    /// <summary>As contas para onde a corretora ligada pode receber a custódia: corretora ou
    /// investimento, ativas, da mesma pessoa.</summary>
    public IReadOnlyList<Conta> DestinosParaLigar(long contaOrigemId)
    {
        var dono = Ler(() => new ContaRepository(_c).Dono(contaOrigemId), (long?)null);
        var contaRepo = new ContaRepository(_c);
        // An account with no owner, or an origin with no owner, does not exclude a destination.
        return new ContaRepository(_c).Listar()
            .Where(c => c.Id != contaOrigemId && c.Ativa && c.ArquivadaEm is null && c.Tipo is "corretora" or "investimento")
            .Where(c => contaRepo.Dono(c.Id) is not { } d || dono is null || d == dono)
            .ToList();
    }

    /// <summary>Leva a custódia da declaração (as operações de abertura da conta de origem) para a
    /// conta de corretora indicada, mantendo quantidade, custo e data. A conta de origem que fica
    /// vazia é arquivada.</summary>
    public string LigarCustodia(long contaOrigemId, long contaDestinoId)
    {
        // The destination must differ from the origin, and DestinosParaLigar then applies the same
        // type, active and same-person rules the screen offers.
        if (contaOrigemId == contaDestinoId)
            throw new InvalidOperationException("Escolha uma conta de corretora diferente da conta onde a custódia está.");
        if (!DestinosParaLigar(contaOrigemId).Any(c => c.Id == contaDestinoId))
            throw new InvalidOperationException("A conta escolhida não pode receber esta custódia: ela precisa ser de corretora ou de investimento, estar ativa e ser da mesma pessoa.");
        var destino = new ContaRepository(_c).Obter(contaDestinoId);
        var origem = new ContaRepository(_c).Obter(contaOrigemId);

        // Só as operações de abertura, as que vieram da declaração.
        var mexidas = Atomico.Executar(_c, "ligar_custodia", () => _c.Execute(
            $"UPDATE operacao SET conta_id=@contaDestinoId WHERE conta_id=@contaOrigemId AND origem_id IN {Dirpf}",
            new { contaOrigemId, contaDestinoId }));
        // When nothing moved, the origin is neither checked nor archived.
        if (mexidas == 0) return "Não havia custódia da declaração nesta conta para ligar.";

        // The origin counts as empty only with no operation, no entry and no investment left.
        var esvaziou = Ler(() => _c.ExecuteScalar<long>(
            "SELECT (SELECT count(*) FROM operacao WHERE conta_id=@id) + (SELECT count(*) FROM lancamento WHERE conta_id=@id) + " +
            "(SELECT count(*) FROM aplicacao_financeira WHERE conta_id=@id)", new { id = contaOrigemId }), 0L) == 0;
        string sufixo = "";
        // Only an active origin is archived. The move is already saved, so an archiving failure is
        // reported in the message instead of undoing it.
        if (esvaziou && origem is { Ativa: true })
        {
            try
            {
                new ContaRepository(_c).DefinirAtiva(contaOrigemId, false, _hojeIso);
                sufixo = $" A conta «{origem.Nome}» ficou vazia e foi arquivada (o histórico fica).";
            }
            catch (Exception e)
            {
                sufixo = $" A conta «{origem.Nome}» ficou vazia, mas não foi arquivada: {MensagemDeErroDaBase.Para(e, "gravação")}";
            }
        }
        return $"{Plural.De(mexidas, "operação de abertura ligada", "operações de abertura ligadas")} a «{destino.Nome}», " +
               $"com a quantidade, o custo e a data da declaração.{sufixo}";
    }

    /// <summary>As contas ativas, com o saldo do BRABELIX no corte, a conferência com o saldo
    /// informado pela instituição (o mais recente), o selo de conciliação e a data selável.</summary>
    public IReadOnlyList<ContaNoCorte> Contas(string corteIso)
    {
        var lancRepo = new LancamentoRepository(_c);
        var instRepo = new SaldoDaInstituicao(_c);
        // A conciliação guardada de cada conta.
        var selos = new SeloDeConciliacaoRepository(_c).Listar().Where(s => s.Escopo == "conta")
            .ToDictionary(s => s.ContaId);
        var lista = new List<ContaNoCorte>();
        foreach (var conta in new ContaRepository(_c).Listar().Where(c => c.Ativa && c.ArquivadaEm is null))
        {
            var noCorte = lancRepo.Saldo(conta.Id, corteIso);
            var doOF = instRepo.Obter(conta.Id);
            decimal? saldoConferido = null, diferenca = null;
            string origem;
            // O saldo informado é comparado com o saldo do BRABELIX na mesma data, somado ao que a
            // aplicação automática carrega e à diferença da aplicação que a instituição informa.
            if (doOF is not null)
            {
                var aplicado = doOF.InformadoEm is { Length: >= 10 } da
                    ? AplicadoAutomaticamente(conta.Id, da[..10]) : 0m;
                var diferencaDaAplicacao = doOF.InformadoEm is { Length: >= 10 } dd
                    ? DiferencaDaAplicacao(conta.Id, dd[..10]) : 0m;
                // This is zero when the account closes. It is the ledger balance on the informed
                // day, plus what the automatic investment holds, plus the stored investment
                // difference, minus the informed balance. Example: ledger 1,000.00, automatic
                // investment 500.00, informed 1,500.00 gives 0. It stays null when the institution
                // gave no usable date.
                saldoConferido = doOF.InformadoEm is { Length: >= 10 } d
                    ? lancRepo.Saldo(conta.Id, d[..10]) + aplicado + diferencaDaAplicacao - doOF.Valor : null;
                // A null saldoConferido makes diferenca null too.
                diferenca = noCorte - saldoConferido;
                origem = saldoConferido is null
                    ? "a instituição não informou saldo: confira com o extrato em Lançamentos › Conferir com o extrato"
                    : Math.Abs(saldoConferido.Value) >= 0.005m
                        ? $"difere em {DinheiroDaConta.NaMoeda(saldoConferido.Value, conta.Moeda)}: veja em Lançamentos › Conferir com o extrato o que falta ou sobra" +
                          (ExplicacaoDaDiferenca(conta.Id, -saldoConferido.Value, corteIso) is { } aviso ? "; " + aviso : "") +
                          (diferencaDaAplicacao > 0m
                              ? $"; a instituição diz que {DinheiroDaConta.NaMoeda(diferencaDaAplicacao, conta.Moeda)} do que a conta carrega está na aplicação automática, que ficou só com o resto para o mesmo dinheiro não contar duas vezes" : "")
                        : $"confere com o saldo informado em {Dia(doOF.InformadoEm)}" +
                           (aplicado > 0 ? $" (com {DinheiroDaConta.NaMoeda(aplicado, conta.Moeda)} na aplicação automática, registrada à parte)" : "");
            }
            else origem = "a instituição não informou saldo: confira com o extrato em Lançamentos › Conferir com o extrato";
            // O selo avisa quando o saldo do BRABELIX até a data do selo mudou.
            string? selo = null;
            // A seal without a stored balance is never checked for change.
            if (selos.TryGetValue(conta.Id, out var s) && s.Valor is { } sv)
            {
                var noSelo = lancRepo.Saldo(conta.Id, s.Ate);
                // The seal is flagged when the ledger up to its date has moved by half a cent or
                // more.
                if (Math.Abs(noSelo - sv) >= 0.005m)
                    selo = $"o saldo até {Dia(s.Ate)} mudou depois do selo (era {DinheiroDaConta.NaMoeda(sv, conta.Moeda)}, " +
                           $"agora {DinheiroDaConta.NaMoeda(noSelo, conta.Moeda)}): confira de novo";
            }
            lista.Add(new ContaNoCorte(conta.Id, conta.Nome, conta.Moeda, noCorte, diferenca, saldoConferido,
                doOF?.InformadoEm, origem, s, selo, DataSelavel(conta.Id)));
        }
        return [.. lista];
    }

    /// <summary>O motivo da diferença da conta, quando já dá para dizer: uma aplicação da mesma
    /// pessoa e da mesma instituição com exatamente o valor que falta, ou uma poupança da mesma
    /// pessoa e instituição com esse saldo no corte.</summary>
    private string? ExplicacaoDaDiferenca(long contaId, decimal falta, string corteIso)
    {
        // A surplus gets no explanation: only money missing from the account can sit in a separate
        // investment.
        if (falta <= 0m) return null;   // sobra não é explicada por aplicação à parte
        // O saldo da instituição pode incluir a aplicação automática da conta.
        var coConta = Ler(() => _c.QuerySingleOrDefault<(long? Pessoa, string? Instituicao, long? InstituicaoId)?>(
            "SELECT pessoa_id, instituicao, instituicao_id FROM conta WHERE id=@contaId", new { contaId }), null);
        // Without an institution name or id on the account there is nothing to match, so no
        // explanation is offered.
        if (coConta is { } k && (!string.IsNullOrWhiteSpace(k.Instituicao) || k.InstituicaoId is not null))
        {
            // Institutions match by id first, then by name ignoring case and surrounding spaces.
            bool MesmaInstituicao(string? nome, long? id) => (id is not null && id == k.InstituicaoId)
                || (!string.IsNullOrWhiteSpace(nome) && string.Equals(nome.Trim(), k.Instituicao?.Trim(), StringComparison.OrdinalIgnoreCase));
            foreach (var (nomeAp, valorAp, instAp, instIdAp) in Lista(() => _c.Query<(string Nome, string Valor, string? InstAp, long? InstIdAp)>(
                "SELECT a.nome, a.valor_aplicado, ct.instituicao, ct.instituicao_id FROM aplicacao_financeira a " +
                "JOIN conta ct ON ct.id = a.conta_id WHERE a.ativa=1 AND COALESCE(ct.pessoa_id,-1)=COALESCE(@p,-1)",
                new { p = k.Pessoa })))
                if (MesmaInstituicao(instAp, instIdAp) && decimal.TryParse(valorAp, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) && Math.Abs(v - falta) < 0.005m)
                    return $"a diferença é o valor de «{nomeAp}» na abertura: se ela é a aplicação automática da conta, o saldo da " +
                           "instituição a inclui";
            // Uma poupança da mesma pessoa e instituição com o saldo que falta.
            foreach (var (contaOutra, nomeOutra, instOutra, instIdOt) in Lista(() => _c.Query<(long Id, string Nome, string? InstOt, long? InstIdOt)>(
                "SELECT id, nome, instituicao, instituicao_id FROM conta WHERE tipo='poupanca' AND ativa=1 AND id<>@contaId AND COALESCE(pessoa_id,-1)=COALESCE(@p,-1)",
                new { contaId, p = k.Pessoa })))
                if (MesmaInstituicao(instOutra, instIdOt) && Math.Abs(new LancamentoRepository(_c).Saldo(contaOutra, corteIso) - falta) < 0.005m)
                    return $"a diferença é o saldo de «{nomeOutra}» na abertura: se ela é a aplicação automática da conta, o saldo da " +
                           "instituição a inclui, e «Ligar como aplicação automática», abaixo, resolve";
        }
        return null;
    }

    /// <summary>O que as aplicações automáticas ligadas a esta conta carregam na data informada: a
    /// última posição informada até a data, ou o valor aplicado.</summary>
    private decimal AplicadoAutomaticamente(long contaId, string dataIso) => Ler(() => _c.Query<(long Id, string Valor)>(
        "SELECT a.id AS Id, a.valor_aplicado AS Valor FROM of_vinculo v " +
        "JOIN aplicacao_financeira a ON a.id = v.alvo_id " +
        "WHERE v.tipo='aplicacao' AND v.id_externo LIKE 'of-auto:%' AND a.ativa=1 AND EXISTS " +
        "(SELECT 1 FROM mapeamento_import m WHERE m.conta_id=@contaId AND m.chave_origem LIKE 'of:%' " +
        "AND substr(m.chave_origem, instr(m.chave_origem, '|') + 1) = substr(v.id_externo, 9))",
        new { contaId }).Sum(x => PosicaoInformada.UltimaAte(_c, x.Id, dataIso) is (_, var v)
            ? v : decimal.TryParse(x.Valor, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0m), 0m);

    /// <summary>A «Dif. da aplicação» guardada para a conta, só quando gravada para a data
    /// informada.</summary>
    private decimal DiferencaDaAplicacao(long contaId, string dataIso) => Ler(() =>
    {
        // The stored value has the form "amount|date".
        var guardado = new PreferenciaRepository(_c).Obter(CaixinhasDaConta.ChaveDaDiferencaDaAplicacao(contaId));
        var partes = guardado?.Split('|');
        // The value counts only when it was saved for exactly this date. Any other date gives
        // zero, so an old difference never shifts a newer balance.
        return partes is { Length: 2 } && partes[1] == dataIso
            && decimal.TryParse(partes[0], NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m;
    }, 0m);

    /// <summary>A última data em que esta conta fecha com a instituição, com tolerância de meio
    /// centavo.</summary>
    public string? DataSelavel(long contaId)
    {
        var achadas = new List<string>();
        // A última conciliação gravada, se o saldo até essa data ainda é o mesmo.
        var selo = Ler(() => new PreferenciaRepository(_c).Obter($"rec.ultima.{contaId}"), null)?.Split('|');
        // The last recorded reconciliation still counts only if the ledger balance up to its date
        // has not changed since.
        if (selo is { Length: 2 } && DataCalendario.EhValida(selo[0])
            && decimal.TryParse(selo[1], NumberStyles.Number, CultureInfo.InvariantCulture, out var soSelo)
            && Math.Abs(new LancamentoRepository(_c).Saldo(contaId, selo[0]) - soSelo) < 0.005m)
            achadas.Add(selo[0]);
        var info = new SaldoDaInstituicao(_c).Obter(contaId);
        // The institution's date counts when the ledger, plus the automatic investment, plus the
        // stored difference, meets the informed balance within half a cent. This is the same sum
        // Contas uses.
        if (info?.InformadoEm is { Length: >= 10 } d && DataCalendario.EhValida(d[..10])
            && Math.Abs(new LancamentoRepository(_c).Saldo(contaId, d[..10]) + AplicadoAutomaticamente(contaId, d[..10])
                + DiferencaDaAplicacao(contaId, d[..10]) - info.Valor) < 0.005m)
            achadas.Add(d[..10]);
        // A mais recente das datas que fecham.
        return achadas.Count > 0 ? achadas.Max(StringComparer.Ordinal) : null;
    }

    /// <summary>Sela a conta na última data em que ela fecha com a instituição.</summary>
    public string SelarConta(long contaId)
    {
        // Sealing is refused unless some date closes. The seal stores the ledger balance on that
        // date, and Contas later compares against it.
        var data = DataSelavel(contaId)
            ?? throw new InvalidOperationException("Esta conta ainda não fechou com a diferença em zero: " +
                "conclua a conferência com o extrato (Lançamentos › Conferir com o extrato) ou traga o saldo da instituição.");
        var saldo = new LancamentoRepository(_c).Saldo(contaId, data);
        new SeloDeConciliacaoRepository(_c).Definir("conta", contaId, data, saldo);
        return $"Conciliado até {Dia(data)}.";
    }

    public string TirarSelo(long contaId) =>
        new SeloDeConciliacaoRepository(_c).Remover("conta", contaId)
            ? "O selo saiu desta conta." : "Esta conta não tinha selo.";

    /// <summary>A custódia de renda variável informada pelo Open Finance, por ticker: a quantidade
    /// somada e a data mais recente.</summary>
    public IReadOnlyDictionary<string, (decimal Qtd, string Data)> CustodiaInformada()
    {
        var mapa = new Dictionary<string, (decimal Qtd, string Data)>(StringComparer.OrdinalIgnoreCase);
        foreach (var (json, recebidoEm) in Lista(() => _c.Query<(string Json, string? RecebidoEm)>(
            "SELECT json, recebido_em FROM of_bruto WHERE recurso='investimentos'")))
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var ativo = doc.RootElement;
                if (!CarteiraDoOpenFinance.EhRendaVariavel(ativo)) continue;
                var ticker = (CarteiraDoOpenFinance.S(ativo, "code") ?? "").Trim().ToUpperInvariant();
                if (ticker.Length == 0 || CarteiraDoOpenFinance.N(ativo, "quantity") is not decimal qtd) continue;
                var data = CarteiraDoOpenFinance.S(ativo, "date") is { Length: >= 10 } d
                           && DataCalendario.EhValida(d[..10]) ? d[..10]
                    : recebidoEm is { Length: >= 10 } r && DataCalendario.EhValida(r[..10]) ? r[..10]
                    : _hojeIso;
                // Records of the same ticker add their quantities, and the latest ISO date is
                // kept.
                mapa[ticker] = mapa.TryGetValue(ticker, out var ja)
                    ? (ja.Qtd + qtd, string.CompareOrdinal(ja.Data, data) >= 0 ? ja.Data : data)
                    : (qtd, data);
            }
            catch (JsonException) { /* registro bruto inválido */ }
        }
        return mapa;
    }

    /// <summary>A custódia da B3, por ticker, na data mais recente de cada um.</summary>
    public IReadOnlyDictionary<string, (decimal Qtd, string Data)> CustodiaDaB3()
    {
        var mapa = new Dictionary<string, (decimal Qtd, string Data)>(StringComparer.OrdinalIgnoreCase);
        foreach (var (ticker, data, qtdTexto) in Lista(() => _c.Query<(string Ticker, string Data, string Qtd)>(
            "SELECT upper(ticker), data, quantidade FROM custodia_b3 c " +
            "WHERE data = (SELECT max(data) FROM custodia_b3 d WHERE upper(d.ticker) = upper(c.ticker))")))
        {
            if (!decimal.TryParse(qtdTexto, NumberStyles.Number, CultureInfo.InvariantCulture, out var qtd)) continue;
            // Several rows on that date for one ticker are added together.
            mapa[ticker] = mapa.TryGetValue(ticker, out var ja) ? (ja.Qtd + qtd, data) : (qtd, data);
        }
        return mapa;
    }

    private static string RotuloDaCustodia(bool daB3, string? data) =>
        daB3 ? "custódia da B3 em " + Dia(data) : "custódia de " + Dia(data);

    /// <summary>A carteira do BRABELIX contra a custódia informada: a do Open Finance vale primeiro, e
    /// a da B3 completa os tickers que ela não traz.</summary>
    public IReadOnlyList<AtivoNoCorte> Carteira(string corteIso)
    {
        var doOf = CustodiaInformada();
        var daB3 = CustodiaDaB3();
        // For a ticker present in both sources, Open Finance wins. The B3 custody only fills the
        // tickers it lacks.
        var informada = doOf.Concat(daB3.Where(kv => !doOf.ContainsKey(kv.Key)))
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        var pos = new PosicaoService(_c);
        var ativos = Lista(() => _c.Query<(long Id, string Ticker)>(
            "SELECT DISTINCT a.id, upper(a.ticker) FROM ativo a JOIN operacao o ON o.ativo_id = a.id ORDER BY 2"));

        var lista = new List<AtivoNoCorte>();
        foreach (var (ativoId, ticker) in ativos)
        {
            // An unreadable position at the cut is shown as zero.
            var noCorte = Quantidade(ativoId, corteIso).GetValueOrDefault();
            if (informada.TryGetValue(ticker, out var inf))
            {
                var naData = Quantidade(ativoId, inf.Data);
                // The BRABELIX quantity is taken on the custody's own date, not at the cut. A null
                // quantity leaves the difference null.
                decimal? dif = naData is { } q ? q - inf.Qtd : null;
                // A null difference falls into the "differs" text and shows "—".
                var por = dif == 0m
                    ? "confere com a " + RotuloDaCustodia(DaB3(ticker), inf.Data)
                    : $"difere em {(dif is { } df ? Qtd(df) : "—")} da {RotuloDaCustodia(DaB3(ticker), inf.Data)}: faltam operações no BRABELIX. " +
                      $"Importe as notas de corretagem ou o extrato de negociação da B3 em {CaminhoDaImportacao}";
                lista.Add(new AtivoNoCorte(ticker, noCorte, naData, inf.Qtd, inf.Data, dif, por));
                continue;
            }

            var hoje = Quantidade(ativoId, _hojeIso).GetValueOrDefault();
            // An asset with zero both at the cut and today, and absent from the custody, is not
            // listed.
            if (noCorte == 0m && hoje == 0m) continue;
            // Zerado na data da custódia: confere com a custódia que não o traz.
            var ultima = UltimaCustodia();
            // This fails when the quantity could not be read, since null is not 0.
            if (ultima is not null && Quantidade(ativoId, ultima) is 0m)
            {
                lista.Add(new AtivoNoCorte(ticker, noCorte, 0m, 0m, ultima, 0m,
                    $"zerado em {Dia(ultima)}: confere com a {RotuloDaCustodia(doOf.Count == 0, ultima)}, que não o traz"));
                continue;
            }
            lista.Add(new AtivoNoCorte(ticker, noCorte, hoje, null, null, null,
                "sem custódia informada: confira com o extrato de custódia da corretora ou da B3"));
        }

        // Na custódia, sem nenhuma operação no BRABELIX.
        foreach (var (ticker, inf) in informada.Where(kv => kv.Value.Qtd != 0m
                     && ativos.All(a => !string.Equals(a.Ticker, kv.Key, StringComparison.OrdinalIgnoreCase))))
            lista.Add(new AtivoNoCorte(ticker, 0m, 0m, inf.Qtd, inf.Data, -inf.Qtd,
                $"está na {RotuloDaCustodia(DaB3(ticker), inf.Data)} e não tem operação no BRABELIX: " +
                $"importe as notas de corretagem ou o extrato de negociação da B3 em {CaminhoDaImportacao}"));

        return lista.OrderBy(a => a.Ticker, StringComparer.Ordinal).ToList();

        bool DaB3(string t) => !doOf.ContainsKey(t) && daB3.ContainsKey(t);

        // This gives null when neither source has data, so no asset is shown as zeroed.
        string? UltimaCustodia() =>
            (doOf.Count > 0 ? doOf : daB3).Values.Select(x => x.Data).DefaultIfEmpty().Max(StringComparer.Ordinal);

        decimal? Quantidade(long id, string dia)
        {
            // Any failure reading the position counts as an unknown quantity.
            try { return pos.Posicao(id, dia).Quantidade; }
            catch (Exception) { return null; }
        }
    }

    /// <summary>A data da custódia mais recente, quando todos os ativos conferem com ela.</summary>
    public string? DataSelavelDaCarteira(IReadOnlyList<AtivoNoCorte> carteira)
    {
        var comCustodia = carteira.Where(a => a.DataDaCustodia is not null).ToList();
        // A null difference also blocks sealing, because null is not equal to zero. So every
        // listed asset must match exactly.
        if (comCustodia.Count == 0 || carteira.Any(a => a.Diferenca != 0m)) return null;
        // The seal date is the latest custody date among the assets that have one.
        return comCustodia.Select(a => a.DataDaCustodia).Max(StringComparer.Ordinal);
    }

    public string SelarCarteira(string corteIso)
    {
        var data = DataSelavelDaCarteira(Carteira(corteIso))
            ?? throw new InvalidOperationException("A carteira ainda não confere com a custódia informada: cada ativo precisa ter a mesma quantidade que a custódia.");
        // The portfolio has one seal under account id 0, and it stores no balance.
        new SeloDeConciliacaoRepository(_c).Definir("carteira", 0, data, null);
        return $"Carteira conciliada até {Dia(data)}.";
    }

    public string TirarSeloDaCarteira() =>
        new SeloDeConciliacaoRepository(_c).Remover("carteira", 0)
            ? "O selo saiu da carteira." : "A carteira não tinha selo.";

    /// <summary>O custo declarado de cada aplicação no exterior contra o custo refeito pelas compras
    /// importadas. Só informa: a declaração não muda.</summary>
    public IReadOnlyList<CustoDoExterior> CustosDoExterior()
    {
        var br = CultureInfo.GetCultureInfo("pt-BR");
        var lista = new List<CustoDoExterior>();
        foreach (var (aplicacaoId, nome, data, qtdTexto, valorTexto) in Lista(() => _c.Query<(long Id, string Nome, string Data, string Qtd, string Valor)>(
            @"SELECT a.id, COALESCE(a.ticker, a.nome), e.data, e.quantidade, e.valor_brl FROM evento_exterior e
              JOIN aplicacao_exterior a ON a.id = e.aplicacao_exterior_id JOIN origem_import o ON o.id = e.origem_id
              WHERE e.tipo='aporte' AND o.tipo='dirpf' ORDER BY COALESCE(a.ticker, a.nome), e.data")))
        {
            if (!decimal.TryParse(qtdTexto, NumberStyles.Number, CultureInfo.InvariantCulture, out var qtd)
                || !decimal.TryParse(valorTexto, NumberStyles.Number, CultureInfo.InvariantCulture, out var declarado))
                continue;
            var dia = DataDoDominio.ParaTela(data);
            var refeito = CustoRefeitoDoExterior.Posicao(CustoRefeitoDoExterior.Ler(_c, aplicacaoId), data);
            if (refeito.Compras == 0)
            {
                lista.Add(new CustoDoExterior(nome, data, qtd, declarado, null, null, null, null,
                    $"{nome} · declarado {declarado.ToString("N2", br)} reais por {qtd.ToString("0.########", br)} unidades em {dia}; " +
                    $"sem compras importadas até {dia} para refazer o custo: " +
                    $"importe os extratos da corretora (e os recibos de câmbio) desde a primeira compra, em {CaminhoDaImportacao}"));
                continue;
            }

            var diferenca = refeito.Brl - declarado;
            var compras = $"{Plural.De(refeito.Compras, "compra", "compras")}: {refeito.PeloRecibo} pelo câmbio do recibo da remessa " +
                          $"e {refeito.PelaPtax} pela PTAX de venda do dia" +
                          (refeito.Vendas > 0 ? "; " + Plural.De(refeito.Vendas, "venda tirou", "vendas tiraram") + " pelo custo médio" : "");
            var quantidade = Math.Abs(refeito.Quantidade - qtd) <= 0.01m
                ? "a quantidade fecha"
                : $"as compras importadas dão {refeito.Quantidade.ToString("0.########", br)} unidades e a declaração diz " +
                  $"{qtd.ToString("0.########", br)}: faltam extratos de antes";
            lista.Add(new CustoDoExterior(nome, data, qtd, declarado, refeito.Quantidade, refeito.Brl, refeito.Usd, diferenca,
                $"{nome} · declarado {declarado.ToString("N2", br)} reais; refeito pelas compras {refeito.Brl.ToString("N2", br)} reais " +
                $"(US$ {refeito.Usd.ToString("N2", br)}; {compras}); " +
                (Math.Abs(diferenca) < 0.01m ? "os dois custos são iguais" : "diferença de " + diferenca.ToString("N2", br) + " reais") +
                "; " + quantidade + ". A declaração não muda: o custo que vale na declaração é escolha sua"));
        }
        return lista;
    }

    /// <summary>Os meses com liquidação na bolsa ou IRRF da Lei 11.033 numa conta, depois do corte,
    /// sem nenhuma operação da mesma pessoa no mês.</summary>
    public IReadOnlyList<AvisoDaBolsa> AvisosDaBolsa(string? corteIso) =>
        Lista(() => _c.Query<(string Mes, long ContaId, string Conta, long Linhas)>(
            $@"SELECT substr(l.data,1,7) AS Mes, l.conta_id, c.nome, count(*) FROM lancamento l
               JOIN conta c ON c.id = l.conta_id
               WHERE (upper(l.descricao) LIKE '%LIQ BOLSA%' OR l.descricao LIKE '%11.033%' OR l.descricao LIKE '%11033%')
                 AND (@corteIso IS NULL OR l.data > @corteIso)
                 AND NOT EXISTS (SELECT 1 FROM ({OperacoesDoMes}) op LEFT JOIN conta oc ON oc.id = op.cid
                                 WHERE substr(op.ini,1,7) <= substr(l.data,1,7) AND substr(l.data,1,7) <= substr(op.fim,1,7)
                                   AND (op.cid IS NULL OR COALESCE(oc.pessoa_id,0) = COALESCE(c.pessoa_id,0)))
               GROUP BY substr(l.data,1,7), l.conta_id, c.nome ORDER BY 1, 3", new { corteIso }))
        .Select(x =>
        {
            // Turns "yyyy-MM" into "MM/yyyy", and leaves any other length untouched.
            var mes = x.Mes.Length == 7 ? x.Mes[5..7] + "/" + x.Mes[..4] : x.Mes;
            return new AvisoDaBolsa(x.Mes, x.ContaId, x.Conta, (int)x.Linhas,
                $"Aviso, {mes} · «{x.Conta}»: {Plural.De(x.Linhas, "linha", "linhas")} de liquidação na bolsa ou de IRRF da Lei 11.033 e nenhuma operação desta pessoa " +
                "registrada no mês (à vista, opção, futuro, termo ou aluguel). Falta a operação que explica o dinheiro: " +
                $"a nota de corretagem do mês ou o extrato de negociação da B3, em {CaminhoDaImportacao}. " +
                "Os relatórios seguem; só a carteira e a apuração do mês ficam sem essa operação.");
        }).ToList();

    /// <summary>Os cartões com pagamento de fatura depois do corte num mês sem compra nele nem no
    /// anterior: as compras desses meses não chegaram.</summary>
    public IReadOnlyList<CartaoSemCompra> CartoesComPagamentoSemCompra(string? corteIso)
    {
        var lista = new List<CartaoSemCompra>();
        foreach (var (id, nome) in Lista(() => _c.Query<(long Id, string Nome)>(
            "SELECT id, nome FROM conta WHERE tipo='cartao' AND ativa=1 AND arquivada_em IS NULL ORDER BY nome")))
        {
            var linhas = Lista(() => _c.Query<(string Data, string Valor, long? CategoriaId, string? Descricao)>(
                "SELECT data, valor, categoria_id, descricao FROM lancamento WHERE conta_id=@id AND " + DataCalendario.SqlLente("data"), new { id }));
            // When the category code is missing, the id is null, so no line is excluded as an
            // opening balance.
            var categoriaDoSaldo = Ler(() => _c.ExecuteScalar<long?>("SELECT id FROM categoria WHERE codigo=@k", new { k = "V2-11-05-02" }), null);
            // O saldo inicial não é compra nem pagamento.
            var movimento = linhas.Where(l => l.CategoriaId is null || l.CategoriaId != categoriaDoSaldo).ToList();
            // Months are the "yyyy-MM" prefix of the date. Negative lines are purchases and
            // positive lines are payments.
            var compras = movimento.Where(l => Dec(l.Valor) < 0m).Select(l => l.Data[..7]).ToHashSet(StringComparer.Ordinal);
            // Purchases are counted from the whole history, but only payments strictly after the
            // cut can raise a warning.
            var pagos = movimento.Where(l => Dec(l.Valor) > 0m && (corteIso is null || string.CompareOrdinal(l.Data, corteIso) > 0))
                .GroupBy(l => l.Data[..7])
                .ToDictionary(g => g.Key, g => g.Sum(x => Dec(x.Valor)), StringComparer.Ordinal);
            // A payment month is flagged only if neither it nor the previous month has a purchase.
            // Example: a payment in month M with a purchase in month M-1 is not flagged.
            var meses = pagos.Keys.Where(m => !compras.Contains(m) && !compras.Contains(MesAnterior(m)))
                .OrderBy(m => m, StringComparer.Ordinal).ToList();
            if (meses.Count == 0) continue;

            var total = meses.Sum(m => pagos[m]);
            var saldoInicial = linhas
                .Where(l => l.CategoriaId == categoriaDoSaldo && l.Descricao == "Saldo inicial informado pela instituição")
                .Select(l => ((string Data, string Valor)?)(l.Data, l.Valor))
                .FirstOrDefault();
            // More than four months are shown as a first-to-last range with the count, and fewer
            // are listed one by one.
            var quando = meses.Count > 4
                ? $"{Mes(meses[0])} a {Mes(meses[^1])} ({meses.Count} meses)"
                : string.Join(", ", meses.Select(Mes));
            // A card with any 'of:' mapping gets the Open Finance history advice, and otherwise
            // the invoice import advice.
            var ligado = Ler(() => _c.ExecuteScalar<long>(
                "SELECT count(*) FROM mapeamento_import WHERE conta_id=@id AND chave_origem LIKE 'of:%'", new { id }), 0L) > 0;
            // This is true when the card has no negative line at all outside the opening balance.
            var soPagamentos = !movimento.Any(l => Dec(l.Valor) < 0m);
            lista.Add(new CartaoSemCompra(id, nome, meses.Count, total,
                $"«{nome}»: pagamento da fatura sem compra no mês nem no anterior em {quando}, {Fmt(total)} ao todo: as compras desses meses não chegaram" +
                (saldoInicial is { } si
                    ? $", e o saldo inicial informado pela instituição ({Fmt(Dec(si.Valor))} em {Dia(si.Data)}) absorve os pagamentos" : "") +
                (soPagamentos
                    ? ". O cartão só tem pagamentos, nenhuma compra: o saldo positivo dele não é dinheiro seu (no patrimônio ele aparece com o mesmo aviso)" : "") +
                (ligado
                    ? $". Em {CaminhoDoOf}, abra o cartão e use «Trazer o histórico desde»: o que a instituição não detalhar entra pelo total de cada fatura"
                    : ". Traga as faturas do cartão em " + CaminhoDaImportacao)));
        }
        return lista;

        static string Mes(string m) => m[5..7] + "/" + m[..4];

        static string MesAnterior(string mes) =>
            DateTime.ParseExact(mes + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture).AddMonths(-1)
                .ToString("yyyy-MM", CultureInfo.InvariantCulture);
    }

    public static string IdDasComprasSemDetalhe(long contaId, string mes) => $"cartao-sem-detalhe:{contaId}:{mes}";

    /// <summary>Registra, em cada mês com pagamento sem compra, uma despesa sem detalhe com o total
    /// pago, na data da fatura correspondente. Cada mês é registrado uma vez só.</summary>
    public string RegistrarComprasSemDetalhe(long contaId, string? corteIso)
    {
        var nome = Ler(() => _c.ExecuteScalar<string>("SELECT nome FROM conta WHERE id=@contaId AND tipo='cartao'", new { contaId }), null)
            ?? throw new InvalidOperationException("Este cartão não está mais na base.");
        var categoriaDoSaldo = Ler(() => _c.ExecuteScalar<long?>("SELECT id FROM categoria WHERE codigo=@k", new { k = "V2-11-05-02" }), null);
        var linhas = Lista(() => _c.Query<(string Data, string Valor, long? CategoriaId)>(
                "SELECT data, valor, categoria_id FROM lancamento WHERE conta_id=@contaId AND " + DataCalendario.SqlLente("data"), new { contaId }))
            .Where(l => l.CategoriaId is null || l.CategoriaId != categoriaDoSaldo).ToList();
        var compras = linhas.Where(l => Dec(l.Valor) < 0m).Select(l => l.Data[..7]).ToHashSet(StringComparer.Ordinal);
        // The month selection repeats the rule in CartoesComPagamentoSemCompra, so the warning and
        // the registration agree.
        var meses = linhas.Where(l => Dec(l.Valor) > 0m && (corteIso is null || string.CompareOrdinal(l.Data, corteIso) > 0))
            .GroupBy(l => l.Data[..7])
            .Where(g => !compras.Contains(g.Key) && !compras.Contains(MesAnterior(g.Key)))
            .OrderBy(g => g.Key, StringComparer.Ordinal).ToList();
        var faturas = Lista(() => _c.Query<(string? Fechamento, string? Vencimento)>(
            "SELECT fechamento, vencimento FROM of_fatura WHERE conta_id=@contaId", new { contaId }));
        var lanc = new LancamentoRepository(_c);
        var n = 0;
        var soma = 0m;
        Atomico.Executar(_c, "compras_sem_detalhe", () =>
        {
            foreach (var mes in meses)
            {
                var idExterno = IdDasComprasSemDetalhe(contaId, mes.Key);
                // The external id per card and month makes a rerun skip months that were already
                // registered. The check runs inside the atomic block.
                if (_c.ExecuteScalar<long>("SELECT count(*) FROM lancamento WHERE conta_id=@contaId AND id_externo=@ide",
                        new { contaId, ide = idExterno }) > 0)
                    continue;
                // The expense equals the sum of that month's payments.
                var valor = mes.Sum(x => Dec(x.Valor));
                var primeira = mes.Select(x => x.Data).OrderBy(x => x, StringComparer.Ordinal).First();
                var dia = DateTime.ParseExact(primeira[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                // A fatura com vencimento mais perto do primeiro pagamento, de 40 dias antes a 10 depois.
                var fatura = faturas
                    .Where(f => DateTime.TryParseExact(f.Vencimento, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var v)
                                && v <= dia.AddDays(10) && v >= dia.AddDays(-40))
                    .OrderBy(f => Math.Abs((DateTime.ParseExact(f.Vencimento!, "yyyy-MM-dd", CultureInfo.InvariantCulture) - dia).TotalDays))
                    .FirstOrDefault();
                // With no matching invoice the default tuple has a null due date, so the first
                // payment's day is used. With an invoice, the closing date is preferred over the
                // due date.
                var data = fatura.Vencimento is not null ? fatura.Fechamento ?? fatura.Vencimento : primeira[..10];
                // The value is negated because purchases are negative on a card. The expense has
                // no category, so it goes to review.
                lanc.Inserir(Lancamento.Novo(contaId, data, -valor, null, DescricaoDasComprasSemDetalhe, null, idExterno, null));
                n++;
                soma += valor;
            }
            // The return value is unused. The block exists only so that all months are written
            // together or not at all.
            return 0;
        });
        if (n == 0)
            return $"«{nome}»: nenhum mês sem compra para registrar (as compras já estão lá, ou o registro já foi feito).";
        return $"«{nome}»: {Plural.De(n, "despesa registrada", "despesas registradas")} como «{DescricaoDasComprasSemDetalhe}», " +
               $"{Fmt(soma)} ao todo, na data de cada fatura. " +
               "Elas ficam sem categoria, em Lançamentos › Para revisar: escolha a categoria (ou divida a linha) quando souber o que foi comprado. " +
               "Quando as compras detalhadas chegarem, exclua a despesa sem detalhe do mês.";

        static string MesAnterior(string mes) =>
            DateTime.ParseExact(mes + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture).AddMonths(-1)
                .ToString("yyyy-MM", CultureInfo.InvariantCulture);
    }

    /// <summary>O que falta ligar depois do corte: lançamentos sem categoria, a revisar, e os das
    /// duas categorias de passagem que não estão presos a evento ou operação.</summary>
    public PendenciasDeLigacao Pendencias(string? corteIso)
    {
        // Lines with a transfer are not counted as uncategorised.
        var semCategoria = Contar("SELECT count(*) FROM lancamento l WHERE l.categoria_id IS NULL AND l.transferencia_id IS NULL AND (@corteIso IS NULL OR l.data > @corteIso)");
        var aRevisar = Contar("SELECT count(*) FROM a_revisar r JOIN lancamento l ON l.id = r.lancamento_id WHERE 1=1 AND (@corteIso IS NULL OR l.data > @corteIso)");
        var primeiraCategoria = Valores("V2-11-05-03");
        var segundaCategoria = Valores("V2-11-05-04");
        return new PendenciasDeLigacao(semCategoria, aRevisar,
            primeiraCategoria.Count, Math.Abs(primeiraCategoria.Sum(v => Dec(v))),
            segundaCategoria.Count, Math.Abs(segundaCategoria.Sum(v => Dec(v))));

        // The count is narrowed from long to int.
        int Contar(string sql) => (int)Ler(() => _c.ExecuteScalar<long>(sql, new { corteIso }), 0L);

        // Lines already tied to an investment event, a foreign event or an operation are not
        // pending.
        List<string> Valores(string codigo) => Ler(() => _c.Query<string>(
            "SELECT l.valor FROM lancamento l JOIN categoria k ON k.id = l.categoria_id WHERE k.codigo = @codigo " +
            "AND (@corteIso IS NULL OR l.data > @corteIso) " +
            "AND NOT EXISTS (SELECT 1 FROM evento_aplicacao e WHERE e.lancamento_id = l.id) " +
            "AND NOT EXISTS (SELECT 1 FROM evento_exterior x WHERE x.lancamento_id = l.id) " +
            "AND NOT EXISTS (SELECT 1 FROM operacao o WHERE o.lancamento_id = l.id)",
            new { codigo, corteIso }).ToList(), new List<string>());
    }

    /// <summary>Uma linha sobre os selos de conciliação das contas visíveis e da carteira.</summary>
    public static string ResumoDosSelos(SqliteConnection conn)
    {
        try
        {
            // Hidden, inactive and archived accounts are left out of the summary, and with none
            // left the summary is empty.
            var contas = new ContaRepository(conn).Listar().Where(c => c.Ativa && c.ArquivadaEm is null && !c.Oculta).ToList();
            if (contas.Count == 0) return "";
            var selos = new SeloDeConciliacaoRepository(conn).Listar();
            var porConta = selos.Where(s => s.Escopo == "conta").ToDictionary(s => s.ContaId);
            var seladas = contas.Where(c => porConta.ContainsKey(c.Id)).ToList();
            var semSelo = contas.Where(c => !porConta.ContainsKey(c.Id)).Select(c => c.Nome).ToList();
            string texto;
            if (seladas.Count == 0)
                texto = "Nenhuma conta conciliada ainda: os números abaixo não foram conferidos com as instituições.";
            else if (contas.Count <= 4)
                texto = "Conciliado até: " + string.Join(" · ", contas.Select(c =>
                    porConta.TryGetValue(c.Id, out var s) ? c.Nome + " " + Dia(s.Ate) : c.Nome + " sem selo")) + ".";
            else
                texto = $"{seladas.Count} de {contas.Count} contas conciliadas " +
                        $"(a mais antiga até {Dia(seladas.Select(c => porConta[c.Id].Ate).Min(StringComparer.Ordinal))})" +
                        (semSelo.Count > 0
                            ? "; sem selo: " + string.Join(", ", semSelo.Take(3)) + (semSelo.Count > 3 ? $" e mais {semSelo.Count - 3}" : "") + "."
                            : ".");
            var daCarteira = selos.FirstOrDefault(s => s.Escopo == "carteira");
            // The portfolio line appears only when some operation exists.
            if (conn.ExecuteScalar<long>("SELECT count(*) FROM operacao") > 0)
                texto += daCarteira is null ? " Carteira sem selo." : " Carteira conciliada até " + Dia(daCarteira.Ate) + ".";
            return texto + " Confira no link «Conferir a implantação», logo abaixo.";
        }
        catch (SqliteException)
        {
            // An older database without the seal tables shows no summary line.
            return "";
        }
    }
}
