using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// «Licença» (tela.licenca and its sections: Estado, Assinar, Cancelar, Devolução, Indicação): what
/// the licence of this device is and until when; the key pasted by hand; subscribing (the payment
/// link) and fetching the licence of a purchase made on the site; cancelling the charge; asking for
/// the refund; and the person's referral code. Everything that talks to the server goes through
/// <see cref="Assinatura"/>; the licence itself is kept by the policy (<see cref="PoliticaLicenca"/>).
/// </summary>
public sealed class LicencaViewModel : ViewModelBase
{
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    private readonly LicencaAppService _validador;
    private readonly NuvemConfigService _nuvem;
    private readonly PoliticaLicenca? _politica;
    private readonly IClockApp? _relogio;
    private SecaoDaLicenca _secao = SecaoDaLicenca.Estado;
    private bool _ocupado;
    private string _chaveColada = "";
    private string _email = "";
    private string? _resultado;
    private string? _linkDePagamento;
    private string _precoFmt = "";
    private string _codigoDeIndicacao = "";
    private string _codigoDoAmigo = "";
    private string _diagnosticoFmt = "";

    public LicencaViewModel(LicencaAppService validador, NuvemConfigService nuvem, PoliticaLicenca? politica, IClockApp? relogio)
    {
        _validador = validador;
        _nuvem = nuvem;
        _politica = politica;
        _relogio = relogio;
        if (_politica is not null) _politica.Mudou += Notificar;
        _email = Atual.Email ?? "";
    }

    // ---- What the composition hands over -------------------------------------------------------

    public SecaoDaLicenca Secao
    {
        get => _secao;
        set
        {
            if (!SetProperty(ref _secao, value)) return;
            foreach (var n in new[] { nameof(EmEstado), nameof(EmAssinar), nameof(EmCancelar), nameof(EmDevolucao), nameof(EmIndicacao) })
                OnPropertyChanged(n);
            // A section picked on the screen loads what it shows, as its route does.
            if (value == SecaoDaLicenca.Assinar) _ = CarregarPrecoAsync();
            else if (value == SecaoDaLicenca.Indicacao) _ = CarregarIndicacaoAsync();
        }
    }
    public bool EmEstado => _secao == SecaoDaLicenca.Estado;
    public bool EmAssinar => _secao == SecaoDaLicenca.Assinar;
    public bool EmCancelar => _secao == SecaoDaLicenca.Cancelar;
    public bool EmDevolucao => _secao == SecaoDaLicenca.Devolucao;
    public bool EmIndicacao => _secao == SecaoDaLicenca.Indicacao;

    /// <summary>The public key the licence is checked against, and where it came from.</summary>
    public OrigemDaChave? Chave { get; init; }
    public RenovadorDeLicenca? Renovador { get; init; }
    public DiagnosticoDeConexao? Diagnostico { get; init; }
    public IClienteDeAssinatura? Assinatura { get; init; }
    public IEnderecoPorCep? EnderecoPorCep { get; init; }

    /// <summary>Copies a text to the window's clipboard (the view hands it over).</summary>
    public Func<string, Task>? Clipboard { get; set; }

    /// <summary>Opens an address in the browser (the view hands it over; the tests hand a fake).</summary>
    public Action<string>? AbrirNavegador { get; set; }

    // ---- Estado ---------------------------------------------------------------------------------

    private DateTimeOffset Agora => _relogio?.Agora ?? DateTimeOffset.Now;

    /// <summary>The licence as it stands now (the policy's reading, or the key kept on this device).</summary>
    public ResultadoLicenca Atual => _politica?.Estado() ?? _validador.Validar(_nuvem.Atual.LicencaJwt, Agora);

    public string SituacaoFmt => _politica?.Rotulo ?? Atual.Estado switch
    {
        EstadoLicenca.Ativa => "Licença ativa",
        EstadoLicenca.Expirada => "Licença vencida",
        EstadoLicenca.Invalida => "Licença inválida",
        _ => "Sem licença",
    };

    public string EmailDaLicenca => Atual.Email ?? "";
    public string ValidadeFmt => Atual.ValidadeIso is { } v && DateTimeOffset.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
        ? "válida até " + d.ToLocalTime().ToString("dd/MM/yyyy", Br) : "";
    public string? AvisoDoFimDoPrazo => _politica?.AvisoDoFimDoPrazo();
    public string DiasDeTesteFmt => _politica?.DiasDeTrialRestantes() is int n ? Plural.De(n, "dia de teste", "dias de teste") + " restando" : "";
    public bool Ocupado { get => _ocupado; private set { if (SetProperty(ref _ocupado, value)) OnPropertyChanged(nameof(Livre)); } }
    public bool Livre => !_ocupado;

    public string? Resultado
    {
        get => _resultado;
        private set { if (SetProperty(ref _resultado, value)) OnPropertyChanged(nameof(TemResultado)); }
    }
    public bool TemResultado => !string.IsNullOrEmpty(_resultado);

    /// <summary>A licence key pasted by hand (the e-mail the site sent).</summary>
    public string ChaveColada { get => _chaveColada; set => SetProperty(ref _chaveColada, value ?? ""); }

    public RelayCommand ColarChaveCommand => _cmdColar ??= new RelayCommand(() =>
    {
        var jwt = LicencaAppService.LimparChaveColada(ChaveColada);
        if (jwt.Length == 0) { Resultado = "Cole a chave da licença que chegou por e-mail."; return; }
        var r = _politica?.RegistrarLicencaColada(jwt) ?? _validador.Validar(jwt, Agora);
        if (_politica is null && r.Estado is EstadoLicenca.Ativa or EstadoLicenca.Expirada) _nuvem.SalvarLicenca(jwt);
        Resultado = r.Estado switch
        {
            EstadoLicenca.Ativa => "Licença registrada neste equipamento" + (r.Email is { } e ? $" ({e})" : "") + ".",
            EstadoLicenca.Expirada => "Esta chave já venceu: ela fica guardada, mas não libera a gravação. Renove a assinatura.",
            _ => "Esta chave não confere (incompleta ou de outro produto). Cole a chave inteira, do jeito que chegou.",
        };
        if (r.Estado == EstadoLicenca.Ativa) ChaveColada = "";
        Notificar();
    });
    private RelayCommand? _cmdColar;

    /// <summary>Copies this installation's proof (what the support asks to find the device).</summary>
    public AsyncRelayCommand CopiarProvaCommand => _cmdCopiar ??= new AsyncRelayCommand(async () =>
    {
        if (Clipboard is null) { Resultado = "A área de transferência não está disponível nesta janela."; return; }
        try { await Clipboard(_nuvem.ProvaDaInstalacao()); Resultado = "Copiado: cole na mensagem para o suporte."; }
        catch (InvalidOperationException ex) { Resultado = ex.Message; }
    });
    private AsyncRelayCommand? _cmdCopiar;

    public string DiagnosticoFmt { get => _diagnosticoFmt; private set => SetProperty(ref _diagnosticoFmt, value); }

    /// <summary>Measures the connection to the licence server (name, port, answer) and says what blocks it.</summary>
    public AsyncRelayCommand DiagnosticarCommand => _cmdDiagnosticar ??= new AsyncRelayCommand(async () =>
    {
        if (Diagnostico is null) { DiagnosticoFmt = "O diagnóstico não está disponível nesta instalação."; return; }
        var d = await Diagnostico.MedirAsync();
        DiagnosticoFmt = DiagnosticoDeConexao.Mensagem(d.Veredito) + (string.IsNullOrWhiteSpace(d.Detalhe) ? "" : " (" + d.Detalhe + ")");
    });
    private AsyncRelayCommand? _cmdDiagnosticar;

    // ---- Assinar --------------------------------------------------------------------------------

    public string Email { get => _email; set => SetProperty(ref _email, value ?? ""); }

    /// <summary>The referral code of the friend who invited the person (optional).</summary>
    public string CodigoDoAmigo { get => _codigoDoAmigo; set => SetProperty(ref _codigoDoAmigo, value ?? ""); }
    public string PrecoFmt { get => _precoFmt; private set => SetProperty(ref _precoFmt, value); }
    public string? LinkDePagamento { get => _linkDePagamento; private set { if (SetProperty(ref _linkDePagamento, value)) OnPropertyChanged(nameof(TemLinkDePagamento)); } }
    public bool TemLinkDePagamento => !string.IsNullOrEmpty(_linkDePagamento);

    /// <summary>Loads the price shown in «Assinar» (without the server, the section opens without it).</summary>
    public LicencaViewModel ComPrecoCarregado()
    {
        _ = CarregarPrecoAsync();
        return this;
    }

    private async Task CarregarPrecoAsync()
    {
        if (Assinatura is null) return;
        try
        {
            var (preco, setup, moeda) = await Assinatura.PrecoAsync();
            PrecoFmt = preco is decimal p
                ? $"{moeda} {p.ToString("N2", Br)} por mês" + (setup is decimal s && s > 0 ? $" + {moeda} {s.ToString("N2", Br)} de adesão" : "")
                : "";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { PrecoFmt = ""; }
    }

    private bool EmailValido(out string email)
    {
        email = Email.Trim();
        if (email.Length > 3 && email.Contains('@') && email.IndexOf('.', email.IndexOf('@')) > 0) return true;
        Resultado = "Digite o e-mail da assinatura (ele recebe a chave da licença).";
        return false;
    }

    /// <summary>Asks the server for the payment link of the subscription and opens it in the browser.</summary>
    public AsyncRelayCommand AssinarCommand => _cmdAssinar ??= new AsyncRelayCommand(async () =>
    {
        if (Assinatura is null) { Resultado = "A assinatura não está disponível nesta instalação."; return; }
        if (!EmailValido(out var email)) return;
        Ocupado = true;
        try
        {
            // A referral code is checked with the server first: one it does not know holds the
            // subscription back, and the person corrects or clears it.
            var codigo = CodigoDoAmigo.Trim();
            if (codigo.Length > 0)
            {
                var (valido, razao) = await Assinatura.ValidarCodigoDeIndicacaoAsync(codigo);
                if (!valido)
                {
                    Resultado = razao == "servidor-mudo"
                        ? "Sem conexão com o servidor de licenças: o código de indicação não pôde ser conferido. Tente de novo daqui a pouco."
                        : $"O código de indicação {codigo.ToUpperInvariant()} não vale ({razao}). Confira com quem indicou, ou apague o código para assinar sem ele.";
                    return;
                }
            }
            var r = codigo.Length > 0
                ? await Assinatura.PedirLinkAsync(email, 0, null!, null!, null!, codigo, _nuvem.Atual.InstallId)
                : await Assinatura.PedirLinkAsync(email);
            if (!r.Ok || string.IsNullOrWhiteSpace(r.InitPoint)) { Resultado = r.Mensagem; return; }
            LinkDePagamento = r.InitPoint;
            var falha = LinkExterno.Visitar(r.InitPoint, AbrirNavegador);
            Resultado = falha.Length == 0
                ? "O pagamento abriu no navegador. Pago, volte aqui e use «Já paguei: buscar a licença»."
                : falha + " Abra o endereço do pagamento: " + r.InitPoint;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { Resultado = "Sem conexão com o servidor de licenças: " + ex.Message; }
        finally { Ocupado = false; }
    });
    private AsyncRelayCommand? _cmdAssinar;

    /// <summary>Fetches the licence of a purchase made with the e-mail and registers it on this device.</summary>
    public AsyncRelayCommand VerificarCompraCommand => _cmdVerificar ??= new AsyncRelayCommand(async () =>
    {
        if (Assinatura is null) { Resultado = "A assinatura não está disponível nesta instalação."; return; }
        if (!EmailValido(out var email)) return;
        Ocupado = true;
        try
        {
            // The client's first value is whether the sale knows of a purchase (its "tem"); the
            // third is the server's message, or what failed when it did not answer.
            var (temCompra, jwt, mensagem) = await Assinatura.VerificarCompraAsync(email);
            if (!temCompra || string.IsNullOrWhiteSpace(jwt))
            {
                Resultado = string.IsNullOrWhiteSpace(mensagem)
                    ? "Ainda não há compra aprovada para " + email + ". Se acabou de pagar, espere um minuto e tente de novo."
                    : mensagem;
                return;
            }
            var r = _politica?.RegistrarLicencaDoServidor(jwt) ?? _validador.Validar(jwt, Agora);
            if (_politica is null && r.Estado == EstadoLicenca.Ativa) _nuvem.SalvarLicenca(jwt);
            Resultado = r.Estado == EstadoLicenca.Ativa ? "Licença registrada neste equipamento. Obrigado!" : "A licença que chegou não confere: fale com o suporte.";
            Notificar();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { Resultado = "Sem conexão com o servidor de licenças: " + ex.Message; }
        finally { Ocupado = false; }
    });
    private AsyncRelayCommand? _cmdVerificar;

    // ---- Cancelar, Devolução --------------------------------------------------------------------

    private string? Jwt => _nuvem.Atual.LicencaJwt;

    /// <summary>Cancels the subscription's charge; the licence goes on until the end of what was paid.</summary>
    public AsyncRelayCommand CancelarCobrancaCommand => _cmdCancelar ??= new AsyncRelayCommand(async () =>
    {
        if (Assinatura is null || Jwt is not { } jwt) { Resultado = "Não há assinatura neste equipamento para cancelar."; return; }
        Ocupado = true;
        try
        {
            var (funcionou, mensagem) = await Assinatura.CancelarCobrancaAsync(jwt);
            if (funcionou) _politica?.CancelarRecorrencia();
            // The client brings no message when the server said nothing (or did not answer).
            Resultado = !string.IsNullOrWhiteSpace(mensagem) ? mensagem
                : funcionou ? "Cobrança cancelada: a licença vale até o fim do período já pago."
                : "A cobrança não foi cancelada: o servidor de licenças não respondeu. Tente de novo daqui a pouco.";
            Notificar();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { Resultado = "Sem conexão com o servidor de licenças: " + ex.Message; }
        finally { Ocupado = false; }
    });
    private AsyncRelayCommand? _cmdCancelar;

    /// <summary>Asks for the refund of the last charge (within the legal period).</summary>
    public AsyncRelayCommand PedirDevolucaoCommand => _cmdDevolucao ??= new AsyncRelayCommand(async () =>
    {
        if (Assinatura is null || Jwt is not { } jwt) { Resultado = "Não há assinatura neste equipamento."; return; }
        Ocupado = true;
        try
        {
            var (funcionou, mensagem) = await Assinatura.PedirDevolucaoAsync(jwt);
            Resultado = !string.IsNullOrWhiteSpace(mensagem) ? mensagem
                : funcionou ? "Pedido de devolução registrado."
                : "O pedido de devolução não foi feito: o servidor de licenças não respondeu. Tente de novo daqui a pouco.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { Resultado = "Sem conexão com o servidor de licenças: " + ex.Message; }
        finally { Ocupado = false; }
    });
    private AsyncRelayCommand? _cmdDevolucao;

    // ---- Indicação ------------------------------------------------------------------------------

    public string CodigoDeIndicacao { get => _codigoDeIndicacao; private set { if (SetProperty(ref _codigoDeIndicacao, value)) OnPropertyChanged(nameof(TemCodigoDeIndicacao)); } }
    public bool TemCodigoDeIndicacao => _codigoDeIndicacao.Length > 0;

    /// <summary>Loads the person's referral code (it needs an active subscription).</summary>
    public LicencaViewModel ComIndicacaoCarregada()
    {
        _ = CarregarIndicacaoAsync();
        return this;
    }

    private async Task CarregarIndicacaoAsync()
    {
        if (Assinatura is null) return;
        if (Jwt is not { } jwt)
        {
            Resultado = "O código de indicação é de quem tem a licença paga ativa: não há licença neste equipamento.";
            return;
        }
        try
        {
            var (ok, codigo, razao) = await Assinatura.MeuCodigoDeIndicacaoAsync(jwt);
            CodigoDeIndicacao = ok ? codigo ?? "" : "";
            if (!ok && razao is not "porta-desconhecida") Resultado = "O código de indicação não veio agora (" + razao + ").";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { CodigoDeIndicacao = ""; }
    }

    public AsyncRelayCommand CopiarCodigoCommand => _cmdCopiarCodigo ??= new AsyncRelayCommand(async () =>
    {
        if (!TemCodigoDeIndicacao || Clipboard is null) return;
        await Clipboard(CodigoDeIndicacao);
        Resultado = "Código copiado.";
    });
    private AsyncRelayCommand? _cmdCopiarCodigo;

    private void Notificar()
    {
        foreach (var n in new[] { nameof(Atual), nameof(SituacaoFmt), nameof(EmailDaLicenca), nameof(ValidadeFmt),
                     nameof(AvisoDoFimDoPrazo), nameof(DiasDeTesteFmt) })
            OnPropertyChanged(n);
    }
}
