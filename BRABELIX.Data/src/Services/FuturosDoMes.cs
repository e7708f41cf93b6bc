namespace BRABELIX.Data.Services;

/// <summary>O mês de futuros: resultado e volume das operações comuns e do day trade,
/// o IRRF retido em cada um, as linhas do mês, o resultado por linha do programa, os
/// avisos e as frases do raciocínio.</summary>
public sealed record FuturosDoMes(
    decimal ResultadoComum, decimal VolumeComum,
    decimal ResultadoDayTrade, decimal VolumeDayTrade,
    decimal IrrfComum, decimal IrrfDayTrade,
    IReadOnlyList<ResultadoDeFuturo> Linhas,
    IReadOnlyList<ResultadoPorLinha> PorLinhaDoPrograma,
    IReadOnlyList<string> Avisos,
    IReadOnlyList<string> Frases)
{
    /// <summary>
    /// This is a single shared instance with every total at zero and empty lists, so TemFuturos is
    /// false for it. It stands for a month with no futures operations and no withholding.
    /// </summary>
    public static readonly FuturosDoMes Vazio =
        new(0m, 0m, 0m, 0m, 0m, 0m, Array.Empty<ResultadoDeFuturo>(), Array.Empty<ResultadoPorLinha>(),
            Array.Empty<string>(), Array.Empty<string>());

    /// <summary>Há algo de futuros no mês — operação, encerramento ou retenção do IRRF
    /// (para o mês que só traz a retenção na fonte).</summary>
    public bool TemFuturos => Linhas.Count > 0 || IrrfComum != 0m || IrrfDayTrade != 0m;
}
