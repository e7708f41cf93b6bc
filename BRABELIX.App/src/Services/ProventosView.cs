using BRABELIX.Data.Domain;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.Services;

/// <summary>Uma linha do resumo "Proventos por ano", quebrada por natureza.</summary>
public sealed record TotalDeProventos(int Ano, string Tipo, int Quantos, decimal Bruto, decimal Irrf);

/// <summary>
/// Os totais de proventos por ano e natureza: do ano mais recente ao mais antigo e,
/// dentro do ano, dividendo, JCP, rendimento e depois as demais naturezas.
/// </summary>
public static class TotaisDeProventos
{
    private static readonly string[] Ordem = ["dividendo", "jcp", "rendimento"];

    public static IReadOnlyList<TotalDeProventos> PorAnoENatureza(IEnumerable<Provento> proventos)
        => proventos
            .Where(p => p.Data is { Length: >= 4 } d && int.TryParse(p.Data[..4], out _))
            .GroupBy(p => (Ano: int.Parse(p.Data[..4]), p.Tipo))
            .Select(g => new TotalDeProventos(
                g.Key.Ano, g.Key.Tipo, g.Count(), g.Sum(p => p.ValorBruto), g.Sum(p => p.IrrfInformado)))
            .OrderByDescending(t => t.Ano)
            .ThenBy(t => Array.IndexOf(Ordem, t.Tipo) is var i && i >= 0 ? i : Ordem.Length)
            .ThenBy(t => t.Tipo, StringComparer.Ordinal)
            .ToList();
}
