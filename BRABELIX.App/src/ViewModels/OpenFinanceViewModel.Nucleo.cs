using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Data.Repositories;
using BRABELIX.Import.Ofx;
using BRABELIX.Motores.Monitoramento;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// O núcleo da tela do Open Finance: a base, o cliente do servidor, o dia, o estado da tela e as
/// peças que as outras partes desta classe chamam — o painel de cada conexão, o documento de uma
/// conta montado a partir das transações da instituição, a fila de pedidos e a ligação das contas.
/// </summary>
public sealed partial class OpenFinanceViewModel : ViewModelBase
{
    // ───────────────────── o que a tela recebe ─────────────────────

    private readonly SqliteConnection _conn;
    private readonly PoliticaLicenca? _licenca;
    private readonly NuvemConfigService? _cfg;
    private readonly IClienteDeOpenFinance? _cliente;
    private readonly string _hojeIso;

    public OpenFinanceViewModel(SqliteConnection conn, PoliticaLicenca? licenca, NuvemConfigService? cfg,
        IClienteDeOpenFinance? cliente, string hojeIso, PreferenciasService? prefs = null)
    {
        _conn = conn;
        _licenca = licenca;
        _cfg = cfg;
        _cliente = cliente;
        _hojeIso = hojeIso;
        Importacao = new ImportOfxViewModel(conn, prefs);
    }

    /// <summary>A importação que esta tela hospeda: a prévia, a conta escolhida e a gravação.</summary>
    public ImportOfxViewModel Importacao { get; }

    /// <summary>A importação hospedada segue a guarda de escrita desta tela.</summary>
    protected override IEnumerable<ViewModelBase> FilhosDaGuarda => [Importacao];

    public Action? IrParaLicenca { get; set; }

    /// <summary>O andamento da atualização, compartilhado pelas telas da sessão.</summary>
    public AndamentoDaAtualizacao Andamento { get; set; } = new();

    /// <summary>A atualização geral que a abertura da base dispara, quando há uma.</summary>
    public Func<AtualizacaoGeral?>? PassadaGeral { get; set; }

    /// <summary>Abre o endereço da autorização; sem ele, o navegador do sistema.</summary>
    public Action<string>? AbrirNavegador { get; set; }

    /// <summary>Espera entre uma conferência e outra (trocada nos testes).</summary>
    public Func<TimeSpan, CancellationToken, Task> Esperar { get; init; } = Task.Delay;

    public TimeSpan IntervaloDaEspera { get; init; } = TimeSpan.FromSeconds(4);
    public TimeSpan EsperaDepoisDoPedido { get; init; } = TimeSpan.FromMinutes(5);
    public TimeSpan EsperaExtraDepoisDoPedido { get; init; } = TimeSpan.FromMinutes(2);

    private string? _pastaDoInventario;
    /// <summary>Onde o inventário é salvo: a pasta de saída do perfil.</summary>
    public string PastaDoInventario
    {
        get => _pastaDoInventario ??= PerfilDoProcesso.PastaDeSaida();
        init => _pastaDoInventario = value;
    }

    private string Jwt => _cfg?.Atual.LicencaJwt ?? "";
    private string InstallId => _cfg?.Atual.InstallId ?? "";

    // ───────────────────── constantes ─────────────────────

    public const string AcaoLigar = "Ligar a uma conta";
    public const string AcaoImportar = "Importar";
    public const string AcaoVerMovimentos = "Ver as movimentações";
    public const string AcaoAtualizarPosicao = "Atualizar a posição";
    public const string AcaoTrazerAgora = "Trazer os lançamentos agora";
    public const string AcaoVoltarATrazer = "Voltar a trazer";
    public const string AcaoDesfazerRegistro = "Desfazer o registro";
    public const string AcaoRegistrar = "Registrar aplicação";
    public const string AcaoCriarFinanciamento = "Criar financiamento";
    public const string AcaoLigarADeclaracao = "Ligar à aplicação da declaração";
    public const string AcaoAceitarSaldo = "Aceitar o saldo informado";

    /// <summary>Dias de folga para trás na leitura — e o tamanho de uma data aaaa-mm-dd.</summary>
    private const int FolgaDoTrazerTudoDias = 10;
    /// <summary>Meses de histórico que a instituição entrega (e os meses de um ano).</summary>
    private const int MesesDeHistorico = 12;
    /// <summary>Dentro desta janela, o painel lido não é lido de novo ao abrir a tela.</summary>
    private const long JanelaDoPainelMs = 5 * 60 * 1000;
    private const string RotaDaCaixa = "tela.a-revisar";
    private const string PrefixoOculta = "of.oculta.";
    private const string PrefixoLocal = "of.local.";
    private const string ChaveDoInicioPadrao = "of.inicio_padrao";
    private const string OutraInstituicao = "Outra instituição";
    private const string VozSemPessoa =
        "Escolha a pessoa na lateral (ou ligue uma conta desta conexão a uma conta do BRABELIX) e tente de novo: tudo que entra precisa de dono para entrar na declaração certa.";
    private const string VozDaEspera =
        "A página da instituição abriu no navegador: conclua o login e a autorização lá. O BRABELIX confere sozinho quando a conexão chegar.";
    private const string RessalvaDaCarteira =
        "O que a instituição manda é a posição de hoje; o histórico de cada aplicação entra pelas movimentações.";

    /// <summary>O tipo da conta de cartão, como a base grava.</summary>
    private static class TipoConta { public const string Cartao = "cartao"; }

    // ───────────────────── estado ─────────────────────

    public ObservableCollection<ConexaoOfVM> Itens { get; } = new();
    public ObservableCollection<ContaOfVM> Contas { get; } = new();
    public ObservableCollection<string> Faturas { get; } = new();
    public ObservableCollection<InvestimentoOfVM> Investimentos { get; } = new();
    public ObservableCollection<EmprestimoOfVM> Emprestimos { get; } = new();
    public ObservableCollection<MovimentoOfVM> Movimentos { get; } = new();
    public ObservableCollection<CandidataDeLigacaoVM> CandidatasDeLigacao { get; } = new();
    /// <summary>Os últimos 12 meses da conta em detalhe: quantos lançamentos e de onde vieram.</summary>
    public ObservableCollection<MesDoHistorico> HistoricoMesAMes { get; } = new();

    /// <summary>As conexões da última conversa com o servidor, nesta sessão.</summary>
    public static IReadOnlyList<ItemOf>? UltimasConexoes { get; private set; }
    /// <summary>As contas que o cadastro pediu para ligar ao Open Finance.</summary>
    public static List<long> PedidoDeLigacao { get; } = new();

    private ConexaoOfVM? _itemSelecionado;
    private ContaOfVM? _contaSelecionada;
    private string? _ultimoItemId, _ultimaContaId;
    private string? _daUltimaVez;
    private string? _razaoDoServidor;
    private bool _servidorRespondeu;
    private int _contratadas, _emUso, _suspensas, _revogadas;
    private string? _fase, _revogadaEm, _consentimentoVersao;
    private bool _consentimentoRegistrado, _aceitouConsentimento;

    private string _avisoDoFim = "", _resultado = "", _progresso = "", _atencao = "", _lendoAgora = "";
    private string? _avisoDaPluggyAntes = "", _avisoDaCarteira = "", _tituloDosMovimentos = "";
    private string _vozDaNovaConta = "", _novaContaNome = "", _novaContaFechamento = "", _novaContaVencimento = "",
        _novaContaAgencia = "", _novaContaNumero = "", _caixinhaDoRegistro = "", _dataInformada = "";
    private string? _historicoDesde;
    private string _conclusaoDaConexao = "";
    private string _conciliacao = "", _vozDaConciliacao = "", _vozDaLigacao = "";
    private bool _podeAcertarSaldo, _temPagamentosSemPerna;

    private bool _importando, _esperando, _lendoPainel, _lendoCarteira, _desconectando, _ligandoAgora,
        _escolhendoInstituicao, _mostrarCriarConta, _temHistoricoDesde, _mostrandoOutras;
    private string? _instituicaoEmLeitura, _contaEmLeitura;
    private int _contaDaVez, _contasDaVez, _mesDaVez, _mesesDaVez;
    private LinhaDoPainelVM? _linhaEmDetalhe;
    private InvestimentoOfVM? _investimentoSelecionado;
    private string? _instituicaoEmFoco, _instituicaoEscolhida;

    private CancellationTokenSource? _cts;
    private bool _pararPedido, _passadaEmCurso, _soConexoesDestaBase;
    private Dictionary<string, RespostaOf>? _leituraDaPassada;
    private readonly HashSet<string> _puladasNaPassada = new(StringComparer.Ordinal);
    private long _painelLidoEmTicks = long.MinValue / 2;
    private ConexaoOfVM? _soEsta;
    private string? _soContaId;

    private int _novosATratar;
    private ATratarRepository? _aTratar;
    private CarteiraDoOpenFinance? _carteira;
    private long? _origemParaDesfazer;
    private string? _destinoDoDesfazer;

    // What the last account read left behind: its pending purchases, the institution's
    // suggestions per transaction, the scheduled items and the twin pairs.
    private readonly List<(long, string)> _pendentesSumidas = new();
    private readonly HashSet<string> _pendentesDoCartao = new(StringComparer.Ordinal);
    private int _pendentesDeContaDeFora;
    private readonly Dictionary<string, string> _categoriaDaInstituicao = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _documentoDaContraparte = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _cnpjDoEstabelecimento = new(StringComparer.Ordinal);
    private readonly List<AgendadoDaInstituicao> _agendados = new();
    private bool _agendadosLidos;
    private readonly List<(string, string)> _gemeasDaInstituicao = new();
    private readonly HashSet<string> _soDataDoId = new(StringComparer.Ordinal);
    // The preview's key and the months it could not read, named as the confirmation reads them.
    private (string ConectorId, IReadOnlyList<string> CaixinhaIds)? _marcaDaPrevia;
    private (long Id, ContaOfVM Conta)? _conciliacaoDoDetalhe;

    private string? _pedidoAConfirmar;
    private LinhaDoPainelVM? _pedidoDeDesfazer;
    private ConexaoOfVM? _conexaoDoGesto;
    private int _etapaDaConexao, _segundosDaEspera;
    private HashSet<string>? _antesDaConexao;
    private readonly List<PedidoNaFila> _fila = new();

    private long? _contaParaLigar;
    private readonly List<long> _filaDeLigacao = new();
    private int _totalDaFila;
    private CandidataDeLigacaoVM? _proposta;
    private (long Conta, string Chave, string DaConta, long Max)? _ultimaLigacao;
    private int? _inicioEscolhido;

    private RelayCommand? _cmdDesfazerCommand, _cmdDesfazerDaContaCommand, _cmdCriarContaCommand,
        _cmdIrParaContasCommand, _cmdCriarELigarCommand, _cmdVoltarAsContas, _cmdUnirPagamentos, _cmdAcertarSaldo,
        _cmdFecharDetalheCommand, _cmdMesmaPessoa, _cmdCancelarEscolha, _cmdCancelarImportacaoCommand,
        _cmdConfirmarImportacaoCommand, _cmdIrParaLicencaCommand, _cmdImportarMovimentosCommand,
        _cmdExcluirPendentesSumidasCommand, _cmdNaoEEsta, _cmdMostrarTodas, _cmdDesfazerUltima,
        _cmdPularLigacao, _cmdEncerrarLigacao;
    private RelayCommand<object>? _cmdOcultarDaTabela;
    private RelayCommand<ConexaoOfVM>? _cmdMostrarOcultas, _cmdFazerProximoPasso;
    private RelayCommand<LinhaDoPainelVM>? _cmdPararDeTrazer, _cmdIgnorarLinha, _cmdMostrarLinha;
    private RelayCommand<string>? _cmdPedirAgora, _cmdDesconectarCommand;
    private RelayCommand<SecaoDoPainelVM>? _cmdRegistrarTodas, _cmdLigarTodosADeclaracao;
    private RelayCommand<ContaEncontradaVM?>? _cmdCriarEmpresa;
    private RelayCommand<CandidataDeLigacaoVM?>? _cmdComparar;
    private AsyncRelayCommand? _cmdInventario, _cmdAtualizarTudoCommand, _cmdHerdar, _cmdConectarCommand,
        _cmdConferirDeNovo, _cmdOutraPessoa, _cmdOutraInstituicao, _cmdImportarCommand, _cmdAutorizarParaLigar;
    private AsyncRelayCommand<ConexaoOfVM>? _cmdConfirmarEncontradas;
    private AsyncRelayCommand<string>? _cmdReautorizar;
    private AsyncRelayCommand<CandidataDeLigacaoVM?>? _cmdLigarCandidata;
    private AsyncRelayCommand<LinhaDoPainelVM>? _cmdExecutarAcao, _cmdDetalharLinha;

    // ───────────────────── cabeçalho: o plano, o consentimento, a licença ─────────────────────

    public int Contratadas => _contratadas;
    public int EmUso => _emUso;
    public int Suspensas => _suspensas;
    public string? Fase => _fase;

    /// <summary>O plano de conexões em uma linha, ou por que o servidor não o disse.</summary>
    public string Cabecalho
    {
        get
        {
            if (!_servidorRespondeu)
                return (_razaoDoServidor == "servidor-mudo" || _cliente is null
                           ? "Sem conexão com o servidor do Open Finance agora"
                           : "O servidor do Open Finance não respondeu (" + (_razaoDoServidor ?? "sem razão") + ")")
                       + (_daUltimaVez is { } quando ? $" — as conexões mostradas são as de {quando}." : ".");
            return $"{_emUso} de {Plural.De(_contratadas, "conexão contratada", "conexões contratadas")} em uso"
                   + (_suspensas > 0 ? " · " + Plural.De(_suspensas, "suspensa", "suspensas") : "")
                   + (_revogadas > 0 ? " · " + Plural.De(_revogadas, "revogada", "revogadas") + " pela licença"
                                       + (_revogadaEm is { Length: >= 10 } r ? $" em {r[8..10]}/{r[5..7]}/{r[..4]}" : "") : "")
                   + ".";
        }
    }

    /// <summary>O servidor ainda não tem o consentimento desta instalação (ou tem um texto antigo).</summary>
    public bool PrecisaAceitarConsentimento => _servidorRespondeu && (!_consentimentoRegistrado || ConsentimentoDesatualizado);

    public bool ConsentimentoDesatualizado => _consentimentoRegistrado && _consentimentoVersao is { Length: > 0 } v
                                              && v != ConsentimentoOf.Versao;

    public string AvisoDoConsentimento => !PrecisaAceitarConsentimento ? ""
        : (ConsentimentoDesatualizado ? "O texto do consentimento mudou desde a sua última autorização. " : "")
          + ConsentimentoOf.Texto;

    /// <summary>«Li e aceito» o consentimento; o aceite vai ao servidor junto com o pedido de conexão.</summary>
    public bool AceitouConsentimento
    {
        get => _aceitouConsentimento;
        set => SetProperty(ref _aceitouConsentimento, value);
    }

    /// <summary>A licença deixa conectar: escrita liberada e conexões contratadas.</summary>
    public bool PodeConectarOf => (_licenca?.PodeConectarOf ?? true) && PodeEscreverAgora;

    public bool MostrarPorQueNao => !PodeConectarOf;

    public string PorQueNao => PodeConectarOf ? ""
        : MotivoDaEscrita is { Length: > 0 } m ? m
        : _licenca?.MotivoDoBloqueio
          ?? "A licença não inclui o Open Finance agora: assine um produto com Open Finance em «Licença e assinatura».";

    /// <summary>Nenhuma leitura, desconexão ou ligação em curso: os gestos das linhas ficam livres.</summary>
    public bool NaoOcupado => !Importando && !LendoPainel && !Desconectando && !LigandoAgora;

    private void NotificarLiberacao()
    {
        OnPropertyChanged(nameof(NaoOcupado));
        OnPropertyChanged(nameof(PodeDesfazer));
        OnPropertyChanged(nameof(PodeDesfazerAgora));
    }

    public bool PodeVerOAndamento => Andamento.EmCurso || Importando;

    public string Conciliacao { get => _conciliacao; private set => SetProperty(ref _conciliacao, value); }
    public string VozDaConciliacao { get => _vozDaConciliacao; private set => SetProperty(ref _vozDaConciliacao, value); }
    public bool PodeAcertarSaldo { get => _podeAcertarSaldo; private set => SetProperty(ref _podeAcertarSaldo, value); }
    public bool TemPagamentosSemPerna { get => _temPagamentosSemPerna; private set => SetProperty(ref _temPagamentosSemPerna, value); }
    public string VozDaLigacao { get => _vozDaLigacao; private set => SetProperty(ref _vozDaLigacao, value); }

    public bool PodeDesfazer => _origemParaDesfazer is not null && PodeEscreverAgora;
    public bool PodeDesfazerDaConta => PodeEscreverAgora && UltimaDaConta() is not null;

    // ───────────────────── carga das conexões ─────────────────────

    /// <summary>Lê o plano e as conexões do servidor; sem resposta e sem nada na tela, mostra as
    /// conexões da última conversa.</summary>
    private async Task CarregarAsync()
    {
        await CarregarDoServidorAsync();
        if (!_servidorRespondeu && Itens.Count == 0)
        {
            MostrarConexoesConhecidas();
            NotificarCabecalho();
        }
    }

    /// <summary>Lê o que a instituição tem nesta conexão (contas, investimentos, empréstimos) e
    /// monta as seções do painel dela.</summary>
    private async Task LerBancoAsync(ConexaoOfVM item)
    {
        if (_cliente is null) return;
        if (item.Suspensa)
        {
            item.AvisoDaLeitura = "Suspensa: a licença não inclui mais o Open Finance; o que já entrou fica.";
            AvaliarConexao(item);
            return;
        }
        var rc = await LerNaPassadaAsync("contas", item.ItemId, () => _cliente.ContasAsync(Jwt, InstallId, item.ItemId));
        if (!rc.Ok)
        {
            item.AvisoDaLeitura = "Não deu para ler as contas: " + (rc.Mensagem ?? rc.Razao) + "."
                                  + AvisoDaPluggy.CausaDaFalha(item.Item.Incidentes);
            AvaliarConexao(item);
            return;
        }
        var linhas = new List<LinhaDoPainelVM>();
        foreach (var c in Resultados(rc.Json!).Select(ContaDe))
            linhas.Add(new LinhaDoPainelVM(item, ChaveDe(item, c), c.Rotulo, conta: c) { Ignorada = EstaIgnorada(item, c) });

        var faltou = new List<string>();
        if (!item.ProdutoIncompleto("INV"))
        {
            var ri = await LerNaPassadaAsync("investimentos", item.ItemId, () => _cliente.InvestimentosAsync(Jwt, InstallId, item.ItemId));
            if (ri.Ok)
                foreach (var i in Resultados(ri.Json!).Where(i => !InvestimentoResgatado(i)))
                {
                    var inv = new InvestimentoOfVM(Str(i, "id") ?? "", Str(i, "name") ?? Str(i, "code") ?? "investimento",
                        Str(i, "type") ?? "", Str(i, "subtype"), Num(i, "balance") ?? Num(i, "amount"), Num(i, "quantity"),
                        Str(i, "date"), Str(i, "dueDate"), i.Clone());
                    Conferir(inv, item);
                    var chave = $"of:{item.Conector}|inv:{inv.Id}";
                    linhas.Add(new LinhaDoPainelVM(item, chave, inv.NomeOuTipo, investimento: inv) { Ignorada = Ignorada(chave) });
                }
            else if (ri.Status != 501) faltou.Add("os investimentos");
        }
        var re = await LerNaPassadaAsync("emprestimos", item.ItemId, () => _cliente.EmprestimosAsync(Jwt, InstallId, item.ItemId));
        if (re.Ok)
            foreach (var e in Resultados(re.Json!))
            {
                var emp = new EmprestimoOfVM(Str(e, "id") ?? "", RotuloDoEmprestimo(e), e.Clone());
                Conferir(emp);
                var chave = $"of:{item.Conector}|emp:{emp.Id}";
                linhas.Add(new LinhaDoPainelVM(item, chave, emp.Rotulo, emprestimo: emp) { Ignorada = Ignorada(chave) });
            }
        else if (re.Status != 501) faltou.Add("os empréstimos");

        DistinguirIguais(linhas);
        linhas = SemRuido(item, linhas);
        item.Secoes.Clear();
        void Secao(string titulo, Func<LinhaDoPainelVM, bool> dela)
        {
            var desta = linhas.Where(dela).ToList();
            if (desta.Count > 0) item.Secoes.Add(new SecaoDoPainelVM($"{titulo} ({desta.Count})", desta));
        }
        Secao("Contas", l => l.Conta is { EhCartao: false });
        Secao("Cartões", l => l.Conta is { EhCartao: true });
        Secao("Investimentos", l => l.Investimento is not null);
        Secao("Empréstimos e financiamentos", l => l.Emprestimo is not null);
        item.AvisoDaLeitura = Plural.De(linhas.Count, "produto lido", "produtos lidos")
                              + (faltou.Count > 0 ? "; não vieram " + string.Join(" e ", faltou) : "");
        ReavaliarConexao(item);
    }

    /// <summary>Refaz, em cada conexão, a ação de cada linha, as tabelas das encontradas e o estado.</summary>
    private void ReavaliarPainel()
    {
        foreach (var item in Itens.ToList())
            ReavaliarConexao(item);
        ContarAtencao();
        OnPropertyChanged(nameof(AvisoDeRepetidas));
        OnPropertyChanged(nameof(TemAvisoDeRepetidas));
        NotificarLiberacao();
    }

    private void ReavaliarConexao(ConexaoOfVM item)
    {
        foreach (var l in item.Linhas)
            AvaliarLinha(item, l);
        MontarEncontradas(item);
        MontarInvestimentosEncontrados(item);
        item.NotificarIgnoradas();
        AvaliarConexao(item);
    }

    /// <summary>A ação e o destino de uma linha, pelo que a base sabe dela agora.</summary>
    private void AvaliarLinha(ConexaoOfVM item, LinhaDoPainelVM l)
    {
        l.PodeIgnorar = !l.Ignorada;
        if (l.Conta is { } conta)
        {
            var chave = ChaveDe(item, conta);
            if (Pausada(chave))
            {
                l.Acao = AcaoVoltarATrazer;
                l.LigadoA = "não é mais trazida: o que já entrou fica";
                return;
            }
            if (Importacao.ContaLembradaDe(chave) is { } destino)
            {
                var ultima = Importacao.UltimaImportacaoDe(destino, "open-finance");
                l.Acao = ultima is null ? AcaoTrazerAgora : null;
                l.LigadoA = "entra em «" + NomeComDono(destino)
                            + (ultima is (_, var quando, var qtd)
                                ? $" · última importação {Quando(quando)} · {Plural.De(qtd, "lançamento", "lançamentos")}"
                                : " · ainda sem lançamentos");
                l.PodeIgnorar = false;
                return;
            }
            l.Acao = AcaoLigar;
            l.LigadoA = "ainda sem destino no BRABELIX";
        }
        else if (l.Investimento is { } inv)
        {
            l.Acao = inv.AlvoId is null && inv.CandidataDec is not null ? AcaoLigarADeclaracao
                : inv.PodeRegistrar ? AcaoRegistrar
                : inv.PodeAtualizar ? AcaoAtualizarPosicao
                : inv.PedeMovimentos ? AcaoVerMovimentos
                : inv.AlvoId is not null ? AcaoDesfazerRegistro
                : null;
            l.LigadoA = inv.Situacao;
        }
        else if (l.Emprestimo is { } emp)
        {
            l.Acao = emp.PodeCriar ? AcaoCriarFinanciamento : emp.PodeAceitar ? AcaoAceitarSaldo : null;
            l.LigadoA = emp.Situacao;
        }
    }

    /// <summary>Uma conta da instituição que ainda pede destino e não está na tabela.</summary>
    private static bool SemDestino(LinhaDoPainelVM l) =>
        l.Conta is not null && !l.Ignorada && !l.NaTabela && l.Acao == AcaoLigar;

    /// <summary>As conexões que pedem a atenção da pessoa, numa frase.</summary>
    private void ContarAtencao()
    {
        var pedem = Itens.Where(i => i.NoFoco && !i.Suspensa
                                     && (i.PedeAtencao || i.TemTabela || i.Linhas.Any(SemDestino))).ToList();
        Atencao = pedem.Count == 0 ? ""
            : Plural.De(pedem.Count, "instituição pede", "instituições pedem") + " a sua atenção: "
              + string.Join(", ", pedem.Select(i => i.Conector)) + ".";
    }

    private static string NomeDaLinha(LinhaDoPainelVM linha) => linha.Item;

    /// <summary>Um instante para a tela mostrar o andamento antes do gesto começar.</summary>
    private static Task Respirar() => Task.Delay(15);

    private static DateTimeOffset Agora() => PerfilDoProcesso.Relogio().Agora;

    private static string DataLegivel(DateTime quando) =>
        quando.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);

    /// <summary>O navegador do sistema, com o endereço da autorização.</summary>
    private static void AbrirNavegadorPadrao(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException) { }
    }

    // ───────────────────── linhas ignoradas e ocultas ─────────────────────

    private bool Ignorada(string chave)
    {
        try { return _conn.ExecuteScalar<long>("SELECT count(*) FROM of_linha_ignorada WHERE chave=@chave", new { chave }) > 0; }
        catch (SqliteException) { return false; }
    }

    private bool EstaIgnorada(ConexaoOfVM item, ContaOfVM conta) => Ignorada(ChaveDe(item, conta));

    /// <summary>A linha não é desta pessoa: sai do painel e fica lembrada.</summary>
    private void IgnorarLinha(LinhaDoPainelVM linha)
    {
        if (Barrado(out var recusa)) { linha.Retorno = recusa; return; }
        _conn.Execute("INSERT OR IGNORE INTO of_linha_ignorada(chave, criado_em) VALUES(@chave, @hoje)",
            new { chave = linha.Chave, hoje = _hojeIso });
        linha.Ignorada = true;
        linha.Conexao.NotificarIgnoradas();
    }

    public RelayCommand<LinhaDoPainelVM> IgnorarLinhaCommand => _cmdIgnorarLinha ??= new RelayCommand<LinhaDoPainelVM>(l =>
    {
        if (l is null) return;
        IgnorarLinha(l);
        ReavaliarPainel();
    });

    /// <summary>Volta a mostrar uma linha ignorada.</summary>
    public RelayCommand<LinhaDoPainelVM> MostrarLinhaCommand => _cmdMostrarLinha ??= new RelayCommand<LinhaDoPainelVM>(l =>
    {
        if (l is null) return;
        if (Barrado(out var recusa)) { l.Retorno = recusa; return; }
        _conn.Execute("DELETE FROM of_linha_ignorada WHERE chave=@chave", new { chave = l.Chave });
        l.Ignorada = false;
        ReavaliarPainel();
    });

    /// <summary>Oculta (ou volta a mostrar) uma linha da tabela das encontradas, lembrando a escolha.</summary>
    private void OcultarDaTabela(object? linha, bool oculta)
    {
        string chave;
        switch (linha)
        {
            case ContaEncontradaVM c: chave = c.Linha.Chave; c.Oculta = oculta; break;
            case InvestimentoEncontradoVM i: chave = i.Chave; i.Oculta = oculta; break;
            default: return;
        }
        if (Barrado(out _)) return;
        try
        {
            if (oculta) new PreferenciaRepository(_conn).Definir(PrefixoOculta + chave, "1");
            else _conn.Execute("DELETE FROM preferencia WHERE chave=@k", new { k = PrefixoOculta + chave });
        }
        catch (SqliteException) { }
    }

    public AsyncRelayCommand<LinhaDoPainelVM> ExecutarAcaoCommand =>
        _cmdExecutarAcao ??= new AsyncRelayCommand<LinhaDoPainelVM>(l => l is null ? Task.CompletedTask : ExecutarAcaoAsync(l));

    public AsyncRelayCommand<LinhaDoPainelVM> DetalharLinhaCommand =>
        _cmdDetalharLinha ??= new AsyncRelayCommand<LinhaDoPainelVM>(l => l is null ? Task.CompletedTask : DetalharLinhaAsync(l));

    // ───────────────────── a fila de pedidos ─────────────────────

    /// <summary>
    /// Guarda um pedido para quando a leitura em curso terminar. O mesmo pedido (a mesma chave) troca
    /// o que estava na fila; um pedido que abre a prévia (<paramref name="derrubavel"/>) tira da fila
    /// os outros que também a abririam, que só seriam descartados.
    /// </summary>
    private string PorNaFila(string rotulo, Func<Task> rodar, Action<string> dizer, bool derrubavel, string? chaveFila)
    {
        var chave = chaveFila ?? rotulo;
        var pedido = new PedidoNaFila(rotulo, rodar, derrubavel, dizer, chave);
        var i = _fila.FindIndex(p => p.Chave == chave);
        if (i >= 0)
        {
            _fila[i] = pedido;
            NotificarFila();
            return $"Já está na fila ({i + 1}º): {rotulo}.";
        }
        if (derrubavel)
            foreach (var antigo in _fila.Where(p => p.AbrePrevia).ToList())
            {
                _fila.Remove(antigo);
                antigo.Dizer("Saiu da fila: um pedido mais novo abre a prévia no lugar dele.");
            }
        _fila.Add(pedido);
        NotificarFila();
        return $"Na fila ({_fila.Count}º): {rotulo} — começa quando a leitura em curso terminar.";
    }

    public bool TemFila => _fila.Count > 0;

    public string VozDaFila => _fila.Count == 0 ? ""
        : Plural.De(_fila.Count, "pedido na fila", "pedidos na fila") + ": " + string.Join("; ", _fila.Select(p => p.Rotulo));

    private void NotificarFila()
    {
        OnPropertyChanged(nameof(TemFila));
        OnPropertyChanged(nameof(VozDaFila));
    }

    /// <summary>Roda os pedidos guardados, um de cada vez, enquanto nenhuma leitura está em curso.</summary>
    private async Task RodarAFilaAsync()
    {
        while (!Importando && _fila.Count > 0)
        {
            var pedido = _fila[0];
            _fila.RemoveAt(0);
            NotificarFila();
            pedido.Dizer("");
            try { await pedido.Rodar(); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            { pedido.Dizer("Não deu: " + MensagemDeErroDaBase.Para(ex, "gravação")); }
        }
    }

    // ───────────────────── a ligação das contas pedidas pelo cadastro ─────────────────────

    /// <summary>Toma as contas que o cadastro pediu para ligar e começa pela primeira.</summary>
    private void ConsumirPedido()
    {
        if (PedidoDeLigacao.Count == 0) return;
        _filaDeLigacao.Clear();
        _filaDeLigacao.AddRange(PedidoDeLigacao.Distinct());
        PedidoDeLigacao.Clear();
        _totalDaFila = _filaDeLigacao.Count;
        _contaParaLigar = null;
        ProximaDaFila();
    }

    /// <summary>A próxima conta da fila de ligação (ou nenhuma, quando a fila acabou).</summary>
    private void ProximaDaFila()
    {
        if (_filaDeLigacao.Count > 0)
        {
            _contaParaLigar = _filaDeLigacao[0];
            _filaDeLigacao.RemoveAt(0);
        }
        else
        {
            _contaParaLigar = null;
            _totalDaFila = 0;
        }
        MostrarTodasAsInstituicoes = false;
        MontarCandidatas();
        foreach (var p in new[] { nameof(TemLigacaoEmCurso), nameof(ContaParaLigarNome), nameof(ProgressoDaFila),
                     nameof(InstituicaoDaContaParaLigar), nameof(FraseSemCandidatas), nameof(RotuloAutorizarParaLigar),
                     nameof(MostrarTodasAsInstituicoes) })
            OnPropertyChanged(p);
    }

    public bool TemLigacaoEmCurso => _contaParaLigar is not null;

    public string? ContaParaLigarNome => _contaParaLigar is { } id
        ? _conn.ExecuteScalar<string?>("SELECT nome FROM conta WHERE id=@id", new { id })
        : null;

    /// <summary>«2 de 3» na fila de ligação; vazio com uma conta só.</summary>
    public string ProgressoDaFila => TemLigacaoEmCurso && _totalDaFila > 1
        ? $"{_totalDaFila - _filaDeLigacao.Count} de {_totalDaFila}" : "";

    public bool SemCandidatas => TemLigacaoEmCurso && CandidatasDeLigacao.Count == 0;
    public bool PodeDesfazerUltimaLigacao => _ultimaLigacao is not null;

    /// <summary>
    /// A conta do BRABELIX que escolheu o Open Finance ao ser criada, desta instituição, do mesmo tipo
    /// e moeda, e ainda sem ligação: a conta da instituição entra nela sem perguntar. O mesmo número
    /// decide; sem ele, só quando ela é a única.
    /// </summary>
    private (long, string, string)? LigarSozinha(ConexaoOfVM item, ContaOfVM conta,
        IReadOnlyList<(long Id, long? PessoaId)> contas, HashSet<long> jaLigadas, HashSet<long> sugeridas,
        Func<long?, bool> doDono)
    {
        if (Barrado(out _)) return null;
        var esperam = EntradaDaConta.QueEsperamOpenFinance(_conn)
            .Where(e => contas.Any(c => c.Id == e.Id) && !jaLigadas.Contains(e.Id) && !sugeridas.Contains(e.Id)
                        && (e.Tipo == TipoConta.Cartao) == conta.EhCartao
                        && MesmaMoeda(MoedaDaConta(_conn, e.Id), conta.Moeda) && doDono(e.PessoaId)
                        && (MesmaInstituicao(e.Instituicao, item.Conector) || DaMesmaInstituicao(e.Nome, item.Conector)))
            .ToList();
        var mesmoNumero = ContaComOMesmoNumero(_conn, conta);
        var alvo = esperam.FirstOrDefault(e => e.Id == mesmoNumero);
        if (alvo.Nome is null && esperam.Count == 1) alvo = esperam[0];
        if (alvo.Nome is null) return null;
        new MapeamentoImportRepository(_conn).Definir(ChaveDe(item, conta), alvo.Id);
        Importacao.CarregarContasDoApp();
        item.TemLigacaoNova = true;
        return (alvo.Id, alvo.Nome, EntradaDaConta.DeQuemTexto(_conn, alvo.Id));
    }

    /// <summary>Uma conta do BRABELIX como destino de uma conta encontrada. Sem nota, a conta é desta
    /// instituição; com nota vazia, de outra.</summary>
    private static DestinoEncontrado DestinoPara(
        (long Id, string Nome, string Tipo, string? DeQuem, long? PessoaId, string Moeda, string? Instituicao) c, string? nota)
        => new($"«{c.Nome}» · {MoedaNormal(c.Moeda)}{SufixoDeQuem(c.DeQuem)}", c.Id)
        {
            Nota = nota is null ? "desta instituição" : nota.Length == 0 ? "de outra instituição" : nota,
        };

    private static string SufixoDeQuem(string? pessoa) =>
        string.IsNullOrWhiteSpace(pessoa) ? "" : " (de " + pessoa.Trim() + ")";

    /// <summary>O limite do cartão que a instituição informa passa para a conta; devolve o novo limite
    /// quando mudou.</summary>
    private static decimal? AtualizarLimite(SqliteConnection conn, long destino, ContaOfVM conta)
    {
        if (!conta.EhCartao || conta.Limite is not { } limite) return null;
        var atual = conn.ExecuteScalar<string?>("SELECT limite FROM conta WHERE id=@destino", new { destino });
        if (decimal.TryParse(atual, NumberStyles.Number, CultureInfo.InvariantCulture, out var antes) && antes == limite)
            return null;
        conn.Execute("UPDATE conta SET limite=@limite WHERE id=@destino",
            new { limite = limite.ToString(CultureInfo.InvariantCulture), destino });
        return limite;
    }

    // ───────────────────── o documento de uma conta ─────────────────────

    /// <summary>O extrato de uma conta da conexão, montado a partir das transações da instituição.</summary>
    private Task<OfxDocument> MontarDocumentoAsync(ConexaoOfVM item, ContaOfVM conta, DateTime? desde,
        CancellationToken ct, DateTime? inicioMinimo)
        => BaixarDaConexaoAsync(item, conta, inicioMinimo, desde, ct);

    /// <summary>
    /// Uma transação da instituição como movimentação do extrato: a data no dia de Brasília, o valor
    /// com o sinal da conta (débito negativo), o código «of:…». A pendente da conta fica de fora até
    /// liquidar; a do cartão entra e é lembrada como pendente. O agendado (data depois de hoje) fica de
    /// fora. Guarda também a categoria, o documento da outra ponta e o CNPJ do estabelecimento.
    /// </summary>
    private OfxTransacao? Mapear(JsonElement r, bool ehCartao, out bool pendente)
    {
        pendente = false;
        if (Str(r, "id") is not { Length: > 0 } id) return null;
        if (!r.TryGetProperty("amount", out var a) || a.ValueKind != JsonValueKind.Number) return null;
        var bruta = Str(r, "date") ?? "";
        var dia = DiaEmBrasilia(bruta);
        if (dia.Length < 10) return null;
        dia = dia[..10];
        var fit = "of:" + id;
        pendente = string.Equals(Str(r, "status"), "PENDING", StringComparison.OrdinalIgnoreCase);
        if (pendente && !ehCartao) { _pendentesDeContaDeFora++; return null; }
        if (!ehCartao && string.CompareOrdinal(dia, _hojeIso) > 0) return null;
        if (pendente) _pendentesDoCartao.Add(fit);
        if (SoAData(bruta)) _soDataDoId.Add(fit);

        var tipo = (Str(r, "type") ?? "").ToUpperInvariant();
        var valor = a.GetDecimal();
        valor = tipo == "DEBIT" ? -Math.Abs(valor) : tipo == "CREDIT" ? Math.Abs(valor) : valor;
        var memo = (DescricaoDe(r) ?? "").Trim();
        // The card instalment goes into the description, where the import reads it («LOJA 03/10»).
        if (r.TryGetProperty("creditCardMetadata", out var cc) && cc.ValueKind == JsonValueKind.Object
            && Num(cc, "installmentNumber") is { } n && Num(cc, "totalInstallments") is { } total && total > 1
            && BRABELIX.Import.Pipeline.ImportService.ParcelaDe(memo) is null)
            memo = $"{memo} {(int)n:00}/{(int)total:00}".Trim();

        if (Str(r, "category") is { Length: > 0 } categoria) _categoriaDaInstituicao[fit] = categoria;
        if (DocumentoDaContraparte(r) is { } documento) _documentoDaContraparte[fit] = documento;
        if (CnpjDoEstabelecimento(r) is { } cnpj) _cnpjDoEstabelecimento[fit] = cnpj;
        return new OfxTransacao(tipo.Length > 0 ? tipo : valor < 0 ? "DEBIT" : "CREDIT", dia, valor, fit,
            memo.Length > 0 ? memo : null);
    }

    /// <summary>A descrição da transação: a limpa ou, sem ela, a crua.</summary>
    private static string? DescricaoDe(JsonElement t) =>
        Str(t, "description") is { Length: > 0 } d ? d : Str(t, "descriptionRaw");

    /// <summary>O dia (aaaa-mm-dd) de um instante no fuso de Brasília; uma data sem hora fica como veio.</summary>
    private static string DiaEmBrasilia(string iso)
    {
        if (iso.Length <= 10) return iso;
        return DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
            ? d.ToOffset(TimeSpan.FromHours(-3)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : iso[..10];
    }

    /// <summary>O código do documento: o mesmo conteúdo dá o mesmo código.</summary>
    private static string HashDe(OfxDocument doc)
    {
        var texto = new StringBuilder().Append(doc.BankId).Append('|').Append(doc.AcctId);
        foreach (var t in doc.Transacoes)
            texto.Append('|').Append(t.FitId).Append(';').Append(t.DataIso).Append(';')
                .Append(t.Valor.ToString(CultureInfo.InvariantCulture));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(texto.ToString()))).ToLowerInvariant();
    }

    /// <summary>Até onde a conta já foi lida; o histórico pedido, lido inteiro, sai da lista.</summary>
    private void GravarMarcaDagua(string chave, long destino, OfxDocument doc, DateTime? historicoPedido)
    {
        if (Barrado(out _)) return;
        GravarMarca(chave, destino, doc.Erros);
        if (historicoPedido is not null && doc.Erros.Count == 0)
            _conn.Execute("DELETE FROM preferencia WHERE chave=@k", new { k = ChaveDoHistoricoPedido(destino) });
    }

    /// <summary>
    /// Os lançamentos que entraram pelo Open Finance no período lido e que a instituição não manda mais:
    /// entram no resumo para a pessoa conferir; nada é apagado.
    /// </summary>
    private void ConferirSumidas(ConexaoOfVM item, ContaOfVM conta, long destino, string nome, OfxDocument doc, List<string> linhas)
    {
        if (doc.Erros.Count > 0 || doc.Transacoes.Count == 0 || doc.DtStartIso is not { } de) return;
        var vistos = doc.Transacoes.Select(t => t.FitId).ToHashSet(StringComparer.Ordinal);
        var sumidas = _conn.Query<string>(
                "SELECT l.id_externo FROM lancamento l WHERE l.conta_id=@destino AND l.id_externo LIKE 'of:%' "
                + "AND l.data >= @de AND l.data <= @ate AND NOT EXISTS (SELECT 1 FROM of_pendente p WHERE p.lancamento_id=l.id)",
                new { destino, de, ate = doc.DtEndIso ?? _hojeIso })
            .Count(ide => !vistos.Contains(ide)
                          && !_conn.Query<string>("SELECT a.id_externo FROM lancamento_id_externo_apelido a JOIN lancamento l ON l.id=a.lancamento_id WHERE l.id_externo=@ide", new { ide })
                              .Any(vistos.Contains));
        if (sumidas > 0)
            linhas.Add(nome + ": " + Plural.De(sumidas, "lançamento que veio", "lançamentos que vieram")
                       + $" de «{item.Conector} · {conta.Nome}» não {(sumidas == 1 ? "volta" : "voltam")} mais da instituição — confira na conta");
    }

    // ───────────────────── os investimentos da tabela ─────────────────────

    /// <summary>
    /// Leva cada investimento visível da tabela ao destino escolhido: registra, liga à aplicação (ou à
    /// da declaração), traz as operações da renda variável ou o título do exterior. Devolve o resumo.
    /// </summary>
    private async Task<string> ConfirmarInvestimentosAsync(ConexaoOfVM item)
    {
        var feitos = new List<string>();
        var deixados = 0;
        foreach (var e in item.InvestimentosEncontrados.Where(x => !x.Oculta).ToList())
        {
            if (e.Escolha is not { } escolha) continue;
            var inv = e.Investimento;
            if (escolha.NaoTrazer) { IgnorarLinha(e.Linha); deixados++; continue; }
            if (e.PedeLocal && e.LocalDito is { } local && !Barrado(out _))
                new PreferenciaRepository(_conn).Definir(PrefixoLocal + e.Chave, local);
            var moeda = e.MoedaDaAplicacao ?? inv.Moeda;
            _conexaoDoGesto = item;
            try
            {
                string voz;
                if (inv.EhRendaVariavel)
                    voz = await TrazerRendaVariavelAsync(item, e, escolha, moeda);
                else if (escolha.NoExterior || escolha.ExteriorId is not null)
                    voz = await TrazerNoExteriorAsync(item, e, escolha, moeda);
                else if (escolha.Registrar)
                {
                    CaixinhaDoRegistro = e.Caixinha ?? "";
                    RegistrarAplicacao(inv, moeda);
                    voz = AvisoDaCarteira ?? "";
                }
                else if (escolha.DaDeclaracao && escolha.AplicacaoId is { } dec)
                    voz = Carteira.LigarADeclaracao(inv.Json, dec);
                else if (escolha.AplicacaoId is { } alvo)
                    voz = Carteira.LigarAAplicacao(inv.Json, alvo, moeda);
                else voz = "";
                Conferir(inv, item);
                if (voz.Length > 0) feitos.Add($"«{e.Nome}»: {voz.Trim().TrimEnd('.')}");
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                feitos.Add($"«{e.Nome}»: não entrou ({MensagemDeErroDaBase.Para(ex, "gravação")})");
            }
            finally { _conexaoDoGesto = null; }
        }
        return (feitos.Count > 0 ? string.Join(" · ", feitos) + ". " : "")
               + (deixados > 0 ? Plural.De(deixados, "investimento deixado", "investimentos deixados") + " de fora (lembrados). " : "");
    }

    /// <summary>A conta do BRABELIX de um destino: a dele ou a que a tabela liga nesta moeda.</summary>
    private long? ContaDoDestino(ConexaoOfVM item, DestinoDoInvestimento? d, string moeda) =>
        d?.ContaId ?? (d is { PelaTabela: true } ? ContaDaTabela(item, moeda) : null);

    private async Task<string> TrazerRendaVariavelAsync(ConexaoOfVM item, InvestimentoEncontradoVM e,
        DestinoDoInvestimento escolha, string moeda)
    {
        var inv = e.Investimento;
        if (ContaDoDestino(item, e.DinheiroEscolhido, moeda) is not { } dinheiro)
            return "falta a conta de onde saiu o dinheiro";
        var venda = ContaDoDestino(item, e.DestinoDaVenda, moeda);
        var (todos, falha) = await MovimentosDaInstituicaoAsync(item, inv);
        var marcadas = Carteira.PreviaDosMovimentos(inv.Json, todos).Where(l => l.Entra).ToList();
        var contas = new ContaRepository(_conn);
        if (e.LocalDito == "exterior")
        {
            var conta = contas.Obter(dinheiro)!;
            if (marcadas.Count == 0)
            {
                if (e.ComprasInformadas() is { Count: > 0 } compras)
                {
                    var (importados, erro) = Carteira.ImportarComprasDoPapelNoExterior(inv.Json, compras, conta, moeda);
                    return erro ?? Plural.De(importados, "compra informada entrou", "compras informadas entraram") + " no exterior";
                }
                e.PedeCompras = true;
                return VozSemCompras(e.Nome);
            }
            var r = Carteira.ImportarOperacoesNoExterior(inv.Json, marcadas, conta, moeda, venda is { } v ? contas.Obter(v) : null);
            return r.Erro ?? r.Aviso;
        }
        var (_, aviso) = Carteira.ImportarOperacoesComDinheiro(inv.Json, marcadas, item.Conector,
            ContaDoDestino(item, escolha, moeda), dinheiro, venda);
        return aviso + (falha is null ? "" : " (" + falha + ")");
    }

    private async Task<string> TrazerNoExteriorAsync(ConexaoOfVM item, InvestimentoEncontradoVM e,
        DestinoDoInvestimento escolha, string moeda)
    {
        var contas = new ContaRepository(_conn);
        if (ContaDoDestino(item, e.DinheiroEscolhido, moeda) is not { } compra || contas.Obter(compra) is not { } contaDaCompra)
            return "falta a conta de onde saiu o dinheiro";
        var contaDaVenda = ContaDoDestino(item, e.DestinoDaVenda, moeda) is { } v && contas.Obter(v) is { } cv ? cv : contaDaCompra;
        var (todos, falha) = await MovimentosDaInstituicaoAsync(item, e.Investimento);
        var r = Carteira.ImportarTituloNoExterior(e.Investimento.Json, todos, e.ComprasInformadas(), escolha.ExteriorId,
            contaDaCompra, contaDaVenda, moeda);
        if (r.FaltaEscolha) e.PedeCompras = true;
        return (r.Erro ?? r.Aviso) + (falha is null ? "" : " (" + falha + ")");
    }

    // ───────────────────── o histórico da conta em detalhe ─────────────────────

    /// <summary>Os últimos 12 meses da conta do BRABELIX ligada à linha em detalhe: quantos lançamentos
    /// cada mês tem e de onde vieram.</summary>
    private void MontarHistoricoMesAMes()
    {
        HistoricoMesAMes.Clear();
        if (LinhaEmDetalhe is not { Conta: { } of } l
            || Importacao.ContaLembradaDe(ChaveDe(l.Conexao, of)) is not { } destino) return;
        var hoje = DateTime.ParseExact(_hojeIso, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var primeiro = new DateTime(hoje.Year, hoje.Month, 1).AddMonths(-(MesesDeHistorico - 1));
        var contagem = _conn.Query<(string Mes, string? Tipo, long Qtd)>(
                "SELECT substr(l.data, 1, 7), o.tipo, count(*) FROM lancamento l LEFT JOIN origem_import o ON o.id = l.origem_id "
                + "WHERE l.conta_id=@destino AND l.data >= @de GROUP BY 1, 2",
                new { destino, de = primeiro.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) })
            .ToList();
        for (var m = primeiro; m <= hoje; m = m.AddMonths(1))
        {
            var chave = m.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            var doMes = contagem.Where(c => c.Mes == chave).ToList();
            var origem = string.Join(" e ", doMes.Select(c => c.Tipo switch
            {
                null => "à mão",
                "open-finance" => "Open Finance",
                "ofx" => "extrato",
                "dirpf" => "declaração",
                var t => t,
            }).Distinct());
            HistoricoMesAMes.Add(new MesDoHistorico(m.ToString("MM/yyyy", CultureInfo.InvariantCulture), origem,
                (int)doMes.Sum(c => c.Qtd)));
        }
    }

    // ───────────────────── texto e números ─────────────────────

    private static string? Str(JsonElement e, string nome) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(nome, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    private static string Reais(decimal v) => DinheiroNaTela.ReaisNaFrase(v);

    private static string SoDigitos(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());
    private static string SoDigitosDaConta(string? s) => SoDigitos(s);
    private static string SoDigitosDoDocumento(string? s) => SoDigitos(s);

    /// <summary>A agência só com os dígitos e sem zeros à esquerda; vazia quando não há.</summary>
    private static string NormalizarAgencia(string? agencia) => SoDigitos(agencia).TrimStart('0');
}
