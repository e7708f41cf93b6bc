/*
 * Drives the screen that imports an old budget spreadsheet. A chosen .xlsx path and a year go to
 * Analisar, which asks PlanilhaDoOrcamentoService for a preview. It wraps the preview's rows and
 * months in item view models bound to Linhas and Meses. Each item receives Notificar as a
 * callback, so ticking a month or picking a category re-raises derived flags such as PodeTrazer.
 * Trazer writes the preview through the service, keeps the returned origin id and drops the
 * preview; Desfazer hands that id to ImportService to remove what was written. Every outcome,
 * including caught read, lock and database errors, is shown as text in Resultado.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Import;
using BRABELIX.Import.Pipeline;
using BRABELIX.Import.Planilha;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Trazer a planilha antiga. O usuário escolhe o xlsx, anda pela prévia mês a mês, escolhe a
/// categoria de cada linha e traz em uma pancada só. Depois, «Desfazer» devolve o que foi importado.
/// </summary>
public sealed partial class ImportPlanilhaViewModel : ViewModelBase
{
    /// <summary>
    /// Shared with the service and, in Desfazer, with a new ImportService, so reads, writes and
    /// undo all run on this one connection.
    /// </summary>
    private readonly SqliteConnection _conn;
    private readonly PlanilhaDoOrcamentoService _servico;
    /// <summary>
    /// ISO "yyyy-MM-dd" date passed to the service on every analysis; hojeIso lets the caller fix
    /// it instead of using today.
    /// </summary>
    private readonly string _hoje;
    private string _ano;
    private AsyncRelayCommand? _cmdEscolher;
    private RelayCommand? _cmdAnalisar, _cmdTrazer, _cmdDesfazer;

    public ObservableCollection<LinhaDaPlanilhaVM> Linhas { get; } = new();
    public ObservableCollection<MesDaPlanilhaVM> Meses { get; } = new();

    public ImportPlanilhaViewModel(SqliteConnection conn, string? hojeIso = null)
    {
        _conn = conn;
        _servico = new PlanilhaDoOrcamentoService(conn);
        var hoje = hojeIso ?? DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        _hoje = hoje;
        // The default year is the one before today: with hoje starting "2025", hoje[..4] parses to
        // 2025 and AnoTxt starts as "2024". A hojeIso shorter than four characters throws here.
        _ano = (int.Parse(hoje[..4], System.Globalization.CultureInfo.InvariantCulture) - 1)
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public ISeletorDeArquivo? Seletor { get; set; }

    private string _caminho = "";
    public string CaminhoArquivo { get => _caminho; set => SetProperty(ref _caminho, value); }

    // O ano diz em que ano os meses da planilha caíram: ela traz «jan» e não diz «jan/25».
    public string AnoTxt { get => _ano; set => SetProperty(ref _ano, value); }

    public PreviaDaPlanilha? Previa { get; private set; }
    /// <summary>
    /// True only when the grid was actually read, so a preview that carries only a refusal keeps
    /// the preview section hidden.
    /// </summary>
    public bool TemPrevia => Previa?.Grade is { Lida: true };

    private string _resultado = "";
    /// <summary>
    /// TemResultado is derived from Resultado, so its change is raised only when the text really
    /// changed.
    /// </summary>
    public string Resultado { get => _resultado; private set { if (SetProperty(ref _resultado, value)) OnPropertyChanged(nameof(TemResultado)); } }
    public bool TemResultado => Resultado.Length > 0;

    public string Recusa => Previa?.Recusa ?? "";
    public bool TemRecusa => Recusa.Length > 0;

    /// <summary>
    /// O resumo da grade lida: a aba, os meses (do primeiro ao último) e as linhas.
    /// Vazio antes de ler a grade — a linha de resumo some junto com a prévia.
    /// </summary>
    public string ResumoFmt
    {
        get
        {
            // The pattern also binds g. The summary then indexes g.Meses[0] and g.Meses[^1], so a
            // read grid is expected to have at least one month.
            if (Previa?.Grade is not { Lida: true } g) return "";
            var receitas = g.Linhas.Count(l => l.Receita);
            var onde = string.IsNullOrEmpty(g.Aba) ? "" : $@"aba «{g.Aba}» · ";
            // When the service only guessed the year from the month headers, the summary repeats
            // AnoTxt so the user can check it before importing.
            var ano = g.AnoAdivinhado ? $" (o cabeçalho só diz os meses: confira o ano, {AnoTxt})" : "";
            return $"{onde}{Plural.De(g.Meses.Count, "mês", "meses")}, de {PlanilhaDoOrcamentoService.MesPorExtenso(g.Meses[0])} a " +
                   $"{PlanilhaDoOrcamentoService.MesPorExtenso(g.Meses[^1])}{ano} · {Plural.De(g.Linhas.Count, "linha", "linhas")}: " +
                   $"{Plural.De(receitas, "de receita", "de receita")} e {Plural.De(g.Linhas.Count - receitas, "de despesa", "de despesa")}. " +
                   $"As linhas de total e de sobra ficam de fora (elas são a soma das outras).";
        }
    }

    /// <summary>Quantas linhas o usuário ainda precisa dizer a categoria.</summary>
    public int FaltamCategorias => Linhas.Count(l => l.FaltaCategoria);

    public string FaltamFmt => FaltamCategorias == 0
        ? "" : $"Escolha a categoria de {Plural.De(FaltamCategorias, "linha", "linhas")} (ou desmarque), e o «Trazer» libera.";

    /// <summary>
    /// Requires a read preview, no refusal, a decided category on every row, and at least one
    /// ticked month and one ticked row.
    /// </summary>
    public bool PodeTrazer => TemPrevia && !TemRecusa && FaltamCategorias == 0
                              && Meses.Any(m => m.Trazer) && Linhas.Any(l => l.Trazer);

    public long? UltimaOrigemId { get; private set; }

    /// <summary>
    /// Commands are created lazily and cached in fields, so bindings always get the same instance.
    /// </summary>
    public AsyncRelayCommand EscolherArquivoCommand => _cmdEscolher ??= new(async () =>
    {
        // Without a file chooser attached, the command does nothing.
        if (Seletor is null) return;
        string? path;
        try
        {
            path = await Seletor.EscolherAsync(
                "Escolha a sua planilha", "Planilha do Excel", new[] { "*.xlsx", "*.XLSX" });
        }
        catch (SeletorIndisponivelException ex) { Resultado = ex.Message; return; }
        // A cancelled or blank choice keeps the previous path; a new path is analysed at once.
        if (!string.IsNullOrWhiteSpace(path)) { CaminhoArquivo = path; Analisar(); }
    });

    public RelayCommand AnalisarCommand => _cmdAnalisar ??= new(Analisar);

    /// <summary>
    /// Barrado is checked at click time; when it blocks, its reason goes to Resultado and nothing
    /// is written.
    /// </summary>
    public RelayCommand TrazerCommand => _cmdTrazer ??= ComandoDeUmClique.Criar(() =>
    {
        if (Barrado(out var motivo)) { Resultado = motivo; Notificar(); return; }
        Trazer();
    });

    public RelayCommand DesfazerCommand => _cmdDesfazer ??= new(Desfazer);

    /// <summary>Há uma importação desta tela para desfazer.</summary>
    public bool PodeDesfazer => UltimaOrigemId is not null;

    /// <summary>
    /// Lê a planilha do caminho escolhido, no ano do campo, e monta a prévia: as linhas, com a
    /// categoria sugerida, e os meses, para marcar o que entra.
    /// </summary>
    public void Analisar()
    {
        // Clearing first means a bad path or year leaves an empty screen instead of the previous
        // file's preview.
        Linhas.Clear();
        Meses.Clear();
        Previa = null;
        Resultado = "";
        if (string.IsNullOrWhiteSpace(CaminhoArquivo))
        {
            Resultado = "Escolha a planilha (.xlsx).";
        }
        else if (!int.TryParse(AnoTxt, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var ano)
                 || ano is < 1900 or > 2100)
        {
            // NumberStyles.None rejects signs, spaces and separators, so only plain digits from
            // 1900 to 2100 pass; "24" fails the range check.
            Resultado = $"«{AnoTxt}» não é um ano: informe o ano em que os meses da planilha caíram (ex.: 2024).";
        }
        else
        {
            try
            {
                // The whole file is read into memory and handed over with its bare file name, the
                // parsed year and _hoje.
                Previa = _servico.Analisar(File.ReadAllBytes(CaminhoArquivo), Path.GetFileName(CaminhoArquivo), ano, _hoje);
                var categorias = _servico.Categorias();
                // Each row gets the full category list for its picker and the Notificar callback.
                foreach (var l in Previa.Linhas) Linhas.Add(new LinhaDaPlanilhaVM(l, categorias, Notificar));
                foreach (var m in Previa.Meses) Meses.Add(new MesDaPlanilhaVM(m, Notificar));
                // A file imported before still yields a preview; the message only warns that rows
                // already in the database are skipped.
                if (Previa.JaTrazidaEm is { } quando)
                    Resultado = $"Esta planilha já foi trazida em {quando}: o que já está no BRABELIX não entra de novo.";
            }
            catch (IOException ex) { Resultado = $"Não deu para ler «{CaminhoArquivo}»: {ex.Message}"; }
            catch (UnauthorizedAccessException ex) { Resultado = $"Não deu para ler «{CaminhoArquivo}»: {ex.Message}"; }
            catch (SqliteException ex) { Resultado = $"Não deu para montar a prévia: {MensagemDeErroDaBase.Para(ex, "leitura")}"; }
        }
        // Raised on every path so the bound flags follow the cleared or new preview.
        Notificar();
    }

    private void Trazer()
    {
        if (Previa is null) return;
        try
        {
            // Throws EscritaBloqueadaException when writing is blocked; its message is shown
            // unchanged.
            ExigirEscrita();
            var r = _servico.Gravar(Previa);
            // Only the latest import's origin is kept, so a second import replaces the id and
            // Desfazer can undo only the newest one.
            UltimaOrigemId = r.OrigemId;
            Resultado =
                $@"Pronto: {Plural.De(r.Lancamentos, "total mensal entrou", "totais mensais entraram")} em {Plural.De(r.Meses, "mês", "meses")} " +
                $@"(receitas {r.Receitas.ToString("C2", Br)} · despesas {r.Despesas.ToString("C2", Br)}), marcados como vindos da planilha, na conta «Planilha (histórico)». " +
                "Ela fica oculta e fecha cada mês em zero: o dinheiro já está nas suas contas. O Kakeibo, a sua inflação, a reserva e a projeção já contam esses meses." +
                (r.Repetidas > 0 ? $" {Plural.De(r.Repetidas, "linha já estava", "linhas já estavam")} no BRABELIX e não entrou de novo." : "");
            // On success the preview is dropped so the same rows cannot be sent again from this
            // screen; on a caught failure it stays for another try.
            Previa = null;
            Linhas.Clear();
            Meses.Clear();
        }
        catch (EscritaBloqueadaException ex) { Resultado = ex.Message; }
        catch (InvalidOperationException ex) { Resultado = $"Não deu para trazer: {ex.Message}"; }
        catch (SqliteException ex) { Resultado = $"Não deu para trazer: {MensagemDeErroDaBase.Para(ex, "gravação")}"; }
        Notificar();
    }

    private void Desfazer()
    {
        // With no recorded origin there is nothing to undo.
        if (UltimaOrigemId is not { } origem) return;
        try
        {
            ExigirEscrita();
            var r = new ImportService(_conn).Desfazer(origem);
            Resultado = r.Conciliados > 0
                ? "Não deu para desfazer: há linhas conferidas com o extrato."
                : $"Desfeita: {Plural.De(r.Removidos, "lançamento saiu", "lançamentos saíram")}. A planilha pode ser trazida de novo.";
            // When reconciled lines block the undo, the id is kept and PodeDesfazer stays true.
            if (r.Conciliados == 0) UltimaOrigemId = null;
        }
        catch (EscritaBloqueadaException ex) { Resultado = ex.Message; }
        catch (SqliteException ex) { Resultado = $"Não deu para desfazer: {MensagemDeErroDaBase.Para(ex, "gravação")}"; }
        Notificar();
    }

    private void Notificar()
    {
        // Linhas and Meses notify on their own as collections; this list covers the computed
        // properties that depend on them.
        foreach (var p in new[] { nameof(Previa), nameof(TemPrevia), nameof(Recusa), nameof(TemRecusa),
                                  nameof(ResumoFmt), nameof(FaltamCategorias), nameof(FaltamFmt), nameof(PodeTrazer),
                                  nameof(UltimaOrigemId), "PodeDesfazer" })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// Formats the currency totals in Resultado with the pt-BR culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");
}
