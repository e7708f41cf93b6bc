using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// A vista panorâmica por trás do cockpit (paridade, item 76): os números de
/// fora das seções de leitura — entrou, saiu, dos alvos do orçamento quais
/// rasgaram, metas e separadores. Grava NADA.
/// </summary>
public sealed class PainelDoCockpit
{
    private readonly SqliteConnection _conn;
    private readonly string _hojeIso;

    public PainelDoCockpit(SqliteConnection conn, string hojeIso)
    {
        _conn = conn;
        _hojeIso = hojeIso;
    }

    /// <summary>
    /// Assumes _hojeIso is yyyy-MM-dd: the first eight characters keep "yyyy-MM-" and "01" is
    /// appended, so "2024-03-17" becomes "2024-03-01".
    /// </summary>
    private string InicioDoMes => _hojeIso[..8] + "01";

    /// <summary>O que entrou e o que saiu no mês, só do que já aconteceu — folga na conta e nas transferências. O mesmo número da página Fluxo, do lado de fora.
    /// Com uma pessoa jurídica, só as contas dela, sem transferência e sem o que não é consumo.</summary>
    public FluxoDoMes Mes(long? pessoaJuridicaId = null)
    {
        if (pessoaJuridicaId is null)
        {
            var ano = int.Parse(_hojeIso[..4], CultureInfo.InvariantCulture);
            var mes = int.Parse(_hojeIso.Substring(5, 2), CultureInfo.InvariantCulture);
            var (entrou, saiu) = new ResumoDoMesService(_conn).AteHoje(ano, mes, _hojeIso);
            return new FluxoDoMes(entrou, saiu);
        }

        // A empresa tem o seu mês, e esse é o único caminho onde a Lente interna entra.
        var cortes = $"""
            SELECT l.valor FROM lancamento l JOIN conta c ON c.id = l.conta_id
            WHERE l.transferencia_id IS NULL
              AND (l.data BETWEEN @de AND @ate
                   OR (l.id IN (SELECT value FROM json_each(@folga)) AND substr(l.data,1,7) = substr(@de,1,7)))
              AND {DataCalendario.SqlLente("l.data")}
              AND COALESCE(c.moeda,'BRL') = 'BRL'
              AND NOT EXISTS (SELECT 1 FROM categoria k WHERE k.id = l.categoria_id AND k.nao_consumo = 1)
              AND c.pessoa_id = @pessoaJuridicaId
            """;
        // Values come back as text and are parsed with invariant culture; a row that does not
        // parse is skipped rather than failing the whole month.
        var valores = _conn.Query<string>(cortes, new
        {
            de = InicioDoMes,
            ate = _hojeIso,
            pessoaJuridicaId,
            folga = RealizadoDaInstituicao.IdsEmJson(_conn, _hojeIso),
        });
        decimal entrouPj = 0, saiuPj = 0;
        foreach (var v in valores)
        {
            if (!decimal.TryParse(v, System.Globalization.NumberStyles.Number,
                    CultureInfo.InvariantCulture, out var n))
                continue;
            // Sign decides the side: a non-negative value counts as entrada, a negative one adds
            // its magnitude to saída, so both totals stay non-negative.
            if (n >= 0) entrouPj += n;
            else saiuPj += -n;
        }

        return new FluxoDoMes(entrouPj, saiuPj);
    }

    /// <summary>Quantos alvos do Orçamento vieram a baixo no mês, e quanto estouraram.</summary>
    public OrcamentoNoPainel Orcamento()
    {
        var ano = int.Parse(_hojeIso[..4], CultureInfo.InvariantCulture);
        var mes = int.Parse(_hojeIso.Substring(5, 2), CultureInfo.InvariantCulture);
        var servico = new OrcamentoService(_conn);
        // Only rows with a negative Orcado are budget targets here; LinhasDeCima then gives the
        // upper-level rows used for the totals.
        var linhas = servico.Grade(ano, mes).Where(l => l.Orcado < 0).ToList();
        var derramada = servico.LinhasDeCima(linhas);
        // Counts all targets and those with negative Folga; the two sums take the top-level
        // shortfall and spending, with positive Realizado clamped to zero.
        return new OrcamentoNoPainel(linhas.Count,
            linhas.Count(l => l.Folga < 0),
            derramada.Sum(l => -l.Disponivel),
            derramada.Sum(l => Math.Max(0, -l.Realizado)));
    }

    /// <summary>
    /// O que uma fatia já investiu: os ativos de patrimônio, sem o que se paga — este
    /// o que a divide, aquele o que nela rende; somá-los dupla-contaria (cofre na pote
    /// medida e pote rendendo o retorno).
    /// </summary>
    public static decimal Investido(Patrimonio p)
    {
        // Natureza is matched by exact ordinal text, so any spelling variation falls out of the
        // total; liabilities never count.
        return p.Parcelas.Where(x => !x.EhPassivo && (x.Natureza.StartsWith("Aplicações", StringComparison.Ordinal)
                || x.Natureza == "Renda variável" || x.Natureza == "Cripto"
                || x.Natureza == "Investimentos no exterior"))
            .Sum(x => x.Valor);
    }

    public IReadOnlyList<MetaNoPainel> Metas(int quantas = 4)
    {
        try
        {
            var svc = new MetaService(_conn) { HojeIso = _hojeIso };
            var correcao = new CorrecaoDoAlvoService(_conn);
            var metas = new MetaRepository(_conn).Listar().Where(m => m.EncerradaEm is null).ToList();
            // Só a primeira meta medida (a de menor id) a sondagem mede; outra meta medida
            // fica em zero.
            var quemMede = metas.Where(m => m.Tipo == "medida").OrderBy(m => m.Id)
                .Select(m => (long?)m.Id).FirstOrDefault();
            decimal? medido = null;
            // medido is filled on first use and reused, so the independence projection runs at
            // most once per call even when several metas ask for it.
            decimal Progresso(Meta m) => m.Tipo != "medida"
                ? svc.Progresso(m.Id)
                : m.Id == quemMede
                    ? (medido ??= new ProjecaoIndependenciaService(_conn).PontoDePartida(_hojeIso))
                    : 0m;
            // Sorting happens after every meta is measured, so Take(quantas) keeps the highest
            // percentuais, with name order in the current culture breaking ties.
            return metas.Select(m =>
                    new MetaNoPainel(m.Id, m.Nome, Progresso(m), correcao.Alvo(m, _hojeIso).Vigente))
                .OrderByDescending(m => m.Percentual).ThenBy(m => m.Nome, StringComparer.CurrentCulture)
                .Take(quantas).ToList();
        }
        // GFP-O01 (item 86): no banco do gerador as tabelas de metas não existem — o
        // cockpit é leitura, não espera migração. Mostra o que houver: nada.
        catch (SqliteException) { return Array.Empty<MetaNoPainel>(); }
    }

    /// <summary>
    /// A conta de um lançamento novo — a dos lançamentos mais recentes, porque lançar é a
    /// ação que repete e a conta escolhida tem que ser a que se mexe. Entrega junto o nome,
    /// de propósito: a página é outra base e não tem motor de relação, e a caixinha ia ao
    /// motor buscar a conta só para escrever no título o seu nome.
    /// </summary>
    public (long Id, string Nome)? ContaDoNovoLancamento()
    {
        try
        {
            // The 90-day window ends today inclusive; accounts with no recent movement tie at zero
            // and the lowest id wins.
            var desde = DateTime.ParseExact(_hojeIso, "yyyy-MM-dd", CultureInfo.InvariantCulture)
                .AddDays(-90).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var contas = _conn.Query<(long Id, string Nome)>("""
                SELECT k.id AS Id, k.nome AS Nome FROM conta k
                LEFT JOIN pessoa pk ON pk.id = k.pessoa_id
                WHERE COALESCE(k.tipo,'') <> 'cartao' AND COALESCE(k.ativa,1) = 1
                  AND k.arquivada_em IS NULL AND k.encerrada_em IS NULL
                  AND COALESCE(pk.natureza,'fisica') <> 'juridica'
                ORDER BY (SELECT count(*) FROM lancamento l WHERE l.conta_id = k.id
                          AND l.data >= @desde AND l.data <= @hoje) DESC, k.id LIMIT 1
                """, new { desde, hoje = _hojeIso }).ToList();
            // No eligible personal, non-card, open account yields null, as does a database without
            // these tables.
            return contas.Count == 0 ? null : contas[0];
        }
        catch (SqliteException) { return null; }
    }

    /// <summary>Os próximos provisionados sem baixa, a partir de hoje, na ordem do repositório.</summary>
    public IReadOnlyList<VencimentoNoPainel> ProximosVencimentos(int quantos = 5)
    {
        try
        {
            // Take runs before any sort, so the first quantos follow the repository order; only
            // provisionados dated today or later count, compared as yyyy-MM-dd text.
            return new PrevistoRepository(_conn).Listar()
                .Where(p => !p.Baixado && string.CompareOrdinal(p.Data, _hojeIso) >= 0)
                .Take(quantos)
                .Select(p => new VencimentoNoPainel(p.Id, p.Data, p.Descricao ?? "", p.Valor, p.Tipo, null))
                .ToList();
        }
        catch (SqliteException) { return Array.Empty<VencimentoNoPainel>(); }
    }

    /// <summary>
    /// Quando algo vence, em palavras que respondem "preciso mexer nisso agora?" — não
    /// "15 dias": toda data será tão longe quanto o limite. Hoje, amanhã, vencido ou
    /// em N dias, dada a data e a de hoje (<c>yyyy-MM-dd</c>).
    /// </summary>
    public static string QuandoVence(string dataIso, string hojeIso)
    {
        // An unreadable date on either side gives an empty label instead of throwing.
        if (!DateTime.TryParseExact(dataIso, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var quando)) return "";
        if (!DateTime.TryParseExact(hojeIso, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var hoje)) return "";
        // Both dates parse at midnight, so the difference is a whole number of days and the cast
        // does not truncate a fraction.
        var dias = (int)(quando - hoje).TotalDays;
        return dias switch
        {
            < 0 => "vencido",
            0 => "hoje",
            1 => "amanhã",
            _ => $"em {dias} dias",
        };
    }

    public ContasAVencerNoPainel ContasAVencer(int dias = 15, string? recorte = null)
    {
        try
        {
            // A janela vai de hoje até o último dos N dias, hoje incluído.
            var ate = DateTime.ParseExact(_hojeIso, "yyyy-MM-dd", CultureInfo.InvariantCulture)
                              .AddDays(dias - 1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // With no recorte every previsto passes; with one, the recorte's accounts are read
            // once and reused for each item.
            Func<Previsto, bool> dentro = _ => true;
            if (recorte is not null)
            {
                var emConta = new SaldoEmContaService(_conn);
                var contas = emConta.ContasDoRecorte(recorte);
                dentro = p => emConta.CompromissoNoRecorte(p, contas, recorte);
            }
            // Invalid dates are filtered before the ordinal comparison, which is only meaningful
            // for yyyy-MM-dd text.
            var itens = new PrevistoRepository(_conn).Listar()
                .Where(p => !p.Baixado && DataCalendario.EhValida(p.Data)
                            && string.CompareOrdinal(p.Data, _hojeIso) >= 0)
                .Where(dentro)
                .Select(p => new VencimentoNoPainel(p.Id, p.Data, p.Descricao ?? "", p.Valor, p.Tipo, p.ContaId))
                // A fatura do cartão, também: em Controle elas já entravam e aqui ficavam de
                // fora — o cockpit e o painel do Controle nunca se enxergavam os mesmos
                // vencimentos. Aqui só as que vencem de hoje em diante.
                .Concat(FaturasNaProjecao(recorte)
                    .Where(f => string.CompareOrdinal(f.VencimentoIso, _hojeIso) >= 0)
                    .Select(f => new VencimentoNoPainel(0, f.VencimentoIso,
                        "Fatura do cartão «" + f.Cartao + "»", f.Valor, "fatura", f.CartaoId)))
                .OrderBy(v => v.Data, StringComparer.Ordinal).ThenBy(v => v.Id).ToList();
            // itens holds everything from today on, not only the window, so that proxima can be
            // found past it.
            var ate_str = ate;
            var soJanela = itens.Where(v => string.CompareOrdinal(v.Data, ate_str) <= 0).ToList();
            decimal vence = 0, aEntrar = 0;
            foreach (var v in soJanela)
            {
                // Negative values are bills to pay and add their magnitude to vence; zero or
                // positive adds to aEntrar.
                if (v.Valor < 0) vence += -v.Valor; else aEntrar += v.Valor;
            }

            // O primeiro que cai DEPOIS da janela.
            var proxima = itens.FirstOrDefault(v => string.CompareOrdinal(v.Data, ate) > 0);
            return new(soJanela, vence, aEntrar, dias, proxima);
        }
        catch (SqliteException) { return ContasAVencerNoPainel.Vazio with { Dias = dias }; }
    }

    // As faturas de cada pedido, calculadas UMA vez: são a projeção inteira das
    // transações de cada cartão, e o painel as lê mais de uma vez.
    private readonly Dictionary<string, IReadOnlyList<FaturaNoVencimento>> _faturasDoRecorte = new();

    private IReadOnlyList<FaturaNoVencimento> FaturasNaProjecao(string? recorte)
    {
        var chave = recorte ?? "familia";
        if (_faturasDoRecorte.TryGetValue(chave, out var pronta)) return pronta;
        // Cached per recorte, with null stored under "familia"; ContasAVencer and VencidosSemBaixa
        // then share one projection per instance, so the cache lives as long as this painel and
        // never sees later writes.
        return _faturasDoRecorte[chave] = new SaldoEmContaService(
                _conn, ConciliacaoDoOpenFinance.EhPagamentoDeFatura)
            .Faturas(chave, _hojeIso)
            .Where(f => f.EntraNaProjecao).ToList();
    }

    /// <summary>Quantos a baixar: provisionados que não baixam e já venceram.</summary>
    public int VencidosSemBaixa()
    {
        try
        {
            // Strictly before today: an item due today is still in ContasAVencer, not overdue.
            var provisionados = new PrevistoRepository(_conn).Listar()
                .Where(p => !p.Baixado && DataCalendario.EhValida(p.Data)
                            && string.CompareOrdinal(p.Data, _hojeIso) < 0).Count();
            // A fatura de um cartão que venceu, já fechado e sem baixa aparece no
            // modelo do Controle (FaturasNaProjecao → Faturas) — e não a ver aqui deixava a
            // página e o cockpit a contar coisas diferentes: "1 vencido" contra "2 em atraso".
            var faturas = FaturasNaProjecao(null).Count(f =>
                string.CompareOrdinal(f.VencimentoIso, _hojeIso) < 0);
            return provisionados + faturas;
        }
        catch (SqliteException) { return 0; }
    }

    /// <summary>Quantas metas abertas há — a base do "metas em andamento" sem listar todas.</summary>
    public int MetasAbertas()
    {
        // A missing metas table counts as zero open metas rather than an error.
        try { return new MetaRepository(_conn).Listar().Count(m => m.EncerradaEm is null); }
        catch (SqliteException) { return 0; }
    }

    /// <summary>O total entre as seções de empresa: caixa e contas, o fluxo do mês somado —
    /// o número que põe a sua linha onde ela pesa e entende "todas" no caixa.</summary>
    public static EmpresaNoPainel Somadas(IReadOnlyList<EmpresaNoPainel> empresas)
    {
        decimal caixa = 0, entrou = 0, saiu = 0; var contas = 0;
        foreach (var e in empresas)
        {
            caixa += e.Caixa;
            contas += e.Contas;
            entrou += e.Mes.Entradas;
            saiu += e.Mes.Saidas;
        }

        // Id 0 and a fixed name mark the aggregate row; Caixa and Contas are plain sums across
        // empresas.
        return new EmpresaNoPainel(0, "Todas as empresas", caixa, contas, new FluxoDoMes(entrou, saiu));
    }

    /// <summary>As empresas do casal (paridade, item 113): o caixa de cada pessoa jurídica ativa
    /// e o que entrou e saiu dela no mês — pelo caixa da empresa, as suas contas, fora a folga e
    /// as transferências, como o cartão traz. Sem empresa cadastrada, não há seção.</summary>
    public IReadOnlyList<EmpresaNoPainel> Empresas(
        IReadOnlyList<SaldoDeConta>? saldosDeHoje = null)
    {
        List<(long Id, string Nome)> pjs;
        try
        {
            pjs = _conn.Query<(long, string)>(
                "SELECT id AS Id, nome AS Nome FROM pessoa WHERE natureza = 'juridica' AND estado_ciclo = 'ativa' ORDER BY nome"
            ).ToList();
        }
        catch (SqliteException) { return Array.Empty<EmpresaNoPainel>(); }
        // Without an active pessoa jurídica the section is empty and no saldo is computed.
        if (pjs.Count == 0) return Array.Empty<EmpresaNoPainel>();

        // A conta de quem ela é, e o saldo de cada conta — lidos uma vez só.
        var saldos = saldosDeHoje ?? new ExtratoService(_conn).SaldosPorContaDeHoje(_hojeIso);
        // One query maps every account to its owner, which may be null; such accounts never match
        // an empresa.
        var donoDaConta = _conn.Query<(long Conta, long? Pessoa)>(
            "SELECT id AS Conta, pessoa_id AS Pessoa FROM conta")
            .ToDictionary(x => x.Conta, x => x.Pessoa);

        // O caixa de cada empresa é a soma dos saldos em reais das suas contas.
        return pjs.Select(p =>
        {
            var daEmpresa = saldos.Where(s => donoDaConta.TryGetValue(s.Conta.Id, out var d) && d == p.Id).ToList();
            // Accounts with no BRL saldo contribute zero to caixa but still count in Contas.
            return new EmpresaNoPainel(p.Id, p.Nome, daEmpresa.Sum(s => s.SaldoBrl.GetValueOrDefault()),
                daEmpresa.Count, Mes(p.Id));
        }).ToList();
    }
}
