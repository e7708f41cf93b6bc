namespace BRABELIX.App.Services;

/// <summary>O relógio do app: o do sistema, ou um fixo (o <c>--agora=</c> do perfil, ou o de um teste).</summary>
public interface IClockApp
{
    DateTimeOffset Agora { get; }
}
