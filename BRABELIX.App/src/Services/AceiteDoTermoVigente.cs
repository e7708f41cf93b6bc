namespace BRABELIX.App.Services;

/// <summary>
/// O aviso da abertura quando há um Termo de licença novo que a pessoa ainda não aceitou
/// (PoliticaLicenca.AvisoDoTermoVigente decide se há pendência).
/// </summary>
public static class AceiteDoTermoVigente
{
    /// <summary>
    /// O texto do aviso: a versão e a data do Termo vigente e, quando a licença trouxe uma, a versão
    /// que ela aceitou; o Termo se lê em Ajuda › Termo de licença.
    /// </summary>
    public static string AvisoDaAbertura(string versao, string data, string? versaoDaLicenca) =>
        $"O Termo de licença mudou: versão {versao}, de {data}"
        + (string.IsNullOrWhiteSpace(versaoDaLicenca) ? "" : $" (a sua licença traz a versão {versaoDaLicenca})")
        + ". Ele vale a partir do aceite: leia-o em Ajuda › Termo de licença.";
}
