using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Import.Nota;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// «Importar nota de corretagem» (tela.import-nota): reads the brokerage notes of one or more PDFs
/// (a PDF may hold several notes), shows each note's trades with the costs spread over them and what
/// enters, and imports the included trades into the chosen brokerage account. A note already
/// imported whose costs now read differently can have its costs redone (the prices stay).
/// </summary>
public sealed class ImportNotaViewModel : ViewModelBase
{
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    private readonly SqliteConnection _conn;
    private readonly NotaImportService _servico;
    private readonly List<NotaPrevia> _previas = new();
    private int _indiceNotaEscolhida = -1;
    private ContaDoApp? _corretora;
    private string _caminhoArquivo = "";
    private string? _resultado;
    private string _status = "";

    public ImportNotaViewModel(SqliteConnection conn, INotaExtractor extrator)
    {
        _conn = conn;
        _servico = new NotaImportService(conn, extrator);
        CarregarCorretoras();
    }

    /// <summary>The file picker the view hands over once it is ready.</summary>
    public ISeletorDeArquivo? Seletor { get; set; }

    /// <summary>The PDF to read (the queue of the import opens the screen with it).</summary>
    public string CaminhoArquivo { get => _caminhoArquivo; set => SetProperty(ref _caminhoArquivo, value ?? ""); }

    /// <summary>The PDFs read together (a batch from the same broker); empty when only one was read.</summary>
    public ObservableCollection<string> ArquivosDoGrupo { get; } = new();
    public bool TemArquivosDoGrupo => ArquivosDoGrupo.Count > 1;

    public string Status { get => _status; private set => SetProperty(ref _status, value); }

    public string? Resultado
    {
        get => _resultado;
        private set { if (SetProperty(ref _resultado, value)) OnPropertyChanged(nameof(TemResultado)); }
    }
    public bool TemResultado => !string.IsNullOrEmpty(_resultado);

    public string RotuloPasso1 => "1. Escolha o PDF da nota de corretagem";

    // ---- Corretora --------------------------------------------------------------------------------

    /// <summary>The active brokerage (and investment) accounts in reais that receive the trades.</summary>
    public ObservableCollection<ContaDoApp> Corretoras { get; } = new();
    public ContaDoApp? CorretoraEscolhida
    {
        get => _corretora;
        set { if (SetProperty(ref _corretora, value)) NotificarConfirmar(); }
    }
    public bool TemAvisoCorretora => Corretoras.Count == 0;
    public string AvisoCorretora => "Não há conta de corretora cadastrada: crie a conta da corretora em Cadastros › Contas para importar a nota nela.";

    private void CarregarCorretoras()
    {
        Corretoras.Clear();
        try
        {
            foreach (var c in _conn.Query<(long id, string nome, string tipo, string? pessoa)>(
                         @"SELECT c.id, c.nome, c.tipo, p.nome FROM conta c LEFT JOIN pessoa p ON p.id = c.pessoa_id
                            WHERE c.ativa = 1 AND c.arquivada_em IS NULL AND c.tipo IN ('corretora','investimento') AND c.moeda = 'BRL'
                            ORDER BY (c.tipo = 'corretora') DESC, c.nome"))
                Corretoras.Add(new ContaDoApp(c.id, c.nome, c.tipo, c.pessoa ?? ""));
        }
        catch (SqliteException) { }
        if (Corretoras.Count == 1) _corretora = Corretoras[0];
        OnPropertyChanged(nameof(CorretoraEscolhida));
        OnPropertyChanged(nameof(TemAvisoCorretora));
    }

    // ---- Leitura ----------------------------------------------------------------------------------

    /// <summary>Reads the PDF in <see cref="CaminhoArquivo"/>.</summary>
    public RelayCommand AnalisarCommand => _cmdAnalisar ??= new RelayCommand(() =>
    {
        if (string.IsNullOrWhiteSpace(CaminhoArquivo)) { Status = "Escolha o PDF da nota."; return; }
        AnalisarVarios(new[] { CaminhoArquivo });
    });
    private RelayCommand? _cmdAnalisar;

    /// <summary>Picks one or more PDFs on disk and reads them.</summary>
    public AsyncRelayCommand EscolherDoDiscoCommand => _cmdEscolher ??= new AsyncRelayCommand(async () =>
    {
        if (Seletor is null) { Status = "Esta tela ainda não tem onde escolher arquivos."; return; }
        try
        {
            var escolhidos = await Seletor.EscolherVariosAsync("Notas de corretagem", "PDF", "*.pdf", "*.PDF");
            if (escolhidos.Count == 0) return;
            CaminhoArquivo = escolhidos[0];
            AnalisarVarios(escolhidos);
        }
        catch (SeletorIndisponivelException ex) { Status = ex.Message; }
    });
    private AsyncRelayCommand? _cmdEscolher;

    /// <summary>Reads every PDF given; each note found becomes one preview. A file that cannot be read is said and skipped.</summary>
    public void AnalisarVarios(IReadOnlyList<string> caminhos)
    {
        _previas.Clear();
        ArquivosDoGrupo.Clear();
        Resultado = null;
        var falhas = new List<string>();
        foreach (var caminho in caminhos)
        {
            ArquivosDoGrupo.Add(Path.GetFileName(caminho));
            try { _previas.AddRange(_servico.Analisar(Path.GetFileName(caminho), File.ReadAllBytes(caminho))); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or FormatException)
            {
                falhas.Add($"«{Path.GetFileName(caminho)}»: {ex.Message}");
            }
        }
        _indiceNotaEscolhida = _previas.Count > 0 ? 0 : -1;
        Status = _previas.Count == 0
            ? "Nenhuma nota de corretagem legível" + (falhas.Count > 0 ? ": " + string.Join(" · ", falhas) : " nos arquivos escolhidos.")
            : Plural.De(_previas.Count, "nota lida", "notas lidas") + (falhas.Count > 0 ? " · não lidos: " + string.Join(" · ", falhas) : "");
        // The seal that shows Status sits in the preview card; with no note read, the reason goes to Resultado.
        if (_previas.Count == 0) Resultado = Status;
        MostrarNota();
        OnPropertyChanged(nameof(TemArquivosDoGrupo));
    }

    // ---- As notas ----------------------------------------------------------------------------------

    /// <summary>One line per note read: number, trading day and broker.</summary>
    public IReadOnlyList<string> NotasDoArquivo => _previas
        .Select(p => $"Nota {p.Nota.NrNota} · pregão {DataDoDominio.ParaTela(p.Nota.DataPregaoIso) ?? p.Nota.DataPregaoIso} · {p.Nota.Corretora}"
                     + (p.NotaJaImportada ? " · já importada" : "")).ToList();
    public bool TemVariasNotas => _previas.Count > 1;

    public int IndiceNotaEscolhida
    {
        get => _indiceNotaEscolhida;
        set { if (value >= 0 && value < _previas.Count && SetProperty(ref _indiceNotaEscolhida, value)) MostrarNota(); }
    }

    /// <summary>The note on screen.</summary>
    public NotaPrevia? Previa => _indiceNotaEscolhida >= 0 && _indiceNotaEscolhida < _previas.Count ? _previas[_indiceNotaEscolhida] : null;
    public bool TemPrevia => Previa is not null;
    public ObservableCollection<ItemNotaVM> Itens { get; } = new();

    public string NumeroNota => Previa?.Nota.NrNota ?? "";
    public string DataPregao => Previa is { } p ? DataDoDominio.ParaTela(p.Nota.DataPregaoIso) ?? p.Nota.DataPregaoIso : "";
    public string CorretoraNome => Previa?.Nota.Corretora ?? "";
    public string Liquido => Previa is { } p ? p.Nota.LiquidoSigned.ToString("N2", Br) + (p.Nota.LiquidoSigned >= 0 ? " a receber" : " a pagar") : "";
    public bool TemBasePdf => Previa is not null;

    /// <summary>The note closes (trades and costs add up to the net) — the seal on screen.</summary>
    public bool SeloOk => Previa?.Fecha == true;
    public bool SeloNao => Previa is { Fecha: false };

    public string ResumoArquivo => Previa is not { } p ? ""
        : $"{Plural.De(p.Itens.Count, "negócio", "negócios")} · {Plural.De(p.Importaveis, "entra", "entram")} · custos rateados {p.SomaCustosRateados.ToString("N2", Br)}"
          + (p.NotaJaImportada ? " · esta nota já foi importada" : "")
          + (p.Erros.Count > 0 ? " · " + string.Join(" · ", p.Erros) : "");

    /// <summary>An already imported note whose costs now read differently.</summary>
    public bool CustosMudaram => Previa?.CustosQueMudaram.Count > 0;
    public string? PorQueNaoRefaz => Previa?.PorQueNaoRefaz;
    public bool TemPorQueNaoRefaz => !string.IsNullOrEmpty(PorQueNaoRefaz);
    public string RecadoRefazer => Previa is not { CustosQueMudaram.Count: > 0 } p ? ""
        : "Os custos desta nota, já importada, leem diferente agora: " + string.Join("; ",
            p.CustosQueMudaram.Select(c => $"{c.Ticker} ({c.Tipo} {c.Quantidade.ToString("N0", Br)} × {c.Preco.ToString("N2", Br)}): gravado {c.CustoGravado.ToString("N2", Br)}, lido {c.CustoLido.ToString("N2", Br)}"))
          + ". Refazer troca só os custos; preço e quantidade ficam.";

    public bool PossoRefazerTodosSemMudarPreco => _previas.Any(p => p.PodeRefazerCustos);
    public string RotuloRefazerTodos => "Refazer os custos de " + Plural.De(_previas.Count(p => p.PodeRefazerCustos), "nota", "notas");

    private void MostrarNota()
    {
        Itens.Clear();
        if (Previa is { } p)
            foreach (var i in p.Itens)
            {
                var vm = new ItemNotaVM(i);
                vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ItemNotaVM.Incluir)) NotificarConfirmar(); };
                Itens.Add(vm);
            }
        foreach (var n in new[] { nameof(NotasDoArquivo), nameof(TemVariasNotas), nameof(IndiceNotaEscolhida), nameof(Previa), nameof(TemPrevia),
                     nameof(NumeroNota), nameof(DataPregao), nameof(CorretoraNome), nameof(Liquido), nameof(TemBasePdf), nameof(SeloOk), nameof(SeloNao),
                     nameof(ResumoArquivo), nameof(CustosMudaram), nameof(PorQueNaoRefaz), nameof(TemPorQueNaoRefaz), nameof(RecadoRefazer),
                     nameof(PossoRefazerTodosSemMudarPreco), nameof(RotuloRefazerTodos) })
            OnPropertyChanged(n);
        NotificarConfirmar();
    }

    // ---- Importar -----------------------------------------------------------------------------------

    private int ParaGravar => _previas.Sum(p => p.ParaGravar);

    /// <summary>Why the import is locked, or null: nothing read, nothing included, or no account chosen.</summary>
    public string? MotivoSemConfirmacao =>
        _previas.Count == 0 ? "Leia uma nota antes de importar."
        : ParaGravar == 0 ? "Nenhum negócio marcado para entrar."
        : CorretoraEscolhida is null ? "Escolha a conta da corretora que recebe as operações."
        : null;
    public bool FonteConfirmada => MotivoSemConfirmacao is null;
    public string RotuloConfirmar => "Importar " + Plural.De(ParaGravar, "negócio", "negócios")
        + (_previas.Count > 1 ? " de " + Plural.De(_previas.Count, "nota", "notas") : "");

    private void NotificarConfirmar()
    {
        foreach (var n in new[] { nameof(MotivoSemConfirmacao), nameof(FonteConfirmada), nameof(RotuloConfirmar) }) OnPropertyChanged(n);
    }

    /// <summary>Imports the included trades of every note read into the chosen account.</summary>
    public RelayCommand ConfirmarCommand => _cmdConfirmar ??= new RelayCommand(Importar);
    private RelayCommand? _cmdConfirmar;
    /// <summary>The view's «Analisar a nota» button: reads the PDF in <see cref="CaminhoArquivo"/>.</summary>
    public RelayCommand ImportarCommand => AnalisarCommand;

    private void Importar()
    {
        if (MotivoSemConfirmacao is { } motivo) { Resultado = motivo; return; }
        if (Barrado(out var barrado)) { Resultado = barrado; return; }
        try
        {
            var r = _servico.Confirmar(_previas, CorretoraEscolhida!.Id);
            Resultado = $"Importado: {Plural.De(r.Gravados, "negócio gravado", "negócios gravados")} de {Plural.De(r.NotasGravadas, "nota", "notas")}"
                + (r.Pulados > 0 ? $"; {Plural.De(r.Pulados, "ficou de fora", "ficaram de fora")} (já importados ou desmarcados)" : "")
                + (r.NotasQueNaoFecham > 0 ? $"; {Plural.De(r.NotasQueNaoFecham, "nota não fecha", "notas não fecham")} e não entrou" : "")
                + ".";
            _previas.Clear();
            _indiceNotaEscolhida = -1;
            MostrarNota();
        }
        catch (Exception ex) when (ex is InvalidOperationException or SqliteException)
        {
            Resultado = ex is SqliteException ? MensagemDeErroDaBase.Para(ex, "gravação") : ex.Message;
        }
    }

    /// <summary>Redoes the costs of the note on screen (already imported; prices and quantities stay).</summary>
    public RelayCommand RefazerCustosDestaCommand => _cmdRefazer ??= new RelayCommand(() =>
    {
        if (Previa is not { PodeRefazerCustos: true } p) { Resultado = PorQueNaoRefaz ?? "Os custos desta nota não mudaram."; return; }
        Refazer(new[] { p });
    });
    private RelayCommand? _cmdRefazer;

    public RelayCommand RefazerTodosSemMudarPrecoCommand => _cmdRefazerTodos ??= new RelayCommand(() =>
        Refazer(_previas.Where(p => p.PodeRefazerCustos).ToList()));
    private RelayCommand? _cmdRefazerTodos;

    /// <summary>The notes whose costs were found changed, but whose trades changed too (a swap not redone here).</summary>
    public bool AchouTrocaNaoRefeita => _previas.Any(p => p.CustosQueMudaram.Count > 0 && p.PorQueNaoRefaz is not null);

    public string ResumoRelido { get; private set; } = "";

    private void Refazer(IReadOnlyList<NotaPrevia> notas)
    {
        if (notas.Count == 0) { Resultado = "Nenhuma nota com custos a refazer."; return; }
        if (Barrado(out var barrado)) { Resultado = barrado; return; }
        try
        {
            var feitos = notas.Sum(p => _servico.RefazerCustos(p));
            ResumoRelido = $"Custos refeitos em {Plural.De(feitos, "operação", "operações")} de {Plural.De(notas.Count, "nota", "notas")}; preço e quantidade ficaram.";
            Resultado = ResumoRelido;
            OnPropertyChanged(nameof(ResumoRelido));
            if (ArquivosDoGrupo.Count > 0 && File.Exists(CaminhoArquivo)) AnalisarVarios(new[] { CaminhoArquivo });
        }
        catch (Exception ex) when (ex is InvalidOperationException or SqliteException)
        {
            Resultado = ex is SqliteException ? MensagemDeErroDaBase.Para(ex, "gravação") : ex.Message;
        }
    }

    /// <summary>Opens the PDF on screen in the system's viewer.</summary>
    public RelayCommand AbrirNotaCommand => _cmdAbrirNota ??= new RelayCommand(() =>
    {
        if (!File.Exists(CaminhoArquivo)) { Status = "O arquivo da nota não está mais lá."; return; }
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(CaminhoArquivo) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { Status = "Não deu para abrir o PDF: " + ex.Message; }
    });
    private RelayCommand? _cmdAbrirNota;
}
