/*
 * Drives the opening-balance screen. It keeps a typed cut-off date, and every check (Conferir)
 * rereads everything from ConferenciaDaImplantacao, JuncaoDeContas, PoupancaDaAplicacaoAutomatica
 * and the seal repository, then rebuilds each collection and count. Every write action follows the
 * same order: ExigirEscrita, the service call, Conferir again, then the returned message into
 * Resultado. The message has to come last because Conferir overwrites Resultado. Which rows have
 * their details open is kept in _abertas between rebuilds. All services share one connection and
 * today's ISO date.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Data.Repositories;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>O painel do saldo de abertura: a data de corte, o que não está ligado, as diferenças das contas e da carteira e as pendências depois do corte.</summary>
public sealed class ImplantacaoViewModel : ViewModelBase
{
    /// <summary>
    /// The single connection handed to the service and to the JuncaoDeContas,
    /// PoupancaDaAplicacaoAutomatica and SeloDeConciliacaoRepository instances that are created on
    /// each read or write.
    /// </summary>
    private readonly SqliteConnection _conn;
    private readonly ConferenciaDaImplantacao _svc;
    /// <summary>
    /// Compared ordinally with the ISO cut-off, and its first four characters are parsed as the
    /// year in the age check.
    /// </summary>
    private readonly string _hojeIso;  // o dia de hoje, em ISO

    /// <summary>
    /// Screen text as typed, which may not be a valid date; CorteIso converts it when it is needed.
    /// </summary>
    private string _corte;
    private string? _resultado;
    /// <summary>
    /// Null means the wallet cannot be sealed. Conferir fills it from the wallet rows and Limpar
    /// clears it.
    /// </summary>
    private string? _dataSelavelDaCarteira;
    private bool _temSeloDaCarteira;
    public ObservableCollection<LinhaDeAberturaVM> Itens { get; } = new();
    public ObservableCollection<CustodiaSemLigacaoVM> Custodias { get; } = new();
    public ObservableCollection<ContaNoCorteVM> Contas { get; } = new();
    public ObservableCollection<AtivoNoCorteVM> Ativos { get; } = new();
    public ObservableCollection<string> AvisosDaBolsa { get; } = new();
    public ObservableCollection<string> CartoesSemCompra { get; } = new();
    public ObservableCollection<CartaoSemCompraVM> CartoesParaRegistrar { get; } = new();
    public ObservableCollection<string> CustosDoExterior { get; } = new();
    public ObservableCollection<ContasEmDobroVM> ContasEmDobro { get; } = new();
    public ObservableCollection<JuncaoFeitaVM> Juncoes { get; } = new();
    public ObservableCollection<PoupancaSuspeitaVM> Poupancas { get; } = new();
    public ObservableCollection<PoupancaLigadaVM> PoupancasLigadas { get; } = new();
    /// <summary>
    /// The dash is shown while there is no valid cut-off; Limpar puts it back.
    /// </summary>
    private string _naoLigados = "—", _contasComDiferenca = "—", _ativosComDiferenca = "—";
    private string _mesesParados = "—", _pendencias = "";
    private string _pendenciasNumeros = "";
    private string _seloDaCarteira = "";

    /// <summary>A regra de conversão do custo do exterior, mostrada na tela.</summary>
    public const string RegraDoCustoDoExterior = "Cada compra é convertida pelo câmbio da remessa, quando o recibo foi importado junto, ou pela PTAX de venda do dia da compra. Nada muda na declaração: compare e decida.";

    /// <summary>O porquê das pendências, que segue os números no texto.</summary>
    public const string PorQueDasPendencias = "Enquanto houver linha sem ligação, os relatórios contam esse dinheiro como entrada ou saída do mês.";

    /// <summary>As linhas com detalhes abertos, para não se fecharem ao conferir de novo. Local, não persistido: sai com a tela.</summary>
    private readonly HashSet<string> _abertas = new(StringComparer.Ordinal);

    /// <summary>
    /// Builds the service, loads the stored cut-off and runs the first check at once, so the screen
    /// opens already filled.
    /// </summary>
    public ImplantacaoViewModel(SqliteConnection conn, string hojeIso)
    {
        _conn = conn;
        _hojeIso = hojeIso;
        _svc = new ConferenciaDaImplantacao(conn, hojeIso);
        // With no stored cut-off the text stays empty, so the first Conferir shows the prompt
        // asking for a date.
        _corte = _svc.Corte() is { } c ? DataDoDominio.ParaTela(c) : "";
        ConferirCommand = new RelayCommand(Conferir);
        SelarCarteiraCommand = new RelayCommand(SelarCarteira);
        TirarSeloDaCarteiraCommand = new RelayCommand(TirarSeloDaCarteira);
        // PodeSelarCarteira and MotivoDoSeloDaCarteira depend on PodeEscreverAgora from the base
        // class, so a change in write permission is relayed to both bindings.
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(PodeEscreverAgora)) return;
            OnPropertyChanged(nameof(PodeSelarCarteira));
            OnPropertyChanged(nameof(MotivoDoSeloDaCarteira));
        };
        Conferir();
    }

    /// <summary>Os filhos da guarda: as custódias, as contas, as contas em dobro, as junções, as poupanças e os cartões sem compra.</summary>
    protected override IEnumerable<ViewModelBase> FilhosDaGuarda
        => Custodias.Cast<ViewModelBase>().Concat(Contas).Concat(ContasEmDobro).Concat(Juncoes).Concat(Poupancas).Concat(PoupancasLigadas).Concat(CartoesParaRegistrar);

    /// <summary>A data de corte, como o usuário a lê (ex.: 31/12/2025).</summary>
    public string Corte
    {
        get => _corte;
        // Setting the text does not reread anything; the new date only takes effect on the next
        // ConferirCommand.
        set => SetProperty(ref _corte, value);
    }

    /// <summary>A data de corte já em ISO, ou null se for inválida.</summary>
    private string? CorteIso => DataDoDominio.LerParaIso(Corte);

    public RelayCommand ConferirCommand { get; }

    /// <summary>Há cartões com pagamento da fatura e sem as compras dentro.</summary>
    public bool TemCartoesSemCompra => CartoesSemCompra.Count > 0;

    /// <summary>Há ativos do exterior para comparar o custo declarado com o refeito.</summary>
    public bool TemCustosDoExterior => CustosDoExterior.Count > 0;

    /// <summary>Há contas em dobro ou junções já feitas.</summary>
    public bool TemContasEmDobro => ContasEmDobro.Count > 0 || Juncoes.Count > 0;

    /// <summary>Há juncoes já feitas, para desfazer.</summary>
    public bool TemJuncoes => Juncoes.Count > 0;

    /// <summary>Há poupanças parecidas com a aplicação automática, para confirmar ou não.</summary>
    public bool TemPoupancas => Poupancas.Count > 0 || PoupancasLigadas.Count > 0;

    /// <summary>Há poupanças já ligadas, para desfazer.</summary>
    public bool TemPoupancasLigadas => PoupancasLigadas.Count > 0;

    /// <summary>O resultado da última leitura, ou da última gravação (null enquanto não há corte válido).</summary>
    public string? Resultado
    {
        get => _resultado;
        private set => SetProperty(ref _resultado, value);
    }

    public string NaoLigadosFmt { get => _naoLigados; private set => SetProperty(ref _naoLigados, value); }
    public string ContasComDiferencaFmt { get => _contasComDiferenca; private set => SetProperty(ref _contasComDiferenca, value); }
    public string AtivosComDiferencaFmt { get => _ativosComDiferenca; private set => SetProperty(ref _ativosComDiferenca, value); }
    public string MesesParadosFmt { get => _mesesParados; private set => SetProperty(ref _mesesParados, value); }
    public string PendenciasTxt { get => _pendencias; private set => SetProperty(ref _pendencias, value); }

    /// <summary>
    /// Computed from the collections. Adding or removing items raises nothing for these, so
    /// Conferir notifies them by name in its finally block.
    /// </summary>
    public string ResumoDaBolsa => $"{Plural.De(AvisosDaBolsa.Count, "aviso", "avisos")}: liquidação na bolsa sem operação registrada.";
    public string ResumoDosCartoesSemCompra => $"{Plural.De(CartoesSemCompra.Count, "cartão", "cartões")} com pagamento da fatura e sem as compras.";
    public string ResumoDosCustosDoExterior => $"{Plural.De(CustosDoExterior.Count, "ativo do exterior", "ativos do exterior")}: o custo declarado ao lado do refeito pelas compras.";

    public string PendenciasNumerosTxt { get => _pendenciasNumeros; private set => SetProperty(ref _pendenciasNumeros, value); }

    public bool TemItens => Itens.Count > 0;
    public bool SemItens => Itens.Count == 0;
    public bool TemCustodias => Custodias.Count > 0;
    public bool TemAtivos => Ativos.Count > 0;
    public bool TemAvisosDaBolsa => AvisosDaBolsa.Count > 0;

    public string SeloDaCarteiraTxt { get => _seloDaCarteira; private set => SetProperty(ref _seloDaCarteira, value); }
    public bool TemSeloDaCarteira { get => _temSeloDaCarteira; private set => SetProperty(ref _temSeloDaCarteira, value); }

    public RelayCommand SelarCarteiraCommand { get; }
    public RelayCommand TirarSeloDaCarteiraCommand { get; }

    /// <summary>A carteira pode ser selada quando se pode escrever e há uma data selável.</summary>
    public bool PodeSelarCarteira => PodeEscreverAgora && _dataSelavelDaCarteira is not null;

    public string RotuloDoSeloDaCarteira
        => _dataSelavelDaCarteira is { } ate ? $"Selar a carteira: conciliada até {DataDoDominio.ParaTela(ate)}" : "Selar a carteira";

    /// <summary>Por que o selo da carteira não está disponível (vazio quando está).</summary>
    public string MotivoDoSeloDaCarteira
        => !PodeEscreverAgora ? MotivoDaEscrita
         : _dataSelavelDaCarteira is not null ? ""
         : "Para selar a carteira, cada ativo precisa ter a mesma quantidade que a custódia informada pela instituição.";

    /// <summary>Lê de novo tudo o que o corte mostra; sem data válida, limpa e diz por quê.</summary>
    private void Conferir()
    {
        try
        {
            var corte = CorteIso;
            // An empty field and a malformed date get different messages. Both clear the screen,
            // and the finally block still runs after the return.
            if (corte is null) { Limpar(); Resultado = string.IsNullOrWhiteSpace(Corte) ? "Informe a data de corte (o dia do saldo de abertura, como o 31/12 da declaração)." : $"«{Corte}» não é uma data válida (dd/mm/aaaa)."; return; }
            Resultado = null;
            // The new cut-off is stored only when writing is allowed and it differs from the
            // stored one. A failed save is ignored, and the read goes on with the typed date.
            if (PodeEscreverAgora && _svc.Corte() != corte) { try { _svc.GuardarCorte(corte); } catch (SqliteException) { } }  // o corte fica, sem precisar clicar em guardar
            // This must run before Limpar, which empties the lists whose open or closed state is
            // being recorded.
            GuardarAbertas();
            Limpar();

            var itens = _svc.ItensDeAbertura();
            // The key is "item|" plus the row's Chave, the same form GuardarAbertas writes, so a
            // row reopens after the rebuild.
            foreach (var d in itens) { var vm = new LinhaDeAberturaVM(d); vm.DetalhesAbertos = _abertas.Contains($"item|{vm.Chave}"); Itens.Add(vm); }
            // Each custody row gets its own list of destination accounts and the Ligar callback,
            // plus the shared Guarda.
            foreach (var d in _svc.CustodiasSemLigacao()) Custodias.Add(new CustodiaSemLigacaoVM(d, _svc.DestinosParaLigar(d.ContaId), Ligar) { Guarda = Guarda });
            var contas = _svc.Contas(corte);
            foreach (var d in contas) Contas.Add(new ContaNoCorteVM(d, Selar, TirarSelo) { Guarda = Guarda, DetalhesAbertos = _abertas.Contains($"conta|{d.ContaId}") });
            var ativos = _svc.Carteira(corte);
            foreach (var d in ativos) Ativos.Add(new AtivoNoCorteVM(d) { DetalhesAbertos = _abertas.Contains($"ativo|{d.Ticker}") });
            var avisos = _svc.AvisosDaBolsa(corte);
            foreach (var a in avisos) AvisosDaBolsa.Add(a.Texto);
            foreach (var custo in _svc.CustosDoExterior()) CustosDoExterior.Add(custo.Situacao);
            foreach (var cartao in _svc.CartoesComPagamentoSemCompra(corte)) { CartoesSemCompra.Add(cartao.Texto); CartoesParaRegistrar.Add(new CartaoSemCompraVM(cartao, RegistrarComprasSemDetalhe) { Guarda = Guarda }); }
            // A fresh JuncaoDeContas is built on every read, on the same connection and date.
            var juncao = new JuncaoDeContas(_conn, _hojeIso);
            foreach (var par in juncao.Pares()) ContasEmDobro.Add(new ContasEmDobroVM(par, Juntar) { Guarda = Guarda });
            foreach (var j in juncao.Feitas()) Juncoes.Add(new JuncaoFeitaVM(j, Desfazer) { Guarda = Guarda });
            var poupanca = new PoupancaDaAplicacaoAutomatica(_conn, _hojeIso);
            foreach (var s in poupanca.Suspeitas()) Poupancas.Add(new PoupancaSuspeitaVM(s, LigarPoupanca) { Guarda = Guarda });
            foreach (var l in poupanca.Ligadas()) PoupancasLigadas.Add(new PoupancaLigadaVM(l, DesfazerPoupanca) { Guarda = Guarda });

            NaoLigadosFmt = itens.Count(i => !i.Ligado).ToString(CultureInfo.InvariantCulture);
            // Only differences of at least half a cent count. For example, -0.004 is not counted,
            // while 0.005 or -0.01 is.
            ContasComDiferencaFmt = contas.Count(c => c.Diferenca is { } d && Math.Abs(d) >= 0.005m).ToString(CultureInfo.InvariantCulture);
            // Holdings count on any nonzero difference, with no tolerance.
            AtivosComDiferencaFmt = ativos.Count(a => a.Diferenca is { } d && d != 0).ToString(CultureInfo.InvariantCulture);
            // Counts distinct months, not warnings. Three warnings spread over two months shows
            // "2".
            MesesParadosFmt = avisos.Select(a => a.Mes).Distinct().Count().ToString(CultureInfo.InvariantCulture);
            var p = _svc.Pendencias(corte);
            var pt = CultureInfo.GetCultureInfo("pt-BR");
            // Amounts are formatted for pt-BR whatever the current culture, so 1234.5 becomes
            // "1.234,50".
            PendenciasNumerosTxt = $"Depois do corte: {Plural.De(p.SemCategoriaNemTransferencia, "lançamento sem categoria e sem transferência", "lançamentos sem categoria e sem transferência")}, {Plural.De(p.ARevisar, "item", "itens")} em Lançamentos › Para revisar, {Plural.De(p.AportesSemAplicacao, "aporte", "aportes")} ({p.ValorDosAportes.ToString("N2", pt)}) e {Plural.De(p.ResgatesSemAplicacao, "resgate", "resgates")} ({p.ValorDosResgates.ToString("N2", pt)}) de investimento sem a aplicação ligada.";
            PendenciasTxt = $"{PendenciasNumerosTxt} {PorQueDasPendencias}";

            // Computed from the same wallet rows just shown, so the seal button matches the table.
            _dataSelavelDaCarteira = _svc.DataSelavelDaCarteira(ativos);
            // The wallet seal is stored under the key ("carteira", 0).
            var selo = new SeloDeConciliacaoRepository(_conn).Obter("carteira", 0);
            TemSeloDaCarteira = selo is not null;
            SeloDaCarteiraTxt = selo is null ? "A carteira não tem selo." : $"Carteira conciliada até {DataDoDominio.ParaTela(selo.Ate)}.";
            // Ordinal comparison works because both strings are ISO dates. These warnings replace
            // the null Resultado but keep the data loaded. For example, with a cut-off in 1990 and
            // today in 2025, 1990 < 1995, so the age warning appears.
            if (string.CompareOrdinal(corte, _hojeIso) > 0) Resultado = $"Confira a data de corte: {DataDoDominio.ParaTela(corte)} ainda não chegou.";
            else if (int.TryParse(corte[..4], out var ano) && int.TryParse(_hojeIso[..4], out var anoHoje) && ano < anoHoje - 30) Resultado = $"Confira a data de corte: {DataDoDominio.ParaTela(corte)} é muito antiga para um saldo de abertura.";
        }
        catch (Exception e)
        {
            // Any failure ends the read here. Lists filled before the failure stay on screen.
            Resultado = MensagemDeErroDaBase.Para(e, "leitura");
        }
        finally
        {
            // Raised on every path, including the early return and errors, so every derived flag,
            // label and summary is refreshed.
            foreach (var p in new[] { nameof(TemItens), nameof(SemItens), nameof(TemCustodias), nameof(TemAtivos), nameof(TemAvisosDaBolsa), nameof(TemCustosDoExterior), nameof(TemCartoesSemCompra), nameof(TemContasEmDobro), nameof(TemJuncoes), nameof(TemPoupancas), nameof(TemPoupancasLigadas), nameof(PodeSelarCarteira), nameof(RotuloDoSeloDaCarteira), nameof(MotivoDoSeloDaCarteira), nameof(ResumoDaBolsa), nameof(ResumoDosCartoesSemCompra), nameof(ResumoDosCustosDoExterior) })
                OnPropertyChanged(p);
        }
    }

    /// <summary>Guarda, antes de refazer a conferência, quais linhas estão abertas e quais estão fechadas.</summary>
    private void GuardarAbertas()
    {
        // Open rows add their key and closed rows remove it. Keys of rows that no longer exist are
        // kept, so they reopen if the row comes back.
        foreach (var i in Itens)
        {
            if (i.DetalhesAbertos) _abertas.Add($"item|{i.Chave}");
            else _abertas.Remove($"item|{i.Chave}");
        }
        foreach (var c in Contas)
        {
            if (c.DetalhesAbertos) _abertas.Add($"conta|{c.C.ContaId}");
            else _abertas.Remove($"conta|{c.C.ContaId}");
        }
        foreach (var a in Ativos)
        {
            if (a.DetalhesAbertos) _abertas.Add($"ativo|{a.Ticker}");
            else _abertas.Remove($"ativo|{a.Ticker}");
        }
    }

    /// <summary>
    /// Empties every list and resets the counts. Resultado and the wallet seal text and flag are
    /// left unchanged.
    /// </summary>
    private void Limpar()
    {
        Itens.Clear();
        Custodias.Clear(); Contas.Clear(); Ativos.Clear(); AvisosDaBolsa.Clear(); CustosDoExterior.Clear(); CartoesSemCompra.Clear(); CartoesParaRegistrar.Clear();
        ContasEmDobro.Clear(); Juncoes.Clear(); Poupancas.Clear(); PoupancasLigadas.Clear();
        PendenciasTxt = ""; PendenciasNumerosTxt = "";
        _dataSelavelDaCarteira = null;
        NaoLigadosFmt = ContasComDiferencaFmt = AtivosComDiferencaFmt = MesesParadosFmt = "—";
    }

    /// <summary>Liga a custódia à conta escolhida; sem destino, a linha diz o motivo.</summary>
    private void Ligar(CustodiaSemLigacaoVM linha)
    {
        var destino = linha.Destino;
        // Without a chosen destination nothing is written, and the row shows its own reason.
        if (destino is null) { linha.Retorno = linha.MotivoDoLigar; return; }
        try
        {
            // An InvalidOperationException, from here or from the service, is shown on the row
            // word for word. Other errors go through MensagemDeErroDaBase.
            ExigirEscrita();
            var mensagem = _svc.LigarCustodia(linha.C.ContaId, destino.Id);
            // Rereads before setting Resultado, since Conferir resets it. The linked custody then
            // leaves the unlinked list.
            Conferir();
            Resultado = mensagem;
        }
        catch (InvalidOperationException e)
        {
            linha.Retorno = e.Message;
        }
        catch (Exception e)
        {
            linha.Retorno = MensagemDeErroDaBase.Para(e, "gravação");
        }
    }

    /// <summary>Registra as compras sem detalhe de um cartão até a data de corte.</summary>
    private void RegistrarComprasSemDetalhe(CartaoSemCompraVM linha)
    {
        try
        {
            ExigirEscrita();
            // Passes the cut-off as currently typed, converted to ISO.
            var mensagem = _svc.RegistrarComprasSemDetalhe(linha.C.ContaId, CorteIso);
            Conferir();
            Resultado = mensagem;
        }
        catch (InvalidOperationException e)
        {
            linha.Retorno = e.Message;
        }
        catch (Exception e)
        {
            linha.Retorno = MensagemDeErroDaBase.Para(e, "gravação");
        }
    }

    /// <summary>Junta a conta da declaração com a do Open Finance.</summary>
    private void Juntar(ContasEmDobroVM linha)
    {
        try
        {
            ExigirEscrita();
            // The declaration account and the Open Finance account of the chosen pair are handed
            // to a new JuncaoDeContas.
            var mensagem = new JuncaoDeContas(_conn, _hojeIso).Juntar(linha.P.ContaDaDeclaracao, linha.P.ContaDoOpenFinance);
            Conferir();
            Resultado = mensagem;
        }
        catch (InvalidOperationException e)
        {
            linha.Retorno = e.Message;
        }
        catch (Exception e)
        {
            linha.Retorno = MensagemDeErroDaBase.Para(e, "gravação");
        }
    }

    /// <summary>Desfaz uma junção já feita.</summary>
    private void Desfazer(JuncaoFeitaVM linha)
    {
        try
        {
            ExigirEscrita();
            // Undoes the merge by its absorbed account. Unlike Juntar, errors are reported in
            // Resultado, not on the row.
            var mensagem = new JuncaoDeContas(_conn, _hojeIso).Desfazer(linha.J.Absorvida);
            Conferir();
            Resultado = mensagem;
        }
        catch (InvalidOperationException e)
        {
            Resultado = e.Message;
        }
        catch (Exception e)
        {
            Resultado = MensagemDeErroDaBase.Para(e, "gravação");
        }
    }

    /// <summary>Liga a poupança à aplicação automática; o erro volta na própria linha.</summary>
    private void LigarPoupanca(PoupancaSuspeitaVM vm)
    {
        try
        {
            ExigirEscrita();
            // Links by the suspected savings account. As in Juntar, errors return on the row.
            var explicacao = new PoupancaDaAplicacaoAutomatica(_conn, _hojeIso).Ligar(vm.S.Poupanca);
            Conferir();
            Resultado = explicacao;
        }
        catch (InvalidOperationException e)
        {
            vm.Retorno = e.Message;
        }
        catch (Exception e)
        {
            vm.Retorno = MensagemDeErroDaBase.Para(e, "gravação");
        }
    }

    /// <summary>Desfaz a ligação da poupança; o erro aparece no resultado.</summary>
    private void DesfazerPoupanca(PoupancaLigadaVM vm)
    {
        try
        {
            ExigirEscrita();
            // Undoes the link by the savings account. Errors appear in Resultado.
            var explicacao = new PoupancaDaAplicacaoAutomatica(_conn, _hojeIso).Desfazer(vm.L.Poupanca);
            Conferir();
            Resultado = explicacao;
        }
        catch (InvalidOperationException e)
        {
            Resultado = e.Message;
        }
        catch (Exception e)
        {
            Resultado = MensagemDeErroDaBase.Para(e, "gravação");
        }
    }

    /// <summary>Sela uma conta no corte.</summary>
    private void Selar(ContaNoCorteVM linha)
    {
        try
        {
            ExigirEscrita();
            // Seals the account by its id. The date the seal carries is decided by the service.
            var mensagem = _svc.SelarConta(linha.C.ContaId);
            Conferir();
            // The service message is prefixed with the account name, so it stays clear after the
            // rows are rebuilt.
            Resultado = $"«{linha.Conta}»: {mensagem}";
        }
        catch (InvalidOperationException e)
        {
            Resultado = e.Message;
        }
        catch (Exception e)
        {
            Resultado = MensagemDeErroDaBase.Para(e, "gravação");
        }
    }

    /// <summary>Tira o selo de uma conta.</summary>
    private void TirarSelo(ContaNoCorteVM linha)
    {
        try
        {
            ExigirEscrita();
            // Same flow as Selar, removing the account's seal instead.
            var mensagem = _svc.TirarSelo(linha.C.ContaId);
            Conferir();
            Resultado = $"«{linha.Conta}»: {mensagem}";
        }
        catch (InvalidOperationException e)
        {
            Resultado = e.Message;
        }
        catch (Exception e)
        {
            Resultado = MensagemDeErroDaBase.Para(e, "gravação");
        }
    }

    /// <summary>Sela a carteira na data de corte.</summary>
    private void SelarCarteira()
    {
        var corte = CorteIso;
        // Without a valid cut-off nothing is written and no check is run.
        if (corte is null) { Resultado = "Informe a data de corte."; return; }
        try
        {
            ExigirEscrita();
            // Seals the wallet at the typed cut-off. The rule that each holding must match custody
            // is described in MotivoDoSeloDaCarteira.
            var mensagem = _svc.SelarCarteira(corte);
            Conferir();
            Resultado = mensagem;
        }
        catch (InvalidOperationException e)
        {
            Resultado = e.Message;
        }
        catch (Exception e)
        {
            Resultado = MensagemDeErroDaBase.Para(e, "gravação");
        }
    }

    /// <summary>
    /// Removes the wallet seal. No cut-off is needed; the reread afterwards updates
    /// SeloDaCarteiraTxt and TemSeloDaCarteira.
    /// </summary>
    private void TirarSeloDaCarteira()
    {
        try
        {
            ExigirEscrita();
            var mensagem = _svc.TirarSeloDaCarteira();
            Conferir();
            Resultado = mensagem;
        }
        catch (InvalidOperationException e)
        {
            Resultado = e.Message;
        }
        catch (Exception e)
        {
            Resultado = MensagemDeErroDaBase.Para(e, "gravação");
        }
    }
}
