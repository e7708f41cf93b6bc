/*
 * Backs the screen that imports a bank statement file: it reads a chosen file, builds a preview of
 * its lines, lets the user filter and mark them, and reports what was imported. A path reaches
 * CaminhoArquivo by typing, through the native picker in Seletor, or from the head of the
 * FilaDeArquivos queue. AnalisarCommand then reads the file's bytes and hands them to Analisar,
 * and any failure surfaces as a sentence in ErroLeitura. Counters and labels are computed from
 * Previa and Itens on every read, so each change is followed by OnPropertyChanged calls that make
 * the view read them again. When the file also carries crypto operations, or belongs to another
 * import screen, OutraImportacao offers to open that screen through Navegar with the same file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Import.Pipeline;
using BRABELIX.App.Services;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

/// <summary>Importar extratos OFX, com prévia e duplicatas.</summary>
public sealed partial class ImportOfxViewModel : ViewModelBase
{
    /// <summary>
    /// The three helpers below are created in the constructor over the same SQLite connection that
    /// is kept in _conn.
    /// </summary>
    private readonly ImportService _import;
    private readonly MapeamentoImportRepository _mapa;
    private readonly RegraDeCategoriaRepository _regras;
    private readonly Microsoft.Data.Sqlite.SqliteConnection _conn;
    /// <summary>
    /// May be null, because the constructor's parameter defaults to null.
    /// </summary>
    private readonly PreferenciasService? _prefs;

    private RelayCommand? _cmdOutra;
    private RelayCommand? _cmdProximo;
    private IReadOnlyList<NoDeCategoria>? _arvoreDaPertinencia;
    public const string OrigemDaCripto = "sugestão do BRABELIX — confirme; para a apuração, registre a operação em Investimentos › Criptos";
    private long _contaParaMapear;
    private bool? _soCartao;
    private string? _soMoeda;
    private ContaDoApp? _contaEscolhida;
    private string? _avisoDaContaLembrada;
    private string? _vozDoPeriodoJaNaConta;
    private RelayCommand? _cmdCriarContaNaMoeda;
    private long? _contaGravada;
    private RelayCommand? _cmdCategorizar;
    private bool _ultimaDesfeita;
    private RelayCommand? _cmdDesfazerEstaImportacao;
    private string? _resultadoImport;
    private RelayCommand? _cmdConfirmarCommand;
    private bool _previaConsumida;
    private (string, string, bool, string, string)? _cabecalhoLido;
    private (string, string, bool, string, string)? _cabecalho;
    private (long?, string, string, string, string, string, string)? _propostaNova;
    private string? _vozDaContaDoArquivo;
    private long? _ultimaPessoaDaTela;
    private PessoaDaConta? _pessoaDaNovaConta;
    private RelayCommand? _cmdCriarContaDoArquivo;
    private (long?, long?, string, string)? _titularCache;
    public const string RotuloPeloTitular = "Transferência entre as suas contas, pelo nome do titular: par a encontrar. Entra sem categoria; quando o extrato da outra conta entrar, as duas linhas se unem. Se você sabe a conta do outro lado, escolha abaixo.";
    public const string RotuloTransferenciaPeloUsuario = "Transferência entre as suas contas, escolhida por você: escolha a conta do outro lado, ou dê o nome de uma conta nova sem conexão. Ao importar, a linha do outro lado nasce nela e as duas se unem, sem categoria.";
    private int _arquivosDaRevisao;
    private string? _vozDaRevisao;
    private RelayCommand? _cmdCriarAsQueFaltam;
    private string? _arquivoDoResultado;
    private bool _resultadoDoAnterior;
    private bool _verResultadoAnterior;
    private RelayCommand? _cmdVerAnterior;
    private ArquivoDaFila? _linhaDaUltimaImportacao;
    private bool _gravouAgora;
    private string? _filtroSincronizado;
    private int _geracaoDosItens;
    private object? _previaDoParaQuem;
    public const string CodigoRendimentoFii = "V2-15-02-04";
    private bool _verAsLinhas;
    private RelayCommand? _cmdVerAsLinhas;
    private RelayCommand? _cmdAnalisarDaFila;
    private RelayCommand? _cmdImportarDaFila;
    private RelayCommand? _cmdIgnorarDaFila;
    private string? _vozDoRodape;
    private RelayCommand? _cmdTerminar;
    private RelayCommand? _cmdVoltarALista;
    private AsyncRelayCommand? _cmdOutroArquivo;
    private object? _previaDasEmpresas;
    private bool _dividendoDisponivel;
    private bool _jcpDisponivel;
    private (long, bool)? _exteriorDaConta;
    private bool? _exteriorDisponivel;
    private (long, IReadOnlyList<DividendoDoExterior.AplicacaoOpcao>, DividendoDoExterior.PaisOpcao)? _aplicacoesDaConta;

    /// <summary>As linhas do extrato lido, na ordem da prévia.</summary>
    public ObservableCollection<ItemOfxVM> Itens { get; } = new();
    /// <summary>
    /// The three category lists start empty and can only be replaced from inside this class.
    /// </summary>
    public IReadOnlyList<CategoriaDaLista> CategoriasDoApp { get; private set; } = Array.Empty<CategoriaDaLista>();
    public IReadOnlyList<CategoriaDaLista> CategoriasParaSaida { get; private set; } = Array.Empty<CategoriaDaLista>();
    public IReadOnlyList<CategoriaDaLista> CategoriasParaEntrada { get; private set; } = Array.Empty<CategoriaDaLista>();
    public bool TraducaoDaPluggyLigada { get; set; } = true;
    public ObservableCollection<ContaDoApp> ContasDoApp { get; } = new();
    public List<(long, string)> UltimosParesAdotados { get; private set; } = new();
    private string _novaContaDoArquivoNome = "";
    public ObservableCollection<PessoaDaConta> PessoasDaBase { get; } = new();
    public ObservableCollection<ContaDaFila> RevisaoDaFila { get; } = new();
    public List<string> UltimosPagamentosJaUnidos { get; } = new();
    public List<string> UltimasTransferenciasJaUnidas { get; } = new();
    /// <summary>
    /// Both collections are readonly: their contents can change, but the instances are never
    /// replaced.
    /// </summary>
    private readonly ObservableCollection<ArquivoDaFila> _linhasAteAVez = new();
    private readonly ObservableCollection<ArquivoDaFila> _linhasDepoisDaVez = new();
    /// <summary>
    /// Keys compare ordinally and ignore case, so "A.OFX" and "a.ofx" share one entry.
    /// </summary>
    private readonly Dictionary<string, ContaDaFila> _revisaoPorArquivo = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts at -1, which differs from the initial 0 of _geracaoDosItens.
    /// </summary>
    private int _geracaoSincronizada = -1;
    /// <summary>
    /// Starts as an empty array rather than null, so code that reads it never needs a null check.
    /// </summary>
    private IReadOnlyList<ExtratoViewModel.ParaQuemOpcao> _opcoesDeParaQuem = Array.Empty<ExtratoViewModel.ParaQuemOpcao>();
    private HashSet<long> _categoriasDaFicha = new();
    public List<string> UltimasDivisoesRecusadas { get; } = new();
    private IReadOnlyList<DividendoDoLancamento.EmpresaOpcao> _opcoesDeEmpresa = Array.Empty<DividendoDoLancamento.EmpresaOpcao>();

    /// <summary>
    /// Builds the import, mapping and rule helpers on the given connection, then runs the account
    /// load and the wiring steps.
    /// </summary>
    public ImportOfxViewModel(Microsoft.Data.Sqlite.SqliteConnection conn, PreferenciasService? prefs = null)
    {
        _conn = conn;
        _prefs = prefs;
        _import = new ImportService(conn);
        _mapa = new MapeamentoImportRepository(conn);
        _regras = new RegraDeCategoriaRepository(conn);
        // The accounts are loaded before the setups below run, and the order of these calls is
        // kept as written.
        CarregarContasDoApp();
        LigarContaEPrevia();
        LigarFila();
        LigarEmpresaDaConta();
        LigarOpcoesDeEmprestimo();
        LigarExteriorDaConta();
    }

    private AsyncRelayCommand? _cmdOutraPasta;

    public BRABELIX.Import.Pipeline.Previa? Previa { get; private set; }

    private string _caminho = "";
    /// <summary>Caminho do arquivo a analisar.</summary>
    public string CaminhoArquivo { get => _caminho; set => SetProperty(ref _caminho, value); }

    /// <summary>A frase do erro de leitura, ou null quando leu.</summary>
    public string? ErroLeitura { get; private set; }

    private CommunityToolkit.Mvvm.Input.RelayCommand? _cmdAnalisarCommand;
    /// <summary>Ler o OFX, montar a prévia.</summary>
    public CommunityToolkit.Mvvm.Input.RelayCommand AnalisarCommand => _cmdAnalisarCommand ??= new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
    {
        // Cleared first, so a message from an earlier file does not stay on screen after a read
        // that succeeds.
        ErroLeitura = null;
        try
        {
            // A missing file sets its own message, notifies and returns, so it never reaches the
            // notify at the end.
            if (!System.IO.File.Exists(CaminhoArquivo)) { ErroLeitura = "Arquivo não encontrado: " + CaminhoArquivo; OnPropertyChanged(nameof(ErroLeitura)); return; }
            // ReadAllBytes loads the entire file into memory, and GetFileName strips the folder:
            // "C:\x\extrato.ofx" is passed as "extrato.ofx".
            Analisar(System.IO.File.ReadAllBytes(CaminhoArquivo), System.IO.Path.GetFileName(CaminhoArquivo));
        }
        catch (Exception ex) { ErroLeitura = "Não deu para ler o arquivo: " + ex.Message; }
        // Runs after both a normal read and the catch, so the view always rereads ErroLeitura.
        OnPropertyChanged(nameof(ErroLeitura));
    });

    private ISeletorDeArquivo? _seletor;
    /// <summary>Seletor nativo de arquivo.</summary>
    public ISeletorDeArquivo? Seletor
    {
        get => _seletor;
        // There is no equality check, so every assignment raises both names; TemSeletor is derived
        // from Seletor and has to be announced along with it.
        set { _seletor = value; OnPropertyChanged(nameof(Seletor)); OnPropertyChanged(nameof(TemSeletor)); }
    }

    public bool TemSeletor => Seletor is not null;

    private CommunityToolkit.Mvvm.Input.RelayCommand? _cmdEscolherArquivoCommand;
    /// <summary>Abre a caixa de arquivo e segue direto para a prévia.</summary>
    public CommunityToolkit.Mvvm.Input.RelayCommand EscolherArquivoCommand => _cmdEscolherArquivoCommand ??= new CommunityToolkit.Mvvm.Input.RelayCommand(async () =>
    {
        if (Seletor is null) return;
        string? arq;
        try
        {
            arq = await Seletor.EscolherAsync(
                "Escolha o extrato (OFX, CSV, a fatura BTG em PDF, XLS ou XLSX)",
                "Extrato ou fatura",
                ["*.ofx", "*.OFX", "*.csv", "*.CSV", "*.pdf", "*.PDF", "*.xls", "*.xlsx"]);
        }
        catch (SeletorIndisponivelException ex)
        {
            // When the picker reports it cannot open, its message is shown as the read error, and
            // the path is left unchanged.
            ErroLeitura = ex.Message;
            OnPropertyChanged(nameof(ErroLeitura));
            return;
        }
        if (string.IsNullOrWhiteSpace(arq)) return; // Cancelar não mexe na tela.
        // The path is set before the analysis runs, because AnalisarCommand reads CaminhoArquivo.
        CaminhoArquivo = arq;
        AnalisarCommand.Execute(null);
    });

    /// <summary>Nome do arquivo da prévia, vazio sem prévia.</summary>
    public string NomeDoArquivo => Previa is not null && !string.IsNullOrWhiteSpace(CaminhoArquivo)
        ? System.IO.Path.GetFileName(CaminhoArquivo) : "";

    /// <summary>Se a prévia foi montada.</summary>
    public bool TemPrevia => Previa is not null;
    /// <summary>Se tem alguma coisa na tela de resultado.</summary>
    public bool TemResultado => !string.IsNullOrEmpty(ResultadoImport) || PodeCategorizar;

    /// <summary>
    /// The four values that Filtro can take; the grid starts on the importable lines.
    /// </summary>
    public const string FiltroImportaveis = "importaveis";
    public const string FiltroJaNoArquivo = "arquivo";
    public const string FiltroTodos = "todos";
    public const string FiltroSemCategoria = "semcategoria";
    private string _filtro = FiltroImportaveis;
    /// <summary>Quais linhas da prévia aparecem na grade.</summary>
    public string Filtro
    {
        get => _filtro;
        set
        {
            // A null or empty value is ignored, and so is the value already set, so no
            // notification storm happens on a repeated click.
            if (string.IsNullOrEmpty(value) || _filtro == value) return;
            _filtro = value;
            NotificarFiltro();
        }
    }

    /// <summary>
    /// Each of the four booleans below mirrors one filter value. Setting one to true switches the
    /// filter, and setting it to false does nothing, so a radio button turning off cannot clear the
    /// choice.
    /// </summary>
    public bool SoImportaveis
    {
        get => _filtro == FiltroImportaveis;
        set { if (value) Filtro = FiltroImportaveis; }
    }

    public bool SoJaNoArquivo
    {
        get => _filtro == FiltroJaNoArquivo;
        set { if (value) Filtro = FiltroJaNoArquivo; }
    }

    public bool FiltroEhTodos
    {
        get => _filtro == FiltroTodos;
        set { if (value) Filtro = FiltroTodos; }
    }

    public bool SoSemCategoria
    {
        get => _filtro == FiltroSemCategoria;
        set { if (value) Filtro = FiltroSemCategoria; }
    }

    // Importáveis cuja classificação ficou em branco.
    private static bool SemCategoriaNaPrevia(ItemOfxVM i) =>
        i.EhImportavel && i.Item.CategoriaId is null && !i.EhModoTransferencia && !i.EhPagamentoDeFatura && !i.PeloNomeDoTitular;

    public string RotuloSoSemCategoria =>
        $"Só os sem categoria ({Itens.Count(i => SemCategoriaNaPrevia(i))})";

    /// <summary>O que já veio no arquivo: não entra e não é pseudo-saldo.</summary>
    private static bool JaNoArquivo(ItemOfxVM i) => !i.EhImportavel && !i.EhPseudo;

    /// <summary>A lista filtrada que a grade mostra.</summary>
    private readonly ObservableCollection<ItemOfxVM> _itensVisiveis = new();
    public IReadOnlyList<ItemOfxVM> ItensVisiveis => _itensVisiveis;

    /// <summary>
    /// FiltroTodos, and any unknown value, fall through to the default and show every line.
    /// </summary>
    private bool CabeNoFiltro(ItemOfxVM i) => _filtro switch
    {
        FiltroImportaveis => i.EhImportavel,
        FiltroJaNoArquivo => JaNoArquivo(i),
        FiltroSemCategoria => SemCategoriaNaPrevia(i),
        _ => true,
    };
    /// <summary>
    /// The labels count Itens each time they are read, so they stay correct only when
    /// NotificarFiltro or another notify makes the view read them again.
    /// </summary>
    public bool TemItens => Itens.Count > 0;
    public string RotuloSoImportaveis => $"Só o que entra ({Itens.Count(i => i.EhImportavel)})";
    public string RotuloSoJaNoArquivo => $"Só o que já está no arquivo ({Itens.Count(JaNoArquivo)})";
    public string RotuloTodos => $"Todos ({Itens.Count})";

    /// <summary>O filtro escondeu todas as linhas da prévia: aviso na tela.</summary>
    public bool FiltroEscondeTudo => Itens.Count > 0 && ItensVisiveis.Count == 0;
    /// <summary>
    /// Empty while something is visible; the importable filter gets its own sentence, and every
    /// other filter gets the generic one.
    /// </summary>
    public string VozDoFiltro =>
        !FiltroEscondeTudo ? ""
        : _filtro == FiltroImportaveis ? "Nenhuma linha nova para entrar — as já no arquivo estão em «Todos»."
        : "Nenhuma linha neste filtro — veja em «Todos».";
    private void NotificarFiltro()
    {
        // ANTES dos avisos: quem lê ItensVisiveis no notify já pega a lista do filtro novo.
        SincronizarVisiveis();
        // Every property that depends on the filter or on the counts is raised in one pass.
        foreach (var n in new[]
        {
            nameof(Filtro), nameof(SoImportaveis), nameof(SoJaNoArquivo), nameof(FiltroEhTodos),
            nameof(TemItens), nameof(RotuloSoImportaveis), nameof(RotuloSoJaNoArquivo), nameof(RotuloTodos),
            // Os filtros se acendem e se apagam um pelo outro.
            nameof(SoSemCategoria), nameof(RotuloSoSemCategoria),
            nameof(FiltroEscondeTudo), nameof(VozDoFiltro),
            nameof(TransferenciasAUnir), nameof(Marcados),
        }) OnPropertyChanged(n);
    }

    /// <summary>Quantas linhas estão com "Juntar" ligado.</summary>
    public int TransferenciasAUnir => Itens.Count(i => i.VaiUnir);

    /// <summary>Mudança de Incluir ou Unir numa linha refaz as contagens.</summary>
    private void AoMudarLinha(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only the Incluir and Unir changes of a line matter here; every other property change
        // returns at once.
        bool YnaReferenciaEdaLinha = e.PropertyName is nameof(ItemOfxVM.Incluir) or nameof(ItemOfxVM.Unir);
        if (!YnaReferenciaEdaLinha) return;
        OnPropertyChanged(nameof(TransferenciasAUnir));
        // Marked lines feed both the counter and the button text, so both are raised together.
        NotificarRotuloDoConfirmar();
    }

    public int Importaveis => Previa?.Importaveis ?? 0;

    /// <summary>O rótulo do confirmar ganha o "conferido".</summary>
    private bool _parouParaConferir;
    public bool ParouParaConferir
    {
        get => _parouParaConferir;
        // Raises only on a real change, and also raises RotuloDoConfirmar, whose suffix depends on
        // this flag.
        private set { if (_parouParaConferir != value) { _parouParaConferir = value; OnPropertyChanged(nameof(ParouParaConferir)); OnPropertyChanged(nameof(RotuloDoConfirmar)); } }
    }

    /// <summary>Quantas linhas estão marcadas para entrar.</summary>
    public int Marcados => Itens.Count(i => i.Incluir);

    /// <summary>O texto do botão de confirmar, na contagem das marcadas.</summary>
    public string RotuloDoConfirmar =>
        (Marcados == 0 ? "Nada marcado para importar" : "Importar " + Plural.De(Marcados, "lançamento", "lançamentos"))
        + (ParouParaConferir ? " (conferido)" : "");

    private void NotificarRotuloDoConfirmar()
    {
        OnPropertyChanged(nameof(Marcados));
        OnPropertyChanged(nameof(RotuloDoConfirmar));
    }

    /// <summary>Parcelas que casaram com um lançamento já existente na conta.</summary>
    public int ParcelasCasadas { get; private set; }

    public int JaLancados { get; private set; }

    public int DatadosPeloExtrato { get; private set; }

    public int FaturasPreenchidas { get; private set; }

    public int UltimosLigadosAAplicacao { get; private set; }

    public string? UltimaFraseDaAplicacaoAutomatica { get; private set; }

    public int UltimasNotasAmarradas { get; private set; }

    public int Duplicatas => Previa?.Duplicatas ?? 0;
    public int PseudoSaldos => Previa?.PseudoSaldos ?? 0;
    public int ParaGravar => Previa?.ParaGravar ?? 0;

    /// <summary>
    /// Formatted with pt-BR grouping and two decimals: 1234.5 becomes "1.234,50". No preview gives
    /// "0,00".
    /// </summary>
    public string SomaImportaveisFmt => (Previa?.SomaImportaveis ?? 0m).ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
    /// <summary>
    /// Needs both ends of the period. With either one null the text is empty, and TemPeriodo turns
    /// false.
    /// </summary>
    public string PeriodoFmt =>
        Previa is { De: not null } p && p.Ate is not null
            ? DataDoDominio.ParaTela(p.De) + " a " + DataDoDominio.ParaTela(p.Ate) : "";
    public bool TemPeriodo => PeriodoFmt.Length > 0;
    public int NaoLidas => Previa?.NaoLidas ?? 0;
    public bool TemNaoLidas => NaoLidas > 0;
    public string NaoLidasFmt => "não lidas: " + NaoLidas;
    public int PossiveisRepeticoes => Previa?.PossiveisRepeticoes ?? 0;
    public bool TemPossiveisRepeticoes => PossiveisRepeticoes > 0;
    public string PossiveisRepeticoesFmt => "possível repetição: " + PossiveisRepeticoes
        + " — a conta já tem lançamento com a mesma data, valor e histórico";
    /// <summary>
    /// One error per line, joined with newlines.
    /// </summary>
    public string ErrosDaPrevia => Previa is null ? "" : string.Join("\n", Previa.Erros);
    /// <summary>
    /// True only when a preview exists and its list is empty; no preview gives false.
    /// </summary>
    public bool PreviaVazia => Previa?.Itens is { Count: 0 };

    /// <summary>
    /// The explanation is picked in order: the other screen's sentence if one was found, then up to
    /// three read errors turned into sentences, then a generic hint.
    /// </summary>
    public string TextoDaPreviaVazia =>
        Previa is null ? ""
        : "Nenhuma transação foi encontrada neste arquivo. "
          + (OutraImportacao is { } o
              ? o.Frase
              : (Previa.Erros.Count > 0
                  ? string.Join(" ", Previa.Erros.Take(3).Select(FraseDoErro))
                  : "Confira se ele é o extrato da conta (OFX, CSV, PDF ou a planilha da instituição) e se tem movimentos no período."));

    /// <summary>A frase do erro com a inicial maiúscula e o ponto que fecha a frase.</summary>
    public static string FraseDoErro(string erro)
    {
        // A null or blank error gives an empty string.
        var texto = (erro ?? "").Trim();
        if (texto.Length == 0) return texto;
        // Example: "conta não encontrada" becomes "Conta não encontrada."; text that already ends
        // in '.', '?' or '!' gets no extra period.
        var frase = char.ToUpper(texto[0], CultureInfo.GetCultureInfo("pt-BR")) + texto[1..];
        return frase.EndsWith('.') || frase.EndsWith('?') || frase.EndsWith('!') ? frase : frase + ".";
    }

    private ImportacaoCerta? _outra;

    /// <summary>Arquivo que outra tela de importação abre: o botão oferece abri-la.</summary>
    public ImportacaoCerta? OutraImportacao
    {
        get => _outra;
        private set
        {
            // SetProperty returns false when the value is the same, and then the dependent texts
            // are not raised.
            if (!SetProperty(ref _outra, value)) return;
            OnPropertyChanged(nameof(TemOutraImportacao));
            OnPropertyChanged(nameof(RotuloDaOutraImportacao));
            OnPropertyChanged(nameof(TextoDaPreviaVazia));
            OnPropertyChanged(nameof(FraseDaOutraImportacaoComPrevia));
            OnPropertyChanged(nameof(TemFraseDaOutraImportacaoComPrevia));
        }
    }

    public bool TemOutraImportacao => OutraImportacao is not null;

    /// <summary>A frase da outra importação quando a prévia trouxe linhas.</summary>
    public string FraseDaOutraImportacaoComPrevia =>
        OutraImportacao is { } o && Previa is { Itens.Count: > 0 } ? o.Frase : "";

    public bool TemFraseDaOutraImportacaoComPrevia => FraseDaOutraImportacaoComPrevia.Length > 0;

    public string RotuloDaOutraImportacao =>
        OutraImportacao is { } o ? "Abrir «" + o.Tela + "» com este arquivo" : "";

    /// <summary>Os arquivos que vieram na mesma seleção, em linhas.</summary>
    public ObservableCollection<ArquivoDaFila> LinhasDaFila { get; } = new();
    /// <summary>
    /// Holds the full paths still waiting to be analysed; the head of the list is the next one.
    /// </summary>
    public ObservableCollection<string> FilaDeArquivos { get; } = new();
    public bool TemFila => FilaDeArquivos.Count > 0;
    /// <summary>
    /// The next file name has each underscore doubled before it goes into the label.
    /// </summary>
    public string RotuloDoProximo =>
        $"Analisar o próximo arquivo ({FilaDeArquivos.Count} na fila): {(FilaDeArquivos.Count > 0 ? System.IO.Path.GetFileName(FilaDeArquivos[0]).Replace("_", "__") : "")}";

    /// <summary>
    /// Appends the paths in order, skipping any already queued. Contains compares strings exactly,
    /// so paths that differ only in case are both kept.
    /// </summary>
    public void PorNaFila(IEnumerable<string> caminhos)
    {
        foreach (var caminho in caminhos)
        {
            if (!FilaDeArquivos.Contains(caminho)) FilaDeArquivos.Add(caminho);
        }
        OnPropertyChanged(nameof(TemFila));
        OnPropertyChanged(nameof(RotuloDoProximo));
        // Both queue views are rebuilt after the paths are added.
        MontarLinhasDaFila();
        MontarRevisaoDaFila();
    }

    /// <summary>Analisa o próximo arquivo da fila. O que não diz o número da conta
    /// fica com a conta do anterior, quando é da mesma família.</summary>
    public RelayCommand ProximoArquivoCommand => _cmdProximo ??= new RelayCommand(() =>
    {
        if (FilaDeArquivos.Count == 0) return;
        // The previous account and path are saved before the selection is cleared, so the analysis
        // of the new file can choose its own account.
        var anterior = ContaEscolhida;
        var caminhoAnterior = CaminhoArquivo;
        ContaEscolhida = null;
        // Takes the head of the queue and removes it, so each file is analysed once.
        CaminhoArquivo = FilaDeArquivos[0];
        FilaDeArquivos.RemoveAt(0);
        OnPropertyChanged(nameof(TemFila));
        OnPropertyChanged(nameof(RotuloDoProximo));
        AnalisarCommand.Execute(null);
        // The previous account is carried over only when the new analysis chose nothing, no
        // mapping applies, the file does not state its account number, and both files are of the
        // same family.
        if (anterior is not null && Previa is not null && ContaEscolhida is null
            && !ContaMapeada.HasValue && !ArquivoDizONumeroDaConta && MesmaFamilia(caminhoAnterior, CaminhoArquivo))
        {
            // Looked up again by Id in the current list; if that account is no longer listed,
            // nothing is chosen.
            var conta = ContasDoApp.FirstOrDefault(c => c.Id == anterior.Id);
            if (conta is not null)
            {
                ContaEscolhida = conta;
                VozDaContaDoArquivo = "Este arquivo não diz o número da conta: ficou escolhida «" + conta.Nome
                    + "», a do arquivo anterior. Se ele é de outra conta, troque antes de importar.";
                NotificarResumo();
            }
        }
    });

    /// <summary>O cashback do cartão.</summary>
    public const string CodigoDoCashback = "V2-16-01-02";

    public List<string> UltimosDividendosRecusados { get; } = new();
    public List<string> UltimosDividendosDoExteriorRecusados { get; } = new();

    private object? _previaDosEmprestimos;

    public List<string> UltimosEmprestimosRecusados { get; } = new();
    /// <summary>
    /// Starts with only the "do not link" option.
    /// </summary>
    private IReadOnlyList<BRABELIX.App.Services.EmprestimoDoLancamento.EmprestimoOpcao> _opcoesDeEmprestimo =
        new[] { BRABELIX.App.Services.EmprestimoDoLancamento.NaoLigar };

    /// <summary>
    /// Fills OutraImportacao after a preview: with lines it looks for crypto operations, and with
    /// an empty preview it asks which import screen the file belongs to.
    /// </summary>
    private void ProcurarOutraImportacao(byte[] bytes, string nomeArquivo)
    {
        // Cleared first, so a suggestion from the previous file cannot stay.
        OutraImportacao = null;
        // Com prévia: o extrato pode trazer operações de cripto, que entram em outra tela.
        if (Previa?.Itens is { Count: > 0 })
        {
            int operacoes;
            // Any failure while counting is treated as zero operations, which leaves no
            // suggestion.
            try { operacoes = BRABELIX.Import.Btg.BtgCripto.OperacoesNoExtrato(bytes); }
            catch (Exception) { operacoes = 0; }
            if (operacoes == 0) return;
            // When the registry has no entry for the route, the route string itself is used as the
            // label.
            var rotulo = RegistroTelas.Achar("tela.import-b3")?.Rotulo ?? "tela.import-b3";
            OutraImportacao = new ImportacaoCerta("tela.import-b3", rotulo,
                $"Este extrato também traz {operacoes} {(operacoes == 1 ? "operação" : "operações")} de cripto, que {(operacoes == 1 ? "entra" : "entram")} em «{rotulo}», onde você informa a custódia. "
                + "Importe a conta aqui primeiro e depois use o botão ao lado: lá, a compra ou a venda se liga ao lançamento do dinheiro que esta conta já trouxe.");
            return;
        }
        // Prévia vazia: o arquivo pode ser de outra tela de importação.
        if (Previa?.Itens is not { Count: 0 }) return;
        TipoDeArquivo? tipo;
        // A failure while recognizing the file leaves no suggestion.
        try { tipo = ReconhecedorDeArquivo.Reconhecer(bytes, nomeArquivo); }
        catch (Exception) { return; }
        // An unknown file, or one recognized as this same OFX screen's file, offers nothing.
        if (tipo is null || tipo.Rota == "tela.import-ofx") return;
        var tela = RegistroTelas.Achar(tipo.Rota)?.Rotulo ?? tipo.Rota;
        OutraImportacao = new ImportacaoCerta(tipo.Rota, tela,
            tipo.Rota == "tela.import-nota"
                ? "Se este PDF for uma nota de corretagem, ela entra em «" + tela + "»: use o botão ao lado para abri-la com este arquivo."
                : $"Este arquivo é {tipo.Nome}: ele entra em «{tela}». Use o botão ao lado para abri-la com este arquivo.");
    }

    /// <summary>Abre a outra tela que o sondar achou, com este arquivo já dentro.</summary>
    public RelayCommand AbrirOutraImportacaoCommand => _cmdOutra ??= new RelayCommand(AbrirOutraImportacao);

    /// <summary>
    /// Opens the suggested screen, or explains how to reach it when no navigation is wired.
    /// </summary>
    private void AbrirOutraImportacao()
    {
        var outra = OutraImportacao;
        if (outra is null) return;
        // Without Navegar, the user is told to open the screen from the menu and pick the file
        // again.
        if (Navegar is null)
        {
            ErroLeitura = "Abra «" + outra.Tela + "» pelo menu Arquivo › Importar arquivo… e escolha este arquivo de novo.";
            OnPropertyChanged(nameof(ErroLeitura));
            return;
        }
        // The path is handed over before navigating, so it is already waiting for that route when
        // the screen opens.
        ArquivoParaImportar.Entregar(outra.Rota, CaminhoArquivo);
        var erro = Navegar(outra.Rota);
        // A non-null return from Navegar is the reason the screen did not open, and it is shown as
        // the read error.
        if (erro is not null)
        {
            ErroLeitura = "«" + outra.Tela + "» não abriu: " + erro;
            OnPropertyChanged(nameof(ErroLeitura));
        }
    }
}
