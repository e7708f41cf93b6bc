/*
 * Stands in for the referral client with fixed demonstration data, so no call leaves the machine
 * and the jwt, email and invite arguments are ignored. The panel always carries the same five
 * invitees and one free month, and every invite or reminder reports success.
 */
namespace BRABELIX.App.Services;

// Dados fixos de demonstração: nada sai da máquina.
public sealed class IndiqueEGanheDaGravacao : IClienteIndiqueEGanhe
{
    /// <summary>
    /// Five masked invitees ordered from newest, where only invite 5 allows a reminder.
    /// </summary>
    private readonly List<ConvidadoDoIndique> _convidados = new()
    {
        new(5, "ca•••@exemplo.com", "convite registrado",                        "12/09/2026", PodeLembrar: true),
        new(4, "ma•••@exemplo.com", "assinou: conta quando pagar a 2ª mensalidade", "28/08/2026", PodeLembrar: false),
        new(3, "jo•••@exemplo.com", "contou",                                    "10/08/2026", PodeLembrar: false),
        new(2, "an•••@exemplo.com", "contou para uma mensalidade grátis",        "02/07/2026", PodeLembrar: false),
        new(1, "pe•••@exemplo.com", "contou para uma mensalidade grátis",        "25/06/2026", PodeLembrar: false),
    };

    /// <summary>
    /// Builds a new panel on each call from fixed values, the invitee list above and one free-month
    /// entry.
    /// </summary>
    public Task<PainelDoIndique?> PainelAsync(string jwt, CancellationToken ct = default)
        => Task.FromResult<PainelDoIndique?>(new PainelDoIndique(
            true,
            "01/06/2026", "31/12/2026", true,
            1, 10, 3, 1,
            3, 1, 1, 12,
            _convidados,
            new[] { new MesGratisDoIndique("05/08/2026", "05/08/2027", "disponível: entra na sua próxima cobrança") }));

    public Task<(bool Ok, string Mensagem)> ConvidarAsync(string jwt, string email, string? primeiroNome, bool mostrarNome, CancellationToken ct = default)
        => Task.FromResult((true, "Pronto. Se este e-mail puder receber convites do BRABELIX, a mensagem chega em alguns minutos."));

    /// <summary>
    /// Reports success for any invite number, including ones whose PodeLembrar is false, and
    /// changes nothing in the list.
    /// </summary>
    public Task<(bool Ok, string Mensagem)> LembrarAsync(string jwt, long convite, CancellationToken ct = default)
        => Task.FromResult((true, "Pronto. Se este e-mail puder receber convites do BRABELIX, o lembrete chega em alguns minutos. Foi a última mensagem deste convite."));
}
