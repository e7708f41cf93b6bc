namespace BRABELIX.App.Services;

/// <summary>
/// A chave pública com que o programa confere a licença e os pacotes assinados do servidor, de
/// onde ela veio e, quando falta, o aviso. Sem chave, nada assinado confere: toda licença é
/// recusada e nenhum pacote do servidor é aplicado.
/// </summary>
public sealed record OrigemDaChave(string Pem, string De, string? Aviso)
{
    public bool TemChave => !string.IsNullOrWhiteSpace(Pem);
}

/// <summary>Resolve a chave pública da licença deste programa.</summary>
public static class ChavePublicaDaLicenca
{
    /// <summary>
    /// A chave que vai dentro do programa (PEM da pública ECDSA P-256). Vazia enquanto a chave
    /// não for gerada: aí nenhuma licença e nenhum pacote assinado passam.
    /// </summary>
    public const string Embutida = "";

    public static OrigemDaChave Resolver()
        => string.IsNullOrWhiteSpace(Embutida)
            ? new OrigemDaChave("", "nenhuma chave embutida neste exemplar",
                "Este exemplar do BRABELIX não traz a chave pública da licença: nenhuma licença confere, "
                + "e o uso segue pelo período de avaliação.")
            : new OrigemDaChave(Embutida, "embutida no BRABELIX", null);
}
