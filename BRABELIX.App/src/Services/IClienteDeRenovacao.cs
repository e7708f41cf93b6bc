namespace BRABELIX.App.Services;

/// <summary>O servidor de licenças: a renovação e a recuperação da licença por código enviado ao e-mail.</summary>
public interface IClienteDeRenovacao
{
    Task<RespostaDaRenovacao> PerguntarAsync(string? jwtAtual, string installId, CancellationToken ct = default);
    Task<RespostaDaRecuperacao> PedirCodigoAsync(string email, string installId, CancellationToken ct = default);
    Task<RespostaDaRecuperacao> ConfirmarCodigoAsync(string email, string codigo, CancellationToken ct = default);
}
