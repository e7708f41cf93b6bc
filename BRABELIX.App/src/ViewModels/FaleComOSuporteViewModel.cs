using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Fale com o suporte: textos em português da casa, sem jargão; e o assunto é
/// uma escolha, nunca um campo em branco.
/// </summary>
public sealed class FaleComOSuporteViewModel : ViewModelBase
{
    private readonly NuvemConfigService _cfg;
    private readonly IRelatoEnvio _envio;
    private readonly Func<ContextoDoRelato.Pacote>? _diagnostico;

    /// O ViewModel recebe o e-mail «sugerido» e o valida em vez de confiar
    /// nele: o suporte responde por aí.
    public FaleComOSuporteViewModel(
        NuvemConfigService cfg, IRelatoEnvio envio,
        string? emailSugerido = null, Func<ContextoDoRelato.Pacote>? diagnostico = null)
    {
        // A null or invalid suggestion leaves the field empty so the user must type one.
        _cfg = cfg; _envio = envio; _diagnostico = diagnostico;
        // Sugestão SÓ se for um e-mail de verdade. Sem endereço válido, o
        // campo fica vazio e pede.
        _email = EmailDaCasa.Validar(emailSugerido).Valido
            ? emailSugerido!.Trim() : "";
    }

    /// Os assuntos; o último, a suspeita de acesso indevido, vai ao suporte
    /// na categoria de segurança.
    public IReadOnlyList<string> Assuntos { get; } =
    [
        "Dúvida de uso", "Licença ou assinatura",
        "Importação de extratos ou Open Finance", "Outro assunto",
        "Suspeita de acesso indevido aos meus dados",
    ];

    private int _assunto;
    public int AssuntoEscolhido
    {
        get => _assunto;
        // Categoria depends on EhSuspeita too, but only EhSuspeita is notified here.
        set { if (SetProperty(ref _assunto, value)) OnPropertyChanged(nameof(EhSuspeita)); }
    }

    /// <summary>
    /// Must match the position of the last entry in Assuntos.
    /// </summary>
    public const int IndiceDaSuspeita = 4; // "Suspeita de acesso indevido aos meus dados"
    public bool EhSuspeita => _assunto == IndiceDaSuspeita;

    private string _mensagem = "";
    public string Mensagem { get => _mensagem; set => SetProperty(ref _mensagem, value); }

    private string _email = "";
    public string Email { get => _email; set => SetProperty(ref _email, value); }

    private bool _diag;
    public bool EnviarDiagnostico { get => _diag; set => SetProperty(ref _diag, value); }

    private string _resultado = "";
    public string Resultado { get => _resultado; private set => SetProperty(ref _resultado, value); }

    /// O envio ASSÍNCRONO, exposto para quem precisa ESPERÁ-LO de verdade.
    public Task EnvioEmCurso { get; private set; } = Task.CompletedTask;

    /// Enquanto envia, o botão fica desabilitado e o texto diz "Enviando…",
    /// até o servidor responder ou falhar.
    private bool _enviando;
    public bool Enviando
    {
        get => _enviando;
        private set
        {
            // Raising TextoDoEnviar and CanExecute only on a real change avoids redundant
            // refreshes.
            if (!SetProperty(ref _enviando, value)) return;
            OnPropertyChanged(nameof(TextoDoEnviar));
            _cmdEnviar?.NotifyCanExecuteChanged();
        }
    }
    public string TextoDoEnviar => Enviando ? "Enviando…" : "Enviar ao suporte";

    public string Categoria => EhSuspeita ? "seguranca" : "suporte";

    // Chave de idempotência: a MESMA para clique repetido enquanto o rascunho
    // não muda; nova quando muda a categoria, o e-mail, o texto ou a escolha
    // de enviar o diagnóstico.
    private string? _chave;
    private string? _rascunhoDaChave;
    private string Chave(string rascunho)
    {
        // Any change in category, e-mail, trimmed text or the diagnostics choice yields a new key,
        // so a retry after a failure resends the same draft under the same key and the server can
        // discard duplicates.
        if (_chave is null || _rascunhoDaChave != rascunho)
        {
            _chave = Guid.NewGuid().ToString("N");
            _rascunhoDaChave = rascunho;
        }
        return _chave;
    }

    private RelayCommand? _cmdEnviar;
    public RelayCommand EnviarCommand => _cmdEnviar ??= new RelayCommand(
        () =>
        {
            // Guards a second execution that arrives before CanExecute is re-queried; Enviando is
            // set only after validation, so a quick double click while OQueFalta runs still
            // reaches here.
            if (Enviando) return;
            // Only the task is stored here; the command returns at once, so tests or a closing
            // window await EnvioEmCurso to see Resultado and the protocol record settle.
            EnvioEmCurso = EnviarAsync();
        },
        () => !Enviando);

    /// O que FALTA para poder enviar, em português, ou null se já dá.
    public string? OQueFalta()
    {
        // The length counts after trimming, so "   oi   " fails; exactly 10 characters passes.
        if (string.IsNullOrWhiteSpace(Mensagem) || Mensagem.Trim().Length < 10)
            return "Escreva a sua mensagem (ao menos 10 caracteres).";
        if (!EmailDaCasa.Validar(Email).Valido)
            return "Informe um e-mail válido: é por ele que a resposta chega.";
        return null;
    }

    private async Task EnviarAsync()
    {
        var falta = OQueFalta();
        if (falta is not null) { Resultado = falta; return; }

        // Validated again because Email may have changed since OQueFalta; Canonico is the form
        // sent and shown in the result.
        var email = EmailDaCasa.Validar(Email).Canonico!;
        // Clamping keeps an out-of-range index from a binding from throwing; -1 becomes the first
        // subject, 9 the last.
        var assunto = Assuntos[Math.Clamp(_assunto, 0, Assuntos.Count - 1)];
        var texto = $"Assunto: {assunto}\n\n{Mensagem.Trim()}";

        // Se a coleta do diagnóstico falhar, o relato segue sem ele.
        ContextoDoRelato.Pacote? pacote = null;
        if (EnviarDiagnostico)
        {
            // Any exception while collecting, or a missing collector, leaves pacote null and the
            // report goes without context.
            try { pacote = _diagnostico?.Invoke(); }
            catch { pacote = null; }
        }

        string cat = Categoria;
        var pedido = new RelatoPedido(
            _cfg.Atual.InstallId, cat,
            texto,
            null, email,
            pacote?.Contexto,
            pacote?.Versao, pacote?.Tela,
            Chave(cat + "\n" + email + "\n" + texto + "\n" + EnviarDiagnostico.ToString()));

        Enviando = true;
        Resultado = "Enviando ao suporte… pode levar alguns segundos.";
        string? id;
        try
        {
            // Enviar is synchronous, so Task.Run keeps the UI thread free; the await resumes on
            // the captured context before Resultado changes.
            id = await Task.Run(() => _envio.Enviar(pedido));
            if (string.IsNullOrWhiteSpace(id))
                // Um protocolo vazio NÃO é sucesso.
                throw new InvalidOperationException("o servidor respondeu sem protocolo");
        }
        catch (Exception ex)
        {
            // Every failure path leaves Mensagem untouched, which each FraseDaFalha text promises
            // the user.
            RegistroDeFalhas.Gravar(ex, "suporte");
            Resultado = FraseDaFalha(ex);
            Enviando = false;
            return;
        }

        // Only reached with a non-blank protocol; the local record uses the same category the
        // server received.
        _cfg.RegistrarRelato(new RelatoLocal(id, null, cat, 0));
        // Clearing after success means an identical message typed again counts as a new report,
        // not a repeat of the one just recorded.
        _chave = null; _rascunhoDaChave = null; // próximo envio, próxima chave
        Enviando = false;
        // The message is cleared only after success; with an empty message the next click stops at
        // OQueFalta.
        Mensagem = "";
        Resultado = cat == "seguranca"
            ? $"Recebido: protocolo {id}. A suspeita de acesso indevido é tratada com prioridade, e a resposta chega em {email}. " +
              "Acompanhe em Ajuda › Reportar problema, na lista «Meus relatos»."
            : $"Enviado: protocolo {id}. A resposta chega em {email}, em até 10 dias úteis " +
              "(Termo, cláusula 7.4), e cada mudança de situação também é avisada por e-mail. " +
              "Acompanhe em Ajuda › Reportar problema, na lista «Meus relatos».";
    }

    /// Mensagem, em português da casa, do que REALMENTE aconteceu com o
    /// envio: o que a pessoa faz (tente de novo), o que vale conferir (o
    /// e-mail), e o que é do servidor.
    public static string FraseDaFalha(Exception ex) => ex switch
    {
        // Tempo esgotado ou envio cancelado.
        TaskCanceledException or TimeoutException or OperationCanceledException =>
            "O servidor não respondeu a tempo. A sua mensagem ficou aqui no campo: tente de novo daqui a pouco.",

        HttpRequestException { StatusCode: System.Net.HttpStatusCode.TooManyRequests } =>
            "Muitas mensagens em pouco tempo. A sua mensagem ficou aqui no campo: aguarde um minuto e tente de novo.",

        // 400: o servidor recusou o e-mail informado.
        HttpRequestException { StatusCode: System.Net.HttpStatusCode.BadRequest } =>
            "O servidor recusou o e-mail informado. Confira o endereço e tente de novo: a sua mensagem ficou aqui no campo.",

        // Outro status de resposta.
        HttpRequestException { StatusCode: not null } =>
            "O servidor recusou o envio agora. A sua mensagem ficou aqui no campo: tente de novo daqui a pouco.",

        // Sem resposta do servidor (sem rede agora).
        HttpRequestException =>
            "Não consegui falar com o servidor (sem conexão agora?). A sua mensagem ficou aqui no campo: tente de novo, ou escreva para contato@suporte-financas.example.",

        _ => "Não consegui enviar agora. A sua mensagem ficou aqui no campo: tente de novo, ou escreva para contato@suporte-financas.example.",
    };
}
