namespace BRABELIX.App.Services;

/// <summary>
/// A data da Validade Técnica da licença: se há fim de prazo, é ele; senão, vale a convenção de
/// <i>12 meses a partir da aquisição</i>.
/// </summary>
public static class ValidadeTecnica
{
    public const string Dica =
        "Validade técnica (Lei 9.609/98, art. 7º · EULA cl. 7.1): coincide com o prazo contratado; com ciclo pago vigente, o BRABELIX recebe suporte e atualizações até essa data (cl. 7.2). Os detalhes estão em Ajuda › Licença e assinatura.";

    /// <param name="fimDoPrazoUnix">Fim do prazo em segundos Unix (null = usar a aquisição).</param>
    /// <param name="aquisicaoIso">Data da aquisição, começando por yyyy-MM-dd.</param>
    /// <returns>A data em ISO (yyyy-MM-dd) — null quando nada se aplica.</returns>
    public static string? Iso(long? fimDoPrazoUnix, string? aquisicaoIso)
    {
        if (fimDoPrazoUnix is { } fim)
        {
            // The Unix end is turned into local time before the date is formatted, so near
            // midnight the date depends on the machine's time zone.
            var local = DateTimeOffset.FromUnixTimeSeconds(fim).ToLocalTime();
            return local.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }
        if (aquisicaoIso is { Length: >= 10 } &&
            DateTime.TryParseExact(aquisicaoIso[..10], "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var adquirido))
        {
            // AddMonths clamps the day: for example 2024-02-29 gives 2025-02-28.
            return adquirido.AddMonths(12)
                .ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }
        return null;
    }

    /// <param name="fimDoPrazoUnix">Fim do prazo em segundos Unix (null = usar a aquisição).</param>
    /// <param name="aquisicaoIso">Data da aquisição, começando por yyyy-MM-dd.</param>
    public static string Rodape(long? fimDoPrazoUnix, string? aquisicaoIso, bool emAvaliacao)
    {
        var iso = Iso(fimDoPrazoUnix, aquisicaoIso);
        if (iso is null)
            return emAvaliacao ? "" : "Validade técnica: 12 meses da aquisição";
        return "Validade técnica até " + BRABELIX.Vocabulario.DataDoDominio.ParaTela(iso);
    }
}
