namespace BRABELIX.App.Services;

/// <summary>
/// O que a partida decidiu: a tela a abrir, a base envolvida (a recusada, quando não abriu), a
/// mensagem para a pessoa e, na recusa, o degrau da escada de falha.
/// </summary>
public sealed record VereditoDaPartida(Partida Que, string? Caminho, string Mensagem, TipoFalha? Degrau);
