using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Coordena um gráfico: o desenho a mostrar e a tabela que o descreve em texto.
/// O mecanismo é pintar o que o sistema já calculou, e não um número a mais ao lado dele.
/// </summary>
public sealed class GraficoVM : ViewModelBase
{
    /// <summary>Atribuído por quem o fez: cada gráfico sabe pintar-se na janela que pediu.</summary>
    private Func<double, double, DesenhoDoGrafico>? _fabrica;

    private DesenhoDoGrafico _desenho = DesenhoDoGrafico.Vazio;
    /// <summary>
    /// Size and TemDesenho derive from Desenho, so they are raised only when the drawing actually
    /// changes.
    /// </summary>
    public DesenhoDoGrafico Desenho { get => _desenho; private set { if (!SetProperty(ref _desenho, value)) return; OnPropertyChanged(nameof(Largura)); OnPropertyChanged(nameof(Altura)); OnPropertyChanged(nameof(TemDesenho)); } }

    public double Largura => Desenho.Largura;
    public double Altura => Desenho.Altura;
    public bool TemDesenho => Desenho.Tracos.Count > 0;

    private string _descricao = ""; public string Descricao { get => _descricao; private set => SetProperty(ref _descricao, value); }
    private string _tabela = ""; public string TabelaTexto { get => _tabela; private set => SetProperty(ref _tabela, value); }

    public string Titulo { get; }

    public GraficoVM(string titulo)
    {
        Titulo = titulo;
        CopiarCommand = new RelayCommand(Copiar, () => PodeCopiar);
    }

    /// <summary>Linhas da tabela, menos o cabeçalho: é por isto que não copio o que não há.</summary>
    public int LinhasDaTabela => Math.Max(0, TabelaTexto.Count(ch => ch == '\n') - 1);
    public bool PodeCopiar => LinhasDaTabela > 0;
    /// <summary>Dito na tela, não só na barra: botão inativo não explica por quê.</summary>
    public string RazaoDeNaoCopiar => PodeCopiar ? "" : "não há tabela para copiar: o período não tem dado.";
    public bool Copiou { get; private set; }

    private string _copiado = ""; public string Copiado { get => _copiado; private set { if (SetProperty(ref _copiado, value)) OnPropertyChanged(nameof(TemCopiado)); } }
    public bool TemCopiado => Copiado.Length > 0;

    /// <summary>Quem entrega o texto: a área de transferência vive na janela principal, e atribuí-la aqui é que testa esta tela.</summary>
    public Func<string, Task>? Clipboard { get; set; }
    public RelayCommand CopiarCommand { get; }

    /// <summary>Desenha de novo, agora que a janela ganhou — ou perdeu — espaço. É o que faz o traçado acompanhar o tamanho.</summary>
    public DesenhoDoGrafico DesenhoPara(double largura, double altura)
        => _fabrica is null ? Desenho : _fabrica(largura > 0 ? largura : 720, altura);

    public void Mostrar(DesenhoDoGrafico desenho, string descricao, string tabela)
        => Mostrar(desenho, descricao, tabela, null);

    public void Mostrar(DesenhoDoGrafico desenho, string descricao, string tabela, Func<double, double, DesenhoDoGrafico>? fabrica)
    {
        // Checked before assigning: SetProperty stays silent for the same drawing, so a new
        // factory would otherwise go unannounced.
        var mesmo = ReferenceEquals(_desenho, desenho);
        // Antes do Desenho: quem escuta das duas mãos — o do código da janela e o da linguagem da tela — já encontra a forma certa.
        _fabrica = fabrica;
        Desenho = desenho;
        if (mesmo && fabrica is not null) OnPropertyChanged(nameof(Desenho));
        Descricao = descricao;
        TabelaTexto = tabela;
        Copiado = "";
        Copiou = false;
        foreach (var p in new[] { nameof(PodeCopiar), nameof(RazaoDeNaoCopiar), nameof(Copiou) }) OnPropertyChanged(p);
        // The button's enabled state depends on the table, which only changed here.
        CopiarCommand.NotifyCanExecuteChanged();
    }

    public void Esvaziar() => Mostrar(DesenhoDoGrafico.Vazio, "", "");

    /// <summary>
    /// async void because it is a command handler; every failure is caught and said on screen,
    /// since nothing awaits it.
    /// </summary>
    private async void Copiar()
    {
        Copiou = false;
        var linhas = LinhasDaTabela;
        if (linhas <= 0) { Anunciar(RazaoDeNaoCopiar); return; }
        if (Clipboard is null) { Anunciar("não foi possível copiar: a área de transferência não está disponível nesta janela."); return; }
        try { await Clipboard(TabelaTexto); Copiou = true; Anunciar(linhas == 1 ? "tabela copiada: 1 linha — cole numa planilha" : $"tabela copiada: {linhas} linhas — cole numa planilha"); }
        catch (Exception ex) { Anunciar("não foi possível copiar: " + ex.Message); }
    }

    /// <summary>Dá a frase e avisa o Copiou mesmo quando a frase repete a anterior.</summary>
    private void Anunciar(string frase) { Copiado = frase; OnPropertyChanged(nameof(Copiou)); }
}
