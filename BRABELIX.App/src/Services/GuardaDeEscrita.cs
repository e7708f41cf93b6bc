namespace BRABELIX.App.Services;

/// <summary>
/// A guarda que as telas consultam antes de gravar: a licença permite escrever agora? Quando
/// não, <see cref="Motivo"/> diz por quê. Ver, exportar, backup e restaurar não passam por ela.
/// </summary>
public sealed class GuardaDeEscrita
{
    private readonly PoliticaLicenca _politica;
    private readonly CanalAvisos _avisos;

    public GuardaDeEscrita(PoliticaLicenca politica, CanalAvisos avisos)
    {
        _politica = politica;
        _avisos = avisos;
        _politica.Mudou += () => Mudou?.Invoke();
    }

    /// <summary>A licença permite gravar agora (teste, ativa, cancelada em curso ou carência).</summary>
    public bool PodeEscrever => _politica.PodeEscrever;

    /// <summary>Por que a gravação está bloqueada; <c>null</c> quando não está.</summary>
    public string? Motivo => _politica.MotivoDoBloqueio;

    /// <summary>A situação da licença mudou: quem mostra botões de gravar reavalia.</summary>
    public event Action? Mudou;

    /// <summary>
    /// Para quem vai gravar: <c>true</c> quando pode; quando não, o motivo sai no canal de avisos e
    /// a resposta é <c>false</c>.
    /// </summary>
    public bool PodeOuAvisa()
    {
        if (PodeEscrever) return true;
        _avisos.Atencao(Motivo ?? "A licença não permite gravar agora.");
        return false;
    }
}
