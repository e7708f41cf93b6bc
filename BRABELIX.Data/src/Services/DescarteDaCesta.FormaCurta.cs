namespace BRABELIX.Data.Services;

/// <summary>
/// Descarte de meses fora da série para a inflação pessoal. <c>N</c> diz
/// quantos meses saíram e <c>Motivo</c> diz por que saíram.
/// </summary>
public sealed record DescarteDaCesta(int N, string Motivo);
