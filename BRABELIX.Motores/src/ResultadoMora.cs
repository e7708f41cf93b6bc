namespace BRABELIX.Motores;

/// <summary>Resultado da mora de um DARF: dias de atraso, multa e juros; <c>MesQueFalta</c> aponta a Selic não cadastrada.</summary>
public sealed record ResultadoMora(int Dias, decimal MultaPct, decimal Multa, decimal? JurosPct, decimal? Juros, string? MesQueFalta)
{
    /// <summary>
    /// Both a positive day count and some fine are needed; a calculation that stopped at missing
    /// Selic data still reports a fine.
    /// </summary>
    public bool TemMora => Dias > 0 && (Multa > 0m || MultaPct > 0m);

    /// <summary>Os juros saíram: nenhuma Selic do período faltou.</summary>
    public bool JurosEstimados => Juros is not null;
}
