using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Cada mês, o mesmo número respondendo outra coisa. O Resumo diz quanto entrou, quanto saiu e quanto sobrou; o Por
/// categoria lembra quanto separou para cada coisa, <i>este mês</i>; o Por renda mostra de onde o dinheiro veio; o
/// Kakeibo, em quais grupos o lançamento cai para quem usa o método. Quatro janelas para olhar um mês, nunca para
/// trocar o mês — o seletor de mês vale para as quatro.
///
/// É o pai das quatro: hospeda o <see cref="ResumoDoMesViewModel"/>, o <see cref="OrcamentoViewModel"/> e o
/// <see cref="KakeiboViewModel"/>, guardando-os já montados — trocar de aba é virar a vista, não remontar. A guarda
/// é a do próprio pai (ver <see cref="ViewModelBase.FilhosDaGuarda"/>).
/// </summary>
public sealed class OMesViewModel : ViewModelBase
{
    public const string AbaResumo = "resumo";
    public const string AbaPorCategoria = "por-categoria";
    public const string AbaPorRenda = "por-renda";
    public const string AbaKakeibo = "kakeibo";

    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>Na ordem em que aparecem na barra.</summary>
    private static readonly string[] Abas = [AbaResumo, AbaPorCategoria, AbaPorRenda, AbaKakeibo];

    private readonly SqliteConnection _conn;
    private readonly string _hojeIso;

    public OMesViewModel(SqliteConnection conn, string hojeIso, string aba = AbaResumo)
    {
        _conn = conn;
        _hojeIso = hojeIso;

        // hojeIso must be exactly yyyy-MM-dd, or ParseExact throws and the screen is never built.
        var hoje = DateTime.ParseExact(hojeIso, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        Ano = hoje.Year;
        Mes = hoje.Month;
        // An unknown initial tab falls back to the summary instead of leaving no child built.
        _aba = Abas.Contains(aba) ? aba : AbaResumo;
        LerSemCategoria();
        PrepararAba();
    }

    public int Ano { get; private set; }
    public int Mes { get; private set; }

    public string MesFmt
    {
        get => new DateTime(Ano, Mes, 1).ToString("MMMM 'de' yyyy", Br);
    }

    private RelayCommand? _cmdMesAnterior;
    public RelayCommand MesAnteriorCommand
    {
        get => _cmdMesAnterior ??= new RelayCommand(() => MoverMes(-1));
    }

    private RelayCommand? _cmdMesSeguinte;
    public RelayCommand MesSeguinteCommand
    {
        get => _cmdMesSeguinte ??= new RelayCommand(() => MoverMes(1));
    }

    private void MoverMes(int meses)
    {
        // Moving from day 1 lets AddMonths carry the year. January 2025 minus 1 gives December
        // 2024.
        var d = new DateTime(Ano, Mes, 1).AddMonths(meses);
        IrParaMes(d.Year, d.Month);
    }

    /// <summary>
    /// Atribui o mês, leva as telas já abertas para o mesmo mês, relê os lançamentos sem categoria e dispara as
    /// notificações das propriedades desta tela.
    /// </summary>
    public void IrParaMes(int ano, int mes)
    {
        Ano = ano;
        Mes = mes;
        // Only tabs already opened are moved here. A tab opened later is built in PrepararAba
        // directly in the current Ano/Mes, so every tab stays on one month.
        foreach (var tela in TelasAbertas) tela.IrParaMes(ano, mes);
        LerSemCategoria();
        foreach (var p in new[] { nameof(Ano), nameof(Mes), nameof(MesFmt) }) OnPropertyChanged(p);
    }
    // -- ABAS

    private string _aba;

    public string Aba => _aba;

    public bool AbaResumoAtiva => _aba == AbaResumo;
    public bool AbaPorCategoriaAtiva => _aba == AbaPorCategoria;
    public bool AbaPorRendaAtiva => _aba == AbaPorRenda;
    public bool AbaKakeiboAtiva => _aba == AbaKakeibo;

    private RelayCommand? _cmdVerResumo;
    public RelayCommand VerResumoCommand
    {
        get => _cmdVerResumo ??= new RelayCommand(() => IrParaAba(AbaResumo));
    }

    private RelayCommand? _cmdVerPorCategoria;
    public RelayCommand VerPorCategoriaCommand
    {
        get => _cmdVerPorCategoria ??= new RelayCommand(() => IrParaAba(AbaPorCategoria));
    }

    private RelayCommand? _cmdVerPorRenda;
    public RelayCommand VerPorRendaCommand
    {
        get => _cmdVerPorRenda ??= new RelayCommand(() => IrParaAba(AbaPorRenda));
    }

    private RelayCommand? _cmdVerKakeibo;
    public RelayCommand VerKakeiboCommand
    {
        get => _cmdVerKakeibo ??= new RelayCommand(() => IrParaAba(AbaKakeibo));
    }

    public void IrParaAba(string aba)
    {
        // Unknown names are ignored, so _aba always holds one of the four tabs.
        if (!Abas.Contains(aba)) return;
        _aba = aba;
        PrepararAba();
        // PrepararAba runs before TelaDaAba is notified, so the bound view never reads a tab whose
        // child is still null.
        foreach (var p in new[] { nameof(Aba), nameof(AbaResumoAtiva), nameof(AbaPorCategoriaAtiva),
            nameof(AbaPorRendaAtiva), nameof(AbaKakeiboAtiva), nameof(TelaDaAba) }) OnPropertyChanged(p);
    }

    // -- O CONTEÚDO DE CADA VISTA

    public ResumoDoMesViewModel? Resumo { get; private set; }
    public OrcamentoViewModel? Orcamento { get; private set; }
    public KakeiboViewModel? Kakeibo { get; private set; }

    /// <summary>O conteúdo da vista em que o mês vive agora — o que a área central deve mostrar.</summary>
    public ViewModelBase TelaDaAba => _aba switch
    {
        AbaResumo => Resumo!,
        AbaPorCategoria => Orcamento!,
        _ => Kakeibo!,
    };

    /// <summary>
    /// This yields only the children already built. Tabs never opened stay null and are skipped.
    /// </summary>
    private IEnumerable<IHospedadaNoMes> TelasAbertas =>
        new IHospedadaNoMes?[] { Resumo, Orcamento, Kakeibo }.OfType<IHospedadaNoMes>();
    protected override IEnumerable<ViewModelBase> FilhosDaGuarda => [Resumo!, Orcamento!, Kakeibo!];

    /// <summary>
    /// Cria a visão da aba que acabou de ficar ativa, na primeira vez, já no mês desta visão. As abas Por renda e
    /// Kakeibo usam a mesma visão do Kakeibo, cada uma na sua parte.
    /// </summary>
    private void PrepararAba()
    {
        switch (_aba)
        {
            case AbaResumo when Resumo == null:
                Resumo = Hospedar(new ResumoDoMesViewModel(_conn, _hojeIso));
                Resumo.AbrirOrcamento = () => IrParaAba(AbaPorCategoria);
                // The resumo is built from today's date. If the user has already moved the month,
                // it is moved to the month this screen shows.
                if (Resumo.Ano != Ano || Resumo.Mes != Mes) Resumo.IrParaMes(Ano, Mes);
                break;
            case AbaResumo:
                break;
            case AbaPorCategoria when Orcamento == null:
                Orcamento = Hospedar(new OrcamentoViewModel(_conn, Ano, Mes, _hojeIso));
                break;
            case AbaPorCategoria:
                break;
            default:
                if (Kakeibo == null)
                {
                    // The kakeibo is built with no month and then moved to this screen's month.
                    // The same happens whether the tab opened is Por renda or Kakeibo.
                    Kakeibo = Hospedar(new KakeiboViewModel(_conn, _hojeIso, null));
                    Kakeibo.IrParaMes(Ano, Mes);
                }
                break;
        }

        if (Kakeibo != null)
        {
            var kakeiboDeOMes = _aba is AbaPorRenda or AbaKakeibo;
            if (kakeiboDeOMes)
            {
                // Por renda and Kakeibo share one KakeiboViewModel, so switching between them only
                // changes which part it shows. Por renda passes the literal "renda", while Kakeibo
                // passes the AbaKakeibo value, "kakeibo".
                Kakeibo.ParteNoMes = _aba == AbaPorRenda ? "renda" : AbaKakeibo;
            }
        }
    }

    /// <summary>
    /// Marca a vista como hospedada neste mês e deixa que a guarda do pai a cubra.
    /// </summary>
    private T Hospedar<T>(T vm) where T : ViewModelBase, IHospedadaNoMes
    {
        // Children share this screen's guard instead of keeping their own.
        vm.EmOMes = true;
        vm.Guarda = Guarda;
        return vm;
    }

    // -- ONDE CATEGORIZAR O SEM CATEGORIA

    private System.Func<string, string>? _navegar;

    /// <summary>O rumo de navegação; <c>null</c> quando esta tela não tem palco que o ofereça.</summary>
    public System.Func<string, string>? Navegar
    {
        get => _navegar;
        set
        {
            _navegar = value;
            // PodeNavegar and MostraCategorizar depend on Navegar, so both are raised on every
            // set.
            OnPropertyChanged(nameof(PodeNavegar));
            OnPropertyChanged(nameof(MostraCategorizar));
        }
    }

    public bool PodeNavegar => Navegar != null;

    private decimal _semCategoriaSaiu;
    private long? _contaDoSemCategoria;
    private int _naContaSemCategoria;
    private int _contasSemCategoria;

    /// <summary>
    /// Quantos lançamentos do mês em tela não têm categoria (<c>OrcamentoService.SemCategoriaDoMes</c>).
    /// </summary>
    public int SemCategoriaQuantos { get; private set; }

    public bool TemSemCategoria => SemCategoriaQuantos > 0;

    /// <summary>
    /// O botão que leva ao extrato só existe com onde agir: há lançamento sem categoria e esta tela tem um rumo de
    /// navegação.
    /// </summary>
    public bool MostraCategorizar => TemSemCategoria && Navegar != null;

    /// <summary>
    /// O aviso completo: quantos lançamentos do mês estão sem categoria, quanto saiu neles e o que isso deixa de
    /// fora.
    /// </summary>
    public string SemCategoriaFmt
    {
        get
        {
            // With no uncategorized entries, the warning is empty and the view has nothing to
            // show.
            if (!TemSemCategoria) return "";
            return BRABELIX.App.Services.Plural.De(SemCategoriaQuantos, "lançamento", "lançamentos")
                + " de " + MesFmt + " sem categoria"
                + (_semCategoriaSaiu > 0m
                    ? " (" + _semCategoriaSaiu.ToString("N2", Br) + " saíram)"
                    : "")
                + ". Enquanto ficarem assim, eles ficam fora do orçamento por categoria, das fatias da renda e "
                + "dos grupos do kakeibo.";
        }
    }

    /// <summary>
    /// With one account, that account is named. With none, only the count is shown. With more than
    /// one, the label names the account ContaDoSemCategoriaDoMes chose. For example, 5 entries
    /// spread over 2 accounts with 3 in «X» gives "Categorizar 3 de 5 em «X»".
    /// </summary>
    public string RotuloCategorizar =>
        _contasSemCategoria == 1
            ? $"Categorizar {SemCategoriaQuantos} em «{_nomeDaContaSemCategoria}»"
            : _contasSemCategoria <= 1
                ? $"Categorizar {SemCategoriaQuantos}"
                // Mais de uma conta: o botão aponta para a conta de ContaDoSemCategoriaDoMes e diz quantos estão nela.
                : $"Categorizar {_naContaSemCategoria} de {SemCategoriaQuantos} em «{_nomeDaContaSemCategoria}»";

    /// <summary>
    /// Without an account id, the route falls back to the whole statement.
    /// </summary>
    public string RotaParaCategorizar
        => _contaDoSemCategoria is long c ? PseudoRota.ContaSemCategoria(c) : "tela.extrato";

    // A resposta do rumo de navegação, quando ele recusa o pedido.
    private string _avisoNavegacao = "";
    public string AvisoNavegacao
    {
        get => _avisoNavegacao;
        private set => SetProperty(ref _avisoNavegacao, value);
    }

    private RelayCommand? _cmdCategorizar;
    public RelayCommand CategorizarCommand
    {
        get => _cmdCategorizar ??= new RelayCommand(() =>
        {
            if (Navegar == null) return;
            // A null answer means the route was accepted, and the earlier refusal text is cleared.
            AvisoNavegacao = Navegar(RotaParaCategorizar) ?? "";
        });
    }

    private string _nomeDaContaSemCategoria = "";

    private void LerSemCategoria()
    {
        // The count and amount come from the month in Ano/Mes, so both must already be assigned
        // before this call.
        var (q, saiu) = new OrcamentoService(_conn, null).SemCategoriaDoMes(Ano, Mes);
        SemCategoriaQuantos = q;
        _semCategoriaSaiu = saiu;
        var (cid, nome, n, t) = new OrcamentoService(_conn, null).ContaDoSemCategoriaDoMes(Ano, Mes);
        _contaDoSemCategoria = cid;
        _nomeDaContaSemCategoria = nome;
        _naContaSemCategoria = n;
        _contasSemCategoria = t;
        // Every property derived from these fields is raised together, so the label, route and
        // warning never disagree.
        foreach (var p in new[] { nameof(SemCategoriaQuantos), nameof(TemSemCategoria),
            nameof(MostraCategorizar), nameof(SemCategoriaFmt), nameof(RotuloCategorizar),
            nameof(RotaParaCategorizar) }) OnPropertyChanged(p);
    }
}
