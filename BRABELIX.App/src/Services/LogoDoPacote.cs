namespace BRABELIX.App.Services;

/// <summary>
/// Um logo que veio de um pacote — o mesmo objeto seja ele alcançado pelo catálogo embutido ou por
/// um pacote importado.
/// </summary>
/// <param name="Chave">A chave do pacote de origem do logo.</param>
/// <param name="Apelidos">Outros nomes pelos quais a instituição é conhecida; vazio quando não há.</param>
/// <param name="IniciaisDoPacote">As iniciais que o pacote declarou. Nulo ou vazio = derivadas do nome.</param>
public sealed record LogoDoPacote(
    string Chave,
    string Nome,
    IReadOnlyList<string> Codigos,
    IReadOnlyList<string> Apelidos,
    string Cor,
    string Arquivo,
    string Origem,
    bool Oficial,
    string? IniciaisDoPacote = null)
{
    /// <summary>As iniciais declaradas pelo pacote ou, na falta delas, as derivadas do nome.</summary>
    public string Iniciais => IniciaisDoPacote is { Length: > 0 } ini ? ini : LogosDasInstituicoes.Iniciais(Nome);
}
