using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Data.Migration;
using BRABELIX.Data.Provider;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// View model for the database screen. It creates a local .db3 file, opens one with an optional
/// password, and lists recent files. When opening fails it keeps an Escada, whose actions the view
/// shows as recovery steps.
/// </summary>
public sealed class BaseDeDadosViewModel : ViewModelBase
{
    private readonly SessaoBanco _sessao;
    private readonly PreferenciasService _prefs;
    private readonly MigracaoAoAbrir _abertura;
    private readonly IReadOnlyList<IMigration> _migracoes;
    private readonly CanalAvisos _avisos;
    private string _pasta;
    private RecenteLinha? _recenteSelecionado;
    private Escada? _escada;
    private RelayCommand<string>? _cmdDegrau;
    private ISeletorDeArquivo? _seletor;
    private RelayCommand? _cmdEscolherArquivo;
    private RelayCommand? _cmdEscolherPasta;

    /// <summary>
    /// The view shows no recovery actions while no failure is pending, so this yields an empty list
    /// rather than null.
    /// </summary>
    public IReadOnlyList<AcaoEscada> AcoesDaEscada => _escada?.Acoes ?? Array.Empty<AcaoEscada>();

    public string Proximos => _escada is null
        ? ""
        : "O que dá para fazer: " + string.Join(" · ", _escada.Acoes.Select(a => a.Rotulo));

    private string _nome = "minhas-financas";
    private string _caminho = "";
    private string _senha = "";
    public ObservableCollection<RecenteLinha> Recentes { get; } = new();
    public RecenteLinha? RecenteSelecionado
    {
        get => _recenteSelecionado;
        set
        {
            // The reason text and the enabling of Open depend on the marked row, so these three
            // derived properties are raised together on every change, including a change to null.
            SetProperty(ref _recenteSelecionado, value);
            OnPropertyChanged(nameof(PodeAbrirRecente));
            OnPropertyChanged(nameof(MotivoDoRecente));
            OnPropertyChanged(nameof(TemMotivoDoRecente));
        }
    }
    private string _resultado = "";

    public BaseDeDadosViewModel(SessaoBanco sessao, PreferenciasService prefs, MigracaoAoAbrir abertura,
        IReadOnlyList<IMigration> migracoes, CanalAvisos avisos, IntencaoDeEntrada intencao = IntencaoDeEntrada.Nenhuma)
    {
        Intencao = intencao;
        _sessao = sessao;
        _prefs = prefs;
        _abertura = abertura;
        _migracoes = migracoes;
        _avisos = avisos;
        // TemRecentes is computed from Recentes, so every Clear and Add in Recarregar must notify
        // it.
        Recentes.CollectionChanged += (_, _) => OnPropertyChanged(nameof(TemRecentes));
        _pasta = PastaSincronizada.PastaPadraoDaBase();

        CriarCommand = new RelayCommand(() => Criar());
        AbrirCommand = new RelayCommand(() => Abrir());
        AbrirRecenteCommand = new RelayCommand(() => AbrirRecente());
        RemoverRecenteCommand = new RelayCommand(() => RemoverRecente());
        // Recarregar runs before the initial selection so that Recentes[0] exists when the intent
        // asks for it.
        Recarregar();
        // Se o BRABELIX abriu com a janela de recentes e há base ali, deixa a primeira pronta para o
        // usuário só conferir e confirmar — mas sem mexer em nada: marcar a linha não abre nada.
        if (intencao == IntencaoDeEntrada.Recentes && Recentes.Count > 0)
            RecenteSelecionado = Recentes[0];
    }

    public string BancoAtual => _sessao.CaminhoAtual ?? "(nenhuma base aberta)";
    public bool TemBanco => _sessao.Aberto;

    /// <summary>
    /// Por que esta janela veio à frente. A intenção só escolhe o que fica marcado:
    /// <see cref="BaseDeDadosViewModel"/> não abre base nenhuma na construção por causa dela.
    /// </summary>
    public IntencaoDeEntrada Intencao { get; private set; }

    /// <summary>
    /// Esquece a intenção de entrada e a linha marcada, para que a janela volte sem seleção.
    /// </summary>
    public void EntrouPelaPartida()
    {
        Intencao = IntencaoDeEntrada.Nenhuma;
        RecenteSelecionado = null;
    }
    public string Convite
    {
        get
        {
            if (!_sessao.Aberto)
            {
                if (_prefs.Atual.Recentes.Count > 0)
                    return "Nenhuma base aberta. Escolha uma das recentes abaixo, ou abra outra.";
                return "Primeira vez por aqui. Crie a sua base de dados — é um arquivo no seu " +
                       "computador, e ele é seu. Não pedimos cadastro nem conexão: o BRABELIX funciona sem internet.";
            }
            return "Base aberta: " + _sessao.CaminhoAtual;
        }
    }
    /// <summary>Pasta onde a base nova é criada.</summary>
    public string Pasta { get => _pasta; set => SetProperty(ref _pasta, value); }
    public string Nome { get => _nome; set => SetProperty(ref _nome, value); }

    /// <summary>
    /// A promessa da tela de Base de dados, em uma frase só.
    /// </summary>
    public string AvisoDeCriacao
        => "Criar é um clique e não pede senha: a base nasce aberta para você começar.";

    public string AvisoDaSenha
        => "Proteger com senha é uma ação à parte, no menu Arquivo, quando você quiser. " +
           "Depois de protegida, a senha é a única chave: não existe «esqueci a senha».";
    public string Caminho { get => _caminho; set => SetProperty(ref _caminho, value); }
    public string Senha { get => _senha; set => SetProperty(ref _senha, value); }
    public bool TemRecentes => Recentes.Count > 0;
    public string Resultado { get => _resultado; private set => SetProperty(ref _resultado, value); }
    public bool TemEscada => _escada is not null;

    /// <summary>
    /// Built lazily and cached, so the view always binds to the same command instance. Unknown ids
    /// fall through and change nothing except raising Resultado.
    /// </summary>
    public RelayCommand<string> DegrauCommand
        => _cmdDegrau ??= new RelayCommand<string>(id =>
        {
            switch (id)
            {
                case "tentar": Abrir(); break;
                // The path and password are both cleared so the failed attempt is not retried by
                // accident.
                case "abrir-outro": Caminho = ""; Senha = ""; Resultado = "Escolha outra base e abra."; break;
                case "criar-novo": Resultado = "Preencha o nome e a pasta acima e use «Criar a base»."; break;
                case "localizar": Resultado = "Use «Procurar a base…» para achar o arquivo que foi movido."; break;
                case "restaurar": PedidoDeRota?.Invoke("banco.restaurar"); break;
            }
            // Raised on every step, even when Resultado was given the same text again and
            // SetProperty did not notify.
            OnPropertyChanged(nameof(Resultado));
        });

    /// <summary>
    /// O mesmo pedido do menu: «abrir janela de título X» para a Tela, que é o único que a conhece.
    /// O ViewModel diz O QUE quer; não cria nem conhece janela nenhuma.
    /// </summary>
    public Action<string>? PedidoDeRota { get; set; }

    /// <summary>
    /// Mostra a recusa da partida: o caminho recusado, a escada do degrau indicado e a mensagem,
    /// <b>sem encostar no banco</b>.
    /// </summary>
    public void MostrarRecusaDaPartida(VereditoDaPartida v)
    {
        // Values that are absent in the verdict leave the current path and ladder untouched. A
        // verdict without Degrau keeps any earlier ladder.
        if (v.Caminho is { } c) Caminho = c;
        if (v.Degrau is { } t)
            _escada = EscadaFalha.Para(t);
        Resultado = v.Mensagem;
        OnPropertyChanged(nameof(TemEscada));
        OnPropertyChanged(nameof(Proximos));
        OnPropertyChanged(nameof(AcoesDaEscada));
    }

    /// <summary>
    /// Quem escolhe arquivos e pastas pela janela do sistema. <c>null</c> quando não há
    /// seletor disponível.
    /// </summary>
    public ISeletorDeArquivo? Seletor
    {
        get => _seletor;
        set { _seletor = value; OnPropertyChanged(nameof(Seletor)); OnPropertyChanged(nameof(TemSeletor)); }
    }

    public bool TemSeletor => Seletor is not null;

    /// <summary>
    /// An async lambda in a RelayCommand is fire-and-forget, so failures from the picker are caught
    /// here and shown in Resultado. The bound path only changes on a real choice.
    /// </summary>
    public RelayCommand EscolherArquivoCommand => _cmdEscolherArquivo ??= new RelayCommand(async () =>
    {
        if (Seletor is null) return;
        string? arquivo;
        try
        {
            arquivo = await Seletor.EscolherAsync(
                "Abrir base de dados", "Base BRABELIX", new[] { "*.db3" });
        }
        catch (SeletorIndisponivelException ex)
        {
            Resultado = ex.Message;
            return;
        }
        // Cancelar a janela devolve null e não muda nada — a escada não anda sozinha.
        if (!string.IsNullOrWhiteSpace(arquivo)) Caminho = arquivo;
    });

    public RelayCommand EscolherPastaCommand => _cmdEscolherPasta ??= new RelayCommand(async () =>
    {
        if (Seletor is null) return;
        string? pasta;
        try
        {
            pasta = await Seletor.EscolherPastaAsync("Onde criar a base de dados");
        }
        catch (SeletorIndisponivelException ex)
        {
            Resultado = ex.Message;
            return;
        }
        if (!string.IsNullOrWhiteSpace(pasta)) Pasta = pasta;
    });

    public RelayCommand CriarCommand { get; }
    public RelayCommand AbrirCommand { get; }
    public RelayCommand AbrirRecenteCommand { get; }
    /// <summary>
    /// A row whose file was missing when the list was last loaded cannot be opened from the list.
    /// </summary>
    public bool PodeAbrirRecente => RecenteSelecionado is { Existe: true };

    /// <summary>O motivo de não poder abrir a linha marcada, mostrado antes do botão.</summary>
    public string MotivoDoRecente
    {
        get
        {
            if (RecenteSelecionado is null) return "Escolha uma base na lista acima.";
            if (!RecenteSelecionado.Existe)
                return "Este arquivo não está mais no lugar. Ele pode ter sido movido, renomeado, " +
                       "ou estar num disco que não está conectado agora. Use «Procurar a base…» para " +
                       "localizá-lo, ou remova a linha da lista — remover NÃO apaga arquivo nenhum.";
            return "";
        }
    }
    public bool TemMotivoDoRecente => MotivoDoRecente.Length > 0;
    public RelayCommand RemoverRecenteCommand { get; }

    /// <summary>
    /// Rebuilt from preferences each time. Existe is a snapshot from File.Exists taken here, so a
    /// drive plugged in later only shows up after the next reload.
    /// </summary>
    public void Recarregar()
    {
        Recentes.Clear();
        foreach (var r in _prefs.Atual.Recentes)
            Recentes.Add(new RecenteLinha(r.Caminho, r.Nome, File.Exists(r.Caminho)));
        OnPropertyChanged(nameof(BancoAtual));
        OnPropertyChanged(nameof(TemBanco));
        OnPropertyChanged(nameof(Convite));
    }

    /// <summary>
    /// Aplica o padrão para a base NOVA: a pasta do padrão e um nome que ainda esteja livre nela.
    /// </summary>
    public BaseDeDadosViewModel ComOPadrao(PadraoDaBase? padrao)
    {
        if (padrao is null) return this;
        Pasta = padrao.Pasta;
        // The current name is the starting point, so a name the user typed is kept unless it is
        // already taken in the new folder.
        Nome = PadraoDaBase.NomeLivre(Pasta, Nome);
        return this;
    }

    /// <summary>
    /// Cria a base na pasta atual com um nome livre a partir de «minhas-financas», sem depender
    /// do nome que esta instância chegou a ter.
    /// </summary>
    public string? CriarComOPadrao()
    {
        // The fixed base name is used on purpose, so a name left over from earlier use of this
        // instance does not leak into the default creation.
        Nome = PadraoDaBase.NomeLivre(Pasta, "minhas-financas");
        return Criar();
    }

    /// <summary>
    /// Diz se o nome serve como nome de arquivo no Windows; se não serve, <paramref name="porque"/> explica.
    /// </summary>
    internal static bool NomeDeArquivoAceitavel(string? nome, out string? porque)
    {
        porque = null;
        if (string.IsNullOrWhiteSpace(nome))
        {
            porque = "Esse nome não serve como nome de arquivo. Use letras e números — «minhas-financas», por exemplo.";
            return false;
        }
        // Characters Windows forbids in file names. Control characters are rejected as well. Each
        // bad character is listed once in the message.
        char[] proibidos = ['\\', '/', ':', '*', '?', '"', '<', '>', '|'];
        var ruins = nome.Where(c => proibidos.Contains(c) || char.IsControl(c)).Distinct().ToArray();
        if (ruins.Length > 0)
        {
            porque = "O nome não pode ter " + string.Join(" ", ruins.Select(c => $"«{c}»")) +
                     ". Use letras, números, hífen ou espaço.";
            return false;
        }
        // Windows strips trailing dots and spaces, so "financas." would not become the file that
        // was asked for.
        if (nome.All(c => c == '.') || nome.EndsWith('.') || nome.EndsWith(' '))
        {
            porque = "O nome não pode ser feito só de pontos, nem terminar com ponto ou espaço.";
            return false;
        }
        // Device names from CON to LPT9, compared without regard to case. Only the exact name is
        // checked; the name with an extension added is not.
        string[] reservados =
        [
            "CON", "PRN", "AUX", "NUL", "CLOCK$",
            .. Enumerable.Range(1, 9).SelectMany(i => new[] { $"COM{i}", $"LPT{i}" }),
        ];
        if (reservados.Contains(nome, StringComparer.OrdinalIgnoreCase))
        {
            porque = $"«{nome}» é um nome reservado do Windows e não pode virar arquivo. Escolha outro.";
            return false;
        }
        return true;
    }

    /// <summary>Retorna o CAMINHO completo da base criada, ou null.</summary>
    public string? Criar()
    {
        // A blank name is refused before the try block, so it never reaches the filesystem or the
        // crash log.
        if (string.IsNullOrWhiteSpace(Nome)) { Resultado = "Dê um nome à base."; return null; }

        try
        {
            // O nome vira nome de arquivo: sem espaços nas pontas e sem a extensão repetida.
            var arquivo = Nome.Trim();
            // "Casa.DB3" becomes "Casa", so the file is never named "Casa.DB3.db3". The validity
            // check runs on the name after trimming.
            if (arquivo.EndsWith(".db3", StringComparison.OrdinalIgnoreCase))
                arquivo = arquivo[..^4];
            if (!NomeDeArquivoAceitavel(arquivo, out var recusaDoNome)) { Resultado = recusaDoNome!; return null; }
            var porQueOCaminho = BRABELIX.Vocabulario.CaminhoDeBase.RecusaArquivo(Pasta, arquivo);
            if (porQueOCaminho != null) { Resultado = porQueOCaminho; return null; }
            // The sync status is evaluated before the folder is created, and it decides both the
            // notice appended to Resultado and the channel used for the toast.
            var pastaSincronizada = PastaSincronizada.Avaliar(Pasta);
            Directory.CreateDirectory(Pasta);
            var caminho = Path.Combine(Pasta, arquivo + ".db3");
            // An existing file is never overwritten and is never opened in place of creating one.
            if (File.Exists(caminho))
            {
                Resultado = $"Já existe «{caminho}». Escolha outro nome, ou abra essa base em vez de criar.";
                return null;
            }
            // A base nasce ABERTA.
            _sessao.Criar(caminho);
            new MigrationRunner().Migrate(_sessao.Conexao, _migracoes);
            Resultado = $"Base criada e aberta: {caminho}. Ela é um arquivo seu — guarde-o. Para " +
                        "fazer uma cópia agora, use Arquivo › Backup agora; para escolher onde as " +
                        "cópias ficam, Arquivo › Restaurar backup….";
            if (pastaSincronizada.Sincronizada)
                Resultado += $"\n\n{pastaSincronizada.Aviso}";
            _escada = null; // A base nasceu: a escada de uma recusa anterior não vale mais.

            // Reloading and raising the ladder properties must happen after _escada is cleared, so
            // the failure panel disappears.
            Recarregar();
            OnPropertyChanged(nameof(TemEscada));
            OnPropertyChanged(nameof(Proximos));
            OnPropertyChanged(nameof(AcoesDaEscada));
            PedidoDeRota?.Invoke("tela.assistente");
            if (pastaSincronizada.Sincronizada)
                _avisos.Atencao($"Base criada em pasta do {pastaSincronizada.Servico}: {caminho}. {pastaSincronizada.Aviso}");
            else
                _avisos.Info($"Base criada e aberta: {caminho}. Ela é um arquivo seu: para uma cópia agora, Arquivo › Backup agora.");
            return caminho;
        }
        catch (Exception ex)
        {
            // The failure is logged and the message is generic. The returned null tells the caller
            // nothing was created.
            RegistroDeFalhas.Gravar(ex, "base: criar", null);
            Resultado = "Não foi possível criar a base nesse lugar. Confira se a pasta existe e se você pode " +
                        "gravar nela, ou escolha um caminho mais curto ou outra pasta. A base que estava aberta " +
                        "continua como estava.";
            return null;
        }
    }

    /// <summary>
    /// Remove a LINHA da lista de recentes — e nada mais. <b>Nunca apaga o arquivo</b>.
    /// Devolve false (e explica) se não há o que remover.
    /// </summary>
    public bool RemoverRecente()
    {
        if (RecenteSelecionado is null)
        {
            Resultado = "Escolha uma base na lista.";
            return false;
        }
        var alvo = RecenteSelecionado.Caminho;
        // Paths are compared without regard to case, so every duplicate entry for the file is
        // removed, and UltimoBanco is cleared if it points at it, so it is not reopened at
        // startup.
        _prefs.Atual.Recentes.RemoveAll(r =>
            string.Equals(r.Caminho, alvo, StringComparison.OrdinalIgnoreCase));
        if (string.Equals(_prefs.Atual.UltimoBanco, alvo, StringComparison.OrdinalIgnoreCase))
            _prefs.Atual.UltimoBanco = null;
        // A no-op mutation, used here only so the preferences already edited in place are
        // persisted.
        _prefs.Mutar(_ => { });
        RecenteSelecionado = null;
        Recarregar();
        Resultado = $"Removido da lista: {alvo}. O ARQUIVO NÃO FOI APAGADO — se ele reaparecer, use «Procurar a base…» para abri-lo de novo.";
        // The open session is not closed: removing a recent entry only affects the list.
        if (string.Equals(_sessao.CaminhoAtual, alvo, StringComparison.OrdinalIgnoreCase))
            Resultado += " Esta é a base aberta: ela segue aberta agora, mas o BRABELIX não a abre sozinho da próxima vez, a menos que você a abra de novo.";
        return true;
    }

    public bool AbrirRecente()
    {
        if (RecenteSelecionado is null)
        {
            Resultado = "Escolha uma base na lista.";
            return false;
        }
        Caminho = RecenteSelecionado.Caminho;
        return Abrir();
    }

    /// <summary>Retorna true se a base foi aberta (sem prosa de erro).</summary>
    public bool Abrir()
    {
        if (string.IsNullOrWhiteSpace(Caminho)) { Resultado = "Informe o caminho da base."; return false; }
        // A missing file goes straight to the NaoEncontrado ladder, without touching the session
        // or the current base.
        if (!File.Exists(Caminho))
        {
            _escada = EscadaFalha.Para(TipoFalha.NaoEncontrado);
            Resultado = _escada.Mensagem;
            _avisos.Falha("Não abriu: " + _escada.Mensagem);
            Recarregar();
            OnPropertyChanged(nameof(TemEscada));
            OnPropertyChanged(nameof(Proximos));
            OnPropertyChanged(nameof(AcoesDaEscada));
            return false;
        }
        try
        {
            var ehMesmaBase = _sessao.Aberto &&
                              string.Equals(_sessao.CaminhoAtual, Caminho, StringComparison.OrdinalIgnoreCase);

            // Senha digitada para uma base sem senha: não é usada, e o usuário fica sabendo.
            var senhaIgnorada = !string.IsNullOrEmpty(Senha) && SqlCipherProvider.EstaProtegido(Caminho) == false;
            if (senhaIgnorada)
                Senha = "";

            // A mesma base: prova a senha antes de fechar a sessão que está aberta.
            if (ehMesmaBase)
            {
                // When reopening the current base, the password is tested first, so a wrong
                // password throws while the session is still open. Only then is the session
                // closed, so the file can be reopened.
                _abertura.ProvarSenha(Caminho, string.IsNullOrEmpty(Senha) ? null : Senha);
                _sessao.Fechar();
            }

            // The opening result's connection is closed right away. The session then opens its own
            // connection with the same password.
            var resultado = _abertura.Abrir(Caminho, string.IsNullOrEmpty(Senha) ? null : Senha,
                _migracoes, Path.GetDirectoryName(Caminho), DateTimeOffset.UtcNow);
            resultado.Conexao.Close();

            // Outra base: a anterior só fecha depois de a nova passar pela migração, para que uma
            // falha na abertura não deixe a sessão fechada.
            if (!ehMesmaBase)
                _sessao.Fechar();
            _sessao.Abrir(Caminho, string.IsNullOrEmpty(Senha) ? null : Senha);

            // The password is cleared from the bound field once it is no longer needed.
            Senha = "";
            Resultado = resultado.Migrou
                ? $"Base aberta e ATUALIZADA (da versão {resultado.VersaoAntes} para a {resultado.VersaoDepois}). " +
                  $"Uma cópia de antes ficou guardada: {resultado.BackupPreMigracao}"
                : "Base aberta: " + Caminho;
            if (senhaIgnorada)
                Resultado += " Esta base não tem senha: o que foi digitado não foi usado.";
            _avisos.Info(Resultado);
            _escada = null;
        }
        catch (Exception ex)
        {
            // The failure is classified from the path and the exception, and a fresh ladder
            // replaces any earlier one.
            var tipo = EscadaFalha.Classificar(Caminho, ex);
            _escada = EscadaFalha.Para(tipo);
            // Uma base gravada por uma versão mais nova tem mensagem própria.
            Resultado = ex is DowngradeBlockedException dg
                      ? EscadaFalha.MensagemMaisNova(dg)
                      : _escada.Mensagem;
            // Com uma senha digitada, a falha é dita como senha que não confere.
            if (tipo == TipoFalha.Trancado && !string.IsNullOrEmpty(Senha))
            {
                Resultado = "A senha não confere. Confira as maiúsculas e tente de novo. "
                          + "Se você tem certeza da senha, o arquivo pode estar danificado: "
                          + "nesse caso, restaure um backup.";
            }
            _avisos.Falha("Não abriu: " + (tipo == TipoFalha.Trancado && !string.IsNullOrEmpty(Senha)
                ? Resultado
                : _escada.Mensagem));
        }
        // Runs on success and on failure, so Existe flags, the current base and the ladder
        // properties are refreshed either way. The return value is true only when no ladder
        // remains.
        Recarregar();
        OnPropertyChanged(nameof(TemEscada));
        OnPropertyChanged(nameof(Proximos));
        OnPropertyChanged(nameof(AcoesDaEscada));
        return _escada is null;
    }
}
