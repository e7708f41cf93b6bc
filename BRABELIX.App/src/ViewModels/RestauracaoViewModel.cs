/*
 * Backs the backup-and-restore screen. It reports the automatic backup's state, makes a backup on
 * demand through a delegate, lists saved copies, and restores a chosen .db3 file either over the
 * open database or into a new file next to the backup. The backup path can be typed, picked with
 * the file selector, or taken from a saved copy; RestaurarCommand checks it and opens a
 * confirmation, and ConfirmarRestauracaoCommand closes the session, calls the restore service and
 * reopens a database. Most properties are computed live from the session and the disk, so after
 * each action Notificar raises their change notifications by hand.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Data.Backup;
using BRABELIX.Data.Migration;
using BRABELIX.Data.Provider;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// «Backup e restauração»: o estado do backup e as cópias guardadas, o backup na hora, e a volta da
/// base a uma cópia. Restaurar pede confirmação: a base em uso é substituída pela cópia (a de antes
/// fica guardada ao lado), e a sessão reabre a base restaurada.
/// </summary>
public sealed class RestauracaoViewModel : ViewModelBase
{
    /// <summary>
    /// Shared session: a confirmed restore closes it and reopens it on the restored file, or on the
    /// previous one when the restore fails.
    /// </summary>
    private readonly SessaoBanco _sessao;
    private readonly RestauracaoService _servico;
    private readonly IReadOnlyList<IMigration> _esquema;
    private readonly BackupAutomaticoService? _auto;
    private readonly PreferenciasService? _prefs;
    /// <summary>
    /// Set by the view; while it is null, both selector commands return without doing anything.
    /// </summary>
    private ISeletorDeArquivo? _seletor;
    private string _caminhoDoBackup = "";
    private string _senhaDoBackup = "";
    private bool _confirmando;
    private string _resultadoDaRestauracao = "";
    private string? _voz;
    private string? _selo;
    private string? _vozDoSeletor;
    private string? _vozDaPasta;
    private string _resultadoDaPasta = "";
    /// <summary>
    /// Each command is built on first access with ??=, so a property always returns the same
    /// instance.
    /// </summary>
    private RelayCommand? _cmdFazerBackup, _cmdAbrirPasta, _cmdAjustar, _cmdRestaurar, _cmdConfirmar, _cmdCancelar;
    private AsyncRelayCommand? _cmdEscolherPasta, _cmdProcurar;
    private RelayCommand<CopiaGuardada>? _cmdRestaurarCopia;

    public RestauracaoViewModel(SessaoBanco sessao, RestauracaoService servico, IReadOnlyList<IMigration> esquema,
        BackupAutomaticoService? auto, PreferenciasService? prefs)
    {
        _sessao = sessao;
        _servico = servico;
        _esquema = esquema;
        _auto = auto;
        _prefs = prefs;
        // The list stays empty unless a database is open and the automatic backup service was
        // supplied.
        RecarregarCopias();
    }

    /// <summary>A nuvem da instalação (para o que a restauração diz da licença).</summary>
    public NuvemConfigService? Nuvem { get; set; }

    /// <summary>A política da licença.</summary>
    public PoliticaLicenca? Politica { get; set; }

    /// <summary>O «Backup agora» do programa: o resultado e o caminho da cópia feita.</summary>
    public Func<(ResultadoDaAcao, string?)>? FazerBackupAgora { get; set; }

    /// <summary>Abre outra rota (as Preferências do backup automático).</summary>
    public Action<string>? PedidoDeRota { get; set; }

    /// <summary>O seletor de arquivos, posto pela vista.</summary>
    public ISeletorDeArquivo? Seletor
    {
        get => _seletor;
        // SetProperty returns true only when the value actually changed, so TemSeletor is
        // announced only then.
        set { if (SetProperty(ref _seletor, value)) OnPropertyChanged(nameof(TemSeletor)); }
    }

    public bool TemSeletor => _seletor is not null;

    // ---- O backup ----------------------------------------------------------------------------

    /// <summary>O estado do backup da base aberta, como o serviço o diz.</summary>
    public string EstadoDoBackup => !_sessao.Aberto
        ? "Nenhuma base aberta: abra a base para ver o backup dela, ou restaure uma cópia abaixo."
        : _auto?.Estado().Frase ?? "O backup automático não está ligado nesta sessão.";

    /// <summary>Onde os backups ficam.</summary>
    public string DestinoDoBackup => PastaDosBackups is { } p ? $"Os backups ficam em «{p}»." : "";

    /// <summary>
    /// With a database open, the folder comes from the automatic service, or from the database
    /// file's own directory when that service is absent or returns null. With no database open, it
    /// comes from the preferences. Example: open file "C:\dados\loja.db3" with no automatic service
    /// gives "C:\dados".
    /// </summary>
    private string? PastaDosBackups => _sessao.CaminhoAtual is { } c
        ? _auto?.PastaDe(c) ?? Path.GetDirectoryName(c)
        : _prefs?.Atual.PastaBackup;

    public bool PodeFazerBackup => _sessao.Aberto && FazerBackupAgora is not null;

    /// <summary>
    /// Reads the disk on every access, so a folder that disappears shows up only after the next
    /// Notificar.
    /// </summary>
    public bool TemPastaDosBackups => PastaDosBackups is { } p && Directory.Exists(p);

    public bool PodeAjustarBackupAutomatico => PedidoDeRota is not null;

    /// <summary>O selo do último backup feito nesta tela.</summary>
    public string? SeloDoBackup { get => _selo; private set { if (SetProperty(ref _selo, value)) OnPropertyChanged(nameof(TemSeloDoBackup)); } }
    public bool TemSeloDoBackup => !string.IsNullOrEmpty(_selo);

    /// <summary>O que o último backup pedido aqui disse.</summary>
    public string? VozDoBackup { get => _voz; private set { if (SetProperty(ref _voz, value)) OnPropertyChanged(nameof(TemVozDoBackup)); } }
    public bool TemVozDoBackup => !string.IsNullOrEmpty(_voz);

    public string? VozDaPastaDosBackups { get => _vozDaPasta; private set => SetProperty(ref _vozDaPasta, value); }
    public string ResultadoDaPastaDosBackups { get => _resultadoDaPasta; private set => SetProperty(ref _resultadoDaPasta, value); }

    /// <summary>
    /// The seal is set only when the backup ran and returned a path; otherwise it is cleared. The
    /// list and the computed texts are then refreshed, because the new copy belongs in the list.
    /// </summary>
    public RelayCommand FazerBackupCommand => _cmdFazerBackup ??= new RelayCommand(() =>
    {
        if (FazerBackupAgora is null) return;
        var (resultado, caminho) = FazerBackupAgora();
        VozDoBackup = resultado.Mensagem;
        SeloDoBackup = resultado.Fez && caminho is not null ? "Backup feito: " + Path.GetFileName(caminho) : null;
        RecarregarCopias();
        Notificar();
    });

    public RelayCommand AbrirPastaDosBackupsCommand => _cmdAbrirPasta ??= new RelayCommand(() =>
    {
        if (PastaDosBackups is not { } pasta) return;
        // UseShellExecute lets the operating system open the folder itself. Any failure becomes a
        // message instead of an exception.
        try { Process.Start(new ProcessStartInfo(pasta) { UseShellExecute = true }); }
        catch (Exception e) { VozDaPastaDosBackups = $"A pasta «{pasta}» não abriu: {e.Message}"; }
    });

    public AsyncRelayCommand EscolherPastaDosBackupsCommand => _cmdEscolherPasta ??= new AsyncRelayCommand(async () =>
    {
        if (_seletor is null || _prefs is null) return;
        string? pasta;
        try { pasta = await _seletor.EscolherPastaAsync("Escolher a pasta dos backups"); }
        catch (SeletorIndisponivelException e) { VozDaPastaDosBackups = e.Message; return; }
        if (pasta is null) return;
        // A folder that cannot be written to leaves the preferences unchanged, and only the
        // refusal text is shown.
        if (!BackupService.PastaGravavel(pasta, out var recusa)) { ResultadoDaPastaDosBackups = recusa; return; }
        // Saving the preference can change PastaDosBackups when no database is open, so the copies
        // and the dependent texts are refreshed afterwards.
        _prefs.Mutar(p => p.PastaBackup = pasta);
        ResultadoDaPastaDosBackups = $"Os próximos backups vão para «{pasta}».";
        RecarregarCopias();
        Notificar();
    });

    public RelayCommand AjustarBackupAutomaticoCommand => _cmdAjustar ??= new RelayCommand(() => PedidoDeRota?.Invoke("tela.preferencias"));

    // ---- As cópias guardadas -----------------------------------------------------------------

    public ObservableCollection<CopiaGuardada> CopiasGuardadas { get; } = new();

    public bool SemCopiasGuardadas => CopiasGuardadas.Count == 0;

    public string TextoSemCopiasGuardadas => _sessao.Aberto
        ? "Ainda não há backup desta base na pasta dos backups."
        : "Com a base aberta, os backups dela aparecem aqui.";

    /// <summary>
    /// Setting the path closes any open confirmation. The command then runs the same checks as a
    /// manual path and stops at the confirmation, not at the restore.
    /// </summary>
    public RelayCommand<CopiaGuardada> RestaurarCopiaGuardadaCommand => _cmdRestaurarCopia ??= new RelayCommand<CopiaGuardada>(c =>
    {
        if (c is null) return;
        CaminhoDoBackup = c.Caminho;
        RestaurarCommand.Execute(null);
    });

    /// <summary>
    /// Clears the list first. If reading the folder throws midway, the copies added before the
    /// error stay in the list. SemCopiasGuardadas is raised on every call, because the collection
    /// does not announce this derived property itself.
    /// </summary>
    private void RecarregarCopias()
    {
        CopiasGuardadas.Clear();
        try
        {
            if (_sessao.Aberto && _auto is not null)
                foreach (var c in _auto.CopiasGuardadas()) CopiasGuardadas.Add(c);
        }
        catch (IOException) { /* a pasta sumiu: a lista fica vazia */ }
        catch (UnauthorizedAccessException) { }
        OnPropertyChanged(nameof(SemCopiasGuardadas));
    }

    // ---- A restauração -----------------------------------------------------------------------

    /// <summary>O caminho do arquivo de backup (.db3).</summary>
    public string CaminhoDoBackup
    {
        get => _caminhoDoBackup;
        set
        {
            // Null becomes "". An unchanged value returns early, leaving the confirmation as it
            // was. A new path closes it, because the checks behind it were made for the previous
            // file.
            if (!SetProperty(ref _caminhoDoBackup, value ?? "")) return;
            Confirmando = false;
            foreach (var p in new[] { nameof(PedeSenha), nameof(AvisoDeCifra), nameof(AvisoDeDestino) }) OnPropertyChanged(p);
        }
    }

    /// <summary>A senha que protegia a base do backup, se havia.</summary>
    public string SenhaDoBackup { get => _senhaDoBackup; set => SetProperty(ref _senhaDoBackup, value ?? ""); }

    /// <summary>
    /// Three states: null when no file exists at the path (including an empty path), otherwise what
    /// the provider reports. The file is read again on every access.
    /// </summary>
    private bool? BackupCifrado => File.Exists(_caminhoDoBackup) ? SqlCipherProvider.EstaProtegido(_caminhoDoBackup) : null;

    /// <summary>Um arquivo sem o cabeçalho do SQLite que nem por tamanho pode ser base cifrada: não é backup.</summary>
    private bool NaoEBase => BackupCifrado == true
        && EscadaFalha.Classificar(_caminhoDoBackup, new InvalidPasswordException(_caminhoDoBackup)) == TipoFalha.NaoEBase;

    /// <summary>O backup tem (ou pode ter) senha: o campo dela aparece.</summary>
    public bool PedeSenha => BackupCifrado is not false;

    /// <summary>
    /// Checked in order: a file that is not a database first, then a protected backup asking for
    /// its password, then a missing file for a non-empty path. An unprotected file or an empty path
    /// gives no warning.
    /// </summary>
    public string? AvisoDeCifra => NaoEBase ? EscadaFalha.Para(TipoFalha.NaoEBase).Mensagem : BackupCifrado switch
    {
        true => "Este backup tem senha: informe a senha que protegia a base quando a cópia foi feita.",
        null when _caminhoDoBackup.Length > 0 => $"«{_caminhoDoBackup}» não foi encontrado.",
        _ => null,
    };

    /// <summary>Para onde a cópia vai.</summary>
    private string? Destino => _sessao.CaminhoAtual
        ?? (_caminhoDoBackup.Length > 0
            ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_caminhoDoBackup)) ?? "",
                Path.GetFileNameWithoutExtension(_caminhoDoBackup) + "-restaurada.db3")
            : null);

    /// <summary>
    /// Shown only when no database is open and a path was given. Example: backup "D:\b\loja.db3"
    /// becomes the new database "D:\b\loja-restaurada.db3".
    /// </summary>
    public string? AvisoDeDestino => _sessao.Aberto || _caminhoDoBackup.Length == 0
        ? null
        : $"Sem base aberta, o backup vira uma base nova: «{Destino}».";

    /// <summary>A confirmação está aberta.</summary>
    public bool Confirmando { get => _confirmando; private set => SetProperty(ref _confirmando, value); }

    public string AvisoDeRestauracao => _sessao.Aberto
        ? "A base em uso será SUBSTITUÍDA pelo backup: o que foi lançado depois dele deixa de estar na base. A base de agora fica guardada ao lado, como cópia."
        : "O backup será aberto como uma base nova.";

    public string? BancoEmUso => _sessao.CaminhoAtual;
    public bool TemBancoEmUso => _sessao.Aberto;
    public string DestinoDaRestauracao => Destino is { } d ? $"A base restaurada fica em «{d}»." : "";

    public string ResultadoDaRestauracao
    {
        get => _resultadoDaRestauracao;
        private set { if (SetProperty(ref _resultadoDaRestauracao, value)) OnPropertyChanged(nameof(TemResultado)); }
    }

    public bool TemResultado => _resultadoDaRestauracao.Length > 0;

    /// <summary>Confere o arquivo escolhido e abre a confirmação.</summary>
    public RelayCommand RestaurarCommand => _cmdRestaurar ??= new RelayCommand(() =>
    {
        // Clears the earlier result so an old message does not linger next to the new checks.
        ResultadoDaRestauracao = "";
        // A path of only spaces is rejected here. The later checks use the path untrimmed.
        if (_caminhoDoBackup.Trim().Length == 0) { ResultadoDaRestauracao = "Informe o caminho do backup (.db3)."; return; }
        if (!File.Exists(_caminhoDoBackup)) { ResultadoDaRestauracao = $"«{_caminhoDoBackup}» não foi encontrado."; return; }
        if (NaoEBase) { ResultadoDaRestauracao = "O backup NÃO foi restaurado: " + EscadaFalha.Para(TipoFalha.NaoEBase).Mensagem; return; }
        // A password is required only when the file is known to be protected. A file reported as
        // unprotected passes with the field empty.
        if (BackupCifrado == true && _senhaDoBackup.Length == 0)
        {
            ResultadoDaRestauracao = "Este backup tem senha: informe-a para restaurar.";
            return;
        }
        // These texts depend on the session, which may have changed since the screen loaded, so
        // they are refreshed before the confirmation appears.
        foreach (var p in new[] { nameof(AvisoDeRestauracao), nameof(BancoEmUso), nameof(TemBancoEmUso), nameof(DestinoDaRestauracao) })
            OnPropertyChanged(p);
        Confirmando = true;
    });

    public RelayCommand CancelarRestauracaoCommand => _cmdCancelar ??= new RelayCommand(() =>
    {
        Confirmando = false;
        ResultadoDaRestauracao = "Nada foi restaurado.";
    });

    /// <summary>Restaura: solta a base em uso, põe o backup no lugar e reabre a sessão nele.</summary>
    public RelayCommand ConfirmarRestauracaoCommand => _cmdConfirmar ??= new RelayCommand(() =>
    {
        // The confirmation closes whatever the outcome.
        Confirmando = false;
        // Destino is null only when no database is open and the path is empty; then nothing is
        // done.
        if (Destino is not { } destino) return;
        // The typed password is passed only for a protected backup; otherwise null is sent even if
        // something was typed.
        var senha = BackupCifrado == true ? _senhaDoBackup : null;
        // The previous password and the open flag are kept before closing, so a failed restore can
        // reopen the previous database. The destination was already captured above, so it does not
        // depend on what the session reports after closing.
        var senhaAntes = _sessao.SenhaRetida;
        var estavaAberta = _sessao.Aberto;
        try
        {
            // When a database is open, the destination is that database's own file, which the
            // session releases before the service writes to it.
            if (estavaAberta) _sessao.Fechar();
            var r = _servico.Restaurar(_caminhoDoBackup, senha, destino, _esquema);
            if (!r.Restaurado)
            {
                ResultadoDaRestauracao = "O backup NÃO foi restaurado: " + r.Motivo;
                // On a refusal, the previous database is reopened with its previous password, and
                // the method returns before the list refresh at the end.
                if (estavaAberta) _sessao.Abrir(destino, senhaAntes);
                return;
            }
            // The preferences are reloaded before the session opens the restored file.
            _prefs?.RecarregarDepoisDaRestauracao();
            // Opened with the backup's password, which is null for an unprotected copy.
            _sessao.Abrir(destino, senha);
            // Example: with VersaoDoBackup 3 and VersaoDoApp 5, the message adds that the copy was
            // updated from version 3 to 5. Equal versions add nothing.
            ResultadoDaRestauracao = "Backup restaurado: a base agora é a da cópia." +
                (r.CopiaDoAnterior is { } antes ? $" A base de antes ficou em «{antes}»." : "") +
                (r.VersaoDoBackup < r.VersaoDoApp ? $" A cópia foi atualizada da versão {r.VersaoDoBackup} para a {r.VersaoDoApp}." : "");
        }
        catch (Exception e)
        {
            // A wrong password gets its own message; any other error is worded for the restore.
            ResultadoDaRestauracao = "O backup NÃO foi restaurado: " + (e is InvalidPasswordException
                ? EscadaFalha.SenhaNaoConfere
                : MensagemDeErroDaBase.Para(e, "restauração"));
            // Reopens only if the database was open before and is still closed. A failure here is
            // swallowed, so the session may stay closed.
            if (estavaAberta && !_sessao.Aberto)
            {
                try { _sessao.Abrir(destino, senhaAntes); } catch (Exception) { /* fica fechada; a porta de entrada reabre */ }
            }
        }
        // Reached after a success or an exception; the refusal branch returned earlier.
        RecarregarCopias();
        Notificar();
    });

    /// <summary>
    /// Clears the previous selector message. A cancelled choice returns null and leaves the path as
    /// it was. A chosen path goes through the setter, which closes the confirmation and refreshes
    /// the warnings.
    /// </summary>
    public AsyncRelayCommand ProcurarBackupCommand => _cmdProcurar ??= new AsyncRelayCommand(async () =>
    {
        if (_seletor is null) return;
        try
        {
            VozDoSeletor = null;
            if (await _seletor.EscolherAsync("Escolher o backup", "Backup do BRABELIX", "*.db3", "*.db") is { } caminho)
                CaminhoDoBackup = caminho;
        }
        catch (SeletorIndisponivelException e) { VozDoSeletor = e.Message; }
    });

    public string? VozDoSeletor { get => _vozDoSeletor; private set => SetProperty(ref _vozDoSeletor, value); }

    /// <summary>
    /// These computed properties read the session and the disk live and have no notifications of
    /// their own, so each action that can change them calls this.
    /// </summary>
    private void Notificar()
    {
        foreach (var p in new[] { nameof(EstadoDoBackup), nameof(DestinoDoBackup), nameof(PodeFazerBackup), nameof(TemPastaDosBackups),
                     nameof(TextoSemCopiasGuardadas), nameof(AvisoDeDestino), nameof(BancoEmUso), nameof(TemBancoEmUso) })
            OnPropertyChanged(p);
    }
}
