namespace BRABELIX.App.Services;

/// <summary>Um atalho do painel de ajuda: as teclas e o que elas fazem.</summary>
public sealed record Atalho(string Teclas, string OQueFaz);

/// <summary>
/// A titled section of the help panel. The shortcuts are listed in the order of Itens.
/// </summary>
public sealed record GrupoDeAtalhos(string Titulo, IReadOnlyList<Atalho> Itens);
