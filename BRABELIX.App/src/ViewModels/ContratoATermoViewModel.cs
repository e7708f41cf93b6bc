/*
 * Backs a screen that records forward ("termo") contracts and lists them. The constructor fills
 * both date fields with today's date, loads the accounts, then loads the list and the yearly
 * summary. RegistrarCommand checks the text fields one at a time and stops at the first error,
 * which it shows in ResultadoDoRegistro. Only when every field passes does it call
 * TermoService.Registrar; on success it adds the recalculation and date notices, clears the number
 * fields and reloads. ApagarDaLinhaCommand removes the contract of a list row. Both commands share
 * the one connection and the TermoService built on it.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// A tela de registrar o CONTRATO a termo: a data do contrato e a data da
/// liquidação são campos separados.
/// </summary>
public sealed class ContratoATermoViewModel : ViewModelBase
{
    private readonly SqliteConnection _conn;
    private readonly TermoService _svc;
    /// <summary>
    /// Today's date in ISO form. It fills the initial date fields, sets the year that Resumo
    /// reports and feeds the warning about the operation date.
    /// </summary>
    private readonly string _hojeIso;
    private bool _formularioAberto;

    public ContratoATermoViewModel(SqliteConnection conn, string hojeIso)
    {
        _conn = conn;
        _svc = new TermoService(conn);
        _hojeIso = hojeIso;
        // Contratação e liquidação saem datadas de hoje.
        var hoje = hojeIso.Length >= 10
            ? hojeIso.Substring(8, 2) + "/" + hojeIso.Substring(5, 2) + "/" + hojeIso.Substring(0, 4)
            : "";
        // Characters 8–9, 5–6 and 0–3 turn yyyy-mm-dd into dd/mm/yyyy. An input shorter than 10
        // characters leaves both fields empty, so registering fails on the date check until the
        // user types a date.
        _contratacaoTexto = hoje;
        _liquidacaoTexto = hoje;
        // Assigning the fields directly skips the LadoEscolhido setter, so the hint for the first
        // side has to be computed here by hand.
        _ladoEscolhido = Lados[0];
        _vozDoLado = VozDe(_ladoEscolhido.Codigo);

        CarregarContas();
        // Recarregar runs before FormularioAberto is set, so Vazio already reflects the loaded
        // contracts. Writing the field directly raises no change notification.
        Recarregar();
        // O formulário nasce escondido com contratos e aberto sem.
        _formularioAberto = Vazio;
    }

    /// <summary>Mostra ou esconde o quadro de registrar.</summary>
    public bool FormularioAberto
    {
        get => _formularioAberto;
        set => SetProperty(ref _formularioAberto, value);
    }

    public IReadOnlyList<OpcaoDeMercado> Contas { get; private set; } = Array.Empty<OpcaoDeMercado>();
    public IReadOnlyList<OpcaoDeMercado> Lados { get; } =
        TermoContrato.Lados.Select(l => new OpcaoDeMercado(l, TermoContrato.NomeDoLado(l))).ToList();

    /// <summary>
    /// When no account exists, CarregarContas passes null and the setter ignores it, so the field
    /// stays null. Registrar then sends ContaEscolhida?.Id as null.
    /// </summary>
    private OpcaoDeMercado _contaEscolhida = null!;
    public OpcaoDeMercado ContaEscolhida
    {
        get => _contaEscolhida;
        // A null from the UI is ignored, so clearing the selection keeps the last account chosen.
        set { if (value is not null) SetProperty(ref _contaEscolhida, value); }
    }

    private OpcaoDeMercado _ladoEscolhido = null!;
    public OpcaoDeMercado LadoEscolhido
    {
        get => _ladoEscolhido;
        set
        {
            // SetProperty returns true only when the value changed, so the hint is rebuilt only on
            // a real change of side.
            if (value is not null && SetProperty(ref _ladoEscolhido, value))
                VozDoLado = VozDe(value.Codigo);
        }
    }

    private string _vozDoLado;
    public string VozDoLado
    {
        get => _vozDoLado;
        private set => SetProperty(ref _vozDoLado, value);
    }

    /// <summary>O que escrever no preço à vista, conforme o lado.</summary>
    private static string VozDe(string lado) => lado switch
    {
        "comprador" => "Comprador: informe o preço da venda à vista, se vendeu na liquidação.",
        "vendedor_coberto" => "Vendedor com as ações: deixe o preço à vista em branco.",
        _ => "Vendedor sem as ações: informe o preço da compra à vista que liquidou o termo.",
    };

    private string _tickerTexto = "";
    /// <summary>
    /// Every text setter turns null into "", so the parsing steps never receive null.
    /// </summary>
    public string TickerTexto { get => _tickerTexto; set => SetProperty(ref _tickerTexto, value ?? ""); }

    private string _quantidadeTexto = "";
    public string QuantidadeTexto { get => _quantidadeTexto; set => SetProperty(ref _quantidadeTexto, value ?? ""); }

    private string _precoTermoTexto = "";
    public string PrecoTermoTexto { get => _precoTermoTexto; set => SetProperty(ref _precoTermoTexto, value ?? ""); }

    private string _precoVistaTexto = "";
    public string PrecoVistaTexto { get => _precoVistaTexto; set => SetProperty(ref _precoVistaTexto, value ?? ""); }

    private string _custosTexto = "";
    public string CustosTexto { get => _custosTexto; set => SetProperty(ref _custosTexto, value ?? ""); }

    private string _irrfTexto = "";
    public string IrrfTexto { get => _irrfTexto; set => SetProperty(ref _irrfTexto, value ?? ""); }

    private string _contratacaoTexto;
    public string ContratacaoTexto { get => _contratacaoTexto; set => SetProperty(ref _contratacaoTexto, value ?? ""); }

    private string _liquidacaoTexto;
    public string LiquidacaoTexto { get => _liquidacaoTexto; set => SetProperty(ref _liquidacaoTexto, value ?? ""); }

    private bool _conjugada;
    public bool Conjugada { get => _conjugada; set => SetProperty(ref _conjugada, value); }

    private string? _resultadoDoRegistro;
    /// <summary>A frase do recibo: a tela a mostra, nunca recalcula.</summary>
    public string? ResultadoDoRegistro
    {
        get => _resultadoDoRegistro;
        private set => SetProperty(ref _resultadoDoRegistro, value);
    }

    /// <summary>Um campo opcional: em branco não é erro; o que não lê é erro, com a frase completa.</summary>
    private static (bool Ok, decimal? Valor, string? Erro) Opcional(string texto)
    {
        // A blank field is accepted with a null value. Registrar turns a null for custos or IRRF
        // into 0 but passes a null à vista price through unchanged.
        if (string.IsNullOrWhiteSpace(texto)) return (true, null, null);
        var lido = DinheiroDigitado.Ler(texto);
        return lido.EhOk ? (true, lido.Valor, null) : (false, null, lido.Mensagem);
    }

    private RelayCommand? _cmdRegistrar;
    public RelayCommand RegistrarCommand => _cmdRegistrar ??= new RelayCommand(() =>
    {
        try
        {
            // Runs before any parsing. Whatever it throws is caught at the end of the command, and
            // its message becomes the result text.
            ExigirEscrita();
            // O campo de data: dd/mm/aaaa na tela, ISO no domínio.
            var contratacaoIso = DataDoDominio.LerParaIso(ContratacaoTexto);
            // A date must pass both the format read and the calendar check. The checks run in a
            // fixed order: contratação, liquidação, quantidade, preço a termo, then the optional
            // fields.
            if (contratacaoIso is null || !DataCalendario.EhValida(contratacaoIso))
            {
                ResultadoDoRegistro = "Data da contratação inválida: «" + ContratacaoTexto + "». Use dd/mm/aaaa.";
                return;
            }
            var liquidacaoIso = DataDoDominio.LerParaIso(LiquidacaoTexto);
            if (liquidacaoIso is null || !DataCalendario.EhValida(liquidacaoIso))
            {
                ResultadoDoRegistro = "Data da liquidação inválida: «" + LiquidacaoTexto + "». Use dd/mm/aaaa.";
                return;
            }
            // Os números da nota.
            var qtd = DinheiroDigitado.Ler(QuantidadeTexto);
            // When Ler fails without a message, a fixed prompt takes its place.
            if (!qtd.EhOk) { ResultadoDoRegistro = "Quantidade: " + (qtd.Mensagem ?? "informe as ações."); return; }
            var termo = DinheiroDigitado.Ler(PrecoTermoTexto);
            if (!termo.EhOk) { ResultadoDoRegistro = "Preço a termo: " + (termo.Mensagem ?? "informe o preço."); return; }

            var vista = Opcional(PrecoVistaTexto);
            if (!vista.Ok) { ResultadoDoRegistro = "Preço à vista: " + vista.Erro; return; }
            var custos = Opcional(CustosTexto);
            if (!custos.Ok) { ResultadoDoRegistro = "Custos: " + custos.Erro; return; }
            var irrf = Opcional(IrrfTexto);
            if (!irrf.Ok) { ResultadoDoRegistro = "IRRF: " + irrf.Erro; return; }

            var r = _svc.Registrar(new EntradaDeTermo(
                TickerTexto, ContaEscolhida?.Id, LadoEscolhido.Codigo,
                qtd.Valor, termo.Valor,
                contratacaoIso, liquidacaoIso,
                vista.Valor, custos.Valor ?? 0m, irrf.Valor ?? 0m, Conjugada));

            // The service's sentence is shown even when nothing was saved. The fields are left as
            // typed so the user can correct them.
            ResultadoDoRegistro = r.Frase;
            if (!r.Gravou) return;
            // O aviso da data da operação e o recálculo do mês da liquidação.
            ResultadoDoRegistro = r.Frase
                + VozDoRecalculoRv.Apos(_conn, liquidacaoIso)
                + AvisoDaDataDaOperacao.De(contratacaoIso, _hojeIso, true);
            // Only the amounts and Conjugada are cleared. Ticker, dates, account and side stay
            // filled for the next contract from the same note.
            QuantidadeTexto = ""; PrecoTermoTexto = ""; PrecoVistaTexto = "";
            CustosTexto = ""; IrrfTexto = ""; Conjugada = false;
            Recarregar();
        }
        catch (Exception ex) { ResultadoDoRegistro = ex.Message; }
    });

    private OpcaoDeMercado? _contaDaLista;
    public OpcaoDeMercado? ContaDaLista
    {
        get => _contaDaLista;
        // Choosing another account in the filter reloads the list and summary, and a null choice
        // is ignored.
        set { if (value is not null && SetProperty(ref _contaDaLista, value)) Recarregar(); }
    }
    public IReadOnlyList<OpcaoDeMercado> ContasDaLista { get; private set; } = Array.Empty<OpcaoDeMercado>();

    // Contratos e resultados são COLEÇÕES.
    public ObservableCollection<TermoNaListaVM> Contratos { get; } = new();
    public ObservableCollection<ResultadoDeTermoVM> Resultados { get; } = new();

    /// <summary>
    /// The collections do not notify changes to these computed flags, so Recarregar raises them by
    /// hand after refilling.
    /// </summary>
    public bool Vazio => Contratos.Count == 0;
    public bool TemResultados => Resultados.Count > 0;

    public string MensagemVazio =>
        "Nenhum contrato a termo nesta conta. Registre cada termo como está na nota da corretora.";

    /// <summary>O texto de explicação da tela de termos, em português simples.</summary>
    public string Explicacao =>
        "O resultado do termo nasce na liquidação e paga 15%, sem a isenção " +
        "dos R$ 20 mil. Quem compra e fica com as ações não tem resultado na " +
        "liquidação: as ações entram na posição pelo preço a termo. O IRRF é " +
        "o que a nota informa.";

    public void Recarregar()
    {
        // The "todas as contas" option carries a null Id, and passing null asks Lista and Resumo
        // for every account.
        var conta = ContaDaLista?.Id;
        Contratos.Clear();
        foreach (var t in _svc.Lista(conta))
            Contratos.Add(new TermoNaListaVM(t));

        // Resumo receives today's date, and the year it returns labels RotuloDoAno.
        var resumo = _svc.Resumo(conta, _hojeIso);
        Resultados.Clear();
        foreach (var r in resumo.ResultadosDoAno)
            Resultados.Add(new ResultadoDeTermoVM(r));

        ContratosFmt = Plural.De(resumo.Contratos, "contrato", "contratos");
        ALiquidarFmt = Plural.De(resumo.ALiquidar, "contrato", "contratos");
        RotuloDoAno = $"RESULTADO EM {resumo.Ano}";
        // With N2 and pt-BR, 1234.5 is formatted as "1.234,50".
        ResultadoDoAnoFmt = resumo.ResultadoDoAno.ToString("N2", Br);
        // The warnings come first and the entries after them, all joined by spaces. An empty
        // result becomes null, so TemAvisos is false.
        var avisos = resumo.Avisos.Concat(resumo.Entradas).ToList();
        Avisos = avisos.Count == 0 ? null : string.Join(" ", avisos);
        foreach (var p in new[] { nameof(Vazio), nameof(TemResultados) })
            OnPropertyChanged(p);
    }

    private string _contratosFmt = "";
    public string ContratosFmt { get => _contratosFmt; private set => SetProperty(ref _contratosFmt, value); }

    private string _aLiquidarFmt = "";
    public string ALiquidarFmt { get => _aLiquidarFmt; private set => SetProperty(ref _aLiquidarFmt, value); }

    private string _resultadoDoAnoFmt = "";
    public string ResultadoDoAnoFmt { get => _resultadoDoAnoFmt; private set => SetProperty(ref _resultadoDoAnoFmt, value); }

    private string _rotuloDoAno = "";
    public string RotuloDoAno { get => _rotuloDoAno; private set => SetProperty(ref _rotuloDoAno, value); }

    private string? _avisos;
    /// <summary>
    /// TemAvisos is re-announced only when the text actually changes.
    /// </summary>
    public string? Avisos { get => _avisos; private set { if (SetProperty(ref _avisos, value)) OnPropertyChanged(nameof(TemAvisos)); } }
    public bool TemAvisos => !string.IsNullOrEmpty(Avisos);

    private string? _resultadoDaLista;
    public string? ResultadoDaLista { get => _resultadoDaLista; private set => SetProperty(ref _resultadoDaLista, value); }

    private static readonly CultureInfo Br = new("pt-BR");

    private void CarregarContas()
    {
        List<Conta> lista;
        // Keeps active accounts that are not "cartao". Accounts of type "corretora" sort first,
        // then the rest by name, ignoring case. If the query throws a SqliteException, the screen
        // gets an empty account list instead of failing.
        try { lista = new ContaRepository(_conn).Listar().Where(c => c.Ativa && c.Tipo != "cartao").OrderBy(c => c.Tipo == "corretora" ? 0 : 1).ThenBy(c => c.Nome, StringComparer.CurrentCultureIgnoreCase).ToList(); }
        catch (SqliteException) { lista = new(); }
        Contas = lista.Select(c => new OpcaoDeMercado("conta", c.Nome.Trim(), c.Id)).ToList();
        // With no accounts, FirstOrDefault gives null and the setter ignores it.
        ContaEscolhida = Contas.FirstOrDefault()!;
        // The "todas" entry, with a null Id, goes first, so index 0 always means all accounts.
        ContasDaLista = new[] { new OpcaoDeMercado("todas", "todas as contas", null) }.Concat(Contas).ToList();
        // Writing the field skips the setter's Recarregar, since the constructor reloads right
        // after; the notifications below publish the change.
        _contaDaLista = ContasDaLista[0];
        OnPropertyChanged(nameof(Contas));
        OnPropertyChanged(nameof(ContasDaLista));
        OnPropertyChanged(nameof(ContaDaLista));
    }

    private RelayCommand<object?>? _cmdApagarDaLinha;
    public RelayCommand<object?> ApagarDaLinhaCommand => _cmdApagarDaLinha ??= new RelayCommand<object?>(p =>
    {
        try
        {
            ExigirEscrita();
            var id = IdDe(p);
            if (id is null) { ResultadoDaLista = "Escolha um contrato na lista."; return; }
            // A liquidação do contrato, lida antes do apago.
            var liquidacao = _svc.Lista(null).FirstOrDefault(t => t.Id == id)?.Liquidacao;
            var r = _svc.RemoverConferindo(id.Value);
            // The recalculation notice is added only when the removal was saved.
            ResultadoDaLista = r.Gravou ? r.Frase + VozDoRecalculoRv.Apos(_conn, liquidacao) : r.Frase;
            Recarregar();
        }
        catch (Exception ex) { ResultadoDaLista = ex.Message; }
    });

    /// <summary>
    /// Accepts long, int or a numeric string: "42" gives 42, while "abc" gives null, which leads to
    /// the "Escolha um contrato" message.
    /// </summary>
    private static long? IdDe(object? p) => p switch
    {
        long l => l,
        int i => i,
        string s when long.TryParse(s, out var x) => x,
        _ => null,
    };
}
