using System.Windows.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Um item do menu superior e da navegação lateral: um grupo de <see cref="RegistroTelas.Destinos"/>
/// (com os seus itens) ou um destino (com a sua rota em <see cref="Chave"/>).
/// </summary>
public sealed class ItemDoMenu
{
    /// <summary>O rótulo sem a tecla de acesso (a lateral).</summary>
    public required string Rotulo { get; init; }
    /// <summary>O rótulo com o «_» antes da tecla de acesso (o menu superior).</summary>
    public required string Cabecalho { get; init; }
    /// <summary>A rota do destino; nula num grupo.</summary>
    public string? Chave { get; init; }
    public IReadOnlyList<ItemDoMenu> Itens { get; init; } = Array.Empty<ItemDoMenu>();
    public ICommand? Comando { get; init; }

    public bool EhSecao => Chave is null;
    public bool Habilitado => true;
    public string? Dica => null;
    public string NomeAcessivel => EhSecao ? "Grupo " + Rotulo : Rotulo;

    // What the sidebar row also reads (MainWindow.CriarItemDaArvore); a menu entry has none of them.
    public bool EhPessoa => false;
    public bool EhFaixa => false;
    public bool EhInstituicao => false;
    public bool MostrarTraco => false;
    public bool TemIcone => false;
    public bool LigadaAoOpenFinance => false;
    public bool TemValor => false;
    public bool TemNotaValor => false;
    public bool EhParcial => false;
}

/// <summary>
/// A casca da janela principal: a tela aberta pelo <see cref="Navegador"/>, o menu dos destinos
/// em grupos (<see cref="MenuPrincipal"/>), a ajuda de campo, a largura da lateral e o último aviso do <see cref="CanalAvisos"/>.
/// </summary>
public sealed class MainWindowViewModel : ViewModelBase
{
    /// <summary>A lateral nunca fica mais estreita que isto nem passa de 40% da janela.</summary>
    private const double LateralMinima = 180, LateralPadrao = 260, FracaoMaxima = 0.4;

    private readonly Navegador _nav;
    private readonly CanalAvisos _avisos;
    private readonly PreferenciasService _prefs;

    private readonly AtualizacaoAoAbrir? _atualizacao;
    private JanelaDaAtualizacaoVM? _janelaDaAtualizacao;

    public MainWindowViewModel(Navegador nav, CanalAvisos avisos, PreferenciasService prefs,
        PrimeirosPassosViewModel primeirosPassos, AtualizacaoAoAbrir? atualizacao = null)
    {
        _atualizacao = atualizacao;
        _nav = nav;
        _avisos = avisos;
        _prefs = prefs;
        Atendimento = primeirosPassos;
        AbrirNoCommand = new RelayCommand<string?>(rota => { if (rota is not null) NavegarPara(rota); });
        Menu = MontarMenu(AbrirNoCommand);
        _nav.TelaMudou += () =>
        {
            OnPropertyChanged(nameof(TelaAtiva));
            if (_nav.RotaAtiva is { } rota) Ajuda.NavegouPara(rota);
        };
        // A notice may come from a background task; the footer is updated on the UI thread.
        _avisos.Mudou += () => Dispatcher.UIThread.Post(() => OnPropertyChanged(nameof(Aviso)));
        if (_nav.RotaAtiva is { } aberta) Ajuda.NavegouPara(aberta);
    }

    /// <summary>A janela da atualização em segundo plano, sobre a casca enquanto a atualização pede para ser vista
    /// (a atualização geral desta abertura, criada no primeiro uso).</summary>
    public JanelaDaAtualizacaoVM? JanelaDaAtualizacao =>
        _janelaDaAtualizacao ??= _atualizacao?.Geral is { } geral ? new JanelaDaAtualizacaoVM(geral) : null;

    /// <summary>A tela aberta, mostrada no hospedeiro da janela.</summary>
    public ViewModelBase? TelaAtiva => _nav.TelaAtiva;

    /// <summary>O painel de ajuda à direita (F1).</summary>
    public AjudaViewModel Ajuda { get; } = new();

    /// <summary>As boas-vindas dos primeiros passos, no centro da janela enquanto não são dispensadas.</summary>
    public PrimeirosPassosViewModel Atendimento { get; }

    /// <summary>Os menus do topo, um por grupo, com os destinos do grupo.</summary>
    public IReadOnlyList<ItemDoMenu> Menu { get; }

    /// <summary>Abre a rota passada como parâmetro (menu, lateral).</summary>
    public RelayCommand<string?> AbrirNoCommand { get; }

    /// <summary>O último aviso do canal, no rodapé.</summary>
    public string Aviso => _avisos.Ultimo?.Texto ?? "";

    /// <summary>
    /// Abre a rota pelo navegador. Devolve <c>null</c> quando abriu; senão, o aviso que diz por quê.
    /// </summary>
    public string? NavegarPara(string rota)
        => _nav.AbrirRota(rota) ? null : _avisos.Ultimo?.Texto ?? "Não abriu.";

    /// <summary>A largura da lateral para a janela desta largura: a gravada ou a padrão, dentro dos limites.</summary>
    public double LarguraDaLateralPara(double larguraDaJanela)
    {
        var maxima = Math.Max(LateralMinima, larguraDaJanela * FracaoMaxima);
        return Math.Clamp(_prefs.Atual.LarguraDaLateral ?? LateralPadrao, LateralMinima, maxima);
    }

    /// <summary>Grava a largura que a pessoa deu à lateral arrastando o puxador.</summary>
    public void GravarLarguraDaLateral(double largura)
    {
        if (largura > 0) _prefs.Mutar(p => p.LarguraDaLateral = largura);
    }

    private static IReadOnlyList<ItemDoMenu> MontarMenu(ICommand abrir)
    {
        var dominios = MenuPrincipal.Dominios;
        var titulos = LetrasDeAcesso.ComAcesso(dominios.Select(d => d.Titulo).ToList());
        return dominios.Select((dominio, i) =>
        {
            var rotulos = LetrasDeAcesso.ComAcesso(dominio.Destinos.Select(d => d.Rotulo).ToList());
            return new ItemDoMenu
            {
                Rotulo = dominio.Titulo,
                Cabecalho = titulos[i],
                Itens = dominio.Destinos.Select((d, j) => new ItemDoMenu
                {
                    Rotulo = d.Rotulo, Cabecalho = rotulos[j], Chave = d.Rota, Comando = abrir,
                }).ToList(),
            };
        }).ToList();
    }
}
