using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// O aluguel de ações (BTC) no navegador. Dois lados: o tomador, que pega ações emprestadas para vender a
/// descoberto e recompra antes da devolução — é a operação que o aluguel sustenta, e tem registro aqui,
/// com a operação e a recompra sob o mesmo contrato; e o doador, que cede as ações e recebe a
/// remuneração com o imposto já retido pela B3.
/// </summary>
public sealed class AluguelViewModel : ViewModelBase
{
    private readonly SqliteConnection _conn;
    private readonly AluguelService _svc;
    private readonly string _hojeIso;

    public AluguelViewModel(SqliteConnection conn, string hojeIso)
    {
        _conn = conn;
        _svc = new AluguelService(conn);
        _hojeIso = hojeIso;

        // A data do contrato e a da operação chegam pré-preenchidas com hoje.
        var hoje = hojeIso.Length >= 10
            ? $"{hojeIso.Substring(8, 2)}/{hojeIso.Substring(5, 2)}/{hojeIso.Substring(0, 4)}"
            : "";
        _inicioTexto = hoje;
        _dataDaOperacaoTexto = hoje;
        _ladoEscolhido = Lados[0];
        _tipoDoTomador = TiposDoTomador[0];

        CarregarContas();
        Recarregar();
        // Set after Recarregar so the empty-state flag reflects the first load; Vazio is true when
        // the filtered list has no contract.
        _formularioAberto = Vazio;
    }

    /// <summary>As contas do formulário: as ativas que não são cartão, a corretora primeiro.</summary>
    public IReadOnlyList<OpcaoDeMercado> Contas { get; private set; } = [];

    /// <summary>
    /// Os dois lados do negócio: o tomador pega as ações e opera a descoberto; o doador as cede e recebe
    /// a remuneração com o IR retido.
    /// </summary>
    public IReadOnlyList<OpcaoDeMercado> Lados { get; } = AluguelContrato.Lados
        .Select(l => new OpcaoDeMercado(l, AluguelContrato.NomeDoLado(l), null))
        .ToList();

    private bool _formularioAberto;

    public bool FormularioAberto
    {
        get => _formularioAberto;
        set => SetProperty(ref _formularioAberto, value);
    }

    private bool _formularioDoTomadorAberto;

    public bool FormularioDoTomadorAberto
    {
        get => _formularioDoTomadorAberto;
        set => SetProperty(ref _formularioDoTomadorAberto, value);
    }

    private OpcaoDeMercado? _contaEscolhida;

    public OpcaoDeMercado? ContaEscolhida
    {
        get => _contaEscolhida;
        // Null is ignored, so once an account is chosen the form always keeps one.
        set { if (value != null) SetProperty(ref _contaEscolhida, value); }
    }

    private OpcaoDeMercado _ladoEscolhido;

    public OpcaoDeMercado LadoEscolhido
    {
        get => _ladoEscolhido;
        set
        {
            // SetProperty returns false when the value is unchanged, so the derived flags and the
            // side text are only re-announced on a real change.
            if (value == null || !SetProperty(ref _ladoEscolhido, value)) return;
            OnPropertyChanged(nameof(EhDoador));
            OnPropertyChanged(nameof(EhTomador));
            OnPropertyChanged(nameof(VozDoLado));
        }
    }

    /// <summary>Verdadeiro quando registra o contrato como doador da BTC; vale a remuneração e o IR retido.</summary>
    public bool EhDoador => LadoEscolhido.Codigo == "doador";

    /// <summary>O contrário do anterior.</summary>
    public bool EhTomador => !EhDoador;

    public string VozDoLado => EhDoador
        ? "Doador: informe a remuneração e o IR retido do informe."
        : "Tomador: registre o contrato e depois a venda e a recompra; a taxa paga entra como custo e abate o ganho na recompra.";

    private string _tickerTexto = "";
    private string _quantidadeTexto = "";
    private string _inicioTexto;
    private string _fimTexto = "";
    private string _taxaTexto = "";
    private string _brutaTexto = "";
    private string _irFonteTexto = "";
    private string _custosTexto = "";

    public string TickerTexto
    {
        get => _tickerTexto;
        set => SetProperty(ref _tickerTexto, value ?? "");
    }

    public string QuantidadeTexto
    {
        get => _quantidadeTexto;
        set => SetProperty(ref _quantidadeTexto, value ?? "");
    }

    /// <summary>A data do contrato na tela, dd/mm/aaaa; no dicionário, YYYY-MM-DD.</summary>
    public string InicioTexto
    {
        get => _inicioTexto;
        set => SetProperty(ref _inicioTexto, value ?? "");
    }

    public string FimTexto
    {
        get => _fimTexto;
        set => SetProperty(ref _fimTexto, value ?? "");
    }

    public string TaxaTexto
    {
        get => _taxaTexto;
        set => SetProperty(ref _taxaTexto, value ?? "");
    }

    public string BrutaTexto
    {
        get => _brutaTexto;
        set => SetProperty(ref _brutaTexto, value ?? "");
    }

    public string IrFonteTexto
    {
        get => _irFonteTexto;
        set => SetProperty(ref _irFonteTexto, value ?? "");
    }

    public string CustosTexto
    {
        get => _custosTexto;
        set => SetProperty(ref _custosTexto, value ?? "");
    }

    private string? _resultadoDoContrato;

    public string? ResultadoDoContrato
    {
        get => _resultadoDoContrato;
        private set => SetProperty(ref _resultadoDoContrato, value);
    }

    /// <summary>
    /// A leitura de um valor que pode ficar em branco: em branco vale zero; quando não é valor, volta a mensagem do erro.
    /// </summary>
    private static (bool ok, decimal valor, string? erro) Opcional(string texto)
    {
        // Blank input counts as zero and is accepted; only non-blank text that does not parse
        // returns an error.
        if (string.IsNullOrWhiteSpace(texto)) return (true, 0m, null);
        var lido = DinheiroDigitado.Ler(texto);
        return lido.EhOk ? (true, lido.Valor, null) : (false, 0m, lido.Mensagem);
    }

    private RelayCommand? _cmdRegistrarContrato;

    public RelayCommand RegistrarContratoCommand => _cmdRegistrarContrato ??= new RelayCommand(() =>
    {
        try
        {
            // Each command checks write permission before reading any input; a failure reaches the
            // catch and shows its message.
            ExigirEscrita();
            var inicio = DataDoDominio.LerParaIso(InicioTexto);
            // The date must both parse from dd/mm/aaaa and exist on the calendar; a well-formed
            // but nonexistent day is rejected.
            if (inicio == null || !DataCalendario.EhValida(inicio))
            {
                ResultadoDoContrato = $"Data do início inválida: «{InicioTexto}». Use dd/mm/aaaa.";
                return;
            }

            string? fim = null;
            // The return date is optional: blank means an open contract, stored as null.
            if (!string.IsNullOrWhiteSpace(FimTexto))
            {
                fim = DataDoDominio.LerParaIso(FimTexto);
                if (fim == null || !DataCalendario.EhValida(fim))
                {
                    ResultadoDoContrato = $"Data da devolução inválida: «{FimTexto}». Use dd/mm/aaaa, ou deixe em branco.";
                    return;
                }
            }

            var quantidade = DinheiroDigitado.Ler(QuantidadeTexto);
            if (!quantidade.EhOk)
            {
                ResultadoDoContrato = $"Quantidade: {quantidade.Mensagem ?? "informe as ações."}";
                return;
            }

            // Each side reads only its own fields: the tomador's fee and costs, the doador's gross
            // pay and withheld tax. The other side's fields are sent as zero even if text remains
            // in them.
            var taxa = EhTomador ? Opcional(TaxaTexto) : (true, 0m, null);
            if (!taxa.ok) { ResultadoDoContrato = $"Taxa paga: {taxa.erro}"; return; }
            var custos = EhTomador ? Opcional(CustosTexto) : (true, 0m, null);
            if (!custos.ok) { ResultadoDoContrato = $"Emolumentos: {custos.erro}"; return; }
            var bruta = EhDoador ? Opcional(BrutaTexto) : (true, 0m, null);
            if (!bruta.ok) { ResultadoDoContrato = $"Remuneração: {bruta.erro}"; return; }
            var irFonte = EhDoador ? Opcional(IrFonteTexto) : (true, 0m, null);
            if (!irFonte.ok) { ResultadoDoContrato = $"IR retido: {irFonte.erro}"; return; }

            var registro = _svc.RegistrarContrato(new EntradaDeAluguel(
                Ticker: TickerTexto,
                ContaId: ContaEscolhida?.Id,
                Lado: LadoEscolhido.Codigo,
                Quantidade: quantidade.Valor,
                InicioIso: inicio,
                FimIso: fim,
                Taxa: taxa.valor,
                RemuneracaoBruta: bruta.valor,
                IrFonte: irFonte.valor,
                Custos: custos.valor));

            ResultadoDoContrato = registro.Frase;
            if (!registro.Gravou) return;

            // Fields are cleared only after a save, so a rejected entry keeps what was typed. The
            // contract date, ticker and account stay for the next entry.
            QuantidadeTexto = "";
            FimTexto = "";
            TaxaTexto = "";
            BrutaTexto = "";
            IrFonteTexto = "";
            CustosTexto = "";
            Recarregar();
            // Registrou como tomador: já mostra o painel das operações e deixa o contrato recém-feito escolhido.
            if (LadoEscolhido.Codigo == "tomador")
                FormularioDoTomadorAberto = true;
            // Only runs on the tomador side; the newly saved contract is picked from the reloaded
            // list by its id, and the previous choice stays if the id is not found.
            if (EhTomador)
                ContratoDoTomador = ContratosDoTomador
                    .FirstOrDefault(c => c.Id == registro.Id) ?? ContratoDoTomador;
        }
        catch (Exception ex) { ResultadoDoContrato = ex.Message; }
    });

    /// <summary>As contas do filtro da lista: «todas as contas» e cada conta à parte.</summary>
    public IReadOnlyList<OpcaoDeMercado> ContasDaLista { get; private set; } = [];

    private OpcaoDeMercado? _contaDaLista;

    /// <summary>A conta que filtra a lista de contratos; muda e recarrega.</summary>
    public OpcaoDeMercado? ContaDaLista
    {
        get => _contaDaLista;
        set { if (value != null && SetProperty(ref _contaDaLista, value)) Recarregar(); }
    }

    public ObservableCollection<AluguelNaListaVM> Contratos { get; } = [];

    public ObservableCollection<OperacaoDoTomadorVM> Operacoes { get; } = [];

    public ObservableCollection<ResultadoDoTomadorVM> Resultados { get; } = [];

    public ObservableCollection<RemuneracaoDoDoadorVM> Doador { get; } = [];

    private string _contratosFmt = "";
    private string _emAbertoFmt = "";
    private string _resultadoDoAnoFmt = "";
    private string _liquidoDoDoadorFmt = "";
    private string _rotuloDoAno = "";
    private string _rotuloDoDoador = "";

    /// <summary>Há operações do tomador na lista.</summary>
    public bool TemOperacoes => Operacoes.Count > 0;

    /// <summary>Há resultado de recompra apurado no exercício; a faixa do ano aparece só com eles.</summary>
    public bool TemResultados => Resultados.Count > 0;

    /// <summary>Há remunerações do doador na lista.</summary>
    public bool TemDoador => Doador.Count > 0;

    /// <summary>Vazio quando a lista filtrada não tem nenhum contrato; governa a mensagem no centro da página.</summary>
    public bool Vazio => Contratos.Count == 0;

    /// <summary>A mensagem do estado vazio.</summary>
    public string MensagemVazio =>
        "Nenhum aluguel de ações nesta conta. Registre cada contrato como está no informe da corretora ou da B3.";

    /// <summary>Como o doador e o tomador levam o aluguel à declaração.</summary>
    public string Explicacao =>
        "O doador recebe a remuneração com o imposto retido pela B3: vai à declaração pelo líquido, fora da apuração mensal. O tomador que vende a descoberto apura o resultado na recompra, a 15% (ou 20% no day trade), sem a isenção dos R$ 20 mil.";

    /// <summary>Quantos contratos compõem a lista atual, dos dois papéis juntos.</summary>
    public string ContratosFmt { get => _contratosFmt; private set => SetProperty(ref _contratosFmt, value); }

    /// <summary>Quantas vendas a descoberto aguardam recompra.</summary>
    public string EmAbertoFmt { get => _emAbertoFmt; private set => SetProperty(ref _emAbertoFmt, value); }

    /// <summary>O resultado das recompras do ano, já somado para a declaração.</summary>
    public string ResultadoDoAnoFmt { get => _resultadoDoAnoFmt; private set => SetProperty(ref _resultadoDoAnoFmt, value); }

    /// <summary>O líquido recebido como doador no ano, com o IR já retido na fonte.</summary>
    public string LiquidoDoDoadorFmt { get => _liquidoDoDoadorFmt; private set => SetProperty(ref _liquidoDoDoadorFmt, value); }

    /// <summary>O cabeçalho do bloco do tomador, com o ano.</summary>
    public string RotuloDoAno { get => _rotuloDoAno; private set => SetProperty(ref _rotuloDoAno, value); }

    /// <summary>O cabeçalho do bloco do doador, com o ano.</summary>
    public string RotuloDoDoador { get => _rotuloDoDoador; private set => SetProperty(ref _rotuloDoDoador, value); }

    private string? _avisos;

    /// <summary>Os avisos do resumo, separados por espaço; nulo quando nenhum.</summary>
    public string? Avisos
    {
        get => _avisos;
        private set
        {
            if (SetProperty(ref _avisos, value)) OnPropertyChanged(nameof(TemAvisos));
        }
    }

    /// <summary>Há avisos a mostrar.</summary>
    public bool TemAvisos => !string.IsNullOrEmpty(Avisos);

    private string? _resultadoDaLista;

    /// <summary>A frase do apagar, em cima da lista.</summary>
    public string? ResultadoDaLista
    {
        get => _resultadoDaLista;
        private set => SetProperty(ref _resultadoDaLista, value);
    }

    /// <summary>
    /// Carrega as contas ativas que não são cartão, a corretora primeiro, em duas listas: as do formulário
    /// e as do filtro da lista, que somam a opção «todas as contas».
    /// </summary>
    private void CarregarContas()
    {
        IReadOnlyList<Conta> contas;
        try
        {
            // Credit cards are left out, and brokerage accounts are listed first, then the rest by
            // name regardless of case.
            contas = new ContaRepository(_conn)
                .Listar()
                .Where(c => c.Ativa && c.Tipo != "cartao")
                .OrderBy(c => c.Tipo == "corretora" ? 0 : 1)
                .ThenBy(c => c.Nome, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch (SqliteException)
        {
            // Sem as contas no arquivo, as listas ficam só com «todas as contas».
            contas = Array.Empty<Conta>();
        }

        Contas = contas
            .Select(c => new OpcaoDeMercado("conta", c.Nome.Trim(), c.Id))
            .ToList();

        // The form starts on the first account, which is a brokerage account when one exists. With
        // no accounts, the setter ignores null and the choice stays unset.
        ContaEscolhida = Contas.FirstOrDefault();

        ContasDaLista = new[] { new OpcaoDeMercado("todas", "todas as contas", null) }
            .Concat(Contas)
            .ToList();
        // Written to the field, not the property, so the filter starts at «todas as contas»
        // without triggering Recarregar before the constructor has loaded anything.
        _contaDaLista = ContasDaLista[0];

        OnPropertyChanged(nameof(Contas));
        OnPropertyChanged(nameof(ContasDaLista));
        OnPropertyChanged(nameof(ContaDaLista));
    }

    public void Recarregar()
    {
        // A null id means «todas as contas»; every filter below treats null as no filter.
        var contaId = ContaDaLista?.Id;
        // The full list is loaded without the account filter, so the tomador contract selector
        // always offers contracts from every account, while Contratos below is filtered.
        var contratos = _svc.Lista();

        // O seletor de contratos para a recompra guarda o escolhido antes de refazer a lista.
        var escolhido = ContratoDoTomador?.Id;
        ContratosDoTomador = contratos
            .Where(k => k.Lado == "tomador")
            .Select(k => new OpcaoDeMercado("aluguel", $"{k.Ticker}, {k.Quantidade.ToString("#,##0", Br)} tomadas em {(k.Inicio.Length >= 10 ? $"{k.Inicio.Substring(8, 2)}/{k.Inicio.Substring(5, 2)}/{k.Inicio.Substring(0, 4)}" : k.Inicio)}, {k.Conta}", k.Id))
            .ToList();
        // Keeps the previous choice by id when it still exists; otherwise falls back to the first
        // tomador contract, or null when there is none. The backing field is set directly so the
        // setter's null guard does not block clearing it.
        _contratoDoTomador = ContratosDoTomador.FirstOrDefault(c => c.Id == escolhido)
            ?? ContratosDoTomador.FirstOrDefault();

        OnPropertyChanged(nameof(ContratosDoTomador));
        OnPropertyChanged(nameof(ContratoDoTomador));
        OnPropertyChanged(nameof(TemContratoDoTomador));

        Contratos.Clear();
        foreach (var k in contratos.Where(k => contaId == null || k.ContaId == contaId))
            Contratos.Add(new AluguelNaListaVM(k));

        Operacoes.Clear();
        foreach (var o in _svc.OperacoesDoTomador(contaId))
            Operacoes.Add(new OperacaoDoTomadorVM(o));

        // _hojeIso is passed so the service can choose the year that the labels and totals below
        // refer to.
        var resumo = _svc.Resumo(contaId, _hojeIso);

        Resultados.Clear();
        foreach (var r in resumo.ResultadosDoAno)
            Resultados.Add(new ResultadoDoTomadorVM(r));

        Doador.Clear();
        foreach (var d in resumo.Doador)
            Doador.Add(new RemuneracaoDoDoadorVM(d));

        ContratosFmt = Services.Plural.De(resumo.Contratos, "contrato", "contratos");
        EmAbertoFmt = Services.Plural.De(resumo.VendasEmAberto, "venda em aberto", "vendas em aberto");
        RotuloDoAno = $"TOMADOR EM {resumo.Ano}";
        RotuloDoDoador = $"DOADOR EM {resumo.Ano}";
        ResultadoDoAnoFmt = resumo.ResultadoDoTomador.ToString("N2", Br);
        LiquidoDoDoadorFmt = resumo.LiquidoDoDoador.ToString("N2", Br);
        // A null value, rather than an empty string, tells the view that there are no notices.
        Avisos = resumo.Avisos.Count == 0 ? null : string.Join(" ", resumo.Avisos);

        OnPropertyChanged(nameof(Vazio));
        OnPropertyChanged(nameof(TemOperacoes));
        OnPropertyChanged(nameof(TemResultados));
        OnPropertyChanged(nameof(TemDoador));
    }

    /// <summary>
    /// O id escolhido num botão da lista: aceita inteiro longo, inteiro comum ou texto com o número.
    /// </summary>
    private static long? IdDe(object? p) => p switch
    {
        long id => id,
        int id => id,
        string s when long.TryParse(s, out var v) => v,
        _ => null,
    };

    private RelayCommand<object?>? _cmdApagarContrato;

    public RelayCommand<object?> ApagarContratoCommand => _cmdApagarContrato ??= new RelayCommand<object?>(p =>
    {
        try
        {
            ExigirEscrita();
            // The id may come from the view as long, int or numeric text; anything else counts as
            // no selection.
            if (IdDe(p) is not { } id) { ResultadoDaLista = "Escolha um contrato na lista."; return; }
            ResultadoDaLista = _svc.RemoverContrato(id).Frase;
            Recarregar();
        }
        catch (Exception ex) { ResultadoDaLista = ex.Message; }
    });

    private RelayCommand<object?>? _cmdApagarOperacao;

    public RelayCommand<object?> ApagarOperacaoCommand => _cmdApagarOperacao ??= new RelayCommand<object?>(p =>
    {
        try
        {
            ExigirEscrita();
            if (IdDe(p) is not { } id) { ResultadoDaLista = "Escolha uma operação na lista."; return; }
            // The date is read before removal, because after RemoverOperacao the operation is gone
            // and the recalculation notice could no longer be tied to its date.
            var data = _svc.OperacoesDoTomador().FirstOrDefault(o => o.Id == id)?.Data;
            // A zero count means no row matched the id, so the list on screen was stale.
            ResultadoDaLista = _svc.RemoverOperacao(id) > 0
                ? "Operação apagada. O resultado do aluguel foi refeito sem ela."
                  + Services.VozDoRecalculoRv.Apos(_conn, data)
                : "Esta operação já não existia: a lista estava desatualizada.";
            Recarregar();
        }
        catch (Exception ex) { ResultadoDaLista = ex.Message; }
    });

    // ---------------- registrar a operação do tomador ----------------

    /// <summary>Os contratos de tomador que podem receber uma operação.</summary>
    public IReadOnlyList<OpcaoDeMercado> ContratosDoTomador { get; private set; } = [];

    /// <summary>Tem contrato de tomador para registrar venda e recompra; senão o painel não aparece.</summary>
    public bool TemContratoDoTomador => ContratosDoTomador.Count > 0;

    private OpcaoDeMercado? _contratoDoTomador;

    /// <summary>O aluguel a que a operação pertence.</summary>
    public OpcaoDeMercado? ContratoDoTomador
    {
        get => _contratoDoTomador;
        set { if (value != null) SetProperty(ref _contratoDoTomador, value); }
    }

    /// <summary>Os tipos de operação do tomador: a venda a descoberto e a recompra.</summary>
    public IReadOnlyList<OpcaoDeMercado> TiposDoTomador { get; } =
    [
        new("venda", "venda a descoberto"),
        new("compra", "recompra"),
    ];

    private OpcaoDeMercado _tipoDoTomador;

    public OpcaoDeMercado TipoDoTomador
    {
        get => _tipoDoTomador;
        set { if (value != null) SetProperty(ref _tipoDoTomador, value); }
    }

    private string _dataDaOperacaoTexto;
    private string _quantidadeDaOperacaoTexto = "";
    private string _precoDaOperacaoTexto = "";
    private string _custosDaOperacaoTexto = "";
    private string _irrfDaOperacaoTexto = "";
    private string? _resultadoDaOperacao;

    /// <summary>A data da venda ou da recompra na tela, dd/mm/aaaa.</summary>
    public string DataDaOperacaoTexto
    {
        get => _dataDaOperacaoTexto;
        set => SetProperty(ref _dataDaOperacaoTexto, value ?? "");
    }

    public string QuantidadeDaOperacaoTexto
    {
        get => _quantidadeDaOperacaoTexto;
        set => SetProperty(ref _quantidadeDaOperacaoTexto, value ?? "");
    }

    public string PrecoDaOperacaoTexto
    {
        get => _precoDaOperacaoTexto;
        set => SetProperty(ref _precoDaOperacaoTexto, value ?? "");
    }

    public string CustosDaOperacaoTexto
    {
        get => _custosDaOperacaoTexto;
        set => SetProperty(ref _custosDaOperacaoTexto, value ?? "");
    }

    public string IrrfDaOperacaoTexto
    {
        get => _irrfDaOperacaoTexto;
        set => SetProperty(ref _irrfDaOperacaoTexto, value ?? "");
    }

    public string? ResultadoDaOperacao
    {
        get => _resultadoDaOperacao;
        private set => SetProperty(ref _resultadoDaOperacao, value);
    }

    private RelayCommand? _cmdRegistrarOperacao;

    public RelayCommand RegistrarOperacaoCommand => _cmdRegistrarOperacao ??= new RelayCommand(() =>
    {
        try
        {
            ExigirEscrita();
            var data = DataDoDominio.LerParaIso(DataDaOperacaoTexto);
            if (data == null || !DataCalendario.EhValida(data))
            {
                ResultadoDaOperacao = $"Data inválida: «{DataDaOperacaoTexto}». Use dd/mm/aaaa.";
                return;
            }

            var quantidade = DinheiroDigitado.Ler(QuantidadeDaOperacaoTexto);
            if (!quantidade.EhOk)
            {
                ResultadoDaOperacao = $"Quantidade: {quantidade.Mensagem ?? "informe as ações."}";
                return;
            }
            var preco = DinheiroDigitado.Ler(PrecoDaOperacaoTexto);
            if (!preco.EhOk)
            {
                ResultadoDaOperacao = $"Preço: {preco.Mensagem ?? "informe o preço."}";
                return;
            }
            var custos = Opcional(CustosDaOperacaoTexto);
            if (!custos.ok) { ResultadoDaOperacao = $"Custos: {custos.erro}"; return; }
            var irrf = Opcional(IrrfDaOperacaoTexto);
            if (!irrf.ok) { ResultadoDaOperacao = $"IRRF: {irrf.erro}"; return; }

            var registro = _svc.RegistrarOperacao(new EntradaDoTomador(
                AluguelId: ContratoDoTomador?.Id,
                Tipo: TipoDoTomador.Codigo,
                DataIso: data,
                Quantidade: quantidade.Valor,
                Preco: preco.Valor,
                Custos: custos.valor,
                Irrf: irrf.valor));

            ResultadoDaOperacao = registro.Frase;
            if (!registro.Gravou) return;

            // The recalculation notice is appended only after a successful save; a rejected entry
            // shows just the service sentence from the line above.
            ResultadoDaOperacao = registro.Frase + Services.VozDoRecalculoRv.Apos(_conn, data);
            QuantidadeDaOperacaoTexto = "";
            PrecoDaOperacaoTexto = "";
            CustosDaOperacaoTexto = "";
            IrrfDaOperacaoTexto = "";
            Recarregar();
        }
        catch (Exception ex) { ResultadoDaOperacao = ex.Message; }
    });

    /// <summary>
    /// Fixed to pt-BR so figures always use Brazilian grouping and decimal marks, for example
    /// 1.234,56, whatever the machine's culture.
    /// </summary>
    private static readonly CultureInfo Br = new CultureInfo("pt-BR");
}
