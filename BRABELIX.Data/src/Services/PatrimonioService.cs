using System.Globalization;
using System.Text;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

public sealed class PatrimonioService
{
    private readonly SqliteConnection _conn;
    private readonly TimedExecutor _timing;

    public const string TipoTesouro = "Tesouro Direto";
    public const string TipoCdb = "CDB e RDB";
    public const string TipoLci = "LCI";
    public const string TipoLca = "LCA";
    public const string TipoDebenture = "Debêntures";
    public const string TipoCriCra = "CRI e CRA";
    public const string TipoOutraRendaFixa = "Outros de renda fixa";
    public const string TipoLc = "LC (letra de câmbio)";
    public const string TipoPoupanca = "Poupança";

    /// <summary>Quantos dias para tras se procura a cotacao oficial de uma cripto.</summary>
    public const int JanelaDaCotacaoCripto = 4;

    public const string NaturezaPorCodigo = "Outros bens e direitos";

    public PatrimonioService(SqliteConnection conn, TimedExecutor? timing = null)
    {
        DataMapping.Ensure();
        _conn = conn;
        _timing = timing ?? new TimedExecutor();
    }

    // ----------- Agrupadores: PF vs PJ (conta de pessoa com natureza='juridica') -----------

    /// <summary>Conjunto dos ids de CONTA que pertencem a uma pessoa juridica.</summary>
    private HashSet<long> ContasDaPj() => _conn.Query<long>(
        "SELECT c.id FROM conta c JOIN pessoa p ON p.id = c.pessoa_id WHERE p.natureza = 'juridica'").ToHashSet();

    // PJ separada pela PESSOA. Acumulados por consolidacao.
    private decimal _pjValor;
    private int _pjItens;
    private Dictionary<long, PjDaPessoa> _pjPorPessoa = new();

    /// <summary>Mapa conta→dona (pessoa_id) das contas que sao de pessoa juridica.</summary>
    private Dictionary<long, long?> DonoDasContasDaPj() => _conn.Query<(long Id, long PessoaId)>(
        "SELECT c.id, c.pessoa_id FROM conta c JOIN pessoa p ON p.id = c.pessoa_id WHERE p.natureza = 'juridica'").ToDictionary(x => x.Id, x => (long?)x.PessoaId);

    /// <summary>Ids de pessoas juridicas (para separar parcelas sem conta — bens, creditos, dividas).</summary>
    private HashSet<long> PessoasJuridicas() => _conn.Query<long>(
        "SELECT id FROM pessoa WHERE natureza = 'juridica'").ToHashSet();

    // ----------- Detalhamento por classe -----------

    private Dictionary<string, InvestimentoPorClasse> _porClasse = new();

    /// <summary>
    /// A null value means a position with no price. It counts in Itens, SemValor and ComPosicao,
    /// but adds nothing to Valor. A zero value counts in Itens only. On the first entry, null != 0
    /// is true, so ComPosicao starts at 1, matching the update branch.
    /// </summary>
    private void NaClasse(string classe, decimal? valor) => _porClasse[classe] = _porClasse.TryGetValue(classe, out var v)
        ? (valor is { } x
            ? v with { Valor = v.Valor + x, Itens = v.Itens + 1, ComPosicao = v.ComPosicao + (x != 0 ? 1 : 0) }
            : v with { Itens = v.Itens + 1, SemValor = v.SemValor + 1, ComPosicao = v.ComPosicao + 1 })
        : new InvestimentoPorClasse(classe, valor ?? 0m, 1, valor == null ? 1 : 0, valor != 0 ? 1 : 0);

    // ----------- Detalhamento do que e renda fixa -----------

    private Dictionary<string, InvestimentoPorClasse> _rendaFixaPorTipo = new();

    internal static string TipoDaRendaFixa(string tipo, string? produto, string nome)
    {
        switch (tipo)
        {
            case "tesouro":
                return TipoTesouro;
            case "cdb":
            case "rdb":
                return TipoCdb;
            case "lci":
                return TipoLci;
            case "lca":
                return TipoLca;
        }
        // CRI/CRA vem do produto da aplicacao; debenture, do produto
        // (debenture_incentivada) ou do nome do ativo.
        if (produto is "cri" or "cra") return TipoCriCra;
        if (produto == "debenture_incentivada" || RendaFixaIsenta.EhDebenture(nome)
            || nome.Trim().ToUpperInvariant().StartsWith("DEBÊNTURE")) return TipoDebenture;
        // The name is consulted only when the type is "outro" or empty. Any other unmapped type
        // goes straight to "Outros de renda fixa", even if its name says otherwise.
        return tipo is "outro" or "" ? TipoPeloNome(nome) ?? TipoOutraRendaFixa : TipoOutraRendaFixa;
    }

    /// <summary>A familia de renda fixa pelo proprio nome do ativo. Devolve null quando
    /// o nome nao diz, de modo que quem chamou recua a "Outros de renda fixa".</summary>
    public static string? TipoPeloNome(string? nome)
    {
        // Uppercasing, then decomposing and dropping combining marks, turns "Debênture" into
        // "DEBENTURE" and "Poupança" into "POUPANCA". That is why the word lists below carry no
        // accents.
        var n = (nome ?? "").Trim().ToUpperInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(n.Length);
        foreach (var c in n) if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark) sb.Append(c);
        // Matching is by whole token, so "LCI" never matches the "LC" rule. "CDB Banco X 110%"
        // splits into CDB, BANCO, X, 110. When tokens hit several rules, the first rule in the
        // order below wins.
        var p = sb.ToString().Split([' ', '-', '/', '.', ',', '(', ')', '_', '%', '+'], StringSplitOptions.RemoveEmptyEntries);
        if (p.Any(w => w is "TESOURO" or "LFT" or "LTN" or "NTN" or "NTNB" or "NTNF")) return TipoTesouro;
        if (p.Any(w => w is "CDB" or "RDB")) return TipoCdb;
        if (p.Any(w => w == TipoLci)) return TipoLci;
        if (p.Any(w => w == TipoLca)) return TipoLca;
        if (p.Any(w => w is "CRI" or "CRA")) return TipoCriCra;
        if (p.Any(w => w is "DEBENTURE" or "DEBENTURES" or "DEB")) return TipoDebenture;
        if (p.Any(w => w is "LC")) return TipoLc;
        if (p.Any(w => w is "POUPANCA")) return TipoPoupanca;
        return null;
    }

    /// <summary>
    /// SemValor is always 0 here because only investments already converted to reais get here.
    /// </summary>
    private void NaRendaFixa(string tipo, decimal valor) => _rendaFixaPorTipo[tipo] = _rendaFixaPorTipo.TryGetValue(tipo, out var v)
        ? v with { Valor = v.Valor + valor, Itens = v.Itens + 1, ComPosicao = v.ComPosicao + (valor != 0 ? 1 : 0) }
        : new InvestimentoPorClasse(tipo, valor, 1, 0, valor != 0 ? 1 : 0);

    /// <summary>O resumo da carteira: um retrato POR CLASSE, com quantidade, valor,
    /// percentual e a parte "sem valor", e os mesmos numeros agrupados por GRUPO
    /// (renda variavel, renda fixa, previdencia e fundos, contas).</summary>
    public ResumoDaCarteira Resumo(string corteIso, string dataCotacao) => _timing.Run("Patrimonio.ResumoDaCarteira", () =>
    {
        // Consolidar must run before the loop over OrdemDosTipos below. It is what fills
        // _rendaFixaPorTipo, which this method reads directly instead of taking it from patr.
        var patr = Consolidar(corteIso, dataCotacao);
        // Uma linha por CLASSE; a renda fixa sai aberta por familia logo abaixo.
        var linhas = new List<(string Grupo, string Nome, int Qtd, decimal Valor, int SemValor)>();
        // Fixed income is left out here because it is replaced by one line per family below.
        foreach (var r in patr.InvestimentosPorClasse.Where(k => k.Classe != "Renda fixa"))
            if (r.ComPosicao > 0) linhas.Add((GrupoDe(r.Classe), r.Classe, r.ComPosicao, r.Valor, r.SemValor));
        // Renda fixa: uma linha POR FAMILIA (Tesouro, CDB e RDB, LCI, LCA, debenture,
        // CRI e CRA, o nao identificado)
        foreach (var t in OrdemDosTipos)
            if (_rendaFixaPorTipo.TryGetValue(t, out var r2) && r2.ComPosicao > 0)
                linhas.Add(("Renda fixa", t, r2.ComPosicao, r2.Valor, 0));

        // O saldo em conta sai no grupo "Contas".
        var contas = patr.Parcelas.FirstOrDefault(p => p.Natureza == "Contas");
        // The account line uses Itens, so accounts with a zero balance also count.
        if (contas is { Itens: > 0 })
            linhas.Add(("Contas", "Saldo em conta", contas.Itens, contas.Valor, contas.SemValor));

        string[] ordemDosGrupos = ["Renda variável", "Renda fixa", "Previdência e fundos", "Contas"];
        // OrderBy is stable, so lines keep their insertion order inside each group. Every group
        // GrupoDe returns, plus "Contas", is in the array, so none sorts to -1.
        linhas = linhas.OrderBy(b => Array.IndexOf(ordemDosGrupos, b.Grupo)).ToList();
        // This total covers only the summary lines, which are investments and account balances. It
        // is distinct from patr.Total, which also holds goods, credits and debts, and both are
        // returned.
        var total = linhas.Sum(b => b.Valor);
        var pcts = Percentuais(linhas.Select(b => b.Valor).ToList(), total);
        var porLinha = linhas.Select((b, i) => new LinhaDoResumoDaCarteira(b.Grupo, b.Nome, b.Qtd, b.Valor, pcts[i], b.SemValor)).ToList();
        var porGrupos = ordemDosGrupos
            .Where(g => porLinha.Any(l => l.Grupo == g))
            .Select(g => (g, itens: porLinha.Where(l => l.Grupo == g).ToList()))
            .ToList();
        // Group shares are rounded again from the group totals rather than summed from the rounded
        // line shares, so the groups also add up to exactly 100.
        var pctsG = Percentuais(porGrupos.Select(x => x.itens.Sum(l => l.Valor)).ToList(), total);
        var grupos = porGrupos.Select((x, i) => new LinhaDoResumoDaCarteira(x.g, x.g,
            x.itens.Sum(l => l.Quantidade), x.itens.Sum(l => l.Valor), pctsG[i],
            x.itens.Sum(l => l.SemValor))).ToList();
        return new ResumoDaCarteira(porLinha, grupos, total, patr.Total, porLinha.Sum(l => l.SemValor));
    });

    /// <summary>Os percentuais das linhas somando 100 EXATO: arredonda cada uma a duas
    /// casas e joga a diferenca na de maior percentual.</summary>
    private static decimal[] Percentuais(IReadOnlyList<decimal> valores, decimal total)
    {
        var pcts = valores.Select(v => total > 0 ? Math.Round(v / total * 100, 2, MidpointRounding.AwayFromZero) : 0m).ToArray();
        // Each line is rounded on its own, and the rounding gap goes to the first line holding the
        // largest share. Three equal values give 33.33 each, a sum of 99.99, so the first becomes
        // 33.34. When total is zero or negative, every share stays 0 and no adjustment is made.
        if (total > 0 && pcts.Length > 0) pcts[Array.IndexOf(pcts, pcts.Max())] += 100 - pcts.Sum();
        return pcts;
    }

    /// <summary>Em qual classe a aplicacao aparece na carteira: Renda fixa, Previdencia,
    /// Fundos ou Outras aplicacoes.</summary>
    private static string ClasseDaAplicacao(string classe) => classe switch
    {
        "rf" => "Renda fixa",
        "previdencia" => "Previdência",
        "fundo" => "Fundos",
        _ => "Outras aplicações",
    };

    /// <summary>Em qual classe o ativo de bolsa aparece na carteira; o que nao se
    /// encaixa cai em "Outros na bolsa".</summary>
    private static string ClasseDaBolsa(string classe) => classe switch
    {
        "acao" => "Ações no Brasil",
        "fii" => "FIIs",
        "etf" => "ETFs",
        "bdr" => "BDRs",
        _ => "Outros na bolsa",
    };

    private void NaPj(long? pessoa, decimal valor)
    {
        // The total and item count always grow, even with no owner. _pjPorPessoa only receives
        // items with a known person, so its sum can be below _pjValor.
        _pjValor += valor; _pjItens++;
        if (pessoa is { } p)
            _pjPorPessoa[p] = _pjPorPessoa.TryGetValue(p, out var atual)
                ? new PjDaPessoa(atual.Valor + valor, atual.Itens + 1)
                : new PjDaPessoa(valor, 1);
    }

    private static readonly string[] OrdemDasClasses =
    [
        "Renda fixa", "Previdência", "Fundos", "Outras aplicações",
        "Ações no Brasil", "FIIs", "ETFs", "BDRs", "Outros na bolsa",
        "Exterior", "Empréstimos no exterior", "Cripto",
    ];

    /// <summary>Os tipos de renda fixa na ordem em que a tela os lista.</summary>
    private static readonly string[] OrdemDosTipos =
        [TipoTesouro, TipoCdb, TipoLci, TipoLca, TipoLc, TipoDebenture, TipoCriCra, TipoPoupanca, TipoOutraRendaFixa];

    /// <summary>O grupo do resumo da carteira a que cada classe pertence.</summary>
    internal static string GrupoDe(string classe)
    {
        // Loans made abroad are reported under the fixed-income group.
        if (classe is "Renda fixa" or "Empréstimos no exterior") return "Renda fixa";
        return classe is "Previdência" or "Fundos" or "Outras aplicações"
            ? "Previdência e fundos"
            : "Renda variável";
    }

    /// <summary>Saldos ja lidos por data de corte, reaproveitados em vez de reler os extratos.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<SaldoDeConta>>? SaldosJaLidos { get; set; }

    public Patrimonio Consolidar(string corteIso, string dataCotacao) => _timing.Run("Patrimonio", () =>
    {
        // The service keeps its tallies in fields, so each consolidation must start from empty.
        // Resumo reads _rendaFixaPorTipo right after calling Consolidar, so that table always
        // reflects the last consolidation run on this instance.
        _pjValor = 0; _pjItens = 0; _pjPorPessoa = []; _porClasse = []; _rendaFixaPorTipo = []; // grupos recontados a cada consolidacao

        var parcelas = new List<ParcelaPatrimonio>
        {
            Contas(corteIso),
            RendaVariavel(corteIso, dataCotacao),
            Cripto(corteIso),
            Aplicacoes(corteIso),
            Exterior(corteIso, dataCotacao),
            Bens(corteIso),
            CreditosAReceber(corteIso),
            OutrosBensPorCodigo(corteIso),
            Passivos(corteIso),
        };
        var patr = new Patrimonio(parcelas);
        patr.PjSeparada = new ParcelaPatrimonio("Pessoa jurídica (fora do seu patrimônio)", _pjValor, _pjItens, 0);
        patr.PjPorPessoa = _pjPorPessoa;
        // The null! entries are placeholders for classes that never appeared, and the Where right
        // after drops them.
        patr.InvestimentosPorClasse = OrdemDasClasses.Select(c => _porClasse.TryGetValue(c, out var k) ? k : null!)
            .Concat(_porClasse.Where(kv => !OrdemDasClasses.Contains(kv.Key)).Select(kv => kv.Value)) // classes fora da ordem conhecida vao ao fim
            .Where(v => v is not null && v.Itens > 0)
            .Select(v => v!).ToList();
        return patr;
    });

    /// <summary>Separa o ativo do retrato entre o que esta no exterior (contas de fora,
    /// cripto custodiada fora, creditos localizados fora e investimentos no exterior) e o
    /// que esta em corretora nacional.</summary>
    public FronteiraDoPatrimonio Fronteira(Patrimonio retrato, string corteIso, string? dataCotacao = null) => _timing.Run("Patrimonio.Fronteira", () =>
    {
        decimal Ativo(string natureza) => retrato.Parcelas.Where(p => !p.EhPassivo && p.Natureza == natureza).Sum(p => p.Valor);

        var saldos = SaldosJaLidos is { } pre && pre.TryGetValue(corteIso, out var lidos)
            ? lidos
            : SaldosNoCorte(new ExtratoService(_conn, _timing), corteIso);
        var daPj = ContasDaPj();
        var contasFora = saldos.Where(s => s.Conta.Tipo == "exterior" && !daPj.Contains(s.Conta.Id)).ToList();
        var noExterior = contasFora.Sum(s => s.SaldoBrl ?? 0m);

        var criptos = new CriptoAtivoRepository(_conn, _timing).Listar();
        var posicoes = new CriptoPosicaoService(_conn, _timing);
        var semCotacao = 0;
        var nacional = 0m;
        // Domestic crypto enters nacional only when the snapshot itself shows positive crypto.
        // Crypto held abroad is added to noExterior regardless.
        var temCripto = Ativo("Cripto") > 0;
        foreach (var ativo in criptos)
        {
            var cotacao = CotacaoDaCripto(ativo.Simbolo, corteIso);
            foreach (var p in posicoes.Posicoes(ativo.Id, corteIso, null, null, null, null).Where(p => p.Quantidade != 0))
            {
                if (p.Custodia == "exterior")
                {
                    if (cotacao is null) semCotacao++;
                    else noExterior += decimal.Round(p.Quantidade * cotacao.Valor, 2, MidpointRounding.AwayFromZero);
                }
                else if (p.Custodia == "nacional" && cotacao is not null && temCripto)
                {
                    nacional += decimal.Round(p.Quantidade * cotacao.Valor, 2, MidpointRounding.AwayFromZero);
                }
            }
        }

        if (Ativo("Contas") > 0)
        {
            // Company accounts and accounts abroad are left out. A negative sum is clamped to zero
            // so it does not reduce nacional.
            nacional += Math.Max(0m, saldos
                .Where(s => !daPj.Contains(s.Conta.Id) && s.Conta.Tipo != "exterior" && s.Conta.Moeda == "BRL")
                .Sum(s => s.SaldoBrl ?? 0m));
        }
        if (Ativo("Renda variável") > 0)
        {
            // Only assets quoted in BRL enter the domestic share. When no quote date is given, the
            // cutoff is used.
            nacional += new CarteiraService(_conn, _timing).Carteira(corteIso, dataCotacao ?? corteIso, null)
                .Where(l => l.ValorMercado.HasValue && l.Ativo.Moeda == "BRL")
                .Sum(l => l.ValorMercado!.Value);
        }
        nacional += Math.Max(0m, Ativo("Aplicações (fundos, renda fixa, previdência)"));
        var creditosFora = CreditosLocalizadosNoExterior(corteIso);
        // Credits located abroad are moved from the domestic share to the foreign one. The Max
        // keeps nacional from going down when the snapshot's credits are smaller than the amount
        // abroad.
        nacional += Math.Max(0m, Ativo("Créditos a receber") - creditosFora);
        noExterior += creditosFora;

        var exterior = retrato.Parcelas.FirstOrDefault(p => !p.EhPassivo && p.Natureza == "Investimentos no exterior");
        if (exterior is not null)
        {
            noExterior += Math.Max(0m, exterior.Valor);
            semCotacao += exterior.SemValor;
        }
        // The middle value is what is neither abroad nor in a domestic broker. With Ativos 1000,
        // noExterior 300 and nacional 600 it is 100. It absorbs goods, partner credits, crypto
        // whose custody is neither "exterior" nor "nacional", and accounts in a currency other
        // than BRL that are not of type "exterior".
        return new FronteiraDoPatrimonio(noExterior, retrato.Ativos - noExterior - nacional, semCotacao,
            contasFora.Count, contasFora.Count(s => s.SemCotacao), nacional, exterior?.Itens ?? 0);
    });

    /// <summary>Bens da pessoa fisica que ja tem componentes no corte e nao rendem para a
    /// independencia, com o custo declaravel de cada um.</summary>
    public IReadOnlyList<(long Bem, string Descricao, decimal Valor)> BensQueNaoRendem(string corteIso) => _timing.Run("Patrimonio.BensQueNaoRendem", () =>
    {
        var bens = new BemRepository(_conn, _timing);
        var corpos = new BemComponenteRepository(_conn, _timing);
        var pj = PessoasJuridicas();
        var lista = new List<(long Bem, string Descricao, decimal Valor)>();
        // O que veio por codigo entra em outra parcela e fica de fora.
        var doCodigo = BensQueVieramDoCodigo();
        foreach (var b in bens.Listar().Where(b => b.ExistiaEm(corteIso) && !doCodigo.Contains(b.Id)))
        {
            // Bens de pessoa juridica ficam fora do patrimonio PF.
            if (b.PessoaId is { } pid && pj.Contains(pid)) continue;
            if (corpos.Listar(b.Id, corteIso).Count == 0) continue; // so conta o que ja tem componentes
            if (RendeParaIndependencia(b.Id, corteIso).Rende) continue;
            var calculado = corpos.CustoDeclaravel(b.Id, corteIso, bens.ObterPolitica(b.Id)).Item1;
            lista.Add((b.Id, b.Descricao, calculado));
        }
        return lista;
    });

    /// <summary>Se um bem rende para a INDEPENDENCIA e quando veio a ultima receita dele.</summary>
    /// <remarks>O que foi informado no bem prevalece; sem informacao, rende quem teve
    /// receita positiva nos 12 meses ate o corte.</remarks>
    public (bool Rende, bool Informado, string? QuandoVeio) RendeParaIndependencia(long bemId, string corteIso)
    {
        var informado = _conn.ExecuteScalar<long?>("SELECT financia_independencia FROM bem WHERE id=@id", new { id = bemId });
        // The window runs from twelve months before the cutoff, exclusive, to the cutoff,
        // inclusive. AddMonths moves a 29 February cutoff to the 28th of the previous year.
        var de = DateTime.ParseExact(corteIso, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddMonths(-12).ToString("yyyy-MM-dd");
        var quando = _conn.ExecuteScalar<string?>(
            "SELECT max(l.data) FROM lancamento l JOIN categoria c ON c.id = l.categoria_id " +
            "WHERE l.bem_id=@id AND c.natureza='receita' AND CAST(l.valor AS REAL) > 0 AND l.data > @desde AND l.data <= @corteIso",
            new { id = bemId, desde = de, corteIso });
        // A stored value overrides the income test: only 1 means it yields. Without a stored
        // value, any positive income in the window makes it yield.
        return informado is { } v ? (v == 1, true, quando) : (quando is not null, false, quando);
    }

    /// <summary>As dividas de financiamento ainda em aberto no corte, como passivo (negativo).
    /// As de pessoa juridica vao para a parte da PJ.</summary>
    private ParcelaPatrimonio Passivos(string corteIso)
    {
        var repo = new ContratoFinanciamentoRepository(_conn, _timing);
        var parc = new ParcelaRepository(_conn, _timing);
        var calc = new FinanciamentoService(_conn);
        decimal divida = 0m; int itens = 0; int semCalculo = 0;
        var pj = PessoasJuridicas();

        // So CONTRATOS que ja existiam na data do retrato.
        var contratos = repo.Todos().Where(ct => string.CompareOrdinal(ct.DataInicio, corteIso) <= 0);
        foreach (var c in contratos)
        {
            if (c.PessoaId is { } pid && pj.Contains(pid))
            {
                // Parcelas pagas depois do corte contam como ainda em aberto.
                var naJuridica = parc.DoContrato(c.Id)
                    .Select(p => p.Pago && string.CompareOrdinal(p.DataPagamento ?? "", corteIso) > 0 ? p with { Pago = false } : p).ToList();
                // When the calculation fails, a company's debt counts as zero, and nothing records
                // the failure.
                decimal saldoJuridica = 0m; try { saldoJuridica = calc.SaldoDevedorRestante(c, naJuridica, corteIso); } catch { /* contrato mal preenchido nao derruba o retrato */ }
                NaPj(pid, -saldoJuridica); continue;
            }
            itens++;

            var noCorte = parc.DoContrato(c.Id)
                .Select(p => p.Pago && string.CompareOrdinal(p.DataPagamento ?? "", corteIso) > 0 ? p with { Pago = false } : p).ToList();
            // A personal contract whose balance cannot be computed still counts in itens. It adds
            // nothing to the debt and is reported in semCalculo.
            try { divida += calc.SaldoDevedorRestante(c, noCorte, corteIso); }
            catch { semCalculo++; }
        }
        // Debt is stored negative and flagged as a liability, so Fronteira's Ativo() skips it.
        return new ParcelaPatrimonio("Dívidas (financiamentos)", -divida, itens, semCalculo, true);
    }

    /// <summary>A data de HOJE do retrato, passada pela tela; quando o corte e essa data,
    /// os saldos sao os de hoje.</summary>
    public string? HojeDoRetrato { get; set; }

    /// <summary>Os saldos na data do retrato — os de hoje quando o corte e o dia do
    /// retrato, senao os saldos por conta no corte.</summary>
    private IReadOnlyList<SaldoDeConta> SaldosNoCorte(ExtratoService extrato, string corteIso)
        => corteIso == HojeDoRetrato
            ? extrato.SaldosPorContaDeHoje(corteIso)
            : extrato.SaldosPorConta(corteIso);

    /// <summary>Saldo em conta no corte. As contas de pessoa juridica vao para a parte da PJ.</summary>
    private ParcelaPatrimonio Contas(string corteIso)
    {
        var extrato = new ExtratoService(_conn, _timing);
        var saldos = SaldosJaLidos is { } pre && pre.TryGetValue(corteIso, out var lidos) ? lidos : SaldosNoCorte(extrato, corteIso);
        var daPj = ContasDaPj();
        var contas = saldos.Where(s => !daPj.Contains(s.Conta.Id)).ToList();
        var donos = DonoDasContasDaPj();
        foreach (var s in saldos.Where(s => daPj.Contains(s.Conta.Id)))
            NaPj(donos.TryGetValue(s.Conta.Id, out var dono) ? dono : null, s.SaldoBrl ?? 0m);

        return new ParcelaPatrimonio("Contas", contas.Sum(s => s.SaldoBrl ?? 0m), contas.Count,
            contas.Count(s => s.SemCotacao));
    }

    /// <summary>Aplicacoes financeiras feitas ate o corte, convertidas a reais pela moeda
    /// da conta. As de conta de pessoa juridica vao para a parte da PJ.</summary>
    private ParcelaPatrimonio Aplicacoes(string corteIso)
    {
        var metas = new MetaService(_conn, _timing);
        var contasPj = ContasDaPj();
        var ativas = new AplicacaoFinanceiraRepository(_conn, _timing).Listar(false)
            .Where(a => string.CompareOrdinal(a.DataAplicacao, corteIso) <= 0).ToList();
        // An investment with no account stays with the person.
        var daPf = ativas.Where(a => a.ContaId is not { } ca || !contasPj.Contains(ca)).ToList();
        // The owners map is loaded only when some investment sits in a company account.
        var donos = ativas.Except(daPf).Any() ? DonoDasContasDaPj() : new Dictionary<long, long?>();
        foreach (var a in ativas.Except(daPf))
            NaPj(a.ContaId is { } cid && donos.TryGetValue(cid, out var dono) ? dono : null, metas.BaseDaAplicacao(a.Id, corteIso));

        // This counts events up to the cutoff, for investments made by then, whose date fails
        // DataCalendario.SqlLente. It is skipped when there are no personal investments.
        var eventosFora = daPf.Count == 0 ? 0 : _conn.QuerySingle<int>(
            "SELECT COUNT(*) FROM evento_aplicacao WHERE data <= @ate AND aplicacao_id IN (SELECT id FROM aplicacao_financeira WHERE data_aplicacao <= @ate) AND NOT " + DataCalendario.SqlLente("data"),
            new { ate = corteIso });

        var moedaDaConta = _conn.Query<(long Id, string? Moeda)>("SELECT id, moeda FROM conta")
            .ToDictionary(x => x.Id, x => (x.Moeda ?? "BRL").Trim().ToUpperInvariant());
        IReadOnlyDictionary<string, decimal>? cotacoes = null;
        var semCotacao = 0;

        decimal? paraReais(AplicacaoFinanceira a, decimal valorNaMoeda)
        {
            // An account missing from the map, or with a code not three letters long, is taken as
            // reais.
            var moeda = a.ContaId is { } c && moedaDaConta.TryGetValue(c, out var m) && m.Length == 3 ? m : "BRL";
            if (moeda == "BRL") return valorNaMoeda;
            // The rates are read at most once per call, and only if some investment is in a
            // foreign currency.
            cotacoes ??= new ExtratoService(_conn, _timing).CotacaoDasMoedas(corteIso); // uma leitura por consolidacao
            if (cotacoes.TryGetValue(moeda, out var cotacao)) return Math.Round(valorNaMoeda * cotacao, 2, MidpointRounding.AwayFromZero);
            // An investment with no rate still counts in Itens through daPf.Count. It adds 0 to
            // the total and skips the class tallies.
            semCotacao++;
            return null;
        }

        var emReais = daPf.Select(a => paraReais(a, metas.BaseDaAplicacao(a.Id, corteIso))).ToList();
        var porClasse = daPf.Select((a, i) => (a.Classe, Valor: emReais[i] ?? 0m)).ToList();
        for (var i = 0; i < porClasse.Count; i++)
            if (emReais[i].HasValue) NaClasse(ClasseDaAplicacao(porClasse[i].Classe), porClasse[i].Valor);

        if (daPf.Any(a => a.Classe == "rf"))
        {
            var produtos = _conn.Query<(long Id, string? Produto)>("SELECT id, produto FROM aplicacao_financeira")
                .ToDictionary(x => x.Id, x => x.Produto);
            for (var i = 0; i < daPf.Count; i++)
                if (daPf[i].Classe == "rf" && emReais[i].HasValue)
                    NaRendaFixa(TipoDaRendaFixa(daPf[i].Tipo, produtos.TryGetValue(daPf[i].Id, out var produto) ? produto : null, daPf[i].Nome), porClasse[i].Valor);
        }
        return new ParcelaPatrimonio("Aplicações (fundos, renda fixa, previdência)", porClasse.Sum(v => v.Valor), daPf.Count, semCotacao, false, eventosFora);
    }

    /// <summary>As posicoes no exterior avaliadas em reais, mais os emprestimos concedidos
    /// no exterior. As de pessoa juridica vao para a parte da PJ.</summary>
    private ParcelaPatrimonio Exterior(string corteIso, string dataCotacao)
    {
        var pj = PessoasJuridicas();
        var posicoes = AvaliacaoDoExterior.Avaliar(_conn, corteIso, dataCotacao);
        var daPf = posicoes.Where(p => p.PessoaId is not { } pid || !pj.Contains(pid)).ToList();
        foreach (var p in posicoes.Except(daPf))
            NaPj(p.PessoaId, p.ValorBrl ?? 0m);

        var valor = 0m;
        foreach (var p in daPf)
            if (p.ValorBrl is { } v) valor += v;
        // Positions without a value in reais are still passed on with null, so they appear as "sem
        // valor" in the class.
        foreach (var p in daPf)
            NaClasse("Exterior", p.ValorBrl);
        var itens = daPf.Count;
        var semValor = daPf.Count(p => !p.ValorBrl.HasValue);

        foreach (var (pessoa, emprestimo) in EmprestimosNoExterior(corteIso))
        {
            if (pessoa is { } pid && pj.Contains(pid))
            {
                NaPj(pid, emprestimo);
                continue;
            }
            // Loans abroad add to itens but never to semValor, since their value is always known.
            valor += emprestimo;
            itens++;
            NaClasse("Empréstimos no exterior", emprestimo);
        }
        return new ParcelaPatrimonio("Investimentos no exterior", valor, itens, semValor);
    }

    /// <summary>Os emprestimos concedidos com o saldo no corte.</summary>
    private IReadOnlyList<(long Id, long? PessoaId, decimal Valor, bool NoExterior)> EmprestimosConcedidos(string corteIso)
        => new EmprestimoConcedidoService(_conn).ComSaldoEm(corteIso)
            .Select(x => (x.Item1.Id, x.Item1.PessoaId, x.Item2, x.Item3))
            .ToList();

    private IEnumerable<(long? PessoaId, decimal Valor)> EmprestimosNoExterior(string corteIso)
        => EmprestimosConcedidos(corteIso).Where(e => e.NoExterior).Select(e => (e.PessoaId, e.Valor));

    /// <summary>Os creditos a receber de emprestimos cujo pais nao e o Brasil (codigo 105),
    /// fora os de pessoa juridica.</summary>
    private decimal CreditosLocalizadosNoExterior(string corteIso)
    {
        HashSet<long> fora;
        try
        {
            // A database without the pais column raises SqliteException, which is taken as having
            // no credits abroad.
            fora = _conn.Query<long>("SELECT id FROM emprestimo_concedido WHERE pais IS NOT NULL AND pais <> '105'").ToHashSet();
        }
        catch (SqliteException) { return 0m; }
        if (fora.Count == 0) return 0m;
        var pj = PessoasJuridicas();
        // Loans flagged NoExterior are already valued in the "Investimentos no exterior" parcel.
        // Only the others are taken here, so no loan is counted twice.
        return EmprestimosConcedidos(corteIso).Where(e => !e.NoExterior && fora.Contains(e.Id) && (e.PessoaId is not { } esp || !pj.Contains(esp))).Sum(e => e.Valor);
    }

    /// <summary>Os creditos a receber no corte: emprestimos concedidos no pais e os
    /// creditos do socio contra a empresa.</summary>
    private ParcelaPatrimonio CreditosAReceber(string corteIso)
    {
        var pj = PessoasJuridicas();
        var valor = 0m;
        var itens = 0;
        foreach (var e in EmprestimosConcedidos(corteIso).Where(e => !e.NoExterior))
        {
            if (e.PessoaId is { } pid && pj.Contains(pid))
            {
                NaPj(pid, e.Valor);
                continue;
            }
            valor += e.Valor;
            itens++;
        }
        foreach (var credito in new EntreEmpresaESocioService(_conn).CreditosAte(corteIso))
        {
            valor += credito.Valor;
            itens++;
            // A partner's credit against the company is an asset for the person and the same
            // amount owed by that company, so it is subtracted from the company's side.
            NaPj(credito.Empresa, -credito.Valor);
        }
        return new ParcelaPatrimonio("Créditos a receber", valor, itens, 0);
    }

    /// <summary>A carteira de bolsa no corte, pelo valor de mercado.</summary>
    private ParcelaPatrimonio RendaVariavel(string corteIso, string dataCotacao)
    {
        var linhas = new CarteiraService(_conn, _timing).Carteira(corteIso, dataCotacao, null);
        var comValor = linhas.Where(l => l.ValorMercado.HasValue).ToList();
        foreach (var l in linhas)
            NaClasse(ClasseDaBolsa(l.Ativo.Classe), l.ValorMercado ?? (l.Posicao.Quantidade == 0 ? 0m : null));
        return new ParcelaPatrimonio("Renda variável", comValor.Sum(l => l.ValorMercado!.Value), linhas.Count,
            linhas.Count(l => !l.ValorMercado.HasValue && l.Posicao.Quantidade != 0));
    }

    /// <summary>A cotacao oficial da cripto no corte ou, na falta, a mais recente dos
    /// dias anteriores dentro da janela.</summary>
    public CotacaoLocal? CotacaoDaCripto(string simbolo, string corteIso)
    {
        // A cutoff not in yyyy-MM-dd form yields no quote, so every position counts as unpriced.
        if (!DateOnly.TryParseExact(corteIso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var corte))
            return null;
        var repo = new CotacaoLocalRepository(_conn, _timing);
        // Looks up the cutoff day and up to JanelaDaCotacaoCripto days before it, so five days in
        // all, taking the closest one found.
        for (var dias = 0; dias <= JanelaDaCotacaoCripto; dias++)
        {
            var cotacao = repo.Oficial(ChaveDeCotacao.Cripto(simbolo), corte.AddDays(-dias).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            if (cotacao is not null) return cotacao;
        }
        return null;
    }

    /// <summary>As posicoes de cripto no corte, pela cotacao oficial.</summary>
    private ParcelaPatrimonio Cripto(string corteIso)
    {
        var ativos = new CriptoAtivoRepository(_conn, _timing).Listar();
        var posicoes = new CriptoPosicaoService(_conn, _timing);
        var valor = 0m;
        var itens = 0;
        var semCotacao = 0;
        foreach (var ativo in ativos)
        {
            var cotacao = CotacaoDaCripto(ativo.Simbolo, corteIso);
            // Zero-quantity positions are skipped, so closed positions neither add items nor count
            // as unpriced.
            foreach (var p in posicoes.Posicoes(ativo.Id, corteIso, null, null, null, null).Where(p => p.Quantidade != 0))
            {
                itens++;
                if (cotacao is null)
                {
                    semCotacao++;
                    NaClasse("Cripto", null);
                }
                else
                {
                    var emReais = decimal.Round(p.Quantidade * cotacao.Valor, 2, MidpointRounding.AwayFromZero);
                    valor += emReais;
                    NaClasse("Cripto", emReais);
                }
            }
        }
        return new ParcelaPatrimonio("Cripto", valor, itens, semCotacao);
    }

    /// <summary>Os bens existentes no corte pelo custo declaravel. Os de pessoa juridica vao
    /// para a parte da PJ; os sem componentes contam como sem valor.</summary>
    private ParcelaPatrimonio Bens(string corteIso)
    {
        var bens = new BemRepository(_conn, _timing);
        var corpos = new BemComponenteRepository(_conn, _timing);
        var valor = 0m;
        var semComponentes = 0;
        var itens = 0;
        var pj = PessoasJuridicas();
        // Goods that came from a coded item are valued in OutrosBensPorCodigo. Leaving them out
        // here keeps them from being counted twice.
        var doCodigo = BensQueVieramDoCodigo();
        foreach (var b in bens.Listar().Where(b => b.ExistiaEm(corteIso) && !doCodigo.Contains(b.Id)))
        {
            if (b.PessoaId is { } pid && pj.Contains(pid))
            {
                // A company's goods without components add 0 to the company's side, but still add
                // one item.
                NaPj(pid, corpos.Listar(b.Id, corteIso).Count > 0
                    ? corpos.CustoDeclaravel(b.Id, corteIso, bens.ObterPolitica(b.Id)).Item1
                    : 0m);
                continue;
            }
            itens++;
            // A personal good with no components on the cutoff counts as an item with no value.
            if (corpos.Listar(b.Id, corteIso).Count == 0)
                semComponentes++;
            else
                valor += corpos.CustoDeclaravel(b.Id, corteIso, bens.ObterPolitica(b.Id)).Item1;
        }
        return new ParcelaPatrimonio("Bens", valor, itens, semComponentes);
    }

    /// <summary>Ids dos bens que vieram de um bem por codigo (vazio se a coluna nao existe).</summary>
    private HashSet<long> BensQueVieramDoCodigo()
    {
        try
        {
            return _conn.Query<long>("SELECT id FROM bem WHERE por_codigo_id IS NOT NULL").ToHashSet();
        }
        catch (SqliteException)
        {
            return new HashSet<long>();
        }
    }

    /// <summary>Os outros bens e direitos por codigo, pela situacao mais recente ate o ano
    /// do corte; os ja recebidos ate o corte valem zero.</summary>
    private ParcelaPatrimonio OutrosBensPorCodigo(string corteIso)
    {
        var repo = new BemPorCodigoRepository(_conn, _timing);
        if (!repo.Existe())
            return new ParcelaPatrimonio(NaturezaPorCodigo, 0m, 0, 0);
        var situacoes = repo.Situacoes();
        var pj = PessoasJuridicas();
        // The cutoff must begin with a four-digit year; otherwise int.Parse throws.
        var ano = int.Parse(corteIso.Substring(0, 4), CultureInfo.InvariantCulture);
        var valor = 0m;
        var itens = 0;
        var semSituacao = 0;
        foreach (var item in repo.Listar())
        {
            var saida = item.DataSaida;
            // An item that left on or before the cutoff is dropped. An exit date shorter than ten
            // characters is ignored.
            if (saida is { Length: >= 10 } && string.CompareOrdinal(saida.Substring(0, 10), corteIso) <= 0)
                continue;
            var situacao = BemPorCodigoRepository.SituacaoMaisRecente(situacoes, item.Id, ano);
            if (situacao is null)
            {
                // An item that has situations, but none up to the cutoff year, counts as an item
                // without a value. An item with no situations at all is skipped silently.
                if (situacoes.Keys.Any(k => k.Item1 == item.Id))
                {
                    itens++;
                    semSituacao++;
                }
                continue;
            }
            // Once the linked forecast is settled by the cutoff, the item is worth zero but still
            // counts.
            var valorDoItem = RecebidoAte(item, corteIso) ? 0m : situacao.Value;
            if (item.PessoaId is { } pid && pj.Contains(pid))
            {
                NaPj(pid, valorDoItem);
                continue;
            }
            valor += valorDoItem;
            itens++;
        }
        return new ParcelaPatrimonio(NaturezaPorCodigo, valor, itens, semSituacao);
    }

    /// <summary>Se o previsto ligado ao item foi baixado por um lancamento ate o corte.</summary>
    private bool RecebidoAte(BemPorCodigo item, string corteIso)
    {
        if (item.PrevistoId is not { } pid) return false;
        try
        {
            return _conn.ExecuteScalar<long>(
                "SELECT count(*) FROM previsto p JOIN lancamento l ON l.id = p.baixado_lancamento_id WHERE p.id=@pid AND l.data <= @corteIso",
                new { pid, corteIso }) > 0;
        }
        catch (SqliteException)
        {
            // A database without these tables or columns is treated as not received.
            return false;
        }
    }
}
