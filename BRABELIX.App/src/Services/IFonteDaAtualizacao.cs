
namespace BRABELIX.App.Services;

/// <summary>
/// De onde vem a versão nova para a atualização na abertura. O <c>AtualizadorDoInstalador</c> lê da
/// fonte de autoatualizações; comparar, baixar e aplicar fica com o motor.
/// </summary>
public interface IFonteDaAtualizacao
{
    /// <summary>Há instalação do aplicativo (sem ela a atualização não roda).</summary>
    bool Instalado { get; }

    /// <summary>
    /// O canal de atualização da instalação (<see cref="AmbienteDaInstalacao"/>).
    /// </summary>
    CanalDeAtualizacao Canal { get; }

    /// <summary>Procura a versão nova; <c>null</c> = já está na mais nova.</summary>
    Task<string> ProcurarAsync();

    /// <summary>Baixa a versão encontrada, informando o progresso de zero a cem.</summary>
    Task BaixarAsync(Action<int> progresso, CancellationToken ct);

    /// <summary>Aplica a versão baixada e reinicia.</summary>
    void AplicarEReiniciar();

    /// <summary>
    /// A versão atual do aplicativo instalado. Nulo = a fonte não a conhece.
    /// </summary>
    string VersaoInstalada => null;

    /// <summary>
    /// Se a versão encontrada é montada no computador a partir de deltas.
    /// </summary>
    bool MontaNoComputador => false;

    /// <summary>
    /// Confere a assinatura da atualização baixada. A implementação padrão recusa.
    /// </summary>
    ResultadoDaConferencia ConferirAssinatura() =>
        ResultadoDaConferencia.Recusado("esta fonte não confere a assinatura");
}
