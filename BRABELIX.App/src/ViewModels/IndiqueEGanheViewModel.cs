/*
 * Shows a referral campaign panel fetched from a server, and sends invitations and reminders
 * through IClienteIndiqueEGanhe. A token read through the _jwt delegate gates every server call:
 * without one, no request is made and a licence message is shown instead. CarregarAsync fills
 * _painel and the Convidados and Meses collections, then Notificar raises the display properties,
 * which are computed from _painel, _carregado and _semLicenca. The initial load starts only when
 * ComCarga is called, and a successful invite or reminder reloads the panel.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// A tela da campanha «Indique e ganhe». Mostra o painel da campanha e envia o convite ao amigo.
/// O julgamento — se a campanha está aberta, se o usuário pode indicar — sai sempre do
/// SERVIDOR; aqui só aparece o que ele respondeu.
/// O usuário escolhe o e-mail do amigo: o BRABELIX não acha e-mail de ninguém na internet.
/// </summary>
public sealed class IndiqueEGanheViewModel : ViewModelBase
{
    private readonly IClienteIndiqueEGanhe _cliente;
    /// <summary>
    /// Invoked on every call rather than stored once, so a licence activated after construction is
    /// picked up.
    /// </summary>
    private readonly Func<string?> _jwt;
    /// <summary>
    /// Null before loading, without a token, or when the client returns no panel; Aviso tells these
    /// cases apart through _carregado and _semLicenca.
    /// </summary>
    private PainelDoIndique? _painel;
    /// <summary>
    /// False until the first load finishes; Aviso uses it to show the waiting text.
    /// </summary>
    private bool _carregado;
    private string? _semLicenca; // por que não dá para nem perguntar ao servidor

    /// <summary>
    /// A carga INICIAL desta tela, inspecionável por quem a compõe. Agendada só por
    /// <see cref="ComCarga"/>: até lá é uma tarefa já concluída.
    /// </summary>
    public Task Carga { get; private set; } = Task.CompletedTask;

    public ObservableCollection<ConvidadoDoIndique> Convidados { get; } = new();
    public ObservableCollection<MesGratisDoIndique> Meses { get; } = new();

    private string _email = "";
    private string _nome = "";
    private bool _mostrarNome;
    private string? _resultado;
    private bool _enviando;
    private AsyncRelayCommand? _cmdConvidar;
    private AsyncRelayCommand<ConvidadoDoIndique>? _cmdLembrar;

    public IndiqueEGanheViewModel(IClienteIndiqueEGanhe cliente, Func<string?> jwt)
    {
        _cliente = cliente;
        _jwt = jwt;
    }

    /// <summary>
    /// Agenda a carga PELA COMPOSIÇÃO, depois de o cliente do Indique já estar ligado.
    /// </summary>
    public IndiqueEGanheViewModel ComCarga()
    {
        // Keeping the task in Carga lets the composer await it or observe its exception.
        Carga = CarregarAsync();
        return this;
    }

    /// <summary>Lê o painel da campanha no servidor e atualiza as listas.</summary>
    /// <remarks>Não engole a exceção: quem a chama recebe o desfecho.</remarks>
    public async Task CarregarAsync()
    {
        var jwt = _jwt();
        if (string.IsNullOrWhiteSpace(jwt))
            _semLicenca = "O «Indique e ganhe» é de quem tem a licença paga ativa. Com ela " +
                          "ativada no BRABELIX e a internet ligada, o seu convite sai daqui.";
        else
            _semLicenca = null;

        // Não pergunta ao servidor sem senha.
        _painel = _semLicenca is null ? await _cliente.PainelAsync(jwt) : null;
        // Set only after the await, so the waiting text stays while the request runs; if
        // PainelAsync throws, this line and the list refresh are skipped and the exception reaches
        // the caller.
        _carregado = true;

        Convidados.Clear();
        // A null panel leaves both lists empty.
        foreach (var c in _painel?.Convidados ?? Array.Empty<ConvidadoDoIndique>())
            Convidados.Add(c);
        Meses.Clear();
        foreach (var m in _painel?.Meses ?? Array.Empty<MesGratisDoIndique>())
            Meses.Add(m);
        Notificar();
    }

    // ==================== o que aparece ====================

    public string Aviso
    {
        get
        {
            // The checks run in order and the first match wins; an empty string means there is
            // nothing to warn about.
            if (!_carregado) return "Buscando a sua campanha no servidor do BRABELIX…";
            if (_semLicenca is not null) return _semLicenca;
            if (_painel is null) return "Sem conexão com o servidor do BRABELIX agora. Confira a internet e tente de novo.";
            if (!_painel.CampanhaAberta)
                return "A campanha «Indique e ganhe» não está aberta agora. As mensalidades grátis " +
                       "que você já ganhou continuam valendo até a data de cada uma.";
            if (!_painel.PodeIndicar)
                return "Só quem tem a licença paga ativa pode indicar. A licença de avaliação não indica.";
            return "";
        }
    }

    public bool TemAviso => Aviso.Length > 0;

    /// <summary>
    /// A null panel gives false; both server flags must be true to invite.
    /// </summary>
    public bool PodeConvidar => _painel is { CampanhaAberta: true, PodeIndicar: true };
    public bool TemPainel => _painel is not null;

    /// <summary>
    /// Empty when the panel has no start date; a null Fim is written as having no end date.
    /// </summary>
    public string Periodo => _painel is { Inicio: { } inicio } p
        ? "Campanha de " + inicio + (p.Fim is null ? ", sem data de fim" : " a " + p.Fim) + "."
        : "";

    public string RumoFmt => _painel is { } p ? $"{p.Rumo} de {p.De}" : "—";
    public string RumoDetalhe => _painel is { } ? "amigos que pagaram a 2ª mensalidade, para a próxima mensalidade grátis" : "";

    public string DisponiveisFmt => _painel is { } p ? p.Disponiveis.ToString() : "—";
    /// <summary>
    /// Zero, one and more available months map to three different explanations.
    /// </summary>
    public string DisponiveisDetalhe => _painel is { } p
        ? p.Disponiveis == 0
            ? "nenhuma esperando a próxima cobrança"
            : p.Disponiveis == 1 ? "entra na sua próxima cobrança" : "uma em cada cobrança, a partir da próxima"
        : "";

    public string NoAnoFmt => _painel is { } p ? $"{p.GanhosNoAno} de {p.TetoNoAno}" : "—";
    public string NoAnoDetalhe => _painel is { } ? "mensalidades grátis nos últimos 12 meses" : "";

    public string HojeFmt => _painel is { } p ? $"{p.ConvitesNas24h} de {p.LimiteDoDia}" : "—";
    public string HojeDetalhe => _painel is { } ? "convites nas últimas 24 horas" : "";

    /// <summary>
    /// True only with a loaded panel, so the empty-list text does not show before loading or
    /// without a connection.
    /// </summary>
    public bool SemConvidados => _painel is { } && Convidados.Count == 0;
    public bool SemMeses => _painel is { } && Meses.Count == 0;

    public string Regra =>
        "Como funciona: você informa o e-mail de um amigo e o BRABELIX manda o convite a ele (no " +
        "máximo duas mensagens: o convite e um lembrete). Ele usa os 30 dias grátis e, se " +
        "assinar com o MESMO e-mail do convite, o primeiro período pago dele tem 15 dias a mais. " +
        "A cada 3 amigos que pagarem a 2ª mensalidade, você ganha 1 mensalidade grátis: a " +
        "indicação conta 7 dias depois dessa cobrança e deixa de contar se ela for estornada. A " +
        "mensalidade grátis vale só sobre o valor base (o adicional do Open Finance continua " +
        "cobrado), até 12 por ano, e cada uma vale por 12 meses, enquanto a sua assinatura " +
        "estiver ativa. O e-mail do seu amigo é usado só para o convite e é apagado em até 90 " +
        "dias se ele não assinar; a lista de convidados mostra só uma parte dele.";

    public string EmailDoAmigo { get => _email; set => SetProperty(ref _email, value); }
    public string PrimeiroNome { get => _nome; set => SetProperty(ref _nome, value); }
    public bool MostrarNome { get => _mostrarNome; set => SetProperty(ref _mostrarNome, value); }
    public string? Resultado { get => _resultado; private set => SetProperty(ref _resultado, value); }
    public bool Enviando
    {
        get => _enviando;
        // Changing Enviando also updates the button text and its CanExecute, which disables the
        // button while a send is running.
        private set { if (SetProperty(ref _enviando, value)) { OnPropertyChanged(nameof(TextoDoConvite)); _cmdConvidar?.NotifyCanExecuteChanged(); } }
    }
    public string TextoDoConvite => Enviando ? "Enviando…" : "Enviar o convite";

    public AsyncRelayCommand ConvidarCommand => _cmdConvidar ??= new(async () =>
    {
        // A null field is treated as empty before trimming and validation.
        var email = (EmailDoAmigo ?? "").Trim();
        if (!EmailDaCasa.Validar(email).Valido)
        {
            Resultado = "Confira o e-mail do seu amigo: ele precisa ter a forma nome@provedor.com.";
            return;
        }
        // The first name is required only when the user chose to show it in the invite.
        if (MostrarNome && string.IsNullOrWhiteSpace(PrimeiroNome))
        {
            Resultado = "Escreva o seu primeiro nome, ou desmarque a opção de mostrar o nome no convite.";
            return;
        }
        var jwt = _jwt();
        // The token is read again at click time; without it the licence explanation from the last
        // load is reused.
        if (string.IsNullOrWhiteSpace(jwt))
        {
            Resultado = _semLicenca ?? "Ative a licença paga para indicar.";
            return;
        }

        // Set before the await; the finally restores it even if ConvidarAsync throws, though the
        // exception itself is not caught here.
        Enviando = true;
        try
        {
            // The name is sent trimmed only when MostrarNome is on, otherwise null.
            var (ok, recado) = await _cliente.ConvidarAsync(jwt, email, MostrarNome ? PrimeiroNome.Trim() : null, MostrarNome);
            Resultado = recado;
            // On success the field is cleared and the panel reloaded so the counters and list
            // include the new invite.
            if (ok) { EmailDoAmigo = ""; await CarregarAsync(); }
        }
        finally { Enviando = false; }
    }, () => !Enviando);

    public AsyncRelayCommand<ConvidadoDoIndique> LembrarCommand => _cmdLembrar ??= new(async c =>
    {
        // Null or non-remindable guests are ignored; this command sets no busy flag.
        if (c is null || !c.PodeLembrar) return;
        var jwt = _jwt();
        // Without a token the reminder returns silently, with no message.
        if (string.IsNullOrWhiteSpace(jwt)) return;
        var (ok, recado) = await _cliente.LembrarAsync(jwt, c.Id);
        Resultado = recado;
        if (ok) await CarregarAsync();
    });

    private void Notificar()
    {
        // Covers the panel-derived properties; Resultado and Enviando raise their own changes.
        foreach (var n in new[]
        {
            nameof(Aviso), nameof(TemAviso), nameof(PodeConvidar), nameof(TemPainel),
            nameof(Periodo), nameof(RumoFmt), nameof(RumoDetalhe), nameof(DisponiveisFmt),
            nameof(DisponiveisDetalhe), nameof(NoAnoFmt), nameof(NoAnoDetalhe), nameof(HojeFmt),
            nameof(HojeDetalhe), nameof(SemConvidados), nameof(SemMeses),
        })
            OnPropertyChanged(n);
    }
}
