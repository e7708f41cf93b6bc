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
/// The detail of one asset (tela.bens): what makes up its cost, the payments that may be its own
/// (to tie to it, or to untie), and the instalments of its financing, where an ordinary instalment
/// can be paid with another amount (a late one with charges, an early one with a discount).
/// </summary>
public sealed class BensViewModel : ViewModelBase
{
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    private readonly SqliteConnection _conn;
    private readonly string _hojeIso;
    private readonly BemRepository _bens;
    private readonly PagamentoDeBemService _pagamentos;
    private long? _bemId;
    private string _status = "";
    private bool _mensagemEhAlerta;
    private long? _parcelaEmOutroValor;
    private string _valorPagoTexto = "";
    private string _dataPagoTexto = "";

    public BensViewModel(SqliteConnection conn, string hojeIso)
    {
        _conn = conn;
        _hojeIso = string.IsNullOrWhiteSpace(hojeIso) ? DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : hojeIso;
        _bens = new BemRepository(conn);
        _pagamentos = new PagamentoDeBemService(conn);
    }

    /// <summary>Asks the person a yes/no question (the view shows a dialog); without it, the answer is yes.</summary>
    public Func<string, Task<bool>>? Confirmar { get; set; }

    /// <summary>The file picker the view hands over once it is ready.</summary>
    public ISeletorDeArquivo? Seletor { get; set; }

    public Bem? Bem { get; private set; }
    public bool TemBem => Bem is not null;
    public string Titulo => Bem is null ? "Nenhum bem escolhido" : Bem.Descricao;
    public string AquisicaoFmt => Bem is null ? "" : "adquirido em " + (DataDoDominio.ParaTela(Bem.DataAquisicao) ?? Bem.DataAquisicao);
    public string SituacaoFmt => Bem is null ? "" : Bem.Situacao == "ativo" ? "ativo"
        : Bem.Situacao + (Bem.DataSaida is { } s ? " em " + DataDoDominio.ParaTela(s) : "");

    /// <summary>The screen only reads: the licence does not let it write now.</summary>
    public bool ModoLeitura => !PodeEscreverAgora;

    /// <summary>The message of the last action; <see cref="MensagemEhAlerta"/> marks a refusal.</summary>
    public string Status
    {
        get => _status;
        set { if (SetProperty(ref _status, value ?? "")) OnPropertyChanged(nameof(TemStatus)); }
    }
    public bool TemStatus => _status.Length > 0;
    public bool MensagemEhAlerta { get => _mensagemEhAlerta; private set => SetProperty(ref _mensagemEhAlerta, value); }

    private void Dizer(string texto, bool alerta = false)
    {
        MensagemEhAlerta = alerta;
        Status = texto;
    }

    public PoliticaCusto Politica { get; private set; } = PoliticaCusto.TotalPago;
    public ObservableCollection<ComponenteCustoVM> Componentes { get; } = new();
    public string CustoFmt { get; private set; } = "";
    public ObservableCollection<PagamentoDoBemVM> PagamentosDoBem { get; } = new();
    public bool TemPagamentos => PagamentosDoBem.Count > 0;
    public ObservableCollection<ParcelaVmLinha> Parcelas { get; } = new();
    public bool TemParcelas => Parcelas.Count > 0;

    /// <summary>Opens the asset; an id that no longer exists leaves the screen empty and says so.</summary>
    public void Carregar(long bemId)
    {
        _bemId = bemId;
        _parcelaEmOutroValor = null;
        Recarregar();
        if (Bem is null) Dizer("Este bem não está mais na base.", true);
    }

    public void Recarregar()
    {
        Componentes.Clear();
        PagamentosDoBem.Clear();
        Parcelas.Clear();
        CustoFmt = "";
        Bem = _bemId is long id ? _bens.Obter(id) : null;
        if (Bem is { } b)
        {
            try
            {
                Politica = _bens.ObterPolitica(b.Id);
                var componentes = new BemComponenteRepository(_conn);
                foreach (var c in componentes.Listar(b.Id, _hojeIso)) Componentes.Add(new ComponenteCustoVM(c, Politica));
                CustoFmt = componentes.CustoAcumulado(b.Id, _hojeIso, Politica).ToString("N2", Br);
                foreach (var p in _pagamentos.PagamentosDaTela(b.Id)) PagamentosDoBem.Add(new PagamentoDoBemVM(p));
                CarregarParcelas(b.Id);
            }
            catch (SqliteException ex) { Dizer(MensagemDeErroDaBase.Para(ex, "leitura"), true); }
        }
        foreach (var n in new[] { nameof(Bem), nameof(TemBem), nameof(Titulo), nameof(AquisicaoFmt), nameof(SituacaoFmt),
                     nameof(Politica), nameof(CustoFmt), nameof(TemPagamentos), nameof(TemParcelas), nameof(ModoLeitura),
                     nameof(ParcelaEmOutroValor), nameof(LeituraOutroValor), nameof(PodeConfirmarOutroValor) })
            OnPropertyChanged(n);
    }

    private void CarregarParcelas(long bemId)
    {
        var parcelas = new ParcelaRepository(_conn);
        var comprovantes = new HashSet<long>();
        foreach (var contrato in new ContratoFinanciamentoRepository(_conn).DoBem(bemId))
            foreach (var p in parcelas.DoContrato(contrato.Id).OrderBy(p => p.Numero))
            {
                // Number 0 is the down payment; an ordinary instalment is any other of the schedule.
                Parcelas.Add(new ParcelaVmLinha(p.Id, p.Numero, p.Vencimento, p.Valor.ToString("N2", Br), p.Pago)
                {
                    Ordinaria = p.Numero > 0,
                    Tela = _parcelaEmOutroValor == p.Id ? this : null,
                    PedeComprovante = p.Pago && p.LancamentoId is not null,
                    TemComprovante = p.LancamentoId is long lid && TemAnexo(lid, comprovantes),
                });
            }
    }

    private bool TemAnexo(long lancamentoId, HashSet<long> cache)
    {
        if (cache.Contains(lancamentoId)) return true;
        var tem = new LancamentoRepository(_conn).Obter(lancamentoId)?.AnexoId is not null;
        if (tem) cache.Add(lancamentoId);
        return tem;
    }

    // ---- Pagamentos do bem -----------------------------------------------------------------------

    /// <summary>Ties a payment to this asset; it enters the cost when the asset's rule says so by default.</summary>
    public RelayCommand<PagamentoDoBemVM?> ConfirmarVinculoBemCommand => _cmdLigar ??= new RelayCommand<PagamentoDoBemVM?>(p =>
    {
        if (p is null || Bem is not { } b) return;
        if (Barrado(out var motivo)) { Dizer(motivo, true); return; }
        try
        {
            var ligado = _pagamentos.Ligar(p.LancamentoId, b.Id, _pagamentos.EntraNoCustoPorPadrao(b.Id));
            Recarregar();
            Dizer(ligado.NoCusto ? "Pagamento ligado ao bem: o valor entra no custo." : "Pagamento ligado ao bem, fora do custo.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or SqliteException)
        {
            Dizer(ex is SqliteException ? MensagemDeErroDaBase.Para(ex, "gravação") : ex.Message, true);
        }
    });
    private RelayCommand<PagamentoDoBemVM?>? _cmdLigar;

    /// <summary>Unties a payment: it leaves the cost and the link.</summary>
    public RelayCommand<PagamentoDoBemVM?> DesligarVinculoBemCommand => _cmdDesligar ??= new RelayCommand<PagamentoDoBemVM?>(p =>
    {
        if (p is null) return;
        if (Barrado(out var motivo)) { Dizer(motivo, true); return; }
        try
        {
            var saiu = _pagamentos.Desligar(p.LancamentoId);
            Recarregar();
            Dizer(saiu ? "Pagamento desligado do bem: saiu do custo e do vínculo." : "O pagamento já não estava ligado a este bem.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or SqliteException)
        {
            Dizer(ex is SqliteException ? MensagemDeErroDaBase.Para(ex, "gravação") : ex.Message, true);
        }
    });
    private RelayCommand<PagamentoDoBemVM?>? _cmdDesligar;

    // ---- Baixa e comprovante de uma parcela -----------------------------------------------------------

    private bool _ocupado;
    /// <summary>No row action starts while the receipt picker is open.</summary>
    public bool NaoOcupado => !_ocupado;
    private void Ocupar(bool sim) { _ocupado = sim; OnPropertyChanged(nameof(NaoOcupado)); }

    /// <summary>
    /// Pays an open instalment today by its own amount, through its commitment: amortisation and
    /// interest (the BRABELIX split) enter the asset's cost. A payment already in the statement with
    /// the exact amount is tied instead of repeated.
    /// </summary>
    public RelayCommand<ParcelaVmLinha?> BaixarParcelaCommand => _cmdBaixar ??= new RelayCommand<ParcelaVmLinha?>(p =>
    {
        if (p is null || p.Paga) return;
        if (Barrado(out var motivo)) { Dizer(motivo, true); return; }
        try
        {
            var previsto = new PrevistoRepository(_conn).DaParcela(p.Id)
                ?? throw new InvalidOperationException($"A parcela {p.Numero} não tem compromisso na Agenda: pague-a pela tela do financiamento. Nada foi gravado.");
            var lanc = new BaixaDePrevistoService(_conn).Baixar(previsto.Id, _hojeIso);
            Recarregar();
            Dizer($"Parcela {p.Numero} baixada em {DataDoDominio.ParaTela(_hojeIso)} (lançamento #{lanc.Id}): o custo do bem é agora {CustoFmt}.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or SqliteException)
        {
            Dizer(ex is SqliteException ? MensagemDeErroDaBase.Para(ex, "gravação") : ex.Message, true);
        }
    });
    private RelayCommand<ParcelaVmLinha?>? _cmdBaixar;

    /// <summary>Attaches the receipt (PDF or image) to the payment of a paid instalment.</summary>
    public RelayCommand<ParcelaVmLinha?> AnexarComprovanteCommand => _cmdAnexar ??= new RelayCommand<ParcelaVmLinha?>(async p =>
    {
        if (p is not { PodeAnexarComprovante: true }) return;
        if (Seletor is null) { Dizer("O seletor de arquivos não está disponível nesta janela.", true); return; }
        string? caminho;
        Ocupar(true);
        try { caminho = await Seletor.EscolherAsync("Anexar comprovante", "Comprovantes (PDF e imagens)", "*.pdf", "*.jpg", "*.jpeg", "*.png"); }
        catch (Exception ex) { Dizer(ex.Message, true); return; }
        finally { Ocupar(false); }
        if (caminho is not null) AnexarArquivo(p.Id, caminho);
    });
    private RelayCommand<ParcelaVmLinha?>? _cmdAnexar;

    /// <summary>Attaches the file at <paramref name="caminho"/> to the payment of the instalment.</summary>
    public void AnexarArquivo(long parcelaId, string caminho)
    {
        if (Barrado(out var motivo)) { Dizer(motivo, true); return; }
        try
        {
            var lancamentoId = new ParcelaRepository(_conn).Obter(parcelaId)?.LancamentoId
                ?? throw new InvalidOperationException("Esta parcela não tem o lançamento do pagamento: baixe-a antes de anexar o comprovante.");
            var nome = Path.GetFileName(caminho);
            var anexos = new AnexoRepository(_conn);
            anexos.VincularALancamento(lancamentoId, anexos.Guardar(nome, ExtratoViewModel.MimeDe(nome) ?? "image/jpeg", File.ReadAllBytes(caminho)).Id);
            Recarregar();
            Dizer($"Comprovante «{nome}» anexado ao pagamento da parcela.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException or SqliteException)
        {
            Dizer(ex is SqliteException ? MensagemDeErroDaBase.Para(ex, "gravação") : ex.Message, true);
        }
    }

    // ---- Parcela paga com outro valor --------------------------------------------------------------

    /// <summary>The instalment being paid with another amount; null when none.</summary>
    public ParcelaVmLinha? ParcelaEmOutroValor => _parcelaEmOutroValor is long id ? Parcelas.FirstOrDefault(p => p.Id == id) : null;

    /// <summary>Opens, under an ordinary unpaid instalment, the card that takes the amount actually paid.</summary>
    public RelayCommand<ParcelaVmLinha?> PagarComOutroValorCommand => _cmdOutroValor ??= new RelayCommand<ParcelaVmLinha?>(p =>
    {
        if (p is not { PodePagarComOutroValor: true }) return;
        _parcelaEmOutroValor = p.Id;
        ValorPagoTexto = "";
        DataPagoTexto = DataDoDominio.ParaTela(_hojeIso) ?? "";
        Recarregar();
    });
    private RelayCommand<ParcelaVmLinha?>? _cmdOutroValor;

    public string ValorPagoTexto
    {
        get => _valorPagoTexto;
        set { if (SetProperty(ref _valorPagoTexto, value ?? "")) NotificarOutroValor(); }
    }

    public string DataPagoTexto
    {
        get => _dataPagoTexto;
        set { if (SetProperty(ref _dataPagoTexto, value ?? "")) NotificarOutroValor(); }
    }

    private void NotificarOutroValor()
    {
        OnPropertyChanged(nameof(LeituraOutroValor));
        OnPropertyChanged(nameof(PodeConfirmarOutroValor));
    }

    /// <summary>What the typed amount means for the instalment (charges, discount), or why it cannot be taken.</summary>
    public string LeituraOutroValor => LerOutroValor() is { } l ? (l.Classe.Recusa ?? l.Classe.Frase) : "";

    public bool PodeConfirmarOutroValor => !ModoLeitura && LerOutroValor() is { Classe.Recusa: null };

    private (Parcela Parcela, decimal Pago, string DataIso, BaixaDePrevistoService.ClassePagamentoDaParcela Classe)? LerOutroValor()
    {
        if (_parcelaEmOutroValor is not long id) return null;
        var lido = DinheiroDigitado.Ler(ValorPagoTexto, false);
        if (!lido.EhOk || lido.Valor <= 0m || DataDoDominio.LerParaIso(DataPagoTexto) is not { } dataIso) return null;
        try
        {
            var parcela = new ParcelaRepository(_conn).Obter(id);
            var contrato = parcela is null ? null : new ContratoFinanciamentoRepository(_conn).Obter(parcela.ContratoId);
            if (parcela is null || contrato is null) return null;
            var classe = new BaixaDePrevistoService(_conn).ClassificarPagamento(parcela, contrato, lido.Valor, dataIso);
            return (parcela, lido.Valor, dataIso, classe);
        }
        catch (SqliteException) { return null; }
    }

    /// <summary>
    /// Pays the instalment with the typed amount, through its commitment: the difference becomes a
    /// charge or a discount in the cost, as the reading said. A refusal writes nothing.
    /// </summary>
    public RelayCommand ConfirmarOutroValorCommand => _cmdConfirmarOutro ??= new RelayCommand(() =>
    {
        if (LerOutroValor() is not { } l) { Dizer("Digite o valor pago (positivo) e a data do pagamento (dd/mm/aaaa). Nada foi gravado.", true); return; }
        if (l.Classe.Recusa is { } recusa) { Dizer(recusa, true); return; }
        if (Barrado(out var motivo)) { Dizer(motivo, true); return; }
        try
        {
            var previsto = new PrevistoRepository(_conn).DaParcela(l.Parcela.Id)
                ?? throw new InvalidOperationException($"A parcela {l.Parcela.Numero} não tem compromisso na Agenda: pague-a pela tela do financiamento. Nada foi gravado.");
            var lanc = new BaixaDePrevistoService(_conn).Baixar(previsto.Id, l.DataIso, true, -l.Pago, null);
            _parcelaEmOutroValor = null;
            Recarregar();
            Dizer($"Parcela {l.Parcela.Numero} paga com {l.Pago.ToString("N2", Br)} (lançamento #{lanc.Id}). {l.Classe.Frase}");
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or SqliteException)
        {
            Dizer(ex is SqliteException ? MensagemDeErroDaBase.Para(ex, "gravação") : ex.Message, true);
        }
    });
    private RelayCommand? _cmdConfirmarOutro;

    public RelayCommand CancelarOutroValorCommand => _cmdCancelarOutro ??= new RelayCommand(() =>
    {
        _parcelaEmOutroValor = null;
        Recarregar();
        Dizer("Nada foi gravado: a parcela segue em aberto.");
    });
    private RelayCommand? _cmdCancelarOutro;
}
