using BRABELIX.App.ViewModels;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Services;

namespace BRABELIX.App.Services;

/// <summary>
/// Os números grandes das telas (o cartão do topo): o que os DARFs têm a pagar, o imposto de cada mês
/// do ano, o total guardado nas metas e o total gasto no período. Só somas sobre o que a tela já tem.
/// </summary>
public static class NumerosDasTelas
{
    private static bool AReceber(DarfNaTela d) => d.Status is "a_recolher" or "pago_parcial" && d.Diferenca > 0;

    /// <summary>O total a pagar da lista, quantos, quantos já vencidos e o DARF que vence primeiro (a partir de hoje).</summary>
    public static ARecolherDosDarfs ARecolher(IEnumerable<DarfNaTela> linhas, string hojeIso)
    {
        var aPagar = linhas.Where(AReceber).ToList();
        var vencidos = aPagar.Count(d => string.CompareOrdinal(d.Vencimento, hojeIso) < 0);
        var proximo = aPagar.Where(d => string.CompareOrdinal(d.Vencimento, hojeIso) >= 0)
            .OrderBy(d => d.Vencimento, StringComparer.Ordinal).FirstOrDefault();
        return new ARecolherDosDarfs(aPagar.Sum(d => d.Diferenca), aPagar.Count, vencidos,
            proximo?.Vencimento, proximo?.Codigo, proximo?.Diferenca ?? 0m);
    }

    /// <summary>Os doze meses do ano: o que já foi pago e o que falta pagar, pela competência de cada DARF.</summary>
    public static IReadOnlyList<MesDoImposto> MesesDoAno(IEnumerable<DarfNaTela> linhas, int ano)
    {
        var prefixo = ano.ToString("0000", System.Globalization.CultureInfo.InvariantCulture) + "-";
        var doAno = linhas.Where(l => l.Competencia.Length >= 7 && l.Competencia.StartsWith(prefixo, StringComparison.Ordinal)).ToList();
        if (doAno.Count == 0) return Array.Empty<MesDoImposto>();
        return Enumerable.Range(1, 12).Select(m =>
        {
            var doMes = doAno.Where(l => l.Competencia.Substring(5, 2) == m.ToString("00", System.Globalization.CultureInfo.InvariantCulture)).ToList();
            return new MesDoImposto(m, doMes.Sum(l => l.ValorPago ?? 0m), doMes.Where(AReceber).Sum(l => l.Diferenca));
        }).ToList();
    }

    /// <summary>O total pago e o total a pagar dos meses.</summary>
    public static (decimal Pago, decimal ARecolher) TotaisDoAno(IEnumerable<MesDoImposto> meses)
    {
        var lista = meses.ToList();
        return (lista.Sum(m => m.Pago), lista.Sum(m => m.APagar));
    }

    /// <summary>O total das metas ativas: quantas, quanto já está guardado e a soma dos alvos vigentes.</summary>
    public static TotalDasMetas Metas(IEnumerable<(Meta Meta, decimal Progresso, decimal Alvo)> metas)
    {
        var ativas = metas.Where(m => m.Meta.EncerradaEm is null).ToList();
        return new TotalDasMetas(ativas.Count, ativas.Sum(m => m.Progresso), ativas.Sum(m => m.Alvo));
    }

    /// <summary>O total gasto nas categorias do período.</summary>
    public static decimal TotalGasto(IEnumerable<GastoDaCategoria> gastos) => gastos.Sum(g => Math.Abs(g.Valor));
}
