namespace BRABELIX.App.Services;

/// <summary>As perguntas da primeira abertura na nuvem: a origem declarada e o passo a passo por e-mail.</summary>
public interface IClienteDaPrimeiraAbertura
{
    Task<EnvioDaOrigem> EnviarOrigemAsync(string installId, string origem, CancellationToken ct = default);
    Task<bool> PassoAPassoLigadoAsync(CancellationToken ct = default);
    Task<(bool OK, string Mensagem)> PedirPassoAPassoAsync(string email, string versaoDoAceite, CancellationToken ct = default);
}
