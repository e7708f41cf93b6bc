/*
 * Immutable records carry a plan's finished steps, stop reason and text, the DARFs generated with
 * their period label, and a labelled money source.
 */
namespace BRABELIX.App.Services;

public sealed record ResultadoDoRetroativo(
    IReadOnlyList<string> Feitos,
    string? Parada,
    string  Texto,
    PlanoDeRegularizacao  Plano)
{
    public IReadOnlyList<string> Chaves { get; init; } = Array.Empty<string>();
}

public sealed record DarfGeradoNoPlano(long DarfId, string Codigo, int Ano, int Mes)
{
    /// <summary>
    /// The month is zero-padded to two digits, so Mes 7 yields "07/" followed by the year.
    /// </summary>
    public string Competencia => $"{Mes:D2}/{Ano}";
    public string Chave       => PlanoDeRegularizacao.ChaveDoDarf(DarfId);
}

/// <summary>
/// ToString returns only Rotulo.
/// </summary>
public sealed record OrigemDoDinheiro(long? ContaId, string Rotulo, bool CriaCarteira = false)
    { public override string ToString() => Rotulo; }
