using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Importar arquivo, uma porta só: Escolher arquivo. O sistema reconhece o que foi dado
/// e abre direto a tela que importa aquele formato, com o arquivo já dentro, e diz o que
/// reconheceu antes de gravar nada.
///
/// O seletor vem de fora (ISeletorDeArquivo) para a ViewModel não depender do Avalonia nem
/// do sistema operacional, e para o teste cobrir o caminho do arquivo.
/// </summary>
public sealed class ImportarArquivoViewModel : ViewModelBase
{
    private ISeletorDeArquivo? _seletor;
    private string _resultado = "";
    private bool _naoReconhecido;

    public ISeletorDeArquivo? Seletor { get => _seletor; set { _seletor = value; OnPropertyChanged(nameof(Seletor)); } }

    /// <summary>Navega até a rota dada; devolve null quando abriu, ou o motivo de não ter aberto.</summary>
    public Func<string, string?>? Navegar { get; set; }

    /// <summary>Escolhe e reconhece. Sem escolha (cancelou), não faz nada.</summary>
    public AsyncRelayCommand EscolherCommand => _cmdEscolher ??= new(async () =>
    {
        // Without a picker (none injected yet, or a test that does not set one) the command does
        // nothing and Resultado stays as it was.
        if (Seletor is null) return;
        string? c;
        try
        {
            // Each extension is listed in lower and upper case because some pickers match the
            // pattern case-sensitively; recognition itself still goes by the content.
            c = await Seletor.EscolherAsync(
                "Escolha o arquivo para importar",
                "Extratos, faturas, notas, planilhas e declarações",
                "*.ofx", "*.OFX", "*.csv", "*.CSV", "*.pdf", "*.PDF",
                "*.xls", "*.XLS", "*.xlsx", "*.XLSX", "*.dec", "*.DEC");
        }
        catch (SeletorIndisponivelException e)
        {
            Resultado = e.Message;
            return;
        }
        // A null or blank return means the person cancelled, so the previous Resultado stays on
        // screen.
        if (!string.IsNullOrWhiteSpace(c)) Abrir(c);
    });

    /// <summary>
    /// Abre o arquivo: reconhece, diz o que é e abre a tela que o importa.
    /// Lê os bytes para reconhecer pelo conteúdo, não pelo nome.
    /// </summary>
    public void Abrir(string caminho)
    {
        // Cleared first so that a refusal from an earlier file does not stay flagged while this
        // one is handled.
        NaoReconhecido = false;
        byte[] dados;
        try
        {
            // The write check comes before reading, so a blocked database stops here without
            // touching the file.
            ExigirEscrita();
        }
        catch (EscritaBloqueadaException e)
        {
            Resultado = e.Message;
            return;
        }
        try
        {
            // Lê e só então entrega: a importação já encontra o conteúdo quando abre.
            dados = System.IO.File.ReadAllBytes(caminho);
        }
        catch (Exception e)
        {
            // Any read failure (missing file, no permission, file in use) becomes a message naming
            // only the file, never the full path.
            Resultado = "Não deu para ler «" + System.IO.Path.GetFileName(caminho) + "»: " + e.Message;
            return;
        }
        var tipo = ReconhecedorDeArquivo.Reconhecer(dados, System.IO.Path.GetFileName(caminho));
        if (tipo is null)
        {
            NaoReconhecido = true;
            // PorQueNaoLe may return null; then the message ends without an extra reason.
            var porQue = ReconhecedorDeArquivo.PorQueNaoLe(dados);
            Resultado = "«" + System.IO.Path.GetFileName(caminho) + "» não é de um formato que o BRABELIX lê hoje. " +
                        "Veja abaixo o que ele lê. Se a sua instituição ou corretora não está na lista, peça o formato " +
                        "pelo suporte (Ajuda › Reportar problema), dizendo a instituição e o tipo de arquivo; não " +
                        "anexe o extrato, que tem dados seus." + (porQue is not null ? " " + porQue : "");
            return;
        }
        // Conferência que o sistema tem a obrigação de fazer, e não a pessoa: uma nota
        // de corretagem é PDF, e o PDF também é o formato do extrato e da fatura, que a tela
        // de notas não lê. Se não parece nota, o arquivo seria entregue e abriria errado.
        if (tipo is { Rota: "tela.import-nota" } && tipo.Nome == "nota de corretagem (PDF)" &&
            !BRABELIX.App.Services.LoteDeArquivos.PareceNota(dados))
        {
            NaoReconhecido = true;
            Resultado = "«" + System.IO.Path.GetFileName(caminho) + "»: Não é um PDF que o BRABELIX lê hoje: não é extrato, " +
                        "fatura nem nota de corretagem no padrão das corretoras brasileiras. Se for de uma instituição que " +
                        "deveria ser lida, peça o formato em Ajuda › Reportar problema.";
            return;
        }
        // The delivery must come before navigating, because the import screen looks for the
        // delivered file as soon as it opens.
        ArquivoParaImportar.Entregar(tipo.Rota, caminho);
        var erro = Navegar?.Invoke(tipo.Rota);
        // O PDF protegido e o PDF sem texto se reconhecem pelo nome, e então a própria
        // importação abre e diz o que fazer.
        var deuCerto = !tipo.Nome.StartsWith("PDF protegido", StringComparison.Ordinal)
            && !tipo.Nome.StartsWith("PDF sem texto", StringComparison.Ordinal);
        // Both branches still navigate: for a protected or textless PDF the message says the
        // import opened to explain, not that the file was recognized.
        Resultado = !deuCerto
            ? erro is null
                ? $"«{System.IO.Path.GetFileName(caminho)}»: {tipo.Nome}. A importação abriu e diz o que fazer."
                : $"«{System.IO.Path.GetFileName(caminho)}»: {tipo.Nome}, e a importação não abriu: {erro}"
            : erro is null
                ? $"Reconhecido: {tipo.Nome}. A importação abriu com o arquivo."
                : $"Reconhecido: {tipo.Nome}, mas a importação não abriu: {erro}";
    }

    /// <summary>Os formatos que o sistema lê: texto gerado a partir dessa lista, para listar
    /// e para o leitor de tela, sem repetir cada nome em dois lugares.</summary>
    public System.Collections.Generic.IReadOnlyList<string> OQueLe => ReconhecedorDeArquivo.OQueOGfp360Le;
    /// <summary>
    /// TemResultado is raised only when the text really changed, keeping the message panel's
    /// visibility in step with Resultado.
    /// </summary>
    public string Resultado { get => _resultado; private set { if (SetProperty(ref _resultado, value)) OnPropertyChanged(nameof(TemResultado)); } }
    public bool TemResultado => Resultado.Length > 0;
    public bool NaoReconhecido { get => _naoReconhecido; private set => SetProperty(ref _naoReconhecido, value); }
    public string OQueLeResumo => $"{OQueLe.Count} formatos que o BRABELIX lê hoje.";
    public string OQueLeTexto => string.Join("\n", OQueLe);

    // ---- Lote: os arquivos de uma pasta, agrupados e ordenados ----
    // O lote lê todos, agrupa os que são do mesmo tipo e entrega cada grupo pela tela que
    // o lê, com todos os arquivos. Entrega e navega, mas nunca confirma nem grava.
    public System.Collections.ObjectModel.ObservableCollection<GrupoDoLoteVM> Grupos { get; } = new();
    /// <summary>
    /// Each entry is "name: reason", filled both from unrecognized files and from .zip files found
    /// in the selection.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<string> NaoReconhecidos { get; } = new();
    private string _resumo = "";
    public string ResumoDoLote { get => _resumo; private set { if (SetProperty(ref _resumo, value)) OnPropertyChanged(nameof(TemResumoDoLote)); } }
    public bool TemResumoDoLote => ResumoDoLote.Length > 0;
    public bool TemGrupos => Grupos.Count > 0;
    public bool TemNaoReconhecidos => NaoReconhecidos.Count > 0;
    private string _pasta = "";
    /// <summary>Caminho digitado ou colado: pasta ou arquivos separados por ponto e vírgula.</summary>
    public string CaminhoDaPasta { get => _pasta; set => SetProperty(ref _pasta, value); }

    public AsyncRelayCommand EscolherVariosCommand => _cmdVarios ??= new(async () =>
    {
        if (Seletor is null) return;
        System.Collections.Generic.IReadOnlyList<string> caminhos;
        try
        {
            caminhos = await Seletor.EscolherVariosAsync(
                "Escolha os arquivos para importar",
                "Extratos, faturas, notas, planilhas e declarações",
                "*.ofx", "*.OFX", "*.csv", "*.CSV", "*.pdf", "*.PDF",
                "*.xls", "*.XLS", "*.xlsx", "*.XLSX", "*.dec", "*.DEC");
        }
        catch (SeletorIndisponivelException e)
        {
            Resultado = e.Message;
            return;
        }
        // An empty list means cancel; nothing is cleared in that case.
        if (caminhos.Count > 0) AbrirVarios(caminhos);
    });
    public AsyncRelayCommand EscolherPastaDoLoteCommand => _cmdPasta ??= new(async () =>
    {
        if (Seletor is null) return;
        string? pasta;
        try
        {
            pasta = await Seletor.EscolherPastaAsync("Escolha a pasta com os arquivos para importar");
        }
        catch (SeletorIndisponivelException e)
        {
            Resultado = e.Message;
            return;
        }
        // The folder goes in as a single path; Expandir turns it into the files, subfolders
        // included per the limit message.
        if (!string.IsNullOrWhiteSpace(pasta)) AbrirVarios(new[] { pasta });
    });
    public RelayCommand AbrirPastaColadaCommand => _cmdColada ??= new(() =>
    {
        // Separated by semicolons, with trimming and empty entries dropped: "a.ofx; ;b.csv" gives
        // two paths.
        var caminhos = (CaminhoDaPasta ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (caminhos.Length == 0) { Resultado = "Cole o caminho da pasta (ou dos arquivos, separados por ponto e vírgula) e use «Ler a pasta»."; return; }
        AbrirVarios(caminhos);
    });

    // Cache única de cada comando: criar o comando a cada acesso daria à tela um comando
    // novo a cada reavaliação.
    private AsyncRelayCommand? _cmdEscolher;
    private AsyncRelayCommand? _cmdVarios;
    private AsyncRelayCommand? _cmdPasta;
    private RelayCommand? _cmdColada;
    private RelayCommand? _cmdPedir;

    /// <summary>Conexão para a leitura das informações do grupo (a conta em dólar que a
    /// importação já oferece criar, por exemplo). Opcional: com ela, o lote de uma planilha
    /// da Avenue ou do BTG EUA já diz em que conta a importação vai pôr os lançamentos.</summary>
    public Microsoft.Data.Sqlite.SqliteConnection? Conexao { get; init; }

    /// <summary>
    /// Only the Avenue route with an open connection gets this line; any SQLite error just hides
    /// the hint instead of breaking the batch.
    /// </summary>
    private string? ContaQueRecebeOGrupo(GrupoDoLote g)
    {
        if (g.Rota != "tela.import-avenue" || Conexao is null) return null;
        try
        {
            // The BTG EUA spreadsheet shares the Avenue route, so only the screen name tells which
            // dollar account to propose.
            var btgEua = g.Tela.Contains("(BTG EUA)", StringComparison.Ordinal);
            var conta = ImportAvenueViewModel.ContaProposta(Conexao, btgEua);
            return conta is null
                ? "Ainda não há a conta em dólar " + (btgEua ? "do BTG EUA" : "da Avenue") + ": a importação oferece criá-la."
                : "Vai para a conta «" + conta.Nome + "». Confira na importação antes de gravar.";
        }
        catch (Microsoft.Data.Sqlite.SqliteException) { return null; }
    }

    /// <summary>Não rompe o lote: a pasta pode ser variada. Dois grupos: o que o BRABELIX lê
    /// (Grupos) e o que não lê, com o motivo de cada um (NaoReconhecidos).</summary>
    public void AbrirVarios(IEnumerable<string> caminhos)
    {
        // Everything from the previous batch is cleared before any early exit, so a failure never
        // shows stale groups.
        Grupos.Clear(); NaoReconhecidos.Clear(); ResumoDoLote = "";
        NaoReconhecido = false;
        try
        {
            ExigirEscrita();
        }
        catch (EscritaBloqueadaException e)
        {
            Resultado = e.Message;
            // Notificar is needed on every exit because TemGrupos and TemNaoReconhecidos are
            // computed from the collections and would not refresh on their own.
            Notificar();
            return;
        }
        IReadOnlyList<string> arquivos;
        try
        {
            arquivos = BRABELIX.App.Services.LoteDeArquivos.Expandir(caminhos);
        }
        catch (Exception e) { Resultado = "Não deu para ler a pasta: " + e.Message; Notificar(); return; }
        // O compactado (.zip) o BRABELIX não lê, mas diz que ficou de fora.
        var compactados = BRABELIX.App.Services.LoteDeArquivos.Compactados(caminhos);
        // The .zip files are listed even when nothing else is read, so the person knows why they
        // were left out.
        foreach (var z in compactados)
            NaoReconhecidos.Add(System.IO.Path.GetFileName(z) + ": É um arquivo compactado (.zip): descompacte-o e escolha a pasta que ele criar.");
        if (arquivos.Count == 0)
        {
            Resultado = compactados.Count > 0
                ? "Nesta pasta há " + BRABELIX.App.Services.Plural.De(compactados.Count, "arquivo compactado", "arquivos compactados") + " (.zip): descompacte e escolha a pasta que ele criar."
                : "Nenhum arquivo que o BRABELIX lê nesta pasta (.ofx, .csv, .pdf, .xls, .xlsx ou .dec).";
            Notificar();
            return;
        }
        // Above 400 files the whole batch is refused, with no partial reading.
        if (arquivos.Count > BRABELIX.App.Services.LoteDeArquivos.MaximoDeArquivos)
        {
            Resultado = "Esta pasta tem mais de 400 arquivos, com as subpastas. Escolha a pasta de uma instituição de cada vez.";
            Notificar();
            return;
        }
        // Um arquivo solto, nenhuma pasta: o caminho de sempre, importação direta.
        if (arquivos.Count == 1 && !System.IO.Directory.Exists(caminhos.First()))
        {
            Abrir(arquivos[0]);
            Notificar();
            return;
        }
        // Reconhecer runs on every file before grouping, so items with a null Tipo stay in the
        // list only to explain the refusal.
        var itens = arquivos.Select(BRABELIX.App.Services.LoteDeArquivos.Reconhecer).ToList();
        var grupos = BRABELIX.App.Services.LoteDeArquivos.NaOrdemDeImportar(BRABELIX.App.Services.LoteDeArquivos.Agrupar(itens));
        // Cada grupo no seu botão, numerados na ordem que importa: grupo 1 é o que tem de
        // subir primeiro.
        foreach (var (g, i) in grupos.Select((g, i) => (g, i)))
            Grupos.Add(new GrupoDoLoteVM(g, AbrirGrupo) { Numero = grupos.Count > 1 ? i + 1 : 0, ContaQueRecebe = ContaQueRecebeOGrupo(g) });
        foreach (var i in itens.Where(x => x.Tipo is null))
            NaoReconhecidos.Add(i.Nome + ": " + i.Razao);
        // O resumo do que foi contado vem da biblioteca do lote (LoteDeArquivos.Resumo).
        ResumoDoLote = BRABELIX.App.Services.LoteDeArquivos.Resumo(itens, grupos)
            + (compactados.Count > 0 ? " Fora da leitura: " + BRABELIX.App.Services.Plural.De(compactados.Count, "arquivo compactado", "arquivos compactados") + " (.zip)." : "");
        Resultado = grupos.Count == 0
            ? "Nenhum arquivo do lote foi reconhecido. Veja o motivo de cada um abaixo."
            : grupos.Count == 1
                ? "Abra a importação pelo botão dela: ela já vem com os arquivos do grupo e pede a sua confirmação antes de gravar."
                : "Abra as importações na ordem dos números, cada uma pelo botão dela: ela já vem com os arquivos do grupo e pede a sua confirmação antes de gravar.";
        Notificar();
    }

    private void Notificar()
    {
        foreach (var p in new[] { nameof(TemGrupos), nameof(TemNaoReconhecidos) })
            OnPropertyChanged(p);
    }

    /// <summary>Entrega os arquivos do grupo à tela que o lê e navega. A entrega é no
    /// momento do clique, e o retorno aparece no próprio grupo.</summary>
    private void AbrirGrupo(GrupoDoLoteVM g)
    {
        // The delivery happens at click time, not while the batch is being read, so each button
        // delivers only its own group's paths.
        BRABELIX.App.Services.ArquivoParaImportar.EntregarVarios(g.G.Rota, g.G.Caminhos);
        var erro = Navegar?.Invoke(g.G.Rota);
        g.Retorno = erro is null ? "A importação abriu com os arquivos do grupo." : "A importação não abriu: " + erro;
    }

    /// <summary>O formato não é lido: abre a tela de relatar problema, para pedir o formato.</summary>
    public RelayCommand PedirLayoutCommand => _cmdPedir ??= new(() => Navegar?.Invoke("tela.relato"));
}

/// <summary>Um grupo do lote na tela: o que é, em que tela abre, e o botão dele. O retorno da
/// navegação aparece no próprio grupo, para a malha de botões dizer qual deu certo.</summary>
public sealed class GrupoDoLoteVM : ViewModelBase
{
    private readonly System.Action<GrupoDoLoteVM> _abrir;
    private string? _retorno;

    public GrupoDoLoteVM(GrupoDoLote g, System.Action<GrupoDoLoteVM> abrir)
    {
        G = g;
        _abrir = abrir;
        // The callback is given by the parent, which keeps the delivery and navigation logic in a
        // single place.
        AbrirCommand = new RelayCommand(() => _abrir(this));
    }

    public GrupoDoLote G { get; }
    /// <summary>Posição na ordem em que importar (só preenchida quando há mais de um grupo).</summary>
    public int Numero { get; init; }
    /// <summary>
    /// Example: Numero 1, screen "Avenue", 3 files gives "1 · Avenue: 3 arquivos (abra primeiro)".
    /// </summary>
    public string Titulo => (Numero > 0 ? $"{Numero} · " : "") + G.Tela + ": " + Plural.De(G.Caminhos.Count, "arquivo", "arquivos") + (Numero == 1 ? " (abra primeiro)" : "");
    public string Descricao => G.Descricao;
    public string Arquivos => string.Join(" · ", G.Caminhos.Select(System.IO.Path.GetFileName));
    public string RotuloDoAbrir => G.Caminhos.Count == 1
        ? $"Abrir «{G.Tela}» com o arquivo"
        : $"Abrir «{G.Tela}» com os {G.Caminhos.Count} arquivos";
    public RelayCommand AbrirCommand { get; }
    public string? Retorno { get => _retorno; set => SetProperty(ref _retorno, value); }

    /// <summary>A conta em dólar do grupo da Avenue ou do BTG EUA, quando já existe, ou o
    /// aviso de que a importação oferece criá-la.</summary>
    public string? ContaQueRecebe { get; init; }
    /// <summary>
    /// Null or empty hides the line: outside the Avenue route, or when the account could not be
    /// read.
    /// </summary>
    public bool TemContaQueRecebe => !string.IsNullOrEmpty(ContaQueRecebe);
}
