using System.Threading.Tasks;
using BRABELIX.Data.Backup;
using BRABELIX.Data.Provider;

namespace BRABELIX.App.Services;

/// <summary>
/// Confere a base logo depois de aberta. Se ela estiver danificada, avisa o doutor para
/// restaurar o backup.
///
/// Não trava a abertura. A conferência roda fora da thread da interface e começa depois de
/// uma espera. Só avisa se a base aberta ainda for a mesma que foi conferida.
/// </summary>
public sealed class ConferenciaDaBaseAoAbrir
{
    private readonly SessaoBanco _sessao;
    private readonly SqlCipherProvider _provider;
    private readonly CanalAvisos _avisos;
    private readonly TimeSpan _espera;

    public ConferenciaDaBaseAoAbrir(
        SessaoBanco sessao, SqlCipherProvider provider, CanalAvisos avisos,
        bool ligada, TimeSpan? espera = null)
    {
        _sessao = sessao;
        _provider = provider;
        _avisos = avisos;
        _espera = espera ?? TimeSpan.FromSeconds(2);
        // When disabled, the handler is never attached and Ultima stays null.
        if (ligada) _sessao.Mudou += AoMudarABase;
    }

    /// <summary>Última conferência pedida — quem quiser esperar por ela (o teste) espera aqui.</summary>
    public Task? Ultima { get; private set; }

    private void AoMudarABase()
    {
        // O Despachar traz a conferência de volta para a thread da interface — e ela confere,
        // antes de avisar, que a base ainda é a mesma que estava aberta.
        if (_sessao.Conexao is not { } conexao || _sessao.CaminhoAtual is not { } caminho) return;
        // The password is read now, on the calling thread, so the background check uses the one
        // that opened this base.
        var senha = _sessao.SenhaRetida;
        Ultima = Task.Run(async () =>
        {
            await Task.Delay(_espera).ConfigureAwait(false);
            // The connection is captured before the delay; if the session swapped databases
            // meanwhile, the check is dropped rather than run against a closed or different file.
            if (!ReferenceEquals(_sessao.Conexao, conexao)) return;
            if (!Integra(caminho, senha))
                _sessao.Despachar(() =>
                {
                    // Checked again on the UI thread because the base can change while the
                    // integrity check runs.
                    if (ReferenceEquals(_sessao.Conexao, conexao))
                        _avisos.Atencao(VozDoDano);
                });
        });
    }

    private bool Integra(string caminho, string? senha)
    {
        try
        {
            // The check opens its own read-only handle on the path, leaving the session's
            // connection untouched.
            using var tempo = _provider.AbrirSomenteLeitura(caminho, senha);
            return BackupService.BaseIntegra(tempo, out _);
        }
        catch (Exception erro)
        {
            // Quem não pôde conferir foi o abridor, não a base; e o aviso de "falhou ao abrir"
            // já saiu na hora que quem abriu não conseguiu. O que estiver estragado, a próxima
            // tela a pisar nele avisa.
            RegistroDeFalhas.Gravar(erro, "base: conferência ao abrir");
            // A failure to open for checking counts as intact, so no damage warning is shown for
            // it.
            return true;
        }
    }

    public const string VozDoDano = "A conferência da base achou um dano no arquivo: algumas telas podem não " +
                                    "abrir e os números podem estar incompletos. Restaure a cópia mais recente " +
                                    "em Arquivo › Restaurar backup antes de continuar lançando.";
}
