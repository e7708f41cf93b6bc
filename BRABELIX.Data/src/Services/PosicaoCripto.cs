namespace BRABELIX.Data.Services;

/// <summary>
/// Posição em criptoativo com regime fiscal cru derivado da localização da
/// custódia: nacional/exterior/propria mantêm o próprio nome; qualquer outro
/// valor resulta em regime indeterminado.
/// </summary>
public sealed record PosicaoCripto(
    long CriptoAtivoId, string Custodia, decimal Quantidade,
    decimal PrecoMedio, decimal CustoTotal)
{
    /// <summary>
    /// Matching is exact and case-sensitive, so "Nacional", text with spaces, or a null Custodia
    /// all yield "indeterminado".
    /// </summary>
    public string RegimeCru => Custodia switch
    {
        "nacional" => "nacional",
        "exterior" => "exterior",
        "propria" => "propria",
        _ => "indeterminado",
    };
}
