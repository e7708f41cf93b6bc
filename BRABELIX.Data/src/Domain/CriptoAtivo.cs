namespace BRABELIX.Data.Domain;

/// <summary>
/// Criptoativo da carteira do investidor. Vive numa tabela própria, não no
/// <see cref="Ativo"/> do cadastro estruturado de ativos.
/// </summary>
/// <param name="Id">Identificador (zero antes da primeira gravação).</param>
/// <param name="Simbolo">Símbolo (ex.: <c>BTC</c>, <c>ETH</c>).</param>
/// <param name="Nome">Nome completo (ex.: <c>Bitcoin</c>); pode ficar vazio.</param>
/// <param name="Ativa">Indica se o criptoativo está ativo.</param>
/// <param name="CriadoEm">Timestamp.</param>
public sealed record CriptoAtivo(
    long Id,
    string Simbolo,
    string? Nome,
    bool Ativa,
    string CriadoEm)
{
    /// <summary>
    /// Factory for an unsaved crypto asset: Id stays zero until the first save, and every new entry
    /// starts out active.
    /// </summary>
    public static CriptoAtivo Novo(string simbolo, string? nome = null)
        => new(0, simbolo, nome, true, "");
}
