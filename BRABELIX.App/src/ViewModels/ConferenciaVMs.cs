using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Vocabulario;

namespace BRABELIX.App.ViewModels;

/// <summary>Uma descoberta que o Ajustar salvou: "você cadastrou A e B", com Desfazer. Das conferências (item 3).</summary>
public sealed class JuncaoFeitaVM : ViewModelBase
{
    private readonly Action<JuncaoFeitaVM> _desfazer;

    public JuncaoFeitaVM(JuncaoFeita j, Action<JuncaoFeitaVM> desfazer)
    {
        J = j;
        _desfazer = desfazer;
        DesfazerCommand = new RelayCommand(() => _desfazer(this));
        // PodeDesfazer and MotivoDoDesfazer are computed from PodeEscreverAgora, so the binding
        // learns of them only through this relay. Without it the button stays stuck in its first
        // state.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PodeEscreverAgora))
            {
                OnPropertyChanged(nameof(PodeDesfazer));
                OnPropertyChanged(nameof(MotivoDoDesfazer));
            }
        };
    }

    public JuncaoFeita J { get; }
    public string Titulo =>
        $"«{J.NomeDaAbsorvida}» juntada a «{J.NomeDaMantida}» em {DataDoDominio.ParaTela(J.FeitaEm)} " +
        $"({Plural.De(J.Linhas, "lançamento", "lançamentos")}).";

    public RelayCommand DesfazerCommand { get; }
    public bool PodeDesfazer => PodeEscreverAgora;
    public string MotivoDoDesfazer => PodeEscreverAgora ? "" : MotivoDaEscrita;
}

/// <summary>Um par na espera: a mesma conta cadastrada duas vezes. Juntar faz de conta; aqui só se escolhe.</summary>
public sealed class ContasEmDobroVM : ViewModelBase
{
    private readonly Action<ContasEmDobroVM> _juntar;
    private string? _retorno;

    public ContasEmDobroVM(ContasEmDobro p, Action<ContasEmDobroVM> juntar)
    {
        P = p;
        _juntar = juntar;
        JuntarCommand = new RelayCommand(() => _juntar(this));
        // Same relay as in JuncaoFeitaVM. PodeJuntar and MotivoDoJuntar follow PodeEscreverAgora
        // only through it.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PodeEscreverAgora))
            {
                OnPropertyChanged(nameof(PodeJuntar));
                OnPropertyChanged(nameof(MotivoDoJuntar));
            }
        };
    }

    public ContasEmDobro P { get; }
    public string Titulo =>
        $"«{P.NomeDaDeclaracao}» (da declaração) e «{P.NomeDoOpenFinance}» (do Open Finance)";
    public string Previa => P.Previa;

    public RelayCommand JuntarCommand { get; }
    public bool PodeJuntar => PodeEscreverAgora;
    public string MotivoDoJuntar => PodeEscreverAgora ? "" : MotivoDaEscrita;
    public string? Retorno { get => _retorno; set => SetProperty(ref _retorno, value); }
}

/// <summary>Uma aplicação na espera: saldo no dia, variação perto de zero, sem movimento próprio. Ligar faz; aqui só
/// se escolhe.</summary>
public sealed class PoupancaSuspeitaVM : ViewModelBase
{
    private readonly Action<PoupancaSuspeitaVM> _ligar;
    private string? _retorno;

    public PoupancaSuspeitaVM(PoupancaSuspeita s, Action<PoupancaSuspeitaVM> ligar)
    {
        S = s;
        _ligar = ligar;
        LigarCommand = new RelayCommand(() => _ligar(this));
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PodeEscreverAgora))
            {
                OnPropertyChanged(nameof(PodeLigar));
                OnPropertyChanged(nameof(MotivoDoLigar));
            }
        };
    }

    /// <summary>
    /// One shared pt-BR culture gives amounts like 1.234,56 whatever the machine's culture is.
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");

    public PoupancaSuspeita S { get; }
    public string Titulo =>
        $"«{S.NomeDaPoupanca}»: {S.Saldo.ToString("N2", Br)} em {DataDoDominio.ParaTela(S.Data)}, sem movimento próprio; " +
        $"«{S.NomeDaCorrente}» tem {Plural.De(S.LinhasDaAplicacaoAutomatica, "linha", "linhas")} da aplicação automática.";
    public string Pergunta =>
        "A poupança do Itaú da declaração parece ser a aplicação automática: o informe do Itaú chama a aplicação " +
        "automática de poupança. Ligar como aplicação automática?";
    /// <summary>
    /// With an existing application, the savings becomes its opening on that day. Otherwise a new
    /// account is named from the checking account's trimmed name.
    /// </summary>
    public string Destino =>
        S.NomeDaAplicacao is { } nome
            ? $"A poupança passa a ser a abertura de «{nome}» nesse dia."
            : $"Nasce «Aplicação automática · {S.NomeDaCorrente.Trim()}» com esse valor nesse dia.";

    public RelayCommand LigarCommand { get; }
    public bool PodeLigar => PodeEscreverAgora;
    public string MotivoDoLigar => PodeEscreverAgora ? "" : MotivoDaEscrita;
    public string? Retorno { get => _retorno; set => SetProperty(ref _retorno, value); }
}

/// <summary>Uma aplicação ligada a uma poupança: reta recortada na última linha, com Desfazer ao lado de cada uma.</summary>
public sealed class PoupancaLigadaVM : ViewModelBase
{
    private readonly Action<PoupancaLigadaVM> _desfazer;

    public PoupancaLigadaVM(PoupancaLigada l, Action<PoupancaLigadaVM> desfazer)
    {
        L = l;
        _desfazer = desfazer;
        DesfazerCommand = new RelayCommand(() => _desfazer(this));
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PodeEscreverAgora))
            {
                OnPropertyChanged(nameof(PodeDesfazer));
                OnPropertyChanged(nameof(MotivoDoDesfazer));
            }
        };
    }

    public PoupancaLigada L { get; }
    /// <summary>
    /// The culture is looked up on each read here, while other rows keep it in a static field. The
    /// output is the same.
    /// </summary>
    public string Titulo =>
        $"«{L.NomeDaPoupanca}» ligada a «{L.NomeDaAplicacao}» " +
        $"({L.Saldo.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))} em {DataDoDominio.ParaTela(L.Data)}).";

    public RelayCommand DesfazerCommand { get; }
    public bool PodeDesfazer => PodeEscreverAgora;
    public string MotivoDoDesfazer => PodeEscreverAgora ? "" : MotivoDaEscrita;
}

/// <summary>Um cartão sem compra alguma: a declaração mostra a fatura, o detalhe das compras não está aqui. Registrar faz;
/// aqui só se escolhe.</summary>
public sealed class CartaoSemCompraVM : ViewModelBase
{
    private readonly Action<CartaoSemCompraVM> _registrar;
    private string? _retorno;

    public CartaoSemCompraVM(CartaoSemCompra c, Action<CartaoSemCompraVM> registrar)
    {
        C = c;
        _registrar = registrar;
        RegistrarCommand = new RelayCommand(() => _registrar(this));
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PodeEscreverAgora))
            {
                OnPropertyChanged(nameof(PodeRegistrar));
                OnPropertyChanged(nameof(MotivoDoRegistrar));
            }
        };
    }

    public CartaoSemCompra C { get; }
    public string Texto => C.Texto;
    /// <summary>
    /// Meses equal to 1 takes the singular text. Any other value, zero included, takes the plural
    /// with the number.
    /// </summary>
    public string RotuloDoBotao => C.Meses == 1
        ? "Registrar as compras da fatura (sem detalhe)"
        : $"Registrar as compras das {C.Meses} faturas (sem detalhe)";
    public string NomeAcessivel => "Registrar as compras de «" + C.Conta + "» pelo total de cada fatura, como despesa sem detalhe";

    public RelayCommand RegistrarCommand { get; }
    public bool PodeRegistrar => PodeEscreverAgora;
    public string MotivoDoRegistrar => PodeEscreverAgora ? "" : MotivoDaEscrita;
    public string? Retorno { get => _retorno; set => SetProperty(ref _retorno, value); }
}

/// <summary>Uma conta da corretora sem ligação com ninguém: escolhe-se a conta da corretora que recebe a custódia;
/// as da corretora vêm primeiro, e a única delas já vem escolhida.</summary>
public sealed class CustodiaSemLigacaoVM : ViewModelBase
{
    private static readonly CultureInfo Br = new("pt-BR");
    private readonly Action<CustodiaSemLigacaoVM> _ligar;
    private Conta? _destino;
    private string? _retorno;

    public CustodiaSemLigacaoVM(CustodiaSemLigacao c, IReadOnlyList<Conta> destinos, Action<CustodiaSemLigacaoVM> ligar)
    {
        C = c;
        _ligar = ligar;
        // Brokerage accounts come first, then by name in the current culture. The list is filled
        // once here and never refreshed, so later changes to the accounts need a new instance.
        foreach (var d in destinos.OrderBy(d => d.Tipo == "corretora" ? 0 : 1).ThenBy(d => d.Nome, StringComparer.CurrentCulture))
            Destinos.Add(d);
        // Preselection rule: a single destination of any type is chosen at once. Otherwise one is
        // chosen only when exactly one brokerage account exists. With none, or two or more,
        // Destino stays null and PodeLigar stays false until the user picks one.
        _destino = Destinos.Count == 1
            ? Destinos[0]
            : Destinos.Where(d => d.Tipo == "corretora").ToList() is [{ } so] ? so : null;
        LigarCommand = new RelayCommand(() => _ligar(this));
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(PodeEscreverAgora))
            {
                OnPropertyChanged(nameof(PodeLigar));
                OnPropertyChanged(nameof(MotivoDoLigar));
            }
        };
    }

    public CustodiaSemLigacao C { get; }
    public string Titulo =>
        $"«{C.Conta}»: {Plural.De(C.Ativos, "ativo", "ativos")}, custo de {C.Custo.ToString("N2", Br)} em {DataDoDominio.ParaTela(C.Data)}";

    public ObservableCollection<Conta> Destinos { get; } = [];
    /// <summary>
    /// PodeLigar and MotivoDoLigar depend on Destino, so they are re-announced only when
    /// SetProperty reports a real change. Setting the same account again raises nothing.
    /// </summary>
    public Conta? Destino { get => _destino; set { if (SetProperty(ref _destino, value)) { OnPropertyChanged(nameof(PodeLigar)); OnPropertyChanged(nameof(MotivoDoLigar)); } } }
    public RelayCommand LigarCommand { get; }
    public bool PodeLigar => PodeEscreverAgora && Destino is not null;
    /// <summary>
    /// Order matters: write permission is checked before an empty list, and an empty list before an
    /// unchosen account. The user sees only the first blocker.
    /// </summary>
    public string MotivoDoLigar => !PodeEscreverAgora ? MotivoDaEscrita
        : Destinos.Count == 0 ? "Não há conta de corretora desta pessoa para receber a custódia: cadastre a da corretora em Cadastros › Contas, ou ligue-a ao Open Finance."
        : Destino is null ? "Escolha a conta da corretora onde os ativos estão."
        : "";
    public string? Retorno { get => _retorno; set => SetProperty(ref _retorno, value); }
}
/// <summary>Um ativo do corte: o que este sistema tem e o que a corretora diz ter.</summary>
public sealed class AtivoNoCorteVM : ObservableObject
{
    private static readonly CultureInfo Br = new("pt-BR");
    private bool _detalhes;

    public AtivoNoCorteVM(AtivoNoCorte a) => A = a;

    public AtivoNoCorte A { get; }
    /// <summary>
    /// Up to eight decimals with no trailing zeros: 12.5 shows as "12,5" and 0.00000001 as
    /// "0,00000001". A null quantity shows as a dash, never as zero.
    /// </summary>
    private static string Q(decimal? v) => v?.ToString("0.########", Br) ?? "—";
    public string Ticker => A.Ticker;
    public string NoCorteFmt => Q(A.QuantidadeNoCorte);
    /// <summary>
    /// Without a custody value the quantity on that date means nothing, so it shows a dash even if
    /// it has a value.
    /// </summary>
    public string NaDataFmt => A.Custodia is null ? "—" : Q(A.QuantidadeNaDataDaCustodia);
    public string CustodiaFmt => A.Custodia is { } c ? Q(c) + " em " + DataDoDominio.ParaTela(A.DataDaCustodia) : "—";
    public string DiferencaFmt => Q(A.Diferenca);
    public string Situacao => A.Situacao;
    public bool DetalhesAbertos { get => _detalhes; set => SetProperty(ref _detalhes, value); }
}

/// <summary>Uma conta no corte: o saldo que o sistema tem em <c>saldo_ate</c> e o que o banco disse ali,
/// quando o Open Finance o lembra. Zero é zero; o que não chegou é traço ("—"), no padrão de <see cref="AtivoNoCorteVM"/>.</summary>
public sealed class ContaNoCorteVM : ViewModelBase
{
    private readonly Action<ContaNoCorteVM> _selar;
    private readonly Action<ContaNoCorteVM> _tirar;
    private bool _detalhes;

    public ContaNoCorteVM(ContaNoCorte c, Action<ContaNoCorteVM> selar, Action<ContaNoCorteVM> tirar)
    {
        C = c;
        _selar = selar;
        _tirar = tirar;
        SelarCommand = new RelayCommand(() => _selar(this));
        TirarSeloCommand = new RelayCommand(() => _tirar(this));
        // Only PodeSelar and MotivoDoSelar follow PodeEscreverAgora. The rest of this row depends
        // only on C, which never changes.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PodeEscreverAgora))
            {
                OnPropertyChanged(nameof(PodeSelar));
                OnPropertyChanged(nameof(MotivoDoSelar));
            }
        };
    }

    public ContaNoCorte C { get; }

    /// <summary>
    /// Null becomes a dash, while zero is formatted in the account's currency. This keeps "nothing
    /// arrived" apart from "balance zero".
    /// </summary>
    private string M(decimal? v) => v is { } x ? DinheiroDaConta.NaMoeda(x, C.Moeda) : "—";

    public string Conta => C.Conta;
    public string SaldoNoCorteFmt => M(C.SaldoNoCorte);
    public string SaldoDaInstituicaoFmt => M(C.SaldoDaInstituicaoNoCorte);
    public string DiferencaFmt => M(C.Diferenca);
    public string Situacao => C.Situacao;

    public bool DetalhesAbertos { get => _detalhes; set => SetProperty(ref _detalhes, value); }

    /// <summary>Selar é afirmar até quando a conta conciliou.</summary>
    public RelayCommand SelarCommand { get; }
    public RelayCommand TirarSeloCommand { get; }

    /// <summary>A primeira frase do que dizer: o selo, e a quebra dele quando houve quebra.</summary>
    public string SeloTxt => C.Selo is { } s ? "Conciliado até " + DataDoDominio.ParaTela(s.Ate) + (C.SeloQuebrado is { } q ? ", mas " + q : ".") : "Sem selo.";

    public bool TemSelo => C.Selo is not null;

    /// <summary>Sela-se quando há um dia que fechou em zero e o selo falta, está quebrado ou é anterior a esse dia (não regride).</summary>
    public bool PodeSelar => PodeEscreverAgora && C.DataSelavel is { } dia && (C.Selo is null || C.SeloQuebrado is not null || string.CompareOrdinal(dia, C.Selo.Ate) > 0);
    public string RotuloDoSelar => C.DataSelavel is { } dia ? "Selar: conciliado até " + DataDoDominio.ParaTela(dia) : "Selar";

    /// <summary>O motivo do desabilitar: sem escrita, conta que não fechou em zero, ou selo que já está no último dia que fechou.</summary>
    public string MotivoDoSelar => !PodeEscreverAgora ? MotivoDaEscrita
        : C.DataSelavel is null ? "Para selar, a conta precisa fechar com a diferença em zero: conclua a conferência com o extrato (Lançamentos › Conferir com o extrato)."
        : !PodeSelar ? "O selo já está no último dia que fechou em zero."
        : "";
}
