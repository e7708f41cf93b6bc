using System.Globalization;
using Dapper;

namespace BRABELIX.Data.Services;

/// <summary>Conta onde um padrão recorrente foi achado.</summary>
public sealed record RecorrenteAchado(
    long ContaId, string Conta, string Descricao, long? CategoriaId, string Categoria,
    decimal ValorTipico, int Dia, int Meses, string Ultima, bool Entrada)
{
    /// <summary>Próxima ocorrência prevista — o mesmo dia no mês seguinte (calendário).</summary>
    public string Proxima
    {
        get
        {
            // Throws on each read unless Ultima is exactly yyyy-MM-dd.
            DateTime u = DateTime.ParseExact(Ultima, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            DateTime a = u.AddMonths(1);
            // Uses Dia, not the last date's day, clamped to month length: Dia 31 gives 30 in a
            // 30-day month.
            return new DateTime(a.Year, a.Month, Math.Min(Dia, DateTime.DaysInMonth(a.Year, a.Month))).ToString("yyyy-MM-dd");
        }
    }
}

/// <summary>Categoria que merece orçamento mensal.</summary>
public sealed record OrcamentoAchado(
    long CategoriaId, string Categoria, decimal Media, int MesesComGasto, decimal? JaOrcado);
