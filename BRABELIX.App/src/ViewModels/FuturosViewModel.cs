/*
 * Backs the futures screen: a form that records a buy or sell of a futures contract, and a list of
 * the year's operations, results and open positions filtered by account. The constructor loads the
 * accounts and then fills the list through Recarregar. Typing a contract code runs Sugerir, which
 * asks FuturosService what is known about the code and fills in the multiplier, the line and a
 * hint sentence. RegistrarCommand checks each text field in turn, stops at the first bad one with
 * a message, and otherwise hands one EntradaDeFuturo to the service. Both commands call Recarregar
 * after a change so the collections and totals match the database.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

public sealed class FuturosViewModel : ViewModelBase
{
    private readonly SqliteConnection _conn;
    private readonly FuturosService _svc;
    private readonly string _hojeIso;
    private RelayCommand? _cmdRegistrar;
    private RelayCommand<object?>? _cmdApagarDaLinha;

    public FuturosViewModel(SqliteConnection conn, string hojeIso)
    {
        _conn = conn; _svc = new FuturosService(conn); _hojeIso = hojeIso;
        // Slices an ISO yyyy-mm-dd value into dd/mm/yyyy by taking characters 8–9, 5–6 and 0–3;
        // anything shorter than 10 characters leaves the date field empty.
        _dataTexto = hojeIso.Length >= 10 ? $"{hojeIso[8..10]}/{hojeIso[5..7]}/{hojeIso[..4]}" : "";
        _tipoEscolhido = Tipos[0];
        // The default line is the last option in Linhas.
        _linhaEscolhida = Linhas[^1];
        // CarregarContas must run before Recarregar, because Recarregar reads ContaDaLista and
        // Contas to filter the list and to name the accounts of positions.
        CarregarContas();
        Recarregar();
        // The form starts open only when Recarregar found no operations to show.
        _formularioAberto = Vazio;
    }

    private bool _formularioAberto; public bool FormularioAberto { get => _formularioAberto; set => SetProperty(ref _formularioAberto, value); }

    // ---- o formulário de registrar ------------------------------------------
    public IReadOnlyList<OpcaoDeFuturo> Contas { get; private set; } = Array.Empty<OpcaoDeFuturo>();
    public IReadOnlyList<OpcaoDeFuturo> Tipos { get; } =
        [new("compra", "compra", null), new("venda", "venda", null)];
    /// <summary>
    /// One option per entry in FuturoContrato.Linhas. Sugerir looks up suggested line codes here
    /// with First, so every line code the service can suggest must appear in this list.
    /// </summary>
    public IReadOnlyList<OpcaoDeFuturo> Linhas { get; } =
        FuturoContrato.Linhas.Select(l => new OpcaoDeFuturo(l, FuturoContrato.NomeDaLinha(l))).ToList();

    /// <summary>
    /// The three setters ignore null, so a binding that clears its selection cannot blank the
    /// choice; TipoEscolhido and LinhaEscolhida therefore stay non-null for RegistrarCommand.
    /// </summary>
    private OpcaoDeFuturo? _contaEscolhida; public OpcaoDeFuturo? ContaEscolhida { get => _contaEscolhida; set { if (value is not null) SetProperty(ref _contaEscolhida, value); } }
    private OpcaoDeFuturo _tipoEscolhido; public OpcaoDeFuturo TipoEscolhido { get => _tipoEscolhido; set { if (value is not null) SetProperty(ref _tipoEscolhido, value); } }
    private OpcaoDeFuturo _linhaEscolhida; public OpcaoDeFuturo LinhaEscolhida { get => _linhaEscolhida; set { if (value is not null) SetProperty(ref _linhaEscolhida, value); } }

    // Na ordem em que os campos aparecem na tela: escolher o contrato
    // primeiro já preenche a linha, o multiplicador e o rodapé — tudo o que
    // o sistema já sabe sobre ele. É o que o cabeçalho desta tela já
    // prometia («Reconhece WIN, IND, WDO»).
    private string _codigoTexto = "";
    public string CodigoTexto
    {
        get => _codigoTexto;
        // SetProperty returns true only when the text really changes, so Sugerir runs once per
        // edit and not on a repeated value; null is stored as "".
        set { if (SetProperty(ref _codigoTexto, value ?? "")) Sugerir(); }
    }

    private string _multiplicadorTexto = "";
    public string MultiplicadorTexto { get => _multiplicadorTexto; set => SetProperty(ref _multiplicadorTexto, value ?? ""); }

    private string? _vozDoContrato;
    public string? VozDoContrato { get => _vozDoContrato; private set => SetProperty(ref _vozDoContrato, value); }

    private string _dataTexto;
    public string DataTexto { get => _dataTexto; set => SetProperty(ref _dataTexto, value ?? ""); }

    private string _quantidadeTexto = "";
    public string QuantidadeTexto { get => _quantidadeTexto; set => SetProperty(ref _quantidadeTexto, value ?? ""); }

    private string _precoTexto = "";
    public string PrecoTexto { get => _precoTexto; set => SetProperty(ref _precoTexto, value ?? ""); }

    private string _custosTexto = "";
    public string CustosTexto { get => _custosTexto; set => SetProperty(ref _custosTexto, value ?? ""); }

    private string _irrfTexto = "";
    public string IrrfTexto { get => _irrfTexto; set => SetProperty(ref _irrfTexto, value ?? ""); }

    private bool _naoFoiDayTrade;
    public bool NaoFoiDayTrade { get => _naoFoiDayTrade; set => SetProperty(ref _naoFoiDayTrade, value); }

    // Sem isto nada acontece e nada diz por quê — o mesmo buraco que a tela de
    // Vendas e a de Eventos já tiveram.
    private string? _resultadoDoRegistro;
    public string? ResultadoDoRegistro { get => _resultadoDoRegistro; private set => SetProperty(ref _resultadoDoRegistro, value); }

    /// <summary>
    /// Picks the first source that has an answer: a contract already registered wins, then the
    /// multiplier tabulated for the code, then a code that CodigoDeFuturo.Ler can parse but that
    /// has no known multiplier. In the third case the multiplier is cleared and the user is asked
    /// for it; for an unreadable code only the hint is cleared, and the multiplier and line keep
    /// their values.
    /// </summary>
    private void Sugerir()
    {
        var (pelaNota, jaEConhecido) = _svc.SugestaoPara(CodigoTexto);
        var vence = jaEConhecido?.Vencimento ?? pelaNota.Vencimento;
        // The expiry of a registered contract takes precedence over the suggested one, and it is
        // shown only when it has at least 10 characters.
        var venceTxt = vence is { Length: >= 10 }
            ? $" Vence em {vence[8..10]}/{vence[5..7]}/{vence[..4]}." : "";

        if (jaEConhecido is { } contrato)
        {
            // Formatted with pt-BR, so a multiplier of 0.2 shows as "0,20".
            MultiplicadorTexto = contrato.Multiplicador.ToString("N2", Br);
            LinhaEscolhida = Linhas.First(l => l.Codigo == contrato.Linha);
            VozDoContrato = "Contrato já cadastrado: cada ponto vale "
                + $"{MultiplicadorTexto} reais." + venceTxt;
        }
        else if (pelaNota.Multiplicador is { } taTabelado)
        {
            MultiplicadorTexto = taTabelado.ToString("N2", Br);
            LinhaEscolhida = Linhas.First(l => l.Codigo == pelaNota.Linha);
            VozDoContrato = $"Pela especificação da B3, cada ponto vale "
                + $"{MultiplicadorTexto} reais. Confira na nota." + venceTxt;
        }
        else if (CodigoDeFuturo.Ler(CodigoTexto) is not null)
        {
            MultiplicadorTexto = "";
            LinhaEscolhida = Linhas.First(l => l.Codigo == pelaNota.Linha);
            VozDoContrato = "Informe o multiplicador: quantos reais vale cada "
                + "ponto deste contrato. A conferir na nota e na especificação da B3." + venceTxt;
        }
        else VozDoContrato = null;
    }

    /// <summary>
    /// Built on first use and cached, so the view always binds to the same command instance.
    /// </summary>
    public RelayCommand RegistrarCommand => _cmdRegistrar ??= new RelayCommand(() =>
    {
        try
        {
            // Anything thrown from here on, including by ExigirEscrita, lands in the catch, and
            // its message is shown in ResultadoDoRegistro.
            ExigirEscrita();
            // Mesma postura do repositório: o silêncio já custou data demais e
            // o que entrar errado aqui só e visto na hora do imposto.
            var data = DataDoDominio.LerParaIso(DataTexto);
            if (data is null || !DataCalendario.EhValida(data))
            { ResultadoDoRegistro = $"Data inválida: «{DataTexto}». Use dd/mm/aaaa."; return; }

            // An empty multiplier is passed to the service as 0; only text that is present but
            // cannot be parsed stops the command.
            decimal multiplicador = 0;
            if (!string.IsNullOrWhiteSpace(MultiplicadorTexto))
            {
                var mdl = DinheiroDigitado.Ler(MultiplicadorTexto);
                if (!mdl.EhOk) { ResultadoDoRegistro = "Reais por ponto: " + mdl.Mensagem; return; }
                multiplicador = mdl.Valor;
            }

            // Quantity and price are required. When the parser gives no message, a fixed prompt is
            // shown instead.
            var qdl = DinheiroDigitado.Ler(QuantidadeTexto);
            if (!qdl.EhOk)
            { ResultadoDoRegistro = "Quantidade: " + (qdl.Mensagem ?? "informe os contratos."); return; }
            var pdl = DinheiroDigitado.Ler(PrecoTexto);
            if (!pdl.EhOk)
            { ResultadoDoRegistro = "Preço: " + (pdl.Mensagem ?? "informe o preço em pontos."); return; }

            // Costs and IRRF are optional and default to 0 when left blank.
            decimal custos = 0, irrf = 0;
            if (!string.IsNullOrWhiteSpace(CustosTexto))
            {
                var cdl = DinheiroDigitado.Ler(CustosTexto);
                if (!cdl.EhOk) { ResultadoDoRegistro = "Custos: " + cdl.Mensagem; return; }
                custos = cdl.Valor;
            }
            if (!string.IsNullOrWhiteSpace(IrrfTexto))
            {
                var idl = DinheiroDigitado.Ler(IrrfTexto);
                if (!idl.EhOk) { ResultadoDoRegistro = "IRRF: " + idl.Mensagem; return; }
                irrf = idl.Valor;
            }

            var r = _svc.Registrar(new EntradaDeFuturo(
                CodigoTexto, multiplicador,
                LinhaEscolhida.Codigo,            // tem sempre um: 'bmf' é o que o serviço assumia por baixo
                ContaEscolhida?.ContaId,
                TipoEscolhido.Codigo,
                data, qdl.Valor,
                pdl.Valor, custos, irrf, NaoFoiDayTrade));
            // The service's sentence is shown even when nothing was saved, so a refusal is
            // explained on screen.
            ResultadoDoRegistro = r.Frase;
            if (!r.Gravou) return;

            // After a successful save, a note about the recalculation from that date and a warning
            // about the operation's date relative to today are appended.
            ResultadoDoRegistro = r.Frase + VozDoRecalculoRv.Apos(_conn, data) + AvisoDaDataDaOperacao.De(data, _hojeIso, true);
            // Only the per-trade fields are cleared. Code, multiplier, date, account, type and
            // line stay, so the next trade of the same contract needs just quantity and price.
            QuantidadeTexto = ""; PrecoTexto = "";
            CustosTexto = ""; IrrfTexto = "";
            NaoFoiDayTrade = false;
            Recarregar();
            // Sugerir runs again because the contract may be registered now, which switches the
            // hint to its "already registered" wording.
            Sugerir();
        }
        catch (Exception ex) { ResultadoDoRegistro = ex.Message; }
    });

    // ---- a lista ------------------------------------------------------------
    public IReadOnlyList<OpcaoDeFuturo> ContasDaLista { get; private set; } = Array.Empty<OpcaoDeFuturo>();
    /// <summary>
    /// A new, non-null account choice reloads the list; choosing the same option again does
    /// nothing.
    /// </summary>
    private OpcaoDeFuturo? _contaDaLista; public OpcaoDeFuturo? ContaDaLista { get => _contaDaLista; set { if (value is not null && SetProperty(ref _contaDaLista, value)) Recarregar(); } }

    /// <summary>
    /// Vazio, TemResultados and TemPosicoes are computed from the collections; Recarregar raises
    /// their change notifications at the end.
    /// </summary>
    public bool Vazio => Operacoes.Count == 0;
    public bool TemResultados => Resultados.Count > 0;
    public bool TemPosicoes => Posicoes.Count > 0;
    public string MensagemVazio =>
        "Nenhuma operação de futuro nesta conta. Registre cada compra e venda "
        + "de contratos, como está na nota da corretora.";
    public string Explicacao =>
        "O resultado do futuro nasce quando a posição se encerra: é a soma dos "
        + "ajustes até o encerramento, menos os custos. A operação comum paga "
        + "15% e o day trade 20%, sem a isenção dos R$ 20 mil. O IRRF é o que "
        + "a nota informa.";

    public ObservableCollection<OperacaoDeFuturoVM> Operacoes { get; } = new();
    public ObservableCollection<ResultadoDeFuturoVM> Resultados { get; } = new();
    public ObservableCollection<PosicaoDeFuturoVM> Posicoes { get; } = new();

    private string _operacoesFmt = ""; public string OperacoesFmt { get => _operacoesFmt; private set => SetProperty(ref _operacoesFmt, value); }
    private string _posicoesFmt = ""; public string PosicoesFmt { get => _posicoesFmt; private set => SetProperty(ref _posicoesFmt, value); }
    private string _resultadoDoAnoFmt = ""; public string ResultadoDoAnoFmt { get => _resultadoDoAnoFmt; private set => SetProperty(ref _resultadoDoAnoFmt, value); }
    private string _rotuloDoAno = ""; public string RotuloDoAno { get => _rotuloDoAno; private set => SetProperty(ref _rotuloDoAno, value); }
    /// <summary>
    /// A change to Avisos also notifies TemAvisos, which derives from it.
    /// </summary>
    private string? _avisos; public string? Avisos { get => _avisos; private set { if (SetProperty(ref _avisos, value)) OnPropertyChanged(nameof(TemAvisos)); } }
    public bool TemAvisos => !string.IsNullOrEmpty(Avisos);

    private string? _resultadoDaLista; public string? ResultadoDaLista { get => _resultadoDaLista; private set => SetProperty(ref _resultadoDaLista, value); }

    /// <summary>
    /// Lists active accounts that are not of type "cartao", brokerages first and then by name
    /// ignoring case. A SqliteException leaves the list empty, so the form opens with no account
    /// chosen.
    /// </summary>
    private void CarregarContas()
    {
        List<Conta> contas;
        try
        {
            contas = new ContaRepository(_conn).Listar()
                .Where(c => c.Ativa && c.Tipo != "cartao")
                .OrderBy(c => c.Tipo == "corretora" ? 0 : 1).ThenBy(c => c.Nome,
                    StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        catch (SqliteException) { contas = new(); }   // escola sem as tabelas de investimento
        Contas = contas.Select(c => new OpcaoDeFuturo("conta", c.Nome.Trim(), c.Id)).ToList();
        ContaEscolhida = Contas.FirstOrDefault();
        // The filter list starts with an "all accounts" option whose ContaId is null, and
        // Recarregar passes that null to the service.
        ContasDaLista = new[] { new OpcaoDeFuturo("todas", "todas as contas", null) }
            .Concat(Contas).ToList();
        // Assigned through the field and not the setter, so no Recarregar runs here; the
        // constructor reloads next, and the notifications are raised by hand.
        _contaDaLista = ContasDaLista[0];
        OnPropertyChanged(nameof(Contas)); OnPropertyChanged(nameof(ContasDaLista)); OnPropertyChanged(nameof(ContaDaLista));
    }

    /// <summary>Recarrega a lista, os resultados e as posições do ano.</summary>
    public void Recarregar()
    {
        var contaId = ContaDaLista?.ContaId;
        // Maps account id to label so each position can show its account; a position with no
        // account, or with an id not in Contas, shows "sem conta".
        var nomes = Contas.Where(c => c.ContaId is not null)
                          .ToDictionary(c => c.ContaId!.Value, c => c.Rotulo);

        Operacoes.Clear();
        foreach (var o in _svc.Lista(contaId)) Operacoes.Add(new OperacaoDeFuturoVM(o));

        var r = _svc.Resumo(contaId, _hojeIso);
        Resultados.Clear();
        foreach (var x in r.ResultadosDoAno) Resultados.Add(new ResultadoDeFuturoVM(x));
        Posicoes.Clear();
        foreach (var p in r.Posicoes)
            Posicoes.Add(new PosicaoDeFuturoVM(p,
                p.ContaId is { } id && nomes.TryGetValue(id, out var n) ? n : "sem conta"));

        OperacoesFmt = Plural.De(r.Operacoes, "operação", "operações");
        PosicoesFmt = Plural.De(r.PosicoesAbertas, "posição aberta", "posições abertas");
        RotuloDoAno = $"RESULTADO EM {r.Ano}";
        ResultadoDoAnoFmt = r.ResultadoDoAno.ToString("N2", Br);
        // Warnings are joined with spaces. None at all gives null, which makes TemAvisos false.
        Avisos = r.Avisos.Count == 0 ? null : string.Join(" ", r.Avisos);
        foreach (var prop in new[] { nameof(Vazio), nameof(TemResultados), nameof(TemPosicoes) }) OnPropertyChanged(prop);
    }

    /// <summary>
    /// Accepts a long, an int or a numeric string, so "42" gives 42; anything else, including null
    /// or "abc", gives null.
    /// </summary>
    private static long? IdDe(object? p) => p switch
    {
        long l => l, int i => i,
        string s when long.TryParse(s, out var l) => l, _ => null,
    };

    public RelayCommand<object?> ApagarDaLinhaCommand => _cmdApagarDaLinha ??= new RelayCommand<object?>(p =>
    {
        try
        {
            ExigirEscrita();
            // a linha chega como texto ou número conforme o item que o clique encontrou
            if (IdDe(p) is not { } id) { ResultadoDaLista = "Escolha uma operação na lista."; return; }
            // Guarda a data antes de apagar: o recálculo precisa dela.
            var data = _svc.Lista(null).FirstOrDefault(o => o.Id == id)?.Data;
            // Remover's count tells apart a real delete from a row that was already gone. A date
            // not found earlier is passed to the recalculation note as null.
            ResultadoDaLista = _svc.Remover(id) > 0
                ? "Operação apagada. O resultado do contrato foi refeito sem ela."
                  + VozDoRecalculoRv.Apos(_conn, data)
                : "Esta operação já não existia: a lista estava desatualizada.";
            Recarregar();
        }
        catch (Exception ex) { ResultadoDaLista = ex.Message; }
    });

    /// <summary>
    /// pt-BR formatting uses a comma for decimals and a dot for thousands, so 1234.5 with "N2"
    /// becomes "1.234,50".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");
}
