using System.Collections.Generic;

namespace BRABELIX.App.Services;

/// <summary>
/// Um convidado do próprio usuário no Indique. O <see cref="Id"/> é o pedido do convite, e
/// <see cref="PodeLembrar"/> diz se o convidado ainda pode ser lembrado.
/// </summary>
public sealed record ConvidadoDoIndique(
    long Id, string Email, string Situacao, string Desde, bool PodeLembrar)
{
    /// <summary>
    /// Label for screen readers; its order is e-mail, status, invite date.
    /// </summary>
    public string NomeAcessivel => $"{Email}, {Situacao}, convite de {Desde}";
}

/// <summary>Um prêmio de mensalidade grátis ganho pelo usuário.</summary>
public sealed record MesGratisDoIndique(string GanhoEm, string ValeAte, string Situacao)
{
    /// <summary>
    /// Screen reader label for one prize, read as earned date, valid-until date, then status.
    /// </summary>
    public string NomeAcessivel =>
        $"Mensalidade grátis ganha em {GanhoEm}, vale até {ValeAte}: {Situacao}";
}

/// <summary>
/// O painel do Indique mostra o estado da campanha, o rumo de 0 a 100 e os números do
/// usuário, com seus convidados e prêmios.
/// </summary>
/// <param name="CampanhaAberta">Se a campanha está no ar agora.</param>
/// <param name="PodeIndicar">Se o usuário ainda pode mandar convites.</param>
public sealed record PainelDoIndique(
    bool CampanhaAberta,
    string Inicio,
    string Fim,
    bool PodeIndicar,
    int ConvitesNas24h,
    int LimiteDoDia,
    int DiasParaLembrar,
    int Rumo,
    int De,
    int Disponiveis,
    int GanhosNoAno,
    int TetoNoAno,
    IReadOnlyList<ConvidadoDoIndique> Convidados,
    IReadOnlyList<MesGratisDoIndique> Meses);
