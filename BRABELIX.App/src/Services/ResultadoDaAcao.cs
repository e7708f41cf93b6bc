namespace BRABELIX.App.Services;

/// <summary>
/// O que uma opção de menu que <i>faz</i> e fica onde está obteve: se fez, e a mensagem para o usuário.
/// </summary>
public sealed record ResultadoDaAcao(bool Fez, string Mensagem)
{
    /// <summary>
    /// Mensagem is shown to the user on success as well as failure, so it is never left empty.
    /// </summary>
    public static ResultadoDaAcao Feito(string mensagem) => new(true, mensagem);

    /// <summary>A ação não chegou ao fim; <paramref name="porque"/> diz o motivo.</summary>
    public static ResultadoDaAcao NaoFez(string porque) => new(false, porque);
}
