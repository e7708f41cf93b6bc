using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// O núcleo do extrato da conta: a construção (os repositórios, o período, o tronco e as listas dos
/// campos), o estado que as outras peças da classe leem e escrevem, e os gestos que nenhuma delas
/// trazia (excluir e desfazer, repetir o lançamento, o IR retido, a ficha de pagamentos, o
/// dividendo do exterior).
/// </summary>
public sealed partial class ExtratoViewModel
{
    // ---- Constantes da tela ---------------------------------------------------------------------

    /// <summary>O maior texto de descrição aceito (o resto vai na observação).</summary>
    public const int LimiteDaDescricao = 200;

    /// <summary>A meia altura do gráfico de barras (positivo para cima, negativo para baixo), em px.</summary>
    private const double AlturaMeiaPx = 40;

    /// <summary>A largura de cada mês no gráfico de barras, em px.</summary>
    private const double LarguraBarraPx = 28;

    /// <summary>A linha curta do saldo: quantos dias e o tamanho do desenho.</summary>
    private const int DiasDaLinhaDoSaldo = 90;
    private const double LarguraDaLinhaDoSaldo = 320;
    private const double AlturaDaLinhaDoSaldo = 48;

    /// <summary>O tratamento fiscal da categoria de dividendos de empresa.</summary>
    private const string DividendoPj = "dividendo_pj";

    private const string AjudaDaInclusao =
        "Nova linha: data, descrição e valor (sempre positivo: Despesa, Receita ou Transferência dizem o sentido). Enter grava; Esc fecha.";

    private const string VozDoSinalIgnorado =
        " O sinal de menos digitado foi ignorado: o sentido é o do tipo escolhido (Despesa ou Receita).";

    private const string VozDoTetoDoValor =
        "O valor passa do teto de 1 trilhão: confira os dígitos. Nada foi gravado.";

    /// <summary>«Esta linha é»: lançamento comum ou um evento de uma aplicação.</summary>
    public static readonly IReadOnlyList<string> TiposDeVinculoAplicacao =
        new[] { "lançamento comum", "aporte", "resgate", "rendimento" };

    /// <summary>O tipo do credor de um empréstimo recebido (o código é o de contrato_financiamento.tipo_credor).</summary>
    public sealed record OpcaoDeCredor(string Codigo, string Rotulo)
    {
        public override string ToString() => Rotulo;
    }

    public static readonly IReadOnlyList<OpcaoDeCredor> TiposDeCredorDoEmprestimo = new OpcaoDeCredor[]
    {
        new("", "não informado"),
        new("banco_publico", "banco público"),
        new("banco_privado", "banco privado"),
        new("cooperativa", "cooperativa de crédito"),
        new("assembleia", "consórcio (assembleia)"),
        new("sindicato", "sindicato ou associação"),
        new("fundo", "fundo"),
    };

    // ---- Os serviços e repositórios ------------------------------------------------------------

    private readonly SqliteConnection _conn;
    private readonly string _hojeIso;
    private readonly PreferenciasService? _prefs;
    private readonly ContaRepository _contas;
    private readonly CategoriaRepository _categorias;
    private readonly LancamentoRepository _lanc;
    private readonly LancamentoParteRepository _partes;
    private readonly TransferenciaRepository _transf;
    private readonly TagRepository _tags;
    private readonly AnexoRepository _anexos;
    private readonly BemRepository _bens;
    private readonly BeneficiarioRepository _beneficiarios;
    private readonly PrevistoRepository _prev;
    private readonly PrevisaoService _previsao;
    private readonly ExtratoService _extrato;
    private readonly RegraDeCategoriaRepository _regras;

    // ---- O estado dos campos e dos gestos -------------------------------------------------------

    private bool _modoConferir;
    private bool _formularioAberto;
    private string _novaData = "";
    private string _novaDescricao = "";
    private string _novoIrRetido = "";
    private string _novoInssRetido = "";
    private string _novaFontePagadora = "";
    private CategoriaOpcao? _novaCategoria;
    private ParaQuemOpcao? _novoParaQuem;
    private BeneficiarioOpcao? _novoBeneficiario;
    private string _buscaBeneficiario = "";
    private bool _vaiParaOIrDaPessoa;
    private int _tipoDoNovo;
    private bool _sinalPeloTipo;
    private bool _tipoEscolhidoAMao;
    private int _sinalDaTransferenciaNaEdicao = -1;
    private (CategoriaOpcao? Categoria, string Ir, string Inss, string Fonte)? _antesDaTransferencia;
    private bool _vozDeGesto;
    private string? _rascunhoAvisado;
    private long? _salvarLancPendente;
    private long? _desmarcarConciliadoPendente;
    private string? _aberturaRepetidaPendente;
    private string? _compraIgualConfirmada;
    private string _compraEm = "";
    private string _tagPincel = "";

    private Lancamento? _ultimoExcluido;
    private long? _excluirPendente;
    private RelacionamentosDoLancamento.Retrato? _ultimoRetrato;
    private TransferenciaGuardada? _transferenciaExcluida;
    private (CompraParcelada, IReadOnlyList<Lancamento>)? _compraExcluida;
    private List<Lancamento> _loteExcluido = new();
    private List<long>? _excluirLotePendente;
    private Dictionary<long, DependentesDoExcluido> _dependentesDoLote = new();
    private Dictionary<long, RelacionamentosDoLancamento.Retrato> _retratosDoLote = new();

    private string? _resultadoImportacoes;
    private ImportacaoDaConta? _importacaoEscolhida;
    private long? _desfazerPendente;

    private string _transfData = "";
    private string _transfValor = "";
    private ContaDestinoVM? _transfDestino;
    private Dictionary<long, string> _pessoaDaConta = new();

    private BemOpcao? _novoBem;
    private readonly Dictionary<long, string> _bensSaidos = new();

    private readonly Dictionary<(string?, long?), PertinenciaDeCategorias> _pertinencias = new();
    private IReadOnlyList<NoDeCategoria>? _arvoreDasCategorias;
    private (string? Tipo, string? Natureza)? _contaDaPertinencia;
    private string? _sentidoDaCelula;
    private long? _categoriaDaCelulaAntes;
    private CategoriaOpcao? _categoriaDaCelula;
    private readonly Dictionary<long, string> _fichaPorCategoria = new();
    private long? _categoriaSugeridaPelaRegra;

    private string? _conciliacaoData;
    private string? _conciliacaoSaldoBanco;
    private bool _conciliacaoAtiva;

    private DestinoDaLinha? _transferenciaDaLinha;
    private PernaCandidata? _pernaNaOutraMoeda;
    private string _valorNaOutraMoeda = "";
    private int _vinculoTipo;
    private AplicacaoOpcao? _aplicacaoVinculada;
    private IReadOnlyList<long> _ofertaVinculoIds = Array.Empty<long>();
    private long? _ofertaVinculoAplicacao;
    private string _ofertaVinculoNome = "";

    private IReadOnlyList<long> _ofertaIds = Array.Empty<long>();
    private long? _ofertaCategoria;
    private (string Chave, long? Anterior, string Descricao, string Nome)? _regraParaDesfazer;

    private decimal _divisaoTotal;
    private string _divisaoRecusa = "";
    private bool _divisaoGravada;

    private EntreEmpresaESocioService.OpcaoDaLinha? _entreEscolhida;
    private OpcaoDaDespesaDaEmpresa? _empresaDaDespesa;
    private OpcaoDaDespesaDaEmpresa? _categoriaDaDespesa;

    private bool? _dividendoDisponivel;
    private bool _partesPedemEmpresa;
    private bool _mostravaDividendo;
    private string _competenciaDoDividendo = "";
    private string _nomeDaEmpresaNovaDoDividendo = "";
    private DividendoPjViewModel.SetorOpcao? _setorDoDividendo;
    private string? _vozDaEmpresaDoDividendo;
    private long? _idDaCategoriaJcp;
    private bool _idDaCategoriaJcpLido;
    private bool? _jcpDisponivel;
    private int _loteDividendosSemEmpresa;
    private int _loteDividendosDesfeitos;

    private long? _compromissoEmBaixa;
    private long? _pagoPerguntado;
    private string _dataDaBaixa = "";
    private string _valorDaBaixa = "";
    private string _vozDaBaixa = "";
    private CasamentoDeCompromisso.LinhaParaLigar? _linhaParaLigar;

    private EmprestimoDoLancamento.EmprestimoOpcao _emprestimoDaDevolucao = EmprestimoDoLancamento.NaoLigar;
    private bool _mostravaEmprestimo;
    private bool? _emprestimoDisponivel;
    private long? _idDaCategoriaDaDevolucao;
    private bool _idDaDevolucaoLido;
    private int _loteDevolucoesSemEmprestimo;
    private int _loteEmprestimosDesfeitos;
    private long? _idDaSaidaDoConcedido;
    private bool _idDaSaidaLido;
    private FormularioDoEmprestimoConcedidoVM? _formularioDoConcedido;
    private EmprestimoConcedido? _creditoDaSaida;

    private (long? Id, IReadOnlySet<long> Pagamento)? _catsDoTomado;
    private string _credor = "", _valorContratado = "", _parcelasDoEmprestimo = "", _taxaDoEmprestimo = "", _primeiroVencimento = "";
    private OpcaoDeCredor? _tipoDeCredor;
    private EmprestimoTomadoDoLancamento.ContratoOpcao _contratoDoPagamento = EmprestimoTomadoDoLancamento.NaoLigar;
    private EmprestimoTomadoDoLancamento.PagamentoOpcao? _opcaoDoPagamento;
    private bool _mostravaPagamento;
    private ContratoFinanciamento? _contratoDaEntrada;
    private string? _situacaoDoDebito;

    private bool? _contaEhDoExterior;
    private long? _dividendoEmEdicaoNoExterior;
    private DividendoDoExterior.AplicacaoOpcao? _aplicacaoDoExterior;
    private string _retidoNoExterior = "";
    private DividendoDoExterior.RetencaoOpcao? _retencaoNoExterior;

    private int _repeticaoEscolhida;
    private string _intervaloDaRepeticao = "2";
    private string _vezesDaRepeticao = "";

    private RelayCommand? _cmdAlternarFormularioCommand, _cmdFecharInclusaoNaLinhaCommand, _cmdTransferirCommand,
        _cmdConferirConciliacao, _cmdCancelarEdicaoLancamentoCommand, _cmdGravarEntreEmpresaESocio,
        _cmdAdicionarParte, _cmdGravarDivisao, _cmdDesfazerDivisao, _cmdDespesaDaEmpresa, _cmdCriarEmpresaDoDividendo,
        _cmdMarcarCompromissoPago, _cmdLigarCompromisso, _cmdFecharBaixaDoCompromisso, _cmdLancarCommand,
        _cmdLigarVinculoAsIrmasCommand, _cmdDispensarOfertaDeVinculoCommand, _cmdAplicarRegraAosAnterioresCommand,
        _cmdDesfazerRegra, _cmdDispensarOfertaDeRegraCommand, _cmdDesfazerExclusao;
    private RelayCommand<long?>? _cmdDesfazerImportacaoCommand, _cmdCancelarDesfazerImportacaoCommand, _cmdExcluirCommand,
        _cmdAbrirBaixaDoCompromisso;

    /// <summary>
    /// O extrato da conta no período (datas ISO), com a data de hoje da abertura e as preferências
    /// (os avisos silenciados).
    /// </summary>
    public ExtratoViewModel(SqliteConnection conn, long contaId, string desde, string ate, string? hojeIso,
        PreferenciasService? prefs = null)
    {
        _conn = conn;
        ContaId = contaId;
        De = desde;
        Ate = ate;
        _hojeIso = string.IsNullOrWhiteSpace(hojeIso) ? "0001-01-01" : hojeIso;
        _prefs = prefs;
        _contas = new ContaRepository(conn);
        _categorias = new CategoriaRepository(conn);
        _lanc = new LancamentoRepository(conn);
        _partes = new LancamentoParteRepository(conn);
        _transf = new TransferenciaRepository(conn);
        _tags = new TagRepository(conn);
        _anexos = new AnexoRepository(conn);
        _bens = new BemRepository(conn);
        _beneficiarios = new BeneficiarioRepository(conn);
        _prev = new PrevistoRepository(conn);
        _previsao = new PrevisaoService(conn);
        _extrato = new ExtratoService(conn);
        _regras = new RegraDeCategoriaRepository(conn);

        var conta = _contas.Obter(contaId);
        NomeDaConta = conta?.Nome.Trim() ?? "";
        Marca = MarcaDaConta(conn, contaId, NomeDaConta);

        Tronco = new TroncoDoExtratoVM("conta")
        {
            AoAlternarConciliado = AlternarConciliadoPelaTela,
            AoExcluir = ExcluirPelaTela,
            AoEditar = EditarLancamentoPelaTela,
            AoAnexar = id => _ = AnexarPelaTelaAsync(id),
            AoRemoverAnexo = RemoverAnexoPelaTela,
            AoDesunir = DesunirPelaTela,
            AoEtiquetar = EtiquetarPelaTela,
            AoAplicarCategoriaEmLote = AplicarCategoriaEmLote,
            AoMoverContaEmLote = MoverContaEmLote,
            AoConciliarEmLote = ConciliarEmLote,
            AoExcluirEmLote = ExcluirEmLote,
            AoComecarInclusao = ComecarInclusaoNaLinha,
            AoAbrirCategoriaNaLinha = AbrirCategoriaNaCelula,
            AoGravarCategoriaNaLinha = GravarCategoriaNaCelula,
        };
        // A linha de inclusão do próprio tronco escreve nos campos deste extrato.
        Tronco.EditorDaLinha = this;
        Tronco.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(TroncoDoExtratoVM.IncluindoNaLinha))
            {
                OnPropertyChanged(nameof(MostraFormularioDeBaixo));
                OnPropertyChanged(nameof(MostraBotaoDoFormulario));
            }
        };

        RecarregarCategoriasDoLancamento();
        RecarregarParaQuem();
        RecarregarBeneficiarios();
        RecarregarBens();
        RecarregarContasDestino();
        RecarregarDestinosDaLinha();
        RecarregarAplicacoesParaVinculo();
        _novaCategoria = CategoriasDoLancamento.FirstOrDefault();
        _tipoDeCredor = TiposDeCredorDoEmprestimo[0];
        TransfData = HojeNaTela();
        ConciliacaoData = HojeNaTela();
        Recarregar();
    }

    private static MarcaDaInstituicao MarcaDaConta(SqliteConnection conn, long contaId, string nome)
    {
        try
        {
            if (LogosDasInstituicoes.Ler(conn).DaConta(contaId) is { } marca) return marca;
        }
        catch (SqliteException) { /* base sem as tabelas das instituições: fica o monograma */ }
        var iniciais = string.Concat(nome.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(p => char.ToUpperInvariant(p[0])));
        return new MarcaDaInstituicao(nome, iniciais.Length > 0 ? iniciais : "?", "#6B7280", "monograma");
    }

    // ---- A conta, o período e o modo -----------------------------------------------------------

    /// <summary>A conta do extrato.</summary>
    public long ContaId { get; }

    /// <summary>O nome da conta.</summary>
    public string NomeDaConta { get; }

    /// <summary>O início do período (ISO).</summary>
    public string De { get; private set; }

    /// <summary>O fim do período (ISO).</summary>
    public string Ate { get; private set; }

    /// <summary>O tronco: as linhas do extrato com os gestos de cada uma.</summary>
    public TroncoDoExtratoVM Tronco { get; }

    /// <summary>O seletor de arquivos (comprovantes), posto pela vista.</summary>
    public ISeletorDeArquivo? Seletor { get; set; }

    /// <summary>Abre a tela só com as linhas sem categoria.</summary>
    public bool SoSemCategoria
    {
        get => Tronco.SoSemCategoria;
        init => Tronco.SoSemCategoria = value;
    }

    /// <summary>O lançamento que a tela abre já em edição (o pedido da rota).</summary>
    public long? EditarAoAbrir
    {
        get => EditandoLancamentoId;
        init { if (value is { } id) EditarLancamentoPelaTela(id); }
    }

    /// <summary>A tela abre já no modo de conferir com o extrato da instituição.</summary>
    public bool ConferirAoAbrir
    {
        get => _modoConferir;
        init => ModoConferir = value;
    }

    /// <summary>O modo «Conferir com o extrato»: a conciliação em primeiro plano.</summary>
    public bool ModoConferir
    {
        get => _modoConferir;
        set
        {
            if (!SetProperty(ref _modoConferir, value)) return;
            OnPropertyChanged(nameof(Titulo));
            if (value) { _conciliacaoAtiva = true; AtualizarConciliacao(); }
        }
    }

    /// <summary>A linha em edição (o lápis da linha) está aberta.</summary>
    public bool EmEdicaoDeLancamento => EditandoLancamentoId is not null;

    /// <summary>As linhas do extrato, com o saldo acumulado.</summary>
    public ObservableCollection<LinhaExtratoVM> Linhas { get; } = new();

    // ---- Os campos do lançamento ---------------------------------------------------------------

    public string NovaData { get => _novaData; set { if (SetProperty(ref _novaData, value ?? "")) LimparVozDeGesto(); } }

    public string NovaDescricao
    {
        get => _novaDescricao;
        set
        {
            if (!SetProperty(ref _novaDescricao, value ?? "")) return;
            LimparVozDeGesto();
            SugerirCategoriaPelaRegra();
        }
    }

    public string NovoIrRetido { get => _novoIrRetido; set => SetProperty(ref _novoIrRetido, value ?? ""); }
    public string NovoInssRetido { get => _novoInssRetido; set => SetProperty(ref _novoInssRetido, value ?? ""); }
    public string NovaFontePagadora { get => _novaFontePagadora; set => SetProperty(ref _novaFontePagadora, value ?? ""); }

    /// <summary>As categorias do campo: «sem categoria», as classes (que não recebem dinheiro) e as específicas.</summary>
    public ObservableCollection<CategoriaOpcao> CategoriasDoLancamento { get; } = new();

    public CategoriaOpcao? NovaCategoria
    {
        get => _novaCategoria;
        set
        {
            if (!SetProperty(ref _novaCategoria, value)) return;
            OnPropertyChanged(nameof(MostraParaQuem));
            OnPropertyChanged(nameof(EhJcpNaLinha));
            NotificarDividendo();
            NotificarEmprestimo();
            NotificarEmprestimoTomado();
        }
    }

    /// <summary>«Para quem» foi a despesa: o dono da conta ou uma pessoa do cadastro.</summary>
    public ObservableCollection<ParaQuemOpcao> ParaQuemOpcoes { get; } = new();
    public ParaQuemOpcao? NovoParaQuem { get => _novoParaQuem; set => SetProperty(ref _novoParaQuem, value); }

    /// <summary>A categoria pede «para quem» (dedutível ou da ficha de pagamentos) e há pessoa para escolher.</summary>
    public bool MostraParaQuem => PedeParaQuemDaCategoria(NovaCategoria) && ParaQuemOpcoes.Count > 1;

    /// <summary>Os beneficiários do cadastro (a fonte pagadora ou quem recebeu), filtrados pela busca.</summary>
    public ObservableCollection<BeneficiarioOpcao> BeneficiariosDoLancamento { get; } = new();
    public BeneficiarioOpcao? NovoBeneficiario { get => _novoBeneficiario; set => SetProperty(ref _novoBeneficiario, value); }

    public string BuscaBeneficiario
    {
        get => _buscaBeneficiario;
        set { if (SetProperty(ref _buscaBeneficiario, value ?? "")) RecarregarBeneficiarios(); }
    }

    /// <summary>O pagamento da empresa a uma pessoa física segue no IR da pessoa.</summary>
    public bool VaiParaOIrDaPessoa { get => _vaiParaOIrDaPessoa; set => SetProperty(ref _vaiParaOIrDaPessoa, value); }

    /// <summary>Os bens para o campo «Bem» da linha.</summary>
    public ObservableCollection<BemOpcao> Bens { get; } = new();

    /// <summary>As contas para onde o dinheiro pode ir numa transferência.</summary>
    public ObservableCollection<ContaDestinoVM> ContasDestino { get; } = new();

    public ObservableCollection<DestinoDaLinha> DestinosDaLinha { get; } = new();
    public ObservableCollection<PernaCandidata> PernasNaOutraMoeda { get; } = new();
    public ObservableCollection<AplicacaoOpcao> AplicacoesParaVinculo { get; } = new();
    public ObservableCollection<ImportacaoDaConta> ImportacoesDaConta { get; } = new();
    public ObservableCollection<ParteDaDivisaoVM> PartesDaDivisao { get; } = new();

    public IReadOnlyList<OpcaoDaDespesaDaEmpresa> EmpresasDaDespesa { get; private set; } = Array.Empty<OpcaoDaDespesaDaEmpresa>();
    public IReadOnlyList<OpcaoDaDespesaDaEmpresa> CategoriasDaDespesaDaEmpresa { get; private set; } = Array.Empty<OpcaoDaDespesaDaEmpresa>();
    public IReadOnlyList<EntreEmpresaESocioService.OpcaoDaLinha> OpcoesEntreEmpresaESocio { get; private set; } = Array.Empty<EntreEmpresaESocioService.OpcaoDaLinha>();
    public IReadOnlyList<DividendoDoLancamento.EmpresaOpcao> EmpresasDoDividendo { get; private set; } = Array.Empty<DividendoDoLancamento.EmpresaOpcao>();
    public IReadOnlyList<EmprestimoDoLancamento.EmprestimoOpcao> EmprestimosDaDevolucao { get; private set; } = Array.Empty<EmprestimoDoLancamento.EmprestimoOpcao>();
    public IReadOnlyList<EmprestimoTomadoDoLancamento.ContratoOpcao> ContratosDoPagamento { get; private set; } = Array.Empty<EmprestimoTomadoDoLancamento.ContratoOpcao>();
    public IReadOnlyList<EmprestimoTomadoDoLancamento.PagamentoOpcao> OpcoesDoPagamento { get; private set; } = Array.Empty<EmprestimoTomadoDoLancamento.PagamentoOpcao>();
    public IReadOnlyList<CasamentoDeCompromisso.LinhaParaLigar> LinhasParaLigarNaBaixa { get; private set; } = Array.Empty<CasamentoDeCompromisso.LinhaParaLigar>();

    /// <summary>O que a conferência com o extrato da instituição disse.</summary>
    public string? ConciliacaoResultado { get; private set; }

    /// <summary>A oferta de aplicar a regra aprendida às outras linhas sem categoria.</summary>
    public string? OfertaDeRegra { get; private set; }
    public bool TemOfertaDeRegra => !string.IsNullOrEmpty(OfertaDeRegra);
    public bool PodeAplicarRegra => _ofertaCategoria is not null && _ofertaIds.Count > 0;
    public bool PodeDesfazerRegra => _regraParaDesfazer is not null;
    public string RotuloAplicarRegra => _ofertaIds.Count == 1 ? "Aplicar à outra linha" : $"Aplicar às outras {_ofertaIds.Count}";
    public string RotuloDispensarRegra => PodeAplicarRegra ? "Agora não" : "Fechar";

    // ---- O gráfico dos meses e a linha do saldo ------------------------------------------------

    /// <summary>Quantos meses o gráfico de barras mostra.</summary>
    public int MesesDoGrafico { get; set; } = 12;

    public ObservableCollection<BarraMesVM> GraficoBarras { get; } = new();
    public bool GraficoSemMovimento { get; private set; } = true;
    public bool TemGrafico => !GraficoSemMovimento;

    /// <summary>Os pontos da linha do acumulado («x,y x,y …»).</summary>
    public string PontosLinha { get; private set; } = "";

    /// <summary>A linha curta do saldo dos últimos dias.</summary>
    public GraficoVM GraficoDoSaldo { get; } = new("Saldo dos últimos dias");

    // ---- Os nomes derivados --------------------------------------------------------------------

    /// <summary>Há exclusão que dá para desfazer.</summary>
    public bool PodeDesfazerExclusao =>
        _ultimoExcluido is not null || _loteExcluido.Count > 0 || _transferenciaExcluida is not null || _compraExcluida is not null;

    private bool EmprestimoDisponivel => _emprestimoDisponivel ??= new EmprestimoDoLancamento(_conn).Disponivel;

    private long? IdDaCategoriaDaDevolucao
    {
        get
        {
            if (!_idDaDevolucaoLido)
            {
                _idDaCategoriaDaDevolucao = new EmprestimoDoLancamento(_conn).IdDaCategoria();
                _idDaDevolucaoLido = true;
            }
            return _idDaCategoriaDaDevolucao;
        }
    }

    private bool EhDaDevolucao(CategoriaOpcao? c) => c?.Id is { } id && id == IdDaCategoriaDaDevolucao;

    /// <summary>A data de hoje deste processo (a da abertura, ou o relógio do programa).</summary>
    private string HojeDoProcesso() => _hojeIso != "0001-01-01"
        ? _hojeIso
        : PerfilDoProcesso.Relogio().Agora.LocalDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static bool TinhaComprovante(Lancamento l) => l.AnexoId is not null;
    private static bool EstavaConciliado(Lancamento l) => l.Conciliado;
    private static string MesDoLancamento(Lancamento l) => l.Data.Length >= 7 ? l.Data[..7] : l.Data;
    private static string ChaveDoMes(string mes) => mes;
    private string AlertaDoMesRestaurado(string mes) => AlertaDeApuracaoGravada(mes + "-01");

    // ---- As listas dos campos ------------------------------------------------------------------

    /// <summary>
    /// Monta a lista de categorias: «sem categoria», depois a árvore pela natureza, com as classes
    /// (categorias com filhas) recuadas por nível e as específicas debaixo delas.
    /// </summary>
    private void RecarregarCategoriasDoLancamento()
    {
        CategoriasDoLancamento.Clear();
        _fichaPorCategoria.Clear();
        CategoriasDoLancamento.Add(new CategoriaOpcao(null, "— sem categoria —"));
        var todas = _categorias.Listar();
        var ativas = todas.Where(c => c.Ativa).ToList();
        var filhas = ativas.Where(c => c.PaiId is not null).GroupBy(c => c.PaiId!.Value).ToDictionary(g => g.Key, g => g.ToList());
        foreach (var c in ativas.Where(c => c.FichaPagamento is not null)) _fichaPorCategoria[c.Id] = c.FichaPagamento!;

        IEnumerable<Categoria> Folhas(Categoria c) => filhas.TryGetValue(c.Id, out var fs)
            ? fs.SelectMany(Folhas) : new[] { c };

        void Adicionar(Categoria c, int nivel)
        {
            var recuo = new string(' ', nivel * 2);
            if (filhas.TryGetValue(c.Id, out var fs))
            {
                CategoriasDoLancamento.Add(new CategoriaOpcao(c.Id, recuo + c.Nome.Trim(), true,
                    string.Join(", ", Folhas(c).Select(f => f.Nome.Trim())), c.Tratamento, c.Natureza));
                foreach (var f in fs.OrderBy(x => x.Nome, StringComparer.CurrentCultureIgnoreCase)) Adicionar(f, nivel + 1);
            }
            else
            {
                CategoriasDoLancamento.Add(new CategoriaOpcao(c.Id, recuo + c.Nome.Trim(), false, "", c.Tratamento, c.Natureza));
            }
        }

        var porId = ativas.Select(c => c.Id).ToHashSet();
        foreach (var raiz in ativas.Where(c => c.PaiId is null || !porId.Contains(c.PaiId.Value))
                     .OrderBy(c => c.Natureza == "receita" ? 1 : 0)
                     .ThenBy(c => c.Nome, StringComparer.CurrentCultureIgnoreCase))
            Adicionar(raiz, 0);
    }

    private void RecarregarParaQuem()
    {
        ParaQuemOpcoes.Clear();
        ParaQuemOpcoes.Add(new ParaQuemOpcao(null, "o dono da conta"));
        try
        {
            foreach (var (id, nome) in _conn.Query<(long Id, string Nome)>("SELECT id, nome FROM pessoa ORDER BY nome COLLATE NOCASE"))
                ParaQuemOpcoes.Add(new ParaQuemOpcao(id, nome));
        }
        catch (SqliteException) { /* sem o cadastro de pessoas: fica o dono da conta */ }
        _novoParaQuem = ParaQuemOpcoes[0];
    }

    private void RecarregarBeneficiarios()
    {
        var antes = _novoBeneficiario?.Id;
        BeneficiariosDoLancamento.Clear();
        BeneficiariosDoLancamento.Add(new BeneficiarioOpcao(null, "— sem beneficiário —"));
        var busca = _buscaBeneficiario.Trim();
        try
        {
            foreach (var b in _beneficiarios.Listar()
                         .Where(b => busca.Length == 0 || b.Nome.Contains(busca, StringComparison.CurrentCultureIgnoreCase)
                                     || (b.Documento ?? "").Contains(busca, StringComparison.Ordinal))
                         .OrderBy(b => b.Nome, StringComparer.CurrentCultureIgnoreCase))
                BeneficiariosDoLancamento.Add(new BeneficiarioOpcao(b.Id,
                    b.Nome.Trim() + (string.IsNullOrWhiteSpace(b.Documento) ? "" : " · " + b.Documento)));
        }
        catch (SqliteException) { /* sem a tabela: só «sem beneficiário» */ }
        NovoBeneficiario = BeneficiariosDoLancamento.FirstOrDefault(b => b.Id == antes) ?? BeneficiariosDoLancamento[0];
    }

    // ---- O lançamento: gravar, excluir, desfazer -----------------------------------------------

    /// <summary>O «Registrar» / «Gravar a edição» do formulário e da linha.</summary>
    private void Lancar() => GravarLancamentoDoFormulario();

    /// <summary>
    /// Exclui a linha pelo gesto da tela: a linha conciliada pede confirmação (o segundo clique
    /// exclui); a transferência sai com o par e a parcela da compra parcelada, com a compra inteira.
    /// A exclusão fica guardada para «Desfazer a exclusão».
    /// </summary>
    public void ExcluirPelaTela(long id)
    {
        if (Barrado(out var barrado)) { ResultadoLancamento = barrado; OnPropertyChanged(nameof(ResultadoLancamento)); return; }
        try
        {
            var l = _lanc.Obter(id);
            if (l is null)
            {
                ResultadoLancamento = "Esta linha não está mais na base.";
                Recarregar();
                OnPropertyChanged(nameof(ResultadoLancamento));
                return;
            }
            if (l.ParcelaId is not null)
            {
                ResultadoLancamento = "Esta linha é a parcela de um financiamento: ela sai pelo contrato (Investimentos › Financiamento), não por aqui. Nada foi excluído.";
                OnPropertyChanged(nameof(ResultadoLancamento));
                return;
            }
            if (l.Conciliado && _excluirPendente != id)
            {
                _excluirPendente = id;
                ResultadoLancamento = "Este lançamento está CONCILIADO — você conferiu que ele bate com o extrato. Clique de novo em excluir para excluir mesmo assim.";
                OnPropertyChanged(nameof(ResultadoLancamento));
                return;
            }
            _excluirPendente = null;
            ExigirEscrita();
            _ultimoExcluido = null;
            _transferenciaExcluida = null;
            _compraExcluida = null;
            _loteExcluido = new List<Lancamento>();
            string voz;
            if (l.TransferenciaId is { } tid)
            {
                var par = _conn.Query<long>("SELECT id FROM lancamento WHERE transferencia_id=@tid", new { tid })
                    .Select(i => _lanc.Obter(i)).Where(x => x is not null).Select(x => x!).ToList();
                _transferenciaExcluida = GuardarOPar(tid, par);
                ExcluirLancamento(id);
                voz = "Transferência excluída: saiu desta conta e da outra.";
            }
            else if (l.CompraParceladaId is { } compraId)
            {
                var compras = new CompraParceladaRepository(_conn, null);
                var compra = compras.Obter(compraId);
                var parcelas = _conn.Query<long>("SELECT id FROM lancamento WHERE compra_parcelada_id=@compraId", new { compraId })
                    .Select(i => _lanc.Obter(i)).Where(x => x is not null).Select(x => x!).ToList();
                // ExcluirEmBloco takes the installments and the purchase out in one transaction of its own.
                compras.ExcluirEmBloco(compraId);
                if (compra is not null) _compraExcluida = (compra, parcelas);
                Recarregar();
                voz = $"Compra parcelada excluída inteira: {Plural.De(parcelas.Count, "parcela saiu", "parcelas saíram")} do cartão.";
            }
            else
            {
                var dependentes = CapturarDependentes(id);
                ExcluirLancamento(id);
                _ultimoExcluido = l;
                _dependentesDoLote = new Dictionary<long, DependentesDoExcluido> { [l.Id] = dependentes };
                voz = "Lançamento excluído.";
            }
            ResultadoLancamento = voz + " Saldo: " + SaldoFinalFmt
                + (_ultimoRetrato is { } rt ? RelacionamentosDoLancamento.Voz(new[] { rt }) : "")
                + " Para trazê-lo de volta, clique em «Desfazer a exclusão»."
                + AlertaDeApuracaoGravada(l.Data);
        }
        catch (Exception ex)
        {
            ResultadoLancamento = "Não deu para excluir: " + MensagemDeErroDaBase.Para(ex, "gravação");
        }
        OnPropertyChanged(nameof(ResultadoLancamento));
        OnPropertyChanged(nameof(PodeDesfazerExclusao));
    }

    /// <summary>Desfaz a última exclusão desta tela: a linha, a transferência, a compra ou o lote.</summary>
    private void DesfazerExclusao()
    {
        if (_loteExcluido.Count > 0) { DesfazerOLote(); return; }
        if (_compraExcluida is not null) { DesfazerACompraExcluida(); return; }
        try
        {
            ExigirEscrita();
            if (_transferenciaExcluida is { } guardada)
            {
                RestaurarOPar(guardada);
                _transferenciaExcluida = null;
                Recarregar();
                ResultadoLancamento = "Transferência restaurada nas duas contas. Saldo: " + SaldoFinalFmt;
            }
            else if (_ultimoExcluido is { } antigo)
            {
                var novo = _lanc.Inserir(antigo with { Id = 0, AnexoId = null }, null);
                if (_dependentesDoLote.TryGetValue(antigo.Id, out var dependentes)) RestaurarDependentes(dependentes, novo.Id);
                if (_ultimoRetrato is { } rt) RestaurarRetrato(rt, novo.Id);
                _ultimoExcluido = null;
                _ultimoRetrato = null;
                _dependentesDoLote = new Dictionary<long, DependentesDoExcluido>();
                Recarregar();
                ResultadoLancamento = "Lançamento restaurado. Saldo: " + SaldoFinalFmt
                    + (antigo.AnexoId is not null ? " O comprovante não volta — anexe de novo." : "")
                    + (antigo.Conciliado ? " Ele estava CONCILIADO e voltou conferido — se algo mudou no extrato da instituição, confira de novo." : "")
                    + AlertaDeApuracaoGravada(antigo.Data);
            }
            else
            {
                ResultadoLancamento = "Não há exclusão para desfazer.";
            }
        }
        catch (Exception ex)
        {
            ResultadoLancamento = "Não deu para desfazer: " + MensagemDeErroDaBase.Para(ex, "gravação");
        }
        OnPropertyChanged(nameof(ResultadoLancamento));
        OnPropertyChanged(nameof(PodeDesfazerExclusao));
    }

    // ---- IR retido, contracheque e a ficha de pagamentos ---------------------------------------

    /// <summary>O IR retido na fonte digitado (opcional); só numa entrada. Null quando vale.</summary>
    private string? LerIrRetido(decimal valor, out decimal? irRetido)
    {
        irRetido = null;
        if (string.IsNullOrWhiteSpace(NovoIrRetido)) return null;
        var lido = DinheiroDigitado.Ler(NovoIrRetido);
        if (!lido.EhOk) return "IR retido: " + lido.Mensagem + " Nada foi gravado.";
        if (lido.Valor == 0m) return null;
        if (valor <= 0m)
            return "O IR retido na fonte é de um RECEBIMENTO (salário, aluguel, serviço): esta linha é uma saída. Deixe o campo em branco. Nada foi gravado.";
        if (lido.Valor >= valor)
            return "O IR retido não pode ser maior que o valor recebido (o líquido). Confira os dois. Nada foi gravado.";
        irRetido = lido.Valor;
        return null;
    }

    /// <summary>O INSS retido e a fonte pagadora do contracheque (opcionais). Null quando valem.</summary>
    private string? LerContracheque(decimal valor, out decimal? inssRetido, out string? fontePagadora)
    {
        inssRetido = null;
        fontePagadora = string.IsNullOrWhiteSpace(NovaFontePagadora) ? null : NovaFontePagadora.Trim();
        if (string.IsNullOrWhiteSpace(NovoInssRetido)) return null;
        var lido = DinheiroDigitado.Ler(NovoInssRetido);
        if (!lido.EhOk) return "INSS retido: " + lido.Mensagem + " Nada foi gravado.";
        if (lido.Valor == 0m) return null;
        if (valor <= 0m)
            return "O INSS retido é de um RECEBIMENTO (salário): esta linha é uma saída. Deixe o campo em branco. Nada foi gravado.";
        inssRetido = lido.Valor;
        return null;
    }

    /// <summary>
    /// A categoria vai à ficha de pagamentos da declaração: sem o beneficiário, o aviso diz que ele
    /// falta para a ficha sair completa.
    /// </summary>
    private string AvisoDaFicha(long? categoriaId, long? beneficiarioId)
    {
        if (categoriaId is not { } id || !_fichaPorCategoria.TryGetValue(id, out var ficha)) return "";
        return beneficiarioId is null
            ? $" Esta categoria vai à ficha «{ficha}» da declaração: diga o beneficiário (quem recebeu, com o CPF ou CNPJ) para a linha sair completa no Espelho."
            : $" Vai à ficha «{ficha}» da declaração, com o beneficiário escolhido.";
    }

    /// <summary>Grava o «segue no IR da pessoa» do pagamento feito pela conta da empresa.</summary>
    private void GravarOSimDoIr(long id)
    {
        try
        {
            if (PagamentoDaEmpresaNoIr.Disponivel(_conn) && PagamentoDaEmpresaNoIr.ContaDeEmpresa(_conn, ContaId))
                PagamentoDaEmpresaNoIr.Definir(_conn, id, VaiParaOIrDaPessoa);
        }
        catch (SqliteException) { /* sem a coluna: o sim fica de fora */ }
        VaiParaOIrDaPessoa = false;
    }

    // ---- O dividendo no lote -------------------------------------------------------------------

    private void IniciarDividendoNoLote()
    {
        _loteDividendosSemEmpresa = 0;
        _loteDividendosDesfeitos = 0;
    }

    private void DividendoNoLote(long id, long categoriaId, decimal valor)
    {
        if (!DividendoDisponivel || ContaEhDoExterior) return;
        var tipo = TipoDaDistribuicao(CategoriasDoLancamento.FirstOrDefault(c => c.Id == categoriaId));
        var ded = new DividendoDoLancamento(_conn);
        var lig = ded.DaLinha(id);
        if (tipo is not null)
        {
            if (valor > 0m && (lig is null || lig.Tipo != tipo)) _loteDividendosSemEmpresa++;
            return;
        }
        if (lig is not null && ded.Desligar(id).Length > 0) _loteDividendosDesfeitos++;
    }

    private string VozDoDividendoNoLote(long categoriaId)
    {
        var sem = _loteDividendosSemEmpresa > 0
            ? " " + Plural.De(_loteDividendosSemEmpresa, "distribuição ficou", "distribuições ficaram")
              + " sem dizer de qual empresa veio: edite cada linha (Editar) e escolha «De qual empresa»."
            : "";
        var desfeitos = _loteDividendosDesfeitos > 0
            ? $" {Plural.De(_loteDividendosDesfeitos, "ligação a dividendo de PJ foi desfeita", "ligações a dividendo de PJ foram desfeitas")} com a troca da categoria."
            : "";
        return sem + desfeitos;
    }

    /// <summary>
    /// A new entry has a distribution to tie: a company chosen for it, or — in an account abroad —
    /// an income category whose dividend goes to an investment abroad. A plain entry has nothing to
    /// tie or untie.
    /// </summary>
    private bool TemDividendoALigar((long PjId, int Ano, int Mes, string Tipo)? alvo) => alvo is not null || MostraDividendoDoExterior;

    // ---- O dividendo da conta do exterior ------------------------------------------------------

    /// <summary>A conta é do exterior: o dividendo liga a uma aplicação de IRPF › Bens e renda no exterior.</summary>
    public bool ContaEhDoExterior => _contaEhDoExterior ??= DividendoDoExterior.EhContaDoExterior(_conn, ContaId);

    /// <summary>O dividendo desta linha vai a uma aplicação do exterior: entrada numa categoria de distribuição.</summary>
    public bool MostraDividendoDoExterior => ContaEhDoExterior && TipoDaDistribuicao(NovaCategoria) is not null;

    public IReadOnlyList<DividendoDoExterior.AplicacaoOpcao> OpcoesDeAplicacaoDoExterior { get; private set; } = Array.Empty<DividendoDoExterior.AplicacaoOpcao>();
    public DividendoDoExterior.AplicacaoOpcao? AplicacaoDoExterior { get => _aplicacaoDoExterior; set => SetProperty(ref _aplicacaoDoExterior, value); }
    public string RetidoNoExterior { get => _retidoNoExterior; set => SetProperty(ref _retidoNoExterior, value ?? ""); }
    public IReadOnlyList<DividendoDoExterior.RetencaoOpcao> OpcoesDaRetencaoNoExterior { get; private set; } = Array.Empty<DividendoDoExterior.RetencaoOpcao>();
    public DividendoDoExterior.RetencaoOpcao? RetencaoNoExterior { get => _retencaoNoExterior; set => SetProperty(ref _retencaoNoExterior, value); }

    private void CarregarExterior(long? id)
    {
        _dividendoEmEdicaoNoExterior = id;
        if (!ContaEhDoExterior) { NotificarExterior(); return; }
        var svc = new DividendoDoExterior(_conn);
        if (!svc.Disponivel) { NotificarExterior(); return; }
        OpcoesDeAplicacaoDoExterior = svc.Opcoes(ContaId);
        var lig = id is { } l ? svc.DaLinha(l) : null;
        _aplicacaoDoExterior = lig is null ? null : OpcoesDeAplicacaoDoExterior.FirstOrDefault(o => o.Id == lig.AplicacaoId);
        _retidoNoExterior = lig is { Imposto: > 0m, LinhaDaRetencaoId: null } ? lig.Imposto.ToString("N2", BrDaDivisao) : "";
        var data = id is { } d ? _lanc.Obter(d)?.Data : null;
        OpcoesDaRetencaoNoExterior = data is { Length: >= 10 }
            ? svc.CandidatasARetencao(ContaId, data[..10], id)
            : new[] { DividendoDoExterior.NenhumaLinha };
        _retencaoNoExterior = OpcoesDaRetencaoNoExterior.FirstOrDefault(o => o.Id == (lig?.LinhaDaRetencaoId ?? 0))
                              ?? OpcoesDaRetencaoNoExterior.FirstOrDefault();
        NotificarExterior();
    }

    private void LimparExterior()
    {
        _dividendoEmEdicaoNoExterior = null;
        _aplicacaoDoExterior = null;
        _retidoNoExterior = "";
        _retencaoNoExterior = null;
        OpcoesDaRetencaoNoExterior = Array.Empty<DividendoDoExterior.RetencaoOpcao>();
        NotificarExterior();
    }

    private void NotificarExterior()
    {
        if (MostraDividendoDoExterior && OpcoesDeAplicacaoDoExterior.Count == 0)
        {
            try { OpcoesDeAplicacaoDoExterior = new DividendoDoExterior(_conn).Opcoes(ContaId); }
            catch (SqliteException) { OpcoesDeAplicacaoDoExterior = Array.Empty<DividendoDoExterior.AplicacaoOpcao>(); }
        }
        foreach (var p in new[] { nameof(ContaEhDoExterior), nameof(MostraDividendoDoExterior), nameof(OpcoesDeAplicacaoDoExterior),
                     nameof(AplicacaoDoExterior), nameof(RetidoNoExterior), nameof(OpcoesDaRetencaoNoExterior), nameof(RetencaoNoExterior) })
            OnPropertyChanged(p);
    }

    private decimal? RetidoNoExteriorLido(out string? recusa)
    {
        recusa = null;
        if (string.IsNullOrWhiteSpace(RetidoNoExterior)) return null;
        var lido = DinheiroDigitado.Ler(RetidoNoExterior);
        if (!lido.EhOk) { recusa = "Imposto retido lá fora: " + lido.Mensagem + " Nada foi gravado."; return null; }
        return lido.Valor;
    }

    /// <summary>O dividendo do exterior pede a aplicação e as PTAX do dia; null quando pode gravar.</summary>
    private string? RecusaDoExterior(decimal valor, string iso, long? dividendoId)
    {
        if (!MostraDividendoDoExterior || valor <= 0m) return null;
        if (AplicacaoDoExterior is not { Id: > 0 })
            return "Diga de qual aplicação do exterior veio este dividendo (o campo «Aplicação do exterior»), ou cadastre-a em IRPF › Bens e renda no exterior. Nada foi gravado.";
        var retido = RetidoNoExteriorLido(out var recusa);
        if (recusa is not null) return recusa;
        long? linhaDaRetencao = RetencaoNoExterior is { Id: > 0 } r ? r.Id : null;
        return new DividendoDoExterior(_conn).Recusa(ContaId, iso, valor, retido, linhaDaRetencao, dividendoId);
    }

    /// <summary>Liga (ou desliga) o dividendo desta linha à aplicação do exterior.</summary>
    private string AplicarExterior(long id)
    {
        if (!ContaEhDoExterior) return "";
        var svc = new DividendoDoExterior(_conn);
        if (!svc.Disponivel) return "";
        try
        {
            if (MostraDividendoDoExterior && AplicacaoDoExterior is { Id: > 0 } app && _lanc.Obter(id) is { Valor: > 0m })
            {
                var retido = RetidoNoExteriorLido(out _);
                long? linhaDaRetencao = RetencaoNoExterior is { Id: > 0 } r ? r.Id : null;
                return " " + svc.Ligar(id, app.Id, retido, linhaDaRetencao).Trim();
            }
            return svc.Desligar(id);
        }
        catch (InvalidOperationException ex) { return " Atenção: o dividendo não foi ligado à aplicação do exterior: " + ex.Message; }
    }

    /// <summary>A categoria trocada na célula numa conta do exterior: desliga o que não é mais dividendo.</summary>
    private string ExteriorDaCelula(long id, CategoriaOpcao escolhida, decimal valor)
    {
        var svc = new DividendoDoExterior(_conn);
        if (!svc.Disponivel) return "";
        if (TipoDaDistribuicao(escolhida) is not null && valor > 0m)
            return svc.DaLinha(id) is not null ? ""
                : " Para dizer de qual aplicação do exterior veio este dividendo, edite a linha (Editar): a aplicação e o imposto retido lá fora ficam lá.";
        return svc.Desligar(id);
    }

    // ---- Repetir o lançamento (a série na Agenda) ----------------------------------------------

    /// <summary>0 não repete, 1 todo mês, 2 a cada N meses (<see cref="OpcoesDeRepeticao"/>).</summary>
    public int RepeticaoEscolhida
    {
        get => _repeticaoEscolhida;
        set { if (SetProperty(ref _repeticaoEscolhida, Math.Clamp(value, 0, 2))) OnPropertyChanged(nameof(PedeIntervaloDaRepeticao)); }
    }

    public bool PedeIntervaloDaRepeticao => _repeticaoEscolhida == 2;

    /// <summary>De quantos em quantos meses, na repetição «a cada N meses».</summary>
    public string IntervaloDaRepeticao { get => _intervaloDaRepeticao; set => SetProperty(ref _intervaloDaRepeticao, value ?? ""); }

    /// <summary>Quantas vezes no total (com esta); em branco, até desativar.</summary>
    public string VezesDaRepeticao { get => _vezesDaRepeticao; set => SetProperty(ref _vezesDaRepeticao, value ?? ""); }

    private void LimparRepeticao()
    {
        RepeticaoEscolhida = 0;
        IntervaloDaRepeticao = "2";
        VezesDaRepeticao = "";
    }

    /// <summary>Lê a repetição pedida; null quando não repete ou quando vale (o que ler vai em <paramref name="repeticao"/>).</summary>
    private string? RecusaDaRepeticao(DateTime data, out (int Intervalo, int? Vezes)? repeticao)
    {
        repeticao = null;
        if (_repeticaoEscolhida == 0) return null;
        var intervalo = 1;
        if (_repeticaoEscolhida == 2
            && (!int.TryParse(IntervaloDaRepeticao.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out intervalo) || intervalo is < 2 or > 12))
            return $"«{IntervaloDaRepeticao}» não é um intervalo: a repetição «a cada N meses» vai de 2 a 12 meses. Nada foi gravado.";
        int? vezes = null;
        if (!string.IsNullOrWhiteSpace(VezesDaRepeticao))
        {
            if (!int.TryParse(VezesDaRepeticao.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var n) || n < 2)
                return $"«{VezesDaRepeticao}» não é um número de vezes: digite 2 ou mais, ou deixe em branco para repetir até desativar. Nada foi gravado.";
            vezes = n;
        }
        repeticao = (intervalo, vezes);
        return null;
    }

    /// <summary>Cria a série na Agenda a partir do lançamento gravado (ele é a primeira ocorrência, já baixada).</summary>
    private string AplicarRepeticao(Lancamento lancamento, (int Intervalo, int? Vezes)? repeticao)
    {
        if (repeticao is not { } r) return "";
        try
        {
            new RecorrenciaService(_conn).CriarSerieDoLancamento(lancamento.Id, lancamento.ContaId, lancamento.Data,
                lancamento.Valor, r.Intervalo, r.Vezes, lancamento.Descricao, lancamento.CategoriaId, HojeDoProcesso());
            LimparRepeticao();
            var cada = r.Intervalo == 1 ? "todo mês" : $"a cada {r.Intervalo} meses";
            return $" Repete {cada}" + (r.Vezes is { } v ? $", {v} vezes ao todo" : ", até desativar")
                + ": as próximas ocorrências estão na Agenda.";
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or SqliteException)
        {
            return " Atenção: a repetição não foi criada: " + MensagemDeErroDaBase.Para(ex, "gravação");
        }
    }
}

/// <summary>
/// The icon of each category on the statement row: a stroke geometry (path data, as the category
/// selector draws it) by the nature of the category's root — money coming in, money going out, the
/// company's movements, and what moves without being spent. A category whose root has no known
/// nature has no icon.
/// </summary>
public static class IconesDaArvore
{
    public const string Receita = "M12 3 V14 M7 9 L12 14 L17 9 M4 17 V20 H20 V17";
    public const string Despesa = "M12 14 V3 M7 8 L12 3 L17 8 M4 17 V20 H20 V17";
    public const string Juridica = "M4 21 V5 H14 V21 M14 10 H20 V21 M2 21 H22 M7 9 H11 M7 13 H11 M7 17 H11";
    public const string NaoConsumo = "M4 12 H20 M14 6 L20 12 L14 18";

    public static string? DaNatureza(string? natureza) => natureza switch
    {
        "receita" => Receita,
        "despesa" => Despesa,
        "juridica" => Juridica,
        "nao_consumo" => NaoConsumo,
        _ => null,
    };

    /// <summary>The icon of every category, taken from its root's nature (at most ten levels up).</summary>
    public static IReadOnlyDictionary<long, string> TracosPorCategoria(IReadOnlyList<Categoria> categorias)
    {
        var porId = new Dictionary<long, Categoria>();
        foreach (var c in categorias) porId[c.Id] = c;
        var icones = new Dictionary<long, string>();
        foreach (var c in categorias)
        {
            var raiz = c;
            for (var n = 0; n < 10 && raiz.PaiId is { } p && porId.TryGetValue(p, out var pai); n++) raiz = pai;
            if ((DaNatureza(raiz.Natureza) ?? DaNatureza(c.Natureza)) is { } icone) icones[c.Id] = icone;
        }
        return icones;
    }
}
