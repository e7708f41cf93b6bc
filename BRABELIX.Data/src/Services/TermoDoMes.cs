namespace BRABELIX.Data.Services;

/// <summary>
/// O Termo do mês: quanto do resultado de termo entra no programa, o
/// volume que ele soma, e a retenção que não é uma despesa.
/// </summary>
public sealed record TermoDoMes(
    decimal ResultadoComum,
    decimal VolumeTributado,
    decimal VolumeNoLimite,
    decimal IrrfComum,
    IReadOnlyList<ResultadoDeTermo> Linhas,
    IReadOnlySet<long> IdsParaPular,
    IReadOnlyList<string> Avisos,
    IReadOnlyList<string> Frases)
{
    public const string LinhaDoPrograma = "Mercado a termo, ações e ouro";

    public static readonly TermoDoMes Vazio = new(
        0m, 0m, 0m, 0m, [], new HashSet<long>(), [], []);

    /// <summary>
    /// Withholding alone counts as forward activity, so a month with no result lines but nonzero
    /// IrrfComum still reports TemTermo.
    /// </summary>
    public bool TemTermo => Linhas.Count > 0 || IrrfComum != 0m;
}
