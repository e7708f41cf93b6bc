/*
 * Declares an immutable record that carries limit figures, closing and due days, and two cycle
 * values.
 */
namespace BRABELIX.Data.Services;

/// <summary>
/// Limite, Disponivel and PercentualUsado may be null; the trailing parameters default to zero or
/// null, so callers can omit them.
/// </summary>
public sealed record CartaoDesenhado(
    decimal? Limite,
    decimal LimiteUsado,
    decimal? Disponivel,
    int? PercentualUsado,
    int DiaFechamento,
    int DiaVencimento,
    FaturaDoCiclo Aberta,
    FaturaDoCiclo Proxima,
    bool TemMovimento,
    decimal AbertaALancar = 0m,
    string? AbertaALancarDesdeIso = null,
    int AbertaALancarDias = 0,
    decimal AbertaAPagar = 0m,
    decimal ProximaAPagar = 0m);
