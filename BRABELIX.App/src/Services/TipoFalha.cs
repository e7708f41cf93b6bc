namespace BRABELIX.App.Services;

/// <summary>Por que uma base não abriu, trocou ou fechou: cada tipo tem a sua escada em <see cref="EscadaFalha"/>.</summary>
public enum TipoFalha { NaoEncontrado, Trancado, EmUso, SemPermissao, SemEspaco, Vazio, Corrompido, NaoEBase, MaisNova }
