using BRABELIX.Data.Services;

namespace BRABELIX.App.Services;

/// <summary>Um grupo da leitura de onde o dinheiro está: os ativos da mesma classe. Carrega o saldo
/// nas duas bases (custo e mercado) e o percentual do GRUPO no total da carteira. O mercado fica
/// nulo quando falta o preço de algum ativo do grupo que ainda tem posição.</summary>
public sealed record GrupoDaCarteira(
    string Classe,
    int Ativos,
    decimal Custo,
    decimal? Mercado,
    decimal? Percentual);

/// <summary>A alocação da carteira: quanto pesa cada ativo no total. PercentualPorAtivo guarda esse
/// peso pelo id do ativo; Grupos é essa leitura já agrupada por classe, do maior para o menor.</summary>
public sealed record AlocacaoDaCarteira(
    IReadOnlyList<GrupoDaCarteira> Grupos,
    IReadOnlyDictionary<long, decimal?> PercentualPorAtivo,
    bool PeloCusto)
{
    /// <summary>Alocação a partir da carteira já medida: se falta o valor de mercado de alguma linha
    /// sem alerta, a base de todos os percentuais passa a ser o custo. Linha com alerta fica sem
    /// percentual próprio.</summary>
    public static AlocacaoDaCarteira De(IReadOnlyList<LinhaCarteira> linhas)
    {
        // A single unpriced line without an alert switches every percentage to cost, so assets and
        // groups are always measured on one base and never mixed.
        var peloCusto = linhas.Where(l => l.Alerta is null).Any(l => l.ValorMercado is null);
        decimal Valor(LinhaCarteira l) => peloCusto ? l.Posicao.CustoTotal : l.ValorMercado ?? 0m;
        var total = linhas.Sum(Valor);

        // A zero or negative total yields null instead of dividing by zero. Example: 250 of a 2000
        // total gives 12.5; 1 of 3 gives 33.3 with midpoint rounding away from zero.
        decimal? Percentual(decimal v) => total > 0 ? Math.Round(v / total * 100m, 1, MidpointRounding.AwayFromZero) : null;

        var porAtivo = new Dictionary<long, decimal?>();
        foreach (var l in linhas)
            porAtivo[l.Ativo.Id] = l.Alerta is null ? Percentual(Valor(l)) : null;

        // Groups are ordered by value on the chosen base, and ties fall back to the ordinal class
        // name, so the order stays stable between runs.
        var grupos = linhas.GroupBy(l => l.Ativo.Classe, StringComparer.Ordinal)
            .Select(g => (Chave: g.Key, Grupo: g.ToList(), Valor: g.Sum(Valor)))
            .OrderByDescending(g => g.Valor).ThenBy(g => g.Chave, StringComparer.Ordinal)
            .Select(g => new GrupoDaCarteira(
                g.Chave,
                g.Grupo.Count,
                g.Grupo.Sum(l => l.Posicao.CustoTotal),
                g.Grupo.Any(l => l.Posicao.Quantidade != 0 && l.ValorMercado is null) ? null : g.Grupo.Sum(l => l.ValorMercado ?? 0m),
                Percentual(g.Valor)))
            .ToList();

        return new AlocacaoDaCarteira(grupos, porAtivo, peloCusto);
    }
}
