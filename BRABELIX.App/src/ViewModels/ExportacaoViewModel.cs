using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using BRABELIX.App.Services;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Exportação para o PADRÃO ABERTO — CSV, que abre no Excel, no Google Planilhas e no
/// LibreOffice, e OFX, o extrato que outros programas de finanças importam.
/// </summary>
public sealed class ExportacaoViewModel : ViewModelBase
{
    private readonly ExportacaoCsvService _svc;
    private readonly ExportacaoOfxService _ofx;
    private readonly SessaoBanco _sessao;

    // A pasta começa na mesma pasta da base. É SUGESTÃO — o usuário escolhe, e pode mandar
    // para onde quiser.
    private string _pasta;
    public string Pasta { get => _pasta; set => SetProperty(ref _pasta, value); }

    /// <summary>O QUE sai — aparece na tela ANTES de qualquer clique.</summary>
    public string OQueSai { get; } = "Saem dois arquivos .csv — os seus lançamentos (data, conta, categoria, descrição, valor) e a posição da carteira (quantidade, preço médio, custo), que abrem no Excel, no Google Planilhas e no LibreOffice — e um .ofx por conta com lançamentos: o extrato no formato que as instituições financeiras emitem, para outro programa de finanças importar. As posições de investimento não vão no OFX (ele é extrato bancário): ficam no .csv.";

    /// <summary>A distinção entre exportar e fazer backup, com as palavras do usuário.</summary>
    public string NaoConfundir { get; } = "Isto não é backup: o CSV não guarda tudo e não volta para dentro do BRABELIX. E o backup não é exportação: ele é uma cópia da sua base inteira (protegida pela senha, se você definiu uma), feita para voltar ao BRABELIX. São coisas diferentes, e você precisa das duas.";

    public ObservableCollection<string> Gerados { get; } = new();

    private string _resultado = "";
    public string Resultado { get => _resultado; private set => SetProperty(ref _resultado, value); }

    public ExportacaoViewModel(SqliteConnection conn, SessaoBanco sessao)
    {
        _svc = new ExportacaoCsvService(conn);
        _ofx = new ExportacaoOfxService(conn);
        _sessao = sessao;
        // When no base path is known, the starting folder is empty, and Exportar then asks the
        // user to choose one instead of writing anywhere.
        _pasta = Path.GetDirectoryName(sessao.CaminhoAtual ?? "") ?? "";
        ExportarCommand = new RelayCommand(() => Exportar());
    }

    /// <summary>
    /// O seletor de pasta da plataforma. Sem ele, a aba continua funcionando — digitando o
    /// caminho na caixa.
    /// </summary>
    public ISeletorDeArquivo? Seletor
    {
        get => _seletor;
        // TemSeletor is derived from Seletor, so its change is raised by hand for the view to show
        // or hide the folder button.
        set { _seletor = value; OnPropertyChanged(); OnPropertyChanged(nameof(TemSeletor)); }
    }
    public bool TemSeletor => Seletor != null;
    private ISeletorDeArquivo? _seletor;

    private RelayCommand? _cmdEscolherPastaCommand;
    /// <summary>
    /// Created on first use; it does nothing while no selector is set.
    /// </summary>
    public RelayCommand EscolherPastaCommand => _cmdEscolherPastaCommand ??= new RelayCommand(async () =>
    {
        if (Seletor == null) return;
        string? pasta;
        try { pasta = await Seletor.EscolherPastaAsync("Onde salvar os arquivos"); }
        // Sem diálogo, NÃO é "você cancelou": a mensagem diz por quê.
        catch (SeletorIndisponivelException ex) { Resultado = ex.Message; return; }
        // A blank answer from the dialog keeps the folder already typed or chosen.
        if (!string.IsNullOrWhiteSpace(pasta)) Pasta = pasta;
    });

    public RelayCommand ExportarCommand { get; }

    /// <summary>Grava e devolve o que foi gerado — podendo vir VAZIO (sem lançamentos nem
    /// posições), caso em que não adianta nada além de dizer o vazio.</summary>
    public IReadOnlyList<ArquivoExportado> Exportar(DateTimeOffset? agora = null)
    {
        // The list is cleared first, so a refused or failed export never leaves the previous run's
        // files on screen.
        Gerados.Clear();
        // Checked before the folder, because without an open base there is nothing to export
        // wherever it would go.
        if (_sessao.Conexao == null) { Resultado = "Abra uma base antes de exportar."; return Array.Empty<ArquivoExportado>(); }
        if (string.IsNullOrWhiteSpace(Pasta))
        { Resultado = "Escolha a pasta onde os arquivos vão ficar."; return Array.Empty<ArquivoExportado>(); }

        // A barreira de ENTRADA da pasta: um caminho recusado para por AQUI, antes de tocar
        // o disco.
        string? recusa = CaminhoDeBase.Recusa(Pasta);
        if (recusa != null) { Resultado = recusa; return Array.Empty<ArquivoExportado>(); }

        try
        {
            // One timestamp is shared by the CSV and OFX writers, so every file of a single export
            // carries the same moment; tests can pass a fixed value.
            DateTimeOffset momento = agora ?? DateTimeOffset.Now;
            IReadOnlyList<ArquivoExportado> gerados = _svc.Tudo(Pasta, momento)
                // E o OFX, UM POR CONTA com lançamentos: é o extrato que outro programa de
                // finanças importa.
                .Concat(_ofx.Todas(Pasta, momento)).ToList();

            foreach (var g in gerados)
                Gerados.Add($"{Path.GetFileName(g.Caminho)} — {g.Linhas} {g.OQueE}");

            // The empty check sums rows across all files, not the file count, because files are
            // written even when they hold no rows.
            int total = gerados.Sum(f => f.Linhas);
            // Vazio NÃO é sucesso — e é dito como tal.
            Resultado = total == 0
                ? $"Os arquivos foram gravados em «{Pasta}», mas estão VAZIOS — não há lançamentos nem posições nesta base para exportar."
                : $"{Plural.De(gerados.Count, "arquivo gravado", "arquivos gravados")} em «{Pasta}» · {Plural.De(total, "linha", "linhas")} no total.";
            return gerados;
        }
        catch (Exception ex)
        {
            // Não deu para gravar (a pasta não existe, ou o sistema não deixou): o erro é
            // anotado no registro de falhas.
            RegistroDeFalhas.Anotar($"{ex.GetType().Name}: {ex.Message}", "exportação");
            Resultado = $"A exportação NÃO foi feita: não deu para gravar em «{Pasta}». Confira se a pasta existe e se você pode gravar nela.";
            return Array.Empty<ArquivoExportado>();
        }
    }
}
