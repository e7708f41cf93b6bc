namespace BRABELIX.App.Services;

/// <summary>
/// Um campo que rende menu de ajuda, no formato em que o menu o usa, montado a partir de <see cref="AjudaConteudo"/>.
/// </summary>
public sealed record AjudaDeCampo(string Chave, string Onde, string Titulo, string EmMiudos, string Exemplo, string? AncoraDoAnexo = null);

/// <summary>
/// O conteúdo da ajuda por campo. <see cref="De(string?)"/> acha um campo pela chave,
/// <see cref="De(string?, string?)"/> prefere o campo da tela da rota, e <see cref="Derivada"/>
/// responde por uma chave que o catálogo não lista.
/// </summary>
public static class CatalogoAjuda
{
    /// <summary>
    /// Both lists are built on first read and then kept, so later changes to AjudaConteudo.Telas
    /// are not seen.
    /// </summary>
    private static IReadOnlyList<AjudaDeCampo>? _todas;
    private static IReadOnlyList<(string Rota, AjudaDeCampo Item)>? _porRota;

    /// <summary>
    /// O catálogo inteiro: os campos de fonte "dono" de todas as telas, com o rótulo da tela em que aparecem.
    /// </summary>
    public static IReadOnlyList<AjudaDeCampo> Todas
        => _todas ??= [.. AjudaConteudo.Telas.SelectMany(t => t.Campos.Where(c => c.Fonte == "dono").Select(c => new AjudaDeCampo(c.Id, t.Rotulo, (c.Titulo ?? c.Rotulo ?? c.Id), (c.EmMiudos ?? ""), (c.Exemplo ?? ""), c.AncoraDoAnexo)))];

    /// <summary>Um campo do catálogo pela sua chave; null se o catálogo não o conhece.</summary>
    public static AjudaDeCampo? De(string? chave)
        => string.IsNullOrWhiteSpace(chave) ? null : Todas.FirstOrDefault(a => a.Chave == chave);

    /// <summary>
    /// Como <see cref="De(string?)"/>, mas prefere o campo de mesma chave da tela da rota informada;
    /// sem ele, cai na entrada global.
    /// </summary>
    public static AjudaDeCampo? De(string? chave, string? rota)
    {
        // A blank key returns null before any route lookup happens.
        if (string.IsNullOrWhiteSpace(chave)) return null;
        // FirstOrDefault on a value tuple yields a default tuple whose Item is null, so a missing
        // route match falls through to the global entry.
        var itemDaTela = rota is not null ? PorRota.FirstOrDefault(x => x.Item.Chave == chave && x.Rota == rota).Item : null;
        return itemDaTela ?? De(chave);
    }

    /// <summary>
    /// This is the same projection as Todas, but it keeps each field's route. Keep the two in step
    /// so that both lookups give the same item.
    /// </summary>
    private static IReadOnlyList<(string Rota, AjudaDeCampo Item)> PorRota
        => _porRota ??= [.. AjudaConteudo.Telas.SelectMany(t => t.Campos.Where(c => c.Fonte == "dono").Select(c => (t.Rota, new AjudaDeCampo(c.Id, t.Rotulo, (c.Titulo ?? c.Rotulo ?? c.Id), (c.EmMiudos ?? ""), (c.Exemplo ?? ""), c.AncoraDoAnexo))))];

    /// <summary>
    /// O campo de ajuda de uma chave que o app cita mas o catálogo não lista; null se o conteúdo não a conhece.
    /// </summary>
    public static CampoDaAjuda? Derivada(string chave)
        => AjudaConteudo.DaChave(chave) is var (campo, _) ? campo : null;
}
