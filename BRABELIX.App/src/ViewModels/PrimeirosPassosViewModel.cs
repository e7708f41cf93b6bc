using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>Um passo do roteiro resumido: o rótulo e o detalhe mostrados pelo assistente de começo.</summary>
public sealed record PassoDoGuia(string Rotulo, string Detalhe);

/// <summary>O roteiro de primeiros passos. É UM SÓ VIEWMODEL para os dois jeitos de o ver.</summary>
public sealed class PrimeirosPassosViewModel : ViewModelBase
{
    private readonly PreferenciasService _prefs;
    private readonly Navegador _nav;
    private readonly SessaoBanco _sessao;
    private readonly CanalAvisos _avisos;
    private bool _aberto;

    public ObservableCollection<PassoVM> Passos { get; } = new();

    /// <summary>
    /// O roteiro resumido para o assistente de começo mostrar um passo de cada vez; os opcionais
    /// ganham a marca "(pode pular)".
    /// </summary>
    public IReadOnlyList<PassoDoGuia> Guia { get; } = AssistenteDeComeco.Etapas
        .Select(e => new PassoDoGuia(e.Rotulo, e.Titulo + (e.Opcional ? " (pode pular)" : "")))
        .ToList();

    /// <param name="perguntas">As perguntas de antes do roteiro; pode faltar.</param>
    public PrimeirosPassosViewModel(PreferenciasService prefs, Navegador nav, SessaoBanco sessao,
        CanalAvisos avisos,
        PerguntasDaPrimeiraAberturaViewModel? perguntas = null)
    {
        Perguntas = perguntas;
        _prefs = prefs; _nav = nav; _sessao = sessao; _avisos = avisos;

        // Numbers are 1-based in roadmap order. Reavaliar relies on number 1 for the step that
        // stays visible without a database.
        int n = 0;
        foreach (var p in PrimeirosPassos.Roteiro)
            Passos.Add(new PassoVM(p, ++n, Avaliar, Caminho));

        AbrirPassoCommand = new RelayCommand<PassoVM>(p => AbrirPasso(p, alternativa: false));
        AbrirAlternativaCommand = new RelayCommand<PassoVM>(p => AbrirPasso(p, alternativa: true));
        AlternarDetalheCommand = new RelayCommand<PassoVM>(p => { if (p is not null) p.Expandido = !p.Expandido; });
        DispensarCommand = new RelayCommand(() => Aberto = false);
        NaoMostrarCommand = new RelayCommand(() =>
        {
            bool gravou = _prefs.Silenciar("primeiros-passos.nao-mostrar");
            if (!gravou)
                _avisos.Atencao("Não consegui GRAVAR a sua escolha (o disco recusou): ela não ficou registrada. Você pode tentar de novo em Preferências.");
            // Closes even when the write failed; the warning tells the user the choice was not
            // kept.
            Aberto = false;
        });

        // Starts open unless the key was silenced. Dispensar only closes it for the current run
        // and writes nothing.
        var silenciado = _prefs.AvisoSilenciado("primeiros-passos.nao-mostrar");
        _aberto = !silenciado;

        _sessao.Mudou += Reavaliar;
        // Reopens when preferences change and the key is no longer silenced (it was, and now is
        // not). Any other preference change leaves a «Agora não» of this run closed.
        _prefs.Mudou += () =>
        {
            var agora = _prefs.AvisoSilenciado("primeiros-passos.nao-mostrar");
            if (silenciado && !agora && !Aberto) Aberto = true;
            silenciado = agora;
        };
        // Ir a uma tela É a sugestão respondida: assim o contador mostra os passos cumpridos, sem novo
        // armazenamento.
        _nav.TelaMudou += QuandoATelaMudar;

        // The first evaluation runs after all subscriptions, so every flag and property starts
        // consistent with the current session and screen.
        Reavaliar();
    }

    /// <summary>
    /// Marca como visitados os passos cuja rota (principal ou alternativa) é a tela que acabou de abrir,
    /// ou cuja tela é do mesmo tipo, e depois reavalia o roteiro.
    /// </summary>
    private void QuandoATelaMudar()
    {
        var tela = _nav.TelaAtiva;
        var rota = _nav.RotaAtiva;
        // With no active screen or route there is nothing to mark, but session or selection state
        // may have changed, so the guide is still re-evaluated.
        if (tela is null || rota is null)
        {
            Reavaliar();
            return;
        }

        foreach (var passo in Passos)
        {
            // A visited step is never unmarked here, so progress only grows while this view model
            // lives.
            if (passo.Visitado) continue;

            bool mesma = passo.Rota == rota || passo.P.RotaAlternativa == rota;
            // Two different routes count as the same screen when the registry maps both to one
            // screen type. Both lookups must succeed; a route with no type matches only by
            // equality.
            bool do_mesmo_tipo = RegistroTelas.TipoDaTela(rota) is { } a
                              && RegistroTelas.TipoDaTela(passo.Rota) is { } b && a == b;
            if (mesma || do_mesmo_tipo)
                passo.Visitado = true;
        }

        OnPropertyChanged(nameof(Progresso));
        Reavaliar();
    }

    /// <summary>
    /// Diz se o passo pode ser aberto agora, pelo destino registrado para a sua rota.
    /// </summary>
    /// <remarks>
    /// Um passo cujo destino recusa por falta de seleção, mas que o navegador sabe abrir pedindo a conta,
    /// fica disponível.
    /// </remarks>
    private Disponibilidade Avaliar(PassoInicial p)
    {
        var dest = RegistroTelas.Achar(p.Rota);
        if (dest is null)
            return Disponibilidade.Nao($"O destino «{p.Rota}» não existe mais no registro de telas.");

        var d = dest.Avaliar(_sessao, _nav.SelecaoCorrente);

        // Opening is still allowed when the destination refuses only because the navigator can ask
        // for the account first. Without this the step would read as blocked although the click
        // can reach it.
        if (!d.Pode && _nav.AbreEscolhendoAConta(p.Rota))
            return Disponibilidade.Ok;

        return d;
    }

    /// <summary>
    /// O ofertante da seleção que o passo pede, quando a base está aberta e a seleção corrente não é do
    /// tipo pedido; senão nada.
    /// </summary>
    private Destino? Caminho(PassoInicial p)
    {
        var dest = RegistroTelas.Achar(p.Rota);
        string? tipo = dest?.PrecisaSelecao;
        // Returns nothing without an open database, when the destination needs no selection, or
        // when the current selection already has the requested type. A pending step then falls
        // through to opening its own route.
        return tipo is null || !_sessao.Aberto || _nav.SelecaoCorrente?.Tipo == tipo
            ? null
            : OfertanteReal(tipo);
    }

    /// <summary>
    /// O ofertante REAL de uma seleção, com tela: o primeiro destino que oferece o tipo, tem fábrica e
    /// cuja tela oferece seleção.
    /// </summary>
    public Destino? OfertanteReal(string tipo) => RegistroTelas.Destinos
        .FirstOrDefault(x => x.Oferece == tipo && x.Fabrica is not null && x.Tela is { } t
                              && typeof(IOfereceSelecao).IsAssignableFrom(t));

    public PerguntasDaPrimeiraAberturaViewModel? Perguntas { get; }

    /// <summary>Abre o passo no destino principal ou, se o passo pede, no alternativo.</summary>
    public RelayCommand<PassoVM> AbrirPassoCommand { get; }

    /// <summary>Abre o destino alternativo (o que já existe no lugar do passo).</summary>
    public RelayCommand<PassoVM> AbrirAlternativaCommand { get; }

    /// <summary>Mostra ou esconde os detalhes de um passo.</summary>
    public RelayCommand<PassoVM> AlternarDetalheCommand { get; }

    /// <summary>A explicação do topo acompanha o estado: com base, ela descreve o próximo passo.</summary>
    public string Explicacao => NaBoasVindas switch
    {
        false when _sessao.Aberto => "Um passo de cada vez: o próximo vem aberto e os outros mostram os detalhes quando você pedir. Pode pular qualquer um e voltar pelo menu Ajuda › Primeiros passos, que abre o assistente de começo.",
        false => "Comece pela base de dados: todos os outros passos esperam por ela.",
        // com base
        true when _sessao.Aberto => "O assistente de começo leva você por estes passos, um de cada vez. Os opcionais podem ser pulados, e você pode sair e continuar depois.",
        true => "Depois de criar ou abrir a base, o assistente de começo leva você por estes passos, um de cada vez.",
    };

    public RelayCommand DispensarCommand { get; }
    public RelayCommand NaoMostrarCommand { get; }

    /// <summary>Ligado enquanto a janela estiver aberta; o botão da tela abre de novo.</summary>
    public bool Aberto { get => _aberto; set => SetProperty(ref _aberto, value); }

    /// <summary>Quantos passos já foram abertos, do total do roteiro.</summary>
    public string Progresso => $"{Passos.Count(p => p.Visitado)} de {Passos.Count} passos abertos";

    /// <summary>Verdadeiro quando a tela ativa não é este roteiro.</summary>
    public bool NaBoasVindas => !ReferenceEquals(_nav.TelaAtiva, this);

    /// <summary>O roteiro é a tela ativa.</summary>
    public bool NaRota => !NaBoasVindas;

    /// <summary>Com a base aberta, mas fora da página do roteiro.</summary>
    public bool ComBaseNaBoasVindas => _sessao.Aberto && NaBoasVindas;

    /// <summary>
    /// O contador da barra: fora da página do roteiro, só o tamanho do roteiro; nela, o
    /// <see cref="Progresso"/>.
    /// </summary>
    public string ProgressoNaTela => NaBoasVindas
        ? "9 passos, um de cada vez"
        : Progresso;

    /// <summary>A entrada do menu Ajuda para quem saiu e quer voltar ao assistente de começo.</summary>
    public RelayCommand ContinuarNoAssistenteCommand => _cmdContinuarNoAssistente ??= new RelayCommand(
        () => _nav.Abrir("tela.assistente"));
    private RelayCommand? _cmdContinuarNoAssistente;

    private void Reavaliar()
    {
        bool comBase = _sessao.Aberto;
        bool naApp = ReferenceEquals(_nav.TelaAtiva, this);
        // Com base, o próximo é o primeiro passo ainda não visitado que pode agir; sem base, na página do
        // roteiro, é o primeiro.
        PassoVM? proximo = comBase
            ? Passos.FirstOrDefault(p => !p.Visitado && p.PodeAgir)
            : naApp ? Passos.FirstOrDefault() : null;
        foreach (var passo in Passos)
        {
            passo.ComBase = comBase;
            // Without a database and off the guide page, only step 1 stays in the list.
            passo.NaLista = comBase || naApp || passo.Numero == 1;
            passo.EhOProximo = ReferenceEquals(passo, proximo);
            passo.Reavaliar();
        }
        OnPropertyChanged(nameof(Progresso));
        OnPropertyChanged(nameof(Explicacao));
        foreach (var c in new[] { nameof(NaBoasVindas), nameof(NaRota), nameof(ComBaseNaBoasVindas), nameof(ProgressoNaTela) })
            OnPropertyChanged(c);
        NotificarCategorias();
    }

    // ----- DECISÃO POR CATEGORIA -----

    public bool MostrarCategorias => _sessao.Aberto && NaRota;

    private SituacaoDasCategorias? SituacaoDasCategorias
    {
        get
        {
            // Each read opens a new ListaCurtaDeCategorias query. CategoriasTxt, EmListaCurta and
            // EmListaCompleta each hit the database separately. A SQLite error yields null, and
            // the text then becomes empty with both flags false.
            if (_sessao.Conexao is not { } cx) return null;
            try
            {
                return new ListaCurtaDeCategorias(cx).Situacao();
            }
            catch (SqliteException)
            {
                return null;
            }
        }
    }

    public string CategoriasTxt => SituacaoDasCategorias is { } s
        ? (s.ListaCurta
            ? $"Hoje: a lista curta, com {s.AVista} categorias à vista; {Plural.De(s.Escondidas, "escondida", "escondidas")}, nenhuma apagada."
            : $"Hoje: a lista completa, com {s.AVista} categorias à vista.")
        : "";

    public bool EmListaCurta => SituacaoDasCategorias is { } s && s.ListaCurta;
    public bool EmListaCompleta => SituacaoDasCategorias is { } s && !s.ListaCurta;

    private string _resultadoCategorias = "";
    public string ResultadoCategorias
    {
        get => _resultadoCategorias;
        private set
        {
            // TemResultadoCategorias is only notified when the text actually changes.
            if (SetProperty(ref _resultadoCategorias, value))
                OnPropertyChanged(nameof(TemResultadoCategorias));
        }
    }

    /// <summary>Há uma mensagem do último pedido de mudança da lista.</summary>
    public bool TemResultadoCategorias => ResultadoCategorias.Length > 0;

    public RelayCommand ListaCurtaCommand => _cmdListaCurta ??= new RelayCommand(() => MudarLista(true));
    public RelayCommand ListaCompletaCommand => _cmdListaCompleta ??= new RelayCommand(() => MudarLista(false));
    private RelayCommand? _cmdListaCurta, _cmdListaCompleta;

    private void MudarLista(bool curta)
    {
        if (_sessao.Conexao is not { } cx) return;
        try
        {
            // Runs before any change; a blocked write lands in the first catch, and its message is
            // shown as is.
            ExigirEscrita();
            var dec = new ListaCurtaDeCategorias(cx);
            // n is the number of categories whose visibility changed. Zero means the list already
            // had the requested form, and gets its own message.
            int n = curta ? dec.Ligar() : dec.Desligar();
            ResultadoCategorias = curta
                ? (n == 0 ? "A lista curta já estava assim: nada mudou."
                          : $"Pronto: {Plural.De(n, "categoria ficou escondida", "categorias ficaram escondidas")}. Nada foi apagado; a lista completa as traz de volta.")
                : (n == 0 ? "A lista completa já estava à vista."
                          : $"Pronto: {Plural.De(n, "categoria voltou", "categorias voltaram")} à lista.");
        }
        catch (EscritaBloqueadaException e) { ResultadoCategorias = e.Message; }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ResultadoCategorias = "Não deu para mudar a lista: " + MensagemDeErroDaBase.Para(ex, "gravação");
        }
        // Runs after success and after failure, so the bound text reflects the database either
        // way.
        NotificarCategorias();
    }

    private void NotificarCategorias()
    {
        foreach (var c in new[] { nameof(MostrarCategorias), nameof(CategoriasTxt), nameof(EmListaCurta), nameof(EmListaCompleta) })
            OnPropertyChanged(c);
    }

    private void AbrirPasso(PassoVM? passo, bool alternativa)
    {
        if (passo is null) return;
        var rota = alternativa ? passo.P.RotaAlternativa : passo.Rota;
        // Stops here when the alternate route is requested but the step has none, or the step has
        // no main route; nothing opens and the guide is not re-evaluated.
        if (rota is null) return;

        // Passo principal pendente por falta de seleção: o clique leva ao ofertante da seleção.
        if (!alternativa && !passo.Disponivel && passo.CaminhoDaSelecao is { } carrega)
        {
            _nav.Abrir(carrega.Rota);
            return;
        }

        _nav.Abrir(rota);
        Reavaliar();
    }
}

/// <summary>
/// Uma linha do resultado da projeção: um ano na moeda do ano e o mesmo poder de compra de hoje.
/// </summary>
public sealed record LinhaDaProjecao(AnoProjetado Ano, decimal NumeroFire, int AnoDoMarco)
{
    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");

    /// <summary>
    /// Year 0 is the starting point and is shown as "hoje".
    /// </summary>
    public string AnoFmt => Ano.Ano == 0 ? "hoje" : $"ano {Ano.Ano}";
    public string NominalFmt => Ano.Nominal.ToString("C2", Br);
    public string RealFmt => Ano.Real.ToString("C2", Br);
    /// <summary>
    /// A zero contribution is shown as a dash instead of R$ 0,00.
    /// </summary>
    public string AporteFmt => Ano.AporteDoAno == 0 ? "—" : Ano.AporteDoAno.ToString("C2", Br);

    /// <summary>
    /// A negative AnoDoMarco means the milestone is never reached, so no row is marked.
    /// </summary>
    public bool EhOMarco => AnoDoMarco >= 0 && Ano.Ano == AnoDoMarco;

    /// <summary>Quanto do NUMERO FIRE este ano já cobre, para a barra 0–1.</summary>
    public double FracaoReal => NumeroFire > 0
        ? (double)Math.Clamp(Ano.Real / NumeroFire, 0m, 1m)
        : 0;
}
