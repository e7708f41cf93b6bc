using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Import.Informe;
using BRABELIX.Import.Pdf;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// O informe de rendimentos contra o que está lançado: o comprovante é o documento da Receita
/// (informe de rendimentos, comprovante do e-CAC), a fonte pagadora é a chave e o ano-calendário
/// padrão é o do ano anterior ao de hoje.
/// Item a item, o que bate o BRABELIX diz que bate, o que difere diz onde corrigir; difere não é erro
/// por definição: a leitura da diferença é do usuário.
/// </summary>
public sealed class ConferirInformeViewModel : ViewModelBase
{
    private readonly SqliteConnection _c;
    private readonly int _anoPadrao;

    /// <summary>
    /// Vazia antes da escolha, não null: a tabela sem seleção é o estado de abertura.
    /// </summary>
    public ObservableCollection<LinhaDaConferenciaVM> Linhas { get; } = [];
    private string _cabecalho = "";
    private string _resultado = "";

    public ConferirInformeViewModel(SqliteConnection c, string hojeIso)
    {
        _c = c;
        // Assumes hojeIso starts with a four-digit year; a shorter or non-numeric value throws
        // here. Example: "2025-03-10" gives a default calendar year of 2024.
        _anoPadrao = int.Parse(hojeIso[..4], CultureInfo.InvariantCulture) - 1;
    }

    private ISeletorDeArquivo? _seletor;
    public ISeletorDeArquivo? Seletor
    {
        get => _seletor;
        set { _seletor = value; OnPropertyChanged(); }
    }

    public bool TemLinhas => Linhas.Count > 0;
    public string Cabecalho
    {
        get => _cabecalho;
        // TemCabecalho is derived, so it is only re-announced when the header really changed.
        private set { if (SetProperty(ref _cabecalho, value)) OnPropertyChanged(nameof(TemCabecalho)); }
    }

    public bool TemCabecalho => Cabecalho.Length > 0;
    public string Resultado
    {
        get => _resultado;
        private set { if (SetProperty(ref _resultado, value)) OnPropertyChanged(nameof(TemResultado)); }
    }

    public bool TemResultado => Resultado.Length > 0;

    private AsyncRelayCommand? _cmdEscolher;
    public AsyncRelayCommand EscolherInformeCommand => _cmdEscolher ??= new(async () =>
    {
        // No picker means the command silently does nothing; the caller must set Seletor first.
        if (Seletor == null) return; // a casca liga o seletor antes de mostrar
        string? f;
        try
        {
            f = await Seletor.EscolherAsync("Escolha o informe de rendimentos (PDF)",
                "Comprovante de rendimentos", ["*.pdf", "*.PDF"]);
        }
        catch (SeletorIndisponivelException ex) { Resultado = ex.Message; return; }
        if (!string.IsNullOrWhiteSpace(f)) Abrir(f);
    });

    public void Abrir(string caminho)
    {
        // Clears everything first so a failed read never leaves the previous file's table or
        // header on screen.
        Linhas.Clear();
        Cabecalho = "";
        Resultado = "";
        IReadOnlyList<LinhaDeTexto> linhas;
        try { linhas = PdfTextoExtractor.Linhas(System.IO.File.ReadAllBytes(caminho)); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Resultado = "Não deu para ler «" + System.IO.Path.GetFileName(caminho) + "»: " +
                LeituraDoPdf.MotivoParaTela(ex);
            // Linhas is a plain ObservableCollection, so TemLinhas has to be raised by hand on
            // every exit path after the clear.
            OnPropertyChanged(nameof(TemLinhas));
            return;
        }
        // Separadas porque exigem coisas diferentes do usuário (OCR; trocar de arquivo).
        if (!LeitorComprovanteRendimentos.TemTexto(linhas))
        {
            Resultado = "«" + System.IO.Path.GetFileName(caminho) + "» não tem texto (é imagem, ou foi impresso como PDF a " +
                "partir da página). No e-CAC, use o botão de baixar o comprovante em vez de imprimir; um informe que vem como imagem ainda não é lido pelo BRABELIX.";
            OnPropertyChanged(nameof(TemLinhas));
            return;
        }
        if (!LeitorComprovanteRendimentos.Reconhece(linhas))
        {
            Resultado = "«" + System.IO.Path.GetFileName(caminho) + "» não é o comprovante de rendimentos no modelo oficial da Receita (o que as empresas e o e-CAC emitem). Os informes financeiros das instituições e corretoras têm modelo próprio e ainda não são conferidos aqui.";
            OnPropertyChanged(nameof(TemLinhas));
            return;
        }
        var informe = LeitorComprovanteRendimentos.Ler(linhas);
        var r = ConferenciaDoInforme.Conferir(_c, informe, _anoPadrao);
        // Rows are added one at a time, each raising its own change event; TemLinhas is refreshed
        // only once, at the end.
        foreach (var l in r.Linhas) Linhas.Add(new LinhaDaConferenciaVM(l));
        Cabecalho = $"Comprovante de {r.Fonte}, ano-calendário {r.Ano}: " +
            $"{Plural.De(r.Recebimentos, "recebimento lançado", "recebimentos lançados")} no BRABELIX " +
            (r.PelaFonte
                ? "com esta fonte pagadora."
                : "na categoria tributável (nenhum lançamento traz esta fonte pagadora: comparado com todos os do ano; escreva a fonte no lançamento para separar).");
        var difere = Linhas.Count(l => l.Difere);
        // The zero-receipts message takes precedence: with nothing recorded, counting differences
        // would mislead.
        Resultado = r.Recebimentos == 0
            ? "Nenhum recebimento do ano com esta fonte pagadora no BRABELIX: lance o salário (ou o pró-labore) na categoria tributável e escreva a fonte pagadora no lançamento."
            : difere == 0
                ? "O que o BRABELIX tem bate com o informe."
                : $"{Plural.De(difere, "item difere", "itens diferem")} do informe: a coluna «onde corrigir» diz onde. Quem decide é você.";
        // Unreadable lines are appended rather than replacing the result, so a partial read still
        // shows what matched.
        if (informe.Ilegiveis.Count > 0)
            Resultado += $" Não li {Plural.De(informe.Ilegiveis.Count, "linha", "linhas")} do informe: {string.Join("; ", informe.Ilegiveis)}.";
        OnPropertyChanged(nameof(TemLinhas));
    }
}

/// <summary>Uma linha da conferência para a tabela: formatada aqui, ordem de colunas do informe.</summary>
public sealed class LinhaDaConferenciaVM
{
    private static readonly CultureInfo Br = new("pt-BR");

    public LinhaDaConferenciaVM(LinhaDaConferencia l) { L = l; }
    public LinhaDaConferencia L { get; }

    public string Item => L.Item;
    public string InformeFmt => L.NoInforme.HasValue ? L.NoInforme.Value.ToString("N2", Br) : "—";
    public string Gfp360Fmt => L.NoBrabelix.HasValue ? L.NoBrabelix.Value.ToString("N2", Br) : "—";
    /// <summary>
    /// SemComparacao is checked before Bate, and only a compared, non-matching row reaches
    /// Diferenca, which is assumed non-null there; the sign is dropped, e.g. -150 shows "difere em
    /// 150,00".
    /// </summary>
    public string Situacao => L.SemComparacao ? "sem comparação" : L.Bate ? "bate" : $"difere em {Math.Abs(L.Diferenca!.Value).ToString("N2", Br)}";
    public bool Difere => !L.SemComparacao && !L.Bate;
    /// <summary>
    /// Onde is assumed non-null for every row that does not match, including rows with no
    /// comparison.
    /// </summary>
    public string Onde => L.Bate ? "" : L.Onde!;

    /// <summary>Anúncio da linha: o item, os dois valores, o que resulta da conta.</summary>
    public string NomeAcessivel => $"{Item}: no informe {InformeFmt}, no BRABELIX {Gfp360Fmt}, {Situacao}";
}
