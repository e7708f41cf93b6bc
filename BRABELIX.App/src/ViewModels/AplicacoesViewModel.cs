/*
 * Drives the investments screen over one SQLite connection. It lists 'rf', fund and pension
 * holdings as rows with balance, estimated tax and liquidity, groups and totals them, and
 * summarizes the whole portfolio by class. Users register holdings, post contributions, yields,
 * redemptions and withheld tax, correct or close a holding, and file holdings into named boxes;
 * before a redemption is written, its tax is worked out and shown. Optional sources feed fund
 * quotes, daily index rates, treasury prices and the fund catalogue. The selected holding
 * (Escolhida) drives the event list and the form fields, every write ends by calling Recarregar to
 * rebuild all derived lists, and every user-facing message goes through Dizer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Motores;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Aplicações (renda fixa, fundos e previdência): cadastro, lançamentos, resgates com o
/// cálculo do imposto, caixinhas, catálogos de fundos e títulos, e o resumo da carteira.
/// </summary>
public sealed class AplicacoesViewModel : ViewModelBase
{
    /// <summary>
    /// The repositories and services below are all built on the same connection in the constructor,
    /// and being readonly they are never replaced afterwards.
    /// </summary>
    private readonly AplicacaoFinanceiraRepository _aplicacoes;
    private readonly EventoAplicacaoRepository _eventos;
    private readonly ApuracaoSemestralFundoService _fundos;
    private readonly MetaService _metas;
    /// <summary>
    /// Today as a yyyy-MM-dd string. Because that format has a fixed width, the code compares dates
    /// with string.CompareOrdinal and takes the year from the first four characters.
    /// </summary>
    private readonly string _hoje;
    private readonly SqliteConnection _conn;
    private readonly CatalogoFundoService _catalogoFundos;
    private readonly AtualizadorDeCatalogoService? _atualizadorFundos;
    /// <summary>
    /// A round-trip UTC timestamp handed to every fetch and to the unframing record; it can be
    /// injected through the constructor so a caller can pin it.
    /// </summary>
    private readonly string _agoraIso;

    /// <summary>
    /// Two pt-BR cultures: Br formats the holding list, form messages and totals, while BrR formats
    /// the portfolio summary and its chart.
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");
    private static readonly CultureInfo BrR = new("pt-BR");

    /// <summary>
    /// Hands the box sub-view-model to the base class through this override, next to the property
    /// that holds it.
    /// </summary>
    protected override IEnumerable<ViewModelBase> FilhosDaGuarda => [Caixinha];

    /// <summary>
    /// Created in the constructor with Recarregar as its callback, so changes made inside a box
    /// refresh this screen's list.
    /// </summary>
    public CaixinhaViewModel Caixinha { get; }

    /// <summary>
    /// Order matters here. Source fields and services are assigned before the commands that use
    /// them, _hoje before the form dates and the box child, and Recarregar runs last because it
    /// reads every service, the account list and the boxes. A missing source still leaves its
    /// command in place; the async method then only reports that nothing can be fetched.
    /// </summary>
    public AplicacoesViewModel(
        SqliteConnection conn, string? hojeIso = null,
        ICatalogoFundosFonte? fonteFundos = null,
        IPendenciaDestino? destino = null,
        string? agoraIso = null,
        ICotaFundoFonte? fonteCotas = null,
        ITaxasDiariasFonte? fonteTaxas = null,
        ITesouroFonte? fonteTesouro = null)
    {
        _conn = conn;
        _fonteTesouro = fonteTesouro;
        _tesouro = new TesouroService(conn);
        // Every fetch command follows this shape. A busy flag makes a second click do nothing
        // while the first is still awaiting, any exception becomes a message naming its type, and
        // finally clears the flag. The two treasury commands share AtualizandoTesouro, so a title
        // fetch and a price fetch never overlap.
        AtualizarTitulosCommand = new RelayCommand(async () =>
        {
            if (AtualizandoTesouro) return;
            AtualizandoTesouro = true;
            try { await AtualizarTitulosAsync(); }
            catch (Exception e)
            { Dizer($"Não foi possível buscar os títulos do Tesouro agora ({e.GetType().Name}). O que está na base continua valendo."); }
            finally { AtualizandoTesouro = false; }
        });
        // Shares the treasury busy flag with the command above, so pressing one while the other
        // runs does nothing.
        AtualizarPusCommand = new RelayCommand(async () =>
        {
            if (AtualizandoTesouro) return;
            AtualizandoTesouro = true;
            try { await AtualizarPusAsync(); }
            catch (Exception e)
            { Dizer($"Não foi possível buscar os PUs do Tesouro agora ({e.GetType().Name}). O que está na base continua valendo."); }
            finally { AtualizandoTesouro = false; }
        });
        _fonteCotas = fonteCotas;
        _cotas = new CotaDoFundoService(conn);
        _fonteTaxas = fonteTaxas;
        _taxas = new TaxasDiariasService(conn);
        // Rates and quotes have their own flags, so a rate fetch and a quote fetch may run at the
        // same time as each other and as a treasury fetch.
        AtualizarTaxasCommand = new RelayCommand(async () =>
        {
            if (AtualizandoTaxas) return;
            AtualizandoTaxas = true;
            try { await AtualizarTaxasAsync(); }
            catch (Exception e)
            { Dizer($"Não foi possível buscar as taxas agora ({e.GetType().Name}). O que está na base continua valendo."); }
            finally { AtualizandoTaxas = false; }
        });
        AtualizarCotasCommand = new RelayCommand(async () =>
        {
            if (AtualizandoCotas) return;
            AtualizandoCotas = true;
            try { await AtualizarCotasAsync(); }
            catch (Exception e)
            { Dizer($"Não foi possível buscar as cotas agora ({e.GetType().Name}). O que está na base continua valendo."); }
            finally { AtualizandoCotas = false; }
        });
        _catalogoFundos = new CatalogoFundoService(conn);
        // The catalogue updater exists only when a fund source is supplied. It is given
        // SemCatalogoDeAtivos for the asset catalogue, which throws if that catalogue is ever
        // requested.
        _atualizadorFundos = fonteFundos is null
            ? null : new AtualizadorDeCatalogoService(conn, new SemCatalogoDeAtivos(), destino, fonteFundos);
        // Round-trip ('O') UTC string when none is injected.
        _agoraIso = agoraIso ?? DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        AtualizarCatalogoDeFundosCommand = new RelayCommand(async () =>
        {
            if (AtualizandoCatalogo) return;
            AtualizandoCatalogo = true;
            try { await AtualizarCatalogoDeFundosAsync(); }
            catch (Exception e)
            { Dizer($"Não foi possível atualizar o catálogo de fundos agora ({e.GetType().Name}). O que está na base continua valendo."); }
            finally { AtualizandoCatalogo = false; }
        });
        _aplicacoes = new AplicacaoFinanceiraRepository(conn);
        _eventos = new EventoAplicacaoRepository(conn);
        _fundos = new ApuracaoSemestralFundoService(conn);
        _metas = new MetaService(conn);
        // The default "today" is the local date in yyyy-MM-dd form; every later date comparison in
        // this class relies on that shape.
        _hoje = hojeIso ?? DateTime.Today.ToString("yyyy-MM-dd");
        // The registration date field starts at today in screen format, and the event date field
        // copies it.
        _novaData = _hoje.ParaTela();
        _eventoData = _novaData;
        Caixinha = new CaixinhaViewModel(conn, _hoje, Recarregar);
        // Fills every list once so the screen opens populated; it has to stay the last step, after
        // all services and the box child exist.
        Recarregar();
    }

    public ObservableCollection<AplicacaoLinhaVM> Aplicacoes { get; } = new();
    /// <summary>
    /// Recomputed on each read; Recarregar raises its change notice after rebuilding the rows.
    /// </summary>
    public bool Vazio => Aplicacoes.Count == 0;

    // As contas que podem MORAR em aplicação: investimento e corretora, ativas.
    public ObservableCollection<ContaDeAplicacao> ContasDeAplicacao { get; } = new();

    private ContaDeAplicacao? _contaDeAplicacaoEscolhida;
    /// <summary>
    /// Plain setter. RecarregarContasDeAplicacao writes the backing field directly when it restores
    /// the selection after a reload.
    /// </summary>
    public ContaDeAplicacao? ContaDeAplicacaoEscolhida
    {
        get => _contaDeAplicacaoEscolhida;
        set => SetProperty(ref _contaDeAplicacaoEscolhida, value);
    }

    public bool SemContaDeAplicacao => ContasDeAplicacao.Count == 0;

    /// <summary>
    /// Empty when at least one qualifying account exists, so the view can hide the warning by its
    /// length.
    /// </summary>
    public string AvisoSemContaDeAplicacao => SemContaDeAplicacao
        ? "Nenhuma conta do tipo investimento ou corretora no cadastro — crie uma em "
          + "Cadastros › Contas (ex.: «Itaú · aplicações», de quem é) e volte: é nela que a "
          + "aplicação mora e é por ela que a lateral sabe de quem é."
        : "";

    public string PlaceholderDaConta => SemContaDeAplicacao
        ? "nenhuma conta de investimento ou corretora — «Criar conta…» ao lado"
        : "escolha a conta de aplicações (a pessoa vem dela)";

    /// <summary>Abre a tela de Contas (o atalho «Criar conta…», ao lado do combo).</summary>
    public Action? IrParaContas { get; init; }

    /// <summary>Navega para uma rota: devolve <c>null</c> (abriu) ou o motivo de não ter aberto.</summary>
    public Func<string, string?>? Navegar { get; init; }

    public AbasDaRendaFixaViewModel? Abas { get; init; }

    private RelayCommand<EventoLinhaVM>? _cmdAbrirNoExtrato;
    /// <summary>
    /// Created on first access and reused afterwards; every command property in this class is built
    /// the same lazy way.
    /// </summary>
    public RelayCommand<EventoLinhaVM> AbrirNoExtratoCommand => _cmdAbrirNoExtrato ??= new(AbrirNoExtrato);

    /// <summary>
    /// Only events tied to a bank-statement line carry both a statement entry id and an account id.
    /// Events posted on this screen have neither, so the user gets an explanation instead. When
    /// Navegar is absent, or when it opens the route, the call yields null and nothing is said; any
    /// other string is the reason the route did not open.
    /// </summary>
    private void AbrirNoExtrato(EventoLinhaVM? l)
    {
        if (l?.LancamentoId is not { } lancamento || l.ContaId is not { } conta)
        { Dizer("Este lançamento foi feito aqui, na aplicação — não há linha de extrato para abrir."); return; }
        var motivo = Navegar?.Invoke(PseudoRota.ContaComLancamento(conta, lancamento));
        if (motivo is not null) Dizer(motivo);
    }

    /// <summary>A escolhida está oculta? (o rótulo do botão segue o que o clique faz).</summary>
    public string RotuloOcultar =>
        Alvo() is { } a && EstaOculta(a.Id) ? "Mostrar na lateral" : "Ocultar da lateral";

    /// <summary>
    /// The oculta column holds 1 for hidden. Any other value, and any SqliteException from the
    /// query, counts as visible, so the label and the toggle fall back to "hide".
    /// </summary>
    private bool EstaOculta(long id)
    {
        try
        {
            return _conn.ExecuteScalar<long>(
                "SELECT oculta FROM aplicacao_financeira WHERE id=@id", new { id }) == 1;
        }
        catch (SqliteException) { return false; }
    }

    private RelayCommand? _cmdOcultarEscolhida;
    public RelayCommand OcultarEscolhidaCommand => _cmdOcultarEscolhida ??= new(OcultarEscolhida);

    /// <summary>
    /// Toggles visibility by reading the current state and writing the opposite. RotuloOcultar is
    /// notified before Recarregar so the button text matches what the next click will do; per the
    /// message, a hidden holding still counts in lists and sums.
    /// </summary>
    private void OcultarEscolhida()
    {
        try
        {
            ExigirEscrita();
            if (Alvo() is not { } a)
            { Dizer("Escolha a aplicação (o combo abaixo) para ocultá-la da lateral ou mostrá-la."); return; }
            var ocultar = !EstaOculta(a.Id);
            _conn.Execute("UPDATE aplicacao_financeira SET oculta=@o WHERE id=@id",
                new { o = ocultar ? 1 : 0, id = a.Id });
            Dizer(ocultar
                ? $"«{a.Nome}» OCULTA da lateral: segue nas listas e nas somas; «Mostrar ocultas» na lateral a revela, e este botão a traz de volta."
                : $"«{a.Nome}» de volta à lateral.");
            OnPropertyChanged(nameof(RotuloOcultar));
            Recarregar();
        }
        catch (Exception e) { Dizer(e.Message); }
    }

    // --- Caixinhas --------------------------------------------------------------
    // Agrupamento interno das próprias aplicações, com o nome que o usuário dá.

    /// <summary>Nomes das caixinhas já existentes (lista de autocompletar).</summary>
    public ObservableCollection<string> NomesDeCaixinha { get; } = new();

    private RelayCommand<ResumoDaCaixinha>? _cmdAbrirCaixinha;
    public RelayCommand<ResumoDaCaixinha> AbrirCaixinhaCommand => _cmdAbrirCaixinha ??= new(AbrirCaixinha);

    /// <summary>A lateral pede «abrir esta caixinha»: mostra as aplicações que ela soma.</summary>
    private void AbrirCaixinha(BRABELIX.App.Services.ResumoDaCaixinha? r)
    {
        // A null summary from the view is ignored; otherwise the box child opens with the current
        // account list so its pickers match this screen.
        if (r is null) return;
        Caixinha.Abrir(r.Id, ContasDeAplicacao);
    }

    private RelayCommand? _cmdNovaCaixinha;
    public RelayCommand NovaCaixinhaCommand => _cmdNovaCaixinha ??= new(ComecarNovaCaixinha);

    /// <summary>«Nova caixinha»: abre o cadastro vazio.</summary>
    private void ComecarNovaCaixinha()
    {
        // Passes the same account list as AbrirCaixinha, so a new box offers the same accounts
        // this screen shows.
        Caixinha.ComecarNova(ContasDeAplicacao);
    }

    private string _novaCaixinha = "";
    /// <summary>A caixinha a criar junto com a aplicação cadastrada.</summary>
    public string NovaCaixinha
    {
        get => _novaCaixinha;
        // Null from the view becomes an empty string, so later IsNullOrWhiteSpace and Trim calls
        // never see null.
        set => SetProperty(ref _novaCaixinha, value ?? "");
    }

    /// <summary>Resumo de cada caixinha com aplicação, para a lateral.</summary>
    public ObservableCollection<ResumoDaCaixinha> Caixinhas { get; } = new();
    /// <summary>Há alguma caixinha.</summary>
    public bool TemCaixinhas => Caixinhas.Count > 0;

    private string _nomeDaCaixinha = "";
    public string NomeDaCaixinha
    {
        get => _nomeDaCaixinha;
        set => SetProperty(ref _nomeDaCaixinha, value ?? "");
    }

    private string _sugestaoDaCaixinha = "";
    /// <summary>A dica de caixinha, quando a aplicação ainda não está em nenhuma.</summary>
    public string SugestaoDaCaixinha
    {
        get => _sugestaoDaCaixinha;
        private set => SetProperty(ref _sugestaoDaCaixinha, value);
    }

    /// <summary>
    /// Mostra a caixinha da aplicação escolhida — ou, se ela não está em nenhuma, a
    /// caixinha sugerida a partir de outra aplicação da mesma conta.
    /// </summary>
    private void MostrarCaixinhaDa(long? aplicacaoId)
    {
        // Precedence: the box the holding is already in wins. If it is in none, a box suggested
        // from another holding of the same account is prefilled along with a hint. Otherwise both
        // fields are cleared. A null id also clears both fields.
        var caixinhas = new CaixinhasDoUsuario(_conn, _hoje);
        if (aplicacaoId is not { } id) { NomeDaCaixinha = ""; SugestaoDaCaixinha = ""; return; }
        var nome = caixinhas.NomeDe(id);
        if (nome is not null) { NomeDaCaixinha = nome; SugestaoDaCaixinha = ""; return; }
        if (caixinhas.Sugerida(id) is { } s)
        {
            // The suggested holding's ISO date is shown as dd/MM/yyyy; if it does not parse, the
            // raw text is shown. For example, 2024-03-05 becomes 05/03/2024.
            var d = System.DateTime.TryParseExact(s.DataAplicacao, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var dd)
                ? dd.ToString("dd/MM/yyyy", Br) : s.DataAplicacao;
            // The suggested name goes straight into the editable field, so clicking "Pôr na
            // caixinha" accepts it without retyping.
            NomeDaCaixinha = s.Nome;
            SugestaoDaCaixinha =
                $"Sugerida: «{s.Nome}», a caixinha da aplicação de {d} nesta mesma conta. "
                + "Confira e use «Pôr na caixinha».";
            return;
        }
        NomeDaCaixinha = "";
        SugestaoDaCaixinha = "";
    }

    private RelayCommand? _cmdPorNaCaixinha;
    public RelayCommand PorNaCaixinhaCommand => _cmdPorNaCaixinha ??= new(PorNaCaixinha);

    private void PorNaCaixinha()
    {
        try
        {
            ExigirEscrita();
            // Alvo rereads the holding from the repository, so the name in the message is the
            // stored one.
            if (Alvo() is not { } a) { Dizer("Escolha a aplicação (o combo abaixo) para pô-la numa caixinha."); return; }
            var caixinhas = new CaixinhasDoUsuario(_conn, _hoje);
            // Garantir turns the typed name into a box. When it yields null, Definir is called
            // with null and the message reports the holding leaving its box.
            var caixinha = caixinhas.Garantir(NomeDaCaixinha);
            caixinhas.Definir(a.Id, caixinha);
            Dizer(caixinha is null
                ? $"«{a.Nome}» saiu da caixinha."
                : $"«{a.Nome}» está na caixinha «{NomeDaCaixinha.Trim()}».");
            Recarregar();
        }
        catch (Exception e) { Dizer(e.Message); }
    }

    /// <summary>Para onde vão as aplicações MARCADAS na lista.</summary>
    public string NomeDaCaixinhaEmLote
    {
        get => _nomeDaCaixinhaEmLote;
        set => SetProperty(ref _nomeDaCaixinhaEmLote, value ?? "");
    }
    private string _nomeDaCaixinhaEmLote = "";

    private RelayCommand? _cmdPorSelecionadas;
    public RelayCommand PorSelecionadasNaCaixinhaCommand => _cmdPorSelecionadas ??= new(PorSelecionadasNaCaixinha);

    private void PorSelecionadasNaCaixinha()
    {
        try
        {
            ExigirEscrita();
            // Works on the Selecionada checkbox of the currently loaded rows, not on Escolhida.
            var marcadas = Aplicacoes.Where(l => l.Selecionada).ToList();
            if (marcadas.Count == 0)
            { Dizer("Marque na lista as aplicações que vão para a caixinha (a caixa à esquerda do nome)."); return; }
            // Unlike the single-holding command, a blank name is refused here, so the bulk path
            // always files into a box and never takes holdings out.
            if (string.IsNullOrWhiteSpace(NomeDaCaixinhaEmLote))
            { Dizer("Escolha a caixinha ou escreva o nome de uma nova."); return; }
            var caixinhas = new CaixinhasDoUsuario(_conn, _hoje);
            var caixinha = caixinhas.Garantir(NomeDaCaixinhaEmLote);
            // One Garantir call covers the whole batch, and each ticked holding is then assigned
            // to that same box. Example: three ticked rows and the name "Reserva" produce one box
            // lookup and three Definir calls.
            foreach (var l in marcadas) caixinhas.Definir(l.Id, caixinha);
            Dizer($"{Plural.De(marcadas.Count, "aplicação foi", "aplicações foram")} para a caixinha «{NomeDaCaixinhaEmLote.Trim()}».");
            Recarregar();
        }
        catch (Exception e) { Dizer(e.Message); }
    }

    private RelayCommand<AplicacaoLinhaVM>? _cmdConfirmarData;
    public RelayCommand<AplicacaoLinhaVM> ConfirmarDataDaAplicacaoCommand => _cmdConfirmarData ??= new(ConfirmarDataDaAplicacao);

    private void ConfirmarDataDaAplicacao(AplicacaoLinhaVM? l)
    {
        if (l is null) return;
        try
        {
            ExigirEscrita();
            // The typed date is converted to ISO first; an unreadable entry stops here with
            // nothing written.
            var iso = DataDoDominio.LerParaIso(l.DataConfirmada);
            if (iso is null)
            { Dizer($"Data inválida: «{l.DataConfirmada}». Use dd/mm/aaaa; nada foi alterado."); return; }
            // The helper does the write and returns the sentence to show. The list is reloaded
            // before the message so the row's to-confirm flag is already updated when it appears.
            // Only InvalidOperationException is caught here; other exceptions propagate out of
            // this method.
            var voz = DataDaAplicacaoDaDeclaracao.Confirmar(_conn, l.Id, iso, _hoje);
            Recarregar();
            Dizer(voz);
        }
        catch (InvalidOperationException e) { Dizer(e.Message); }
    }

    // --- Resgate pela linha ------------------------------------------------------
    // O botão da linha preenche os campos do lançamento com o resgate (o valor
    // disponível, ou o saldo) e os mostra logo abaixo dela; um segundo clique fecha.
    private RelayCommand<AplicacaoLinhaVM>? _cmdLancarResgate;
    public RelayCommand<AplicacaoLinhaVM> LancarResgateCommand => _cmdLancarResgate ??= new(LancarResgate);

    /// <summary>
    /// Works as a toggle: a click on the row whose panel is open closes it. Any other click closes
    /// whatever row was open, selects this holding (the Escolhida setter reloads its events and
    /// form), and prefills a redemption dated today.
    /// </summary>
    private void LancarResgate(AplicacaoLinhaVM? l)
    {
        if (l is null) return;
        if (l.ResgateAberto) { FecharResgateDaLinha(); return; }
        FecharResgateDaLinha();
        Escolhida = l.Id;
        EventoTipo = "resgate";
        // The redeemable amount reported by the institution wins when it is above zero; a null or
        // zero one falls back to the ledger balance. Example: Resgatavel null and Saldo 1234.56
        // prefill "1.234,56" in pt-BR.
        var valor = l.Resgatavel is > 0 ? l.Resgatavel.Value : l.Saldo;
        EventoValor = valor.ToString("N2", Br);
        EventoData = _hoje.ParaTela();
        // Only this row is flagged open, because FecharResgateDaLinha above cleared every other
        // one.
        l.ResgateAberto = true;
        LinhaDoResgate = l;
        Dizer($"Resgate de «{l.Nome}» com {(l.Resgatavel is > 0 ? "o valor disponível para resgate hoje" : "o saldo" )}: "
            + "confira o valor e a data logo abaixo da linha e clique «Registrar o resgate».");
    }

    private AplicacaoLinhaVM? _linhaDoResgate;
    /// <summary>Qual linha abriu os campos de resgate.</summary>
    public AplicacaoLinhaVM? LinhaDoResgate
    {
        get => _linhaDoResgate;
        private set => SetProperty(ref _linhaDoResgate, value);
    }

    /// <summary>
    /// Clears the flag on every row, which keeps at most one row with an open redemption panel.
    /// </summary>
    private void FecharResgateDaLinha()
    {
        foreach (var l in Aplicacoes) l.ResgateAberto = false;
        LinhaDoResgate = null;
    }

    private RelayCommand? _cmdFecharResgate;
    public RelayCommand FecharResgateCommand => _cmdFecharResgate ??= new(FecharResgate);

    private void FecharResgate()
    {
        FecharResgateDaLinha();
        Dizer("Resgate cancelado: nada foi gravado.");
    }

    private void RecarregarCaixinhas()
    {
        // Uses a fresh helper per call. NomesDeCaixinha lists every box name for autocomplete,
        // while Caixinhas takes the per-box summary as of today.
        var caixinhas = new CaixinhasDoUsuario(_conn, _hoje);
        NomesDeCaixinha.Clear();
        foreach (var (_, n) in caixinhas.Listar()) NomesDeCaixinha.Add(n);
        Caixinhas.Clear();
        foreach (var r in caixinhas.Resumo(_hoje)) Caixinhas.Add(r);
        OnPropertyChanged(nameof(TemCaixinhas));
    }

    private RelayCommand? _cmdIrParaContas;
    public RelayCommand IrParaContasCommand => _cmdIrParaContas ??= new(AbrirContas);

    private void AbrirContas() => IrParaContas?.Invoke();

    private void RecarregarContasDeAplicacao()
    {
        // Remembers the chosen account by id, because the list is rebuilt with new record
        // instances.
        var escolhida = ContaDeAplicacaoEscolhida?.Id as long?;
        ContasDeAplicacao.Clear();
        // Selects only active, unarchived accounts of the two investment types. The LEFT JOIN
        // keeps accounts with no person (Pessoa null, shown as "ninguém"), and rows come ordered
        // by person, then account name.
        foreach (var (id, nome, pessoa) in _conn.Query<(long Id, string Nome, string? Pessoa)>(
            "SELECT c.id, c.nome, p.nome FROM conta c LEFT JOIN pessoa p ON p.id = c.pessoa_id "
            + "WHERE c.tipo IN ('investimento','corretora') AND c.ativa = 1 AND c.arquivada_em IS NULL "
            + "ORDER BY p.nome, c.nome"))
            ContasDeAplicacao.Add(new ContaDeAplicacao(id, nome, pessoa));
        // The backing field is set directly and notified by hand. If the remembered account no
        // longer qualifies, the selection becomes null.
        _contaDeAplicacaoEscolhida = escolhida is { } e
            ? ContasDeAplicacao.FirstOrDefault(c => c.Id == e) : null;
        OnPropertyChanged(nameof(ContaDeAplicacaoEscolhida));
        OnPropertyChanged(nameof(SemContaDeAplicacao));
        OnPropertyChanged(nameof(AvisoSemContaDeAplicacao));
        OnPropertyChanged(nameof(PlaceholderDaConta));
    }

    private string OrigemTxtDe(long? origemId)
    {
        // Adds the suffix only when the holding has an import origin whose type is the one tested
        // in the query. No origin, an unknown origin or any other type yields an empty string.
        if (origemId is not { } oid
            || _conn.ExecuteScalar<string?>(
                   "SELECT tipo FROM origem_import WHERE id=@oid", new { oid }) is not "open-finance")
            return "";
        return " · veio do Open Finance";
    }

    /// <summary>Como a lista da tela de aplicações mostra a conta da aplicação.</summary>
    private string ContaTxtDe(long? contaId)
    {
        // Checks in this order: no account; an account in the active investment list, shown with
        // its owner; otherwise the account is read directly, which covers one that left the list
        // after linking. A missing row says the account was deleted, and an inactive one gets
        // "(arquivada)". An active account of another type shows just its name.
        if (contaId is not { } id) return "de ninguém — vincule a uma conta";
        if (ContasDeAplicacao.FirstOrDefault(c => c.Id == id) is { } viva)
            return $"{viva.Nome} · de {viva.Pessoa ?? "ninguém"}";
        // O combo só lista as ativas de aplicação, mas a conta pode ter saído de lá depois
        // de vinculada: o nome real volta, com o aviso.
        var conta = new BRABELIX.Data.Repositories.ContaRepository(_conn).Obter(id);
        return conta is null ? "a conta foi excluída — vincule a outra"
            : conta.Nome + (conta.Ativa ? "" : " (arquivada)");
    }

    private RelayCommand? _cmdVincularConta;
    public RelayCommand VincularContaCommand => _cmdVincularConta ??= new(VincularConta);

    /// <summary>
    /// Writes only the account link; the owner shown later is derived from that account.
    /// </summary>
    private void VincularConta()
    {
        try
        {
            ExigirEscrita();
            if (Alvo() is not { } a) { Dizer("Escolha a aplicação a vincular (o combo abaixo)."); return; }
            if (ContaDeAplicacaoEscolhida is not { } conta)
            { Dizer("Escolha a conta em que a aplicação mora (o combo «Conta onde mora»)."); return; }
            // The list is reloaded before the message so the row already shows the new owner text.
            _aplicacoes.DefinirConta(a.Id, conta.Id);
            Recarregar();
            Dizer($"«{a.Nome}» agora mora em «{conta.Nome}» — de {conta.Pessoa ?? "ninguém"}. "
                + "A lateral e o Espelho passam a contá-la nessa pessoa.");
        }
        catch (Exception e) when (e is not OutOfMemoryException) { Dizer(e.Message); }
    }

    /// <summary>Mensagem da lista vazia.</summary>
    public string MensagemVazio =>
        "Nenhuma aplicação cadastrada. Cadastre no formulário acima («Nova aplicação») seus "
        + "CDBs, LCIs, LCAs, Tesouro e fundos — o saldo, o rendimento e o IR retido saem dos "
        + "lançamentos, e os fundos alimentam o come-cotas.";

    // --- Cadastro ------------------------------------------------------------------

    private string _novoNome = "";
    public string NovoNome
    {
        get => _novoNome;
        set => SetProperty(ref _novoNome, value);
    }

    private string _novaClasse = "rf";
    public string NovaClasse
    {
        get => _novaClasse;
        set
        {
            // SetProperty's result is not checked here, so the six dependent flags are announced
            // on every assignment, including when the class is set to its current value.
            SetProperty(ref _novaClasse, value);
            OnPropertyChanged(nameof(EhPrevidencia));
            OnPropertyChanged(nameof(EhFundo));
            OnPropertyChanged(nameof(EhTesouro));
            OnPropertyChanged(nameof(EhRendaFixa));
            OnPropertyChanged(nameof(MostraTipo));
            OnPropertyChanged(nameof(EscolheuFundoDeAcoes));
        }
    }

    public bool EhFundo => NovaClasse == "fundo";
    public bool EhRendaFixa => NovaClasse == "rf";
    public bool MostraTipo => !EhPrevidencia;
    public bool EhPrevidencia => NovaClasse == "previdencia";
    /// <summary>
    /// Depends on both class and type, which is why the NovaClasse and NovoTipo setters both
    /// announce it.
    /// </summary>
    public bool EhTesouro => NovaClasse == "rf" && NovoTipo == "tesouro";

    private string _novoTipo = "cdb";
    public string NovoTipo
    {
        get => _novoTipo;
        set
        {
            if (SetProperty(ref _novoTipo, value)) OnPropertyChanged(nameof(EhTesouro));
        }
    }

    private string _novoValor = "";
    public string NovoValor
    {
        get => _novoValor;
        set => SetProperty(ref _novoValor, value);
    }

    /// <summary>
    /// Assigned in the constructor from _hoje; there is no initializer.
    /// </summary>
    private string _novaData;
    public string NovaData
    {
        get => _novaData;
        set => SetProperty(ref _novaData, value);
    }

    private string _novaTaxaContratada = "";
    /// <summary>A taxa contratada do indexador — «110» para 110 % do CDI.</summary>
    public string NovaTaxaContratada
    {
        get => _novaTaxaContratada;
        set => SetProperty(ref _novaTaxaContratada, value);
    }

    private string _novoPlano = "";
    /// <summary>PGBL/VGBL: o plano é o contrato e decide o regime do imposto no resgate.</summary>
    public string NovoPlano
    {
        get => _novoPlano;
        set => SetProperty(ref _novoPlano, value);
    }

    private string _novoRegime = "";
    /// <summary>progressivo/regressivo. «ainda não optei» deixa o plano SEM regime: o primeiro resgate fixa a opção (Lei 14.803/2024).</summary>
    public string NovoRegime
    {
        get => _novoRegime;
        set => SetProperty(ref _novoRegime, value);
    }

    private string _novoPrazoFiscal = "";
    /// <summary>Fundo: curto/longo ou «fundo de ações» — decide o come-cotas e o IR no resgate.</summary>
    public string NovoPrazoFiscal
    {
        get => _novoPrazoFiscal;
        set
        {
            if (SetProperty(ref _novoPrazoFiscal, value)) OnPropertyChanged(nameof(EscolheuFundoDeAcoes));
        }
    }

    private string _novoIndexador = "";
    public string NovoIndexador
    {
        get => _novoIndexador;
        set => SetProperty(ref _novoIndexador, value);
    }

    private string _filtroDeFundo = "";
    /// <summary>Filtro da lista de fundos do catálogo (CNPJ ou trecho do nome).</summary>
    public string FiltroDeFundo
    {
        get => _filtroDeFundo;
        set
        {
            // The catalogue is searched again only when the filter text actually changes.
            if (SetProperty(ref _filtroDeFundo, value)) RefiltrarFundos();
        }
    }

    /// <summary>Os títulos do Tesouro conhecidos que casam com o filtro.</summary>
    public ObservableCollection<TituloParaEscolha> TitulosFiltrados { get; } = new();

    private string _filtroDeTitulo = "";
    /// <summary>Filtro da lista de títulos.</summary>
    public string FiltroDeTitulo
    {
        get => _filtroDeTitulo;
        set
        {
            // Same for titles: an unchanged filter does not rebuild the list.
            if (SetProperty(ref _filtroDeTitulo, value)) RefiltrarTitulos();
        }
    }

    /// <summary>Os fundos do catálogo que casam com o filtro.</summary>
    public ObservableCollection<FundoParaEscolha> FundosFiltrados { get; } = new();
    /// <summary>
    /// These three strings are the class keys passed to PorClasse in Recarregar and compared
    /// throughout the class.
    /// </summary>
    public IReadOnlyList<string> Classes { get; } = new[] { "rf", "fundo", "previdencia" };
    /// <summary>Plano da previdência.</summary>
    public IReadOnlyList<string> Planos { get; } = new[] { "", "pgbl", "vgbl" };
    /// <summary>Regime da previdência: a Lei 14.803/2024 permite ADIAR a opção até o primeiro resgate.</summary>
    public IReadOnlyList<string> Regimes { get; } = new[] { "", "progressivo", "regressivo", AindaNaoOptei };

    /// <summary>A situação de um plano cujo regime ainda não foi decidido.</summary>
    public const string AindaNaoOptei = "ainda não optei";
    /// <summary>
    /// Type keys. "tesouro" links a holding to treasury prices, and "outro" is the type that
    /// MarcarDebenture, ConferirRendaFixa and the incentive suggestion work with.
    /// </summary>
    public IReadOnlyList<string> Tipos { get; } = new[] { "cdb", "lci", "lca", "tesouro", "rdb", "fundo_aberto", "outro" };
    /// <summary>
    /// The last option is not a stored term: Cadastrar and CorrigirEscolhida turn it into a null
    /// term plus a separate fund-of-stocks flag.
    /// </summary>
    public IReadOnlyList<string> PrazosFiscais { get; } = new[] { "", "curto", "longo", "fundo de ações" };
    /// <summary>
    /// Only indexers that TaxasDiariasService.SerieDo maps to a daily series take part in rate
    /// fetches and the accumulated figure.
    /// </summary>
    public IReadOnlyList<string> Indexadores { get; } = new[] { "", "pre", "pos_cdi", "ipca", "selic", "outro" };

    /// <summary>
    /// Has to match the last entry of PrazosFiscais, since every comparison uses this constant.
    /// </summary>
    public const string FundoDeAcoes = "fundo de ações";

    public const string FraseDaCompensacao =
        " A perda em outro fundo do mesmo administrador e do mesmo regime é compensada pelo próprio administrador, na fonte (Lei 14.754/2023, art. 17, §§ 6º e 7º): confira no informe.";

    /// <summary>
    /// True only for the fund class with the fund-of-stocks option, which is why both the
    /// NovaClasse and NovoPrazoFiscal setters announce it.
    /// </summary>
    public bool EscolheuFundoDeAcoes => EhFundo && NovoPrazoFiscal == FundoDeAcoes;

    public string AvisoDoFundoDeAcoes =>
        "Fundo de ações é o que tem no mínimo 67% da carteira em ações e nos outros ativos do art. 21 da Lei 14.754/2023, "
        + "ou o fundo de cotas com no mínimo 95% em cotas de fundos de ações (art. 25). Quem confirma é você, pelo regulamento "
        + "ou pela lâmina do fundo: o BRABELIX não confere a carteira. Com esta opção não há come-cotas e o IR é de 15% no resgate "
        + "(art. 24), retido pelo fundo na fonte. Se o fundo desenquadrar (art. 21, § 3º), registre a data em «Lançar na aplicação»: "
        + "dali em diante vale o regime geral.";

    private FundoParaEscolha? _fundoEscolhido;
    /// <summary>Mostra o fundo escolhido nos campos do cadastro.</summary>
    public FundoParaEscolha? FundoEscolhido
    {
        get => _fundoEscolhido;
        set
        {
            // Picking a fund fills the name and forces class "fundo" and type "fundo_aberto".
            // Clearing the choice (null) leaves the form untouched, so Cadastrar can reset it
            // without wiping the other fields.
            if (!SetProperty(ref _fundoEscolhido, value)) return;
            if (value is not null)
            {
                NovoNome = value.Nome;
                if (NovaClasse != "fundo") NovaClasse = "fundo";
                if (NovoTipo != "fundo_aberto") NovoTipo = "fundo_aberto";
            }
        }
    }

    private bool _atualizandoCatalogo;
    public bool AtualizandoCatalogo
    {
        get => _atualizandoCatalogo;
        private set => SetProperty(ref _atualizandoCatalogo, value);
    }

    public RelayCommand AtualizarCatalogoDeFundosCommand { get; }

    public string CarimboDoCatalogoDeFundos
    {
        get
        {
            // Counts current entries on every read of the property; zero is taken to mean the
            // catalogue was never downloaded.
            var vigentes = _catalogoFundos.Vigentes();
            return vigentes != 0
                ? "Catálogo de fundos: " + Plural.De(vigentes, "vigente", "vigentes") + "."
                : "Catálogo de fundos: ainda não baixado — clique em «Atualizar catálogo».";
        }
    }

    private void RefiltrarFundos()
    {
        FundosFiltrados.Clear();
        // Returns at most 40 matches. A row with an empty subclass is flagged when the same CNPJ
        // also appears with a subclass among these results. Example: matches A/"" and A/"2" flag
        // A/"", while a lone B/"" stays unflagged. Only the returned rows are considered.
        var achados = _catalogoFundos.Buscar(_filtroDeFundo, 40);
        var comSubclasse = achados.Where(f => f.Subclasse != "").Select(f => f.Cnpj).ToHashSet(StringComparer.Ordinal);
        foreach (var f in achados)
            FundosFiltrados.Add(new FundoParaEscolha(f.Cnpj, f.Subclasse, f.Nome, f.SubclasseNome,
                f.Subclasse == "" && comSubclasse.Contains(f.Cnpj)));
        OnPropertyChanged(nameof(FundosFiltrados));
    }

    private readonly ICotaFundoFonte? _fonteCotas;
    private readonly CotaDoFundoService _cotas;
    private bool _atualizandoCotas;
    public bool AtualizandoCotas
    {
        get => _atualizandoCotas;
        private set => SetProperty(ref _atualizandoCotas, value);
    }

    public RelayCommand AtualizarCotasCommand { get; }
    public bool TemFonteDeCotas => _fonteCotas is not null;

    /// <summary>
    /// Funds without a CNPJ are left out, so their quotes are typed by hand; a null subclass
    /// becomes "" to form the key.
    /// </summary>
    private IReadOnlyList<(AplicacaoFinanceira Aplicacao, ChaveDeFundo Chave)> FundosLigados() =>
        _aplicacoes.PorClasse("fundo", true)
            .Where(a => !string.IsNullOrWhiteSpace(a.Cnpj))
            .Select(a => (a, new ChaveDeFundo(a.Cnpj, a.Subclasse ?? "")))
            .ToList();

    public async Task<IReadOnlyList<LeituraDeCotas>> AtualizarCotasAsync()
    {
        var leituras = new List<LeituraDeCotas>();
        // With no source, the method returns a message and an empty list instead of throwing.
        if (_fonteCotas is null)
        {
            Dizer("O endereço do serviço não está configurado no BRABELIX, então não há de onde buscar as cotas. O que está na base continua valendo.");
            return leituras;
        }
        var ligados = FundosLigados();
        if (ligados.Count == 0)
        {
            Dizer("Nenhum fundo ligado ao catálogo pelo CNPJ: a cota só vem sozinha para os fundos escolhidos na lista. Para os demais, informe a cota à mão.");
            return leituras;
        }
        var chaves = ligados.Select(l => l.Chave).ToList();
        // Dates start with today and add every date on which a linked fund's units move. The
        // ordinal SortedSet drops repeats and keeps ISO order. Example: today plus movement dates
        // 2024-01-02, 2024-03-15 and 2024-01-02 again yields three fetches.
        var datas = new SortedSet<string>(StringComparer.Ordinal) { _hoje };
        foreach (var ligado in ligados)
            foreach (var d in _cotas.DatasQueMovemCotas(ligado.Aplicacao.Id)) datas.Add(d);
        // Makes one awaited fetch per date, one after another, each asking for all linked keys;
        // the readings stay in date order.
        foreach (var data in datas)
            leituras.Add(await _cotas.BuscarAsync(_fonteCotas, data, chaves, _agoraIso, default));
        Dizer($"Cotas buscadas para {Plural.De(ligados.Count, "fundo", "fundos")} em {Plural.De(datas.Count, "data", "datas")}.\n"
            + string.Join("\n", leituras.Select(l => l.Voz)));
        // Reloads so the rows pick up new positions from the stored quotes.
        Recarregar();
        return leituras;
    }

    private readonly ITaxasDiariasFonte? _fonteTaxas;
    private readonly TaxasDiariasService _taxas;
    private bool _atualizandoTaxas;
    public bool AtualizandoTaxas
    {
        get => _atualizandoTaxas;
        private set => SetProperty(ref _atualizandoTaxas, value);
    }

    public RelayCommand AtualizarTaxasCommand { get; }
    public bool TemFonteDeTaxas => _fonteTaxas is not null;

    public async Task<IReadOnlyList<LeituraDeTaxas>> AtualizarTaxasAsync()
    {
        var leituras = new List<LeituraDeTaxas>();
        if (_fonteTaxas is null)
        {
            Dizer("O endereço do serviço não está configurado no BRABELIX, então não há de onde buscar as taxas. O que está na base continua valendo.");
            return leituras;
        }
        // Only 'rf' holdings whose indexer maps to a daily series need rates.
        var indexadas = _aplicacoes.PorClasse("rf", true)
            .Where(a => TaxasDiariasService.SerieDo(a.Indexador) is not null).ToList();
        // An unpaid DARF needs the SELIC for its interest: the DARF screens send the user here.
        var darfEmAberto = _conn.ExecuteScalar<string?>(
            "SELECT min(vencimento) FROM darf WHERE status IN ('a_recolher','pago_parcial')");
        // Proceeds when either indexed holdings or an unpaid tax slip exist. When only the slip
        // exists, the count in the final message is zero holdings.
        if (indexadas.Count == 0 && darfEmAberto is null)
        {
            Dizer("Nenhuma aplicação indexada ao CDI ou à SELIC: as taxas só servem a elas (indexador «pos_cdi» ou «selic»).");
            return leituras;
        }
        // The first year comes from the earliest DataAplicacao among the indexed ones (or the
        // earliest unpaid DARF's due date), read as yyyy from the first 4 characters. For example,
        // 2022-05-10 up to a _hoje of 2024 fetches 2022, 2023 and 2024, one call per year.
        var de = int.Parse(indexadas.Select(a => a.DataAplicacao).Append(darfEmAberto)
            .Where(d => d is not null).Min()!.Substring(0, 4), CultureInfo.InvariantCulture);
        // If the earliest year is later than today's year, the loop does not run and no fetch is
        // made.
        var ate = int.Parse(_hoje.Substring(0, 4), CultureInfo.InvariantCulture);
        for (var ano = de; ano <= ate; ano++)
            leituras.Add(await _taxas.BuscarAsync(_fonteTaxas, ano.ToString(CultureInfo.InvariantCulture), _agoraIso, default));
        Dizer($"Taxas buscadas para {Plural.De(indexadas.Count, "aplicação", "aplicações")}, de {de} a {ate}.\n"
            + string.Join("\n", leituras.Select(l => l.Voz)));
        Recarregar();
        return leituras;
    }

    private readonly ITesouroFonte? _fonteTesouro;
    private readonly TesouroService _tesouro;
    private bool _atualizandoTesouro;
    public bool AtualizandoTesouro
    {
        get => _atualizandoTesouro;
        private set => SetProperty(ref _atualizandoTesouro, value);
    }

    public RelayCommand AtualizarTitulosCommand { get; }
    public RelayCommand AtualizarPusCommand { get; }
    public bool TemFonteDeTesouro => _fonteTesouro is not null;

    private TituloParaEscolha? _tituloEscolhido;
    /// <summary>
    /// Mirrors FundoEscolhido: a chosen title fills the name with its label and forces class "rf"
    /// and type "tesouro", while null leaves the form alone.
    /// </summary>
    public TituloParaEscolha? TituloEscolhido
    {
        get => _tituloEscolhido;
        set
        {
            if (!SetProperty(ref _tituloEscolhido, value)) return;
            if (value is not null)
            {
                NovoNome = value.Rotulo;
                if (NovaClasse != "rf") NovaClasse = "rf";
                if (NovoTipo != "tesouro") NovoTipo = "tesouro";
            }
        }
    }

    public string CarimboDosTitulos
    {
        get
        {
            // TitulosConhecidos is read on each access; zero means titles were never downloaded.
            var conhecidos = _tesouro.TitulosConhecidos().Count;
            return conhecidos != 0
                ? "Títulos do Tesouro: " + Plural.De(conhecidos, "conhecido", "conhecidos") + "."
                : "Títulos do Tesouro: ainda não baixados — clique em «Atualizar títulos».";
        }
    }

    private void RefiltrarTitulos()
    {
        TitulosFiltrados.Clear();
        // A null filter counts as empty, and an empty filter lists every known title; otherwise
        // the label has to contain the text, ignoring case.
        var filtro = (_filtroDeTitulo ?? "").Trim();
        foreach (var c in _tesouro.TitulosConhecidos())
            if (filtro.Length == 0 || c.Rotulo.Contains(filtro, StringComparison.OrdinalIgnoreCase))
                TitulosFiltrados.Add(new TituloParaEscolha(c.Titulo, c.Vencimento));
        OnPropertyChanged(nameof(TitulosFiltrados));
    }

    public async Task<LeituraDeTesouro?> AtualizarTitulosAsync()
    {
        if (_fonteTesouro is null)
        {
            Dizer("O endereço do serviço não está configurado no BRABELIX, então não há de onde buscar os títulos do Tesouro. O que está na base continua valendo.");
            return null;
        }
        // Fetches for today with null keys, where AtualizarPusAsync passes the linked titles, then
        // refreshes the stamp and the filtered list. Unlike the price fetch, it does not reload
        // the holdings.
        var leitura = await _tesouro.BuscarAsync(_fonteTesouro, _hoje, null, _agoraIso, default);
        Dizer(leitura.Voz);
        OnPropertyChanged(nameof(CarimboDosTitulos));
        RefiltrarTitulos();
        return leitura;
    }

    /// <summary>
    /// Keeps only treasury holdings with both title and maturity stored; Cadastrar fills those two
    /// fields from TituloEscolhido.
    /// </summary>
    private IReadOnlyList<(AplicacaoFinanceira Aplicacao, ChaveDeTitulo Chave)> TesourosLigados() =>
        _aplicacoes.PorClasse("rf", true)
            .Where(a => a.Tipo == "tesouro" && !string.IsNullOrWhiteSpace(a.Titulo) && !string.IsNullOrWhiteSpace(a.Vencimento))
            .Select(a => (a, new ChaveDeTitulo(a.Titulo, a.Vencimento)))
            .ToList();

    public async Task<IReadOnlyList<LeituraDeTesouro>> AtualizarPusAsync()
    {
        var leituras = new List<LeituraDeTesouro>();
        if (_fonteTesouro is null)
        {
            Dizer("O endereço do serviço não está configurado no BRABELIX, então não há de onde buscar os PUs do Tesouro. O que está na base continua valendo.");
            return leituras;
        }
        var ligados = TesourosLigados();
        if (ligados.Count == 0)
        {
            Dizer("Nenhum título do Tesouro escolhido na lista: o PU só vem sozinho para as aplicações cadastradas pelo escolhedor.");
            return leituras;
        }
        var chaves = ligados.Select(l => l.Chave).ToList();
        // Uses the same date set as quotes: today plus each date that moves units for a linked
        // title, deduplicated and in ISO order, with one sequential fetch per date.
        var datas = new SortedSet<string>(StringComparer.Ordinal) { _hoje };
        foreach (var ligado in ligados)
            foreach (var d in _tesouro.DatasQueMovemUnidades(ligado.Aplicacao.Id)) datas.Add(d);
        foreach (var data in datas)
            leituras.Add(await _tesouro.BuscarAsync(_fonteTesouro, data, chaves, _agoraIso, default));
        Dizer($"PUs buscados para {Plural.De(ligados.Count, "título", "títulos")} em {Plural.De(datas.Count, "data", "datas")}.\n"
            + string.Join("\n", leituras.Select(l => l.Voz)));
        Recarregar();
        return leituras;
    }

    public async Task<LaudoDaFusao> AtualizarCatalogoDeFundosAsync()
    {
        if (_atualizadorFundos is null)
        {
            Dizer("O endereço do serviço não está configurado no BRABELIX, então não há de onde baixar o catálogo de fundos. O que está na base continua valendo.");
            // Without an updater, the method returns an empty report built by Nada instead of
            // throwing.
            return LaudoDaFusao.Nada("fundos", "—");
        }
        var laudo = await _atualizadorFundos.AtualizarFundosAsync(_agoraIso, default);
        // Zero received entries is treated as failure, with a message that the existing catalogue
        // stays as it was. Otherwise the received, new, checked and no-longer-published counts are
        // reported.
        Dizer(laudo.Recebidos != 0
            ? $"Catálogo de fundos atualizado do bloco de {laudo.Data.ParaTela()}: "
              + $"{Plural.De(laudo.Recebidos, "recebido", "recebidos", Br)}, {Plural.De(laudo.Novos, "novo", "novos", Br)}, "
              + $"{Plural.De(laudo.Atualizados, "conferido", "conferidos", Br)}, {laudo.Marcados.ToString("N0", Br)} "
              + "que a fonte parou de publicar (marcados, não apagados)."
            : "Não foi possível falar com o robô agora (ou o bloco passou do teto). Nada mudou: o catálogo de fundos que você já tinha continua inteiro.");
        // The stamp and the filtered fund list are refreshed in both cases.
        OnPropertyChanged(nameof(CarimboDoCatalogoDeFundos));
        RefiltrarFundos();
        return laudo;
    }

    /// <summary>Lê a taxa contratada digitada: vazia é «sem taxa»; senão, um número maior que zero.</summary>
    internal static bool LerTaxa(string? digitada, out string? guardada, out string recusa)
    {
        // Trims, drops trailing "%" characters and trims again. Empty input means no rate and
        // succeeds with guardada null. Otherwise pt-BR rules apply, with sign and decimal comma
        // only: "110 %" stores "110" and "98,5" stores "98,5", while "0", "-5" and "1.100"
        // (thousand separator not allowed) are refused. The stored value is the trimmed text, not
        // a reformatted number.
        guardada = null;
        recusa = "";
        var texto = (digitada ?? "").Trim().TrimEnd('%').Trim();
        if (texto.Length == 0) return true;
        if (!decimal.TryParse(texto, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Br, out var taxa) || taxa <= 0)
        {
            recusa = $"Taxa contratada ilegível: «{digitada}». Use o percentual do indexador, um número maior que zero (ex.: 110 para 110 % do CDI, ou 98,5).";
            return false;
        }
        guardada = texto;
        return true;
    }

    /// <summary>
    /// Empty when there is no rate; otherwise names the series the indexer maps to, or the word
    /// "indexador" when it maps to none.
    /// </summary>
    private static string VozDaTaxa(string? taxa, string? indexador) =>
        taxa is not null
            ? $" Taxa contratada: {taxa} % do {TaxasDiariasService.SerieDo(indexador) ?? "indexador"}."
            : "";

    private string _resultado = "";
    /// <summary>
    /// Set only through Dizer, which also announces TemResultado.
    /// </summary>
    public string Resultado
    {
        get => _resultado;
        private set => SetProperty(ref _resultado, value);
    }
    public bool TemResultado => Resultado.Length > 0;

    /// <summary>A mensagem do motor cita o nome interno do parâmetro; a tela não o mostra.</summary>
    private static string SemParametro(string m)
        => System.Text.RegularExpressions.Regex.Replace(m, @"\s*\(Parameter '[^']*'\)\s*$", "");

    private string _resgate = "";
    public string ResgateTxt
    {
        get => _resgate;
        private set => SetProperty(ref _resgate, value);
    }
    public bool TemResgate => ResgateTxt.Length > 0;
    /// <summary>
    /// Id of the holding whose redemption text is showing; the Escolhida setter clears the text
    /// when another holding is chosen.
    /// </summary>
    private long? _vozDoResgateDe;

    private void LimparVozDoResgate()
    {
        // The id is always cleared; the text and its notice are cleared only when there was text.
        _vozDoResgateDe = null;
        if (_resgate.Length == 0) return;
        ResgateTxt = "";
        OnPropertyChanged(nameof(TemResgate));
    }

    /// <summary>
    /// Mostra o cálculo do imposto no resgate. Recusa o resgate maior que o saldo; se o IR
    /// não puder ser calculado, o resgate vale e a tela diz por quê.
    /// </summary>
    private bool MostrarResgate(long aplicacaoId, decimal valor, string dataIso)
    {
        // Returns false only when the service rejects an amount above the balance, in which case
        // the caller writes nothing. Any other ArgumentException returns true: the redemption goes
        // ahead and the text explains that the tax could not be worked out. Other exception types
        // propagate before the caller writes.
        _vozDoResgateDe = aplicacaoId;
        ResultadoDoResgate? r;
        try { r = _fundos.ApurarResgate(aplicacaoId, valor, dataIso); }
        catch (ArgumentException e) when (e.Message.Contains("maior que o saldo", StringComparison.Ordinal))
        {
            // Keeps the service's message, minus the "(Parameter ...)" tail that SemParametro
            // strips, and follows it with guidance on posting the missing yield first.
            ResgateTxt = "Resgate não registrado: " + SemParametro(e.Message) + " "
                + "O saldo só conhece aportes e rendimentos LANÇADOS — quem resgata o valor de MERCADO "
                + "lança antes o rendimento que faltava (tipo «rendimento», data até a do resgate) e "
                + "repete o resgate.";
            OnPropertyChanged(nameof(ResgateTxt));
            OnPropertyChanged(nameof(TemResgate));
            return false;
        }
        catch (ArgumentException e)
        {
            ResgateTxt = "O resgate foi registrado, mas o IR não pôde ser calculado: "
                + SemParametro(e.Message) + " — confira o valor com o informe do fundo.";
            OnPropertyChanged(nameof(ResgateTxt));
            OnPropertyChanged(nameof(TemResgate));
            return true;
        }
        // A null result clears the text but still returns true. Fund-of-stocks results show a flat
        // rate on the base plus any cost already taxed; other results show the days held and the
        // credit from earlier semiannual withholdings.
        if (r is null) { ResgateTxt = ""; }
        else if (r.FundoDeAcoes)
        {
            ResgateTxt = $"IR do resgate: {r.Resultado.Imposto.ToString("N2", Br)} — base de "
                + $"{r.Resultado.BaseResgate.ToString("N2", Br)}, fundo de ações: 15% no resgate "
                + "(Lei 14.754/2023, art. 24), sem come-cotas e sem a tabela pelos dias"
                + (r.JaTributadoNoCusto > 0
                    ? $"; {r.JaTributadoNoCusto.ToString("N2", Br)} de rendimento que já pagou come-cotas entra no custo da cota (art. 17, § 2º, II)"
                    : "")
                + ". O fundo retém na fonte — o BRABELIX mostra a conta para você conferir com o informe."
                + FraseDaCompensacao;
        }
        else
        {
            ResgateTxt = $"IR do resgate: {r.Resultado.Imposto.ToString("N2", Br)} — base de "
                + $"{r.Resultado.BaseResgate.ToString("N2", Br)}, {Plural.De(r.Dias, "dia", "dias")} de permanência, "
                + $"menos {r.Credito.ToString("N2", Br)} de come-cotas já pago "
                + "(Lei 11.033/2004, art. 1º; crédito da Lei 14.754/2023, art. 17 §2º II). "
                + "O fundo retém na fonte — o BRABELIX mostra a conta para você conferir com o informe."
                + FraseDaCompensacao;
        }
        OnPropertyChanged(nameof(ResgateTxt));
        OnPropertyChanged(nameof(TemResgate));
        return true;
    }
    /// <summary>
    /// Every user-facing message goes through here, and each call replaces the previous message.
    /// </summary>
    private void Dizer(string m) { Resultado = m; OnPropertyChanged(nameof(Resultado)); OnPropertyChanged(nameof(TemResultado)); }

    /// <summary>
    /// Asks the repository on each read.
    /// </summary>
    public bool EscolhidaEhFundoDeAcoes =>
        Escolhida is { } id && _aplicacoes.EhFundoDeAcoes(id);

    /// <summary>O aviso do formulário do desenquadramento (Lei 14.754/2023, art. 21, § 3º).</summary>
    public string AvisoDoDesenquadramento =>
        (Escolhida is { } id && _aplicacoes.Obter(id) is { } a ? $"«{a.Nome}» está como fundo de ações. " : "")
        + "Se o fundo desenquadrou — a carteira caiu abaixo de 50%, ou não voltou aos 67% em 30 dias, ou desenquadrou de novo em 12 meses (Lei 14.754/2023, art. 21, § 3º) —, informe a data "
        + "e o prazo fiscal de depois. Na data, o fundo retém 15% sobre o ganho até ali (§ 4º); dali "
        + "em diante vale o regime geral, com come-cotas e a tabela no resgate. O BRABELIX não confere "
        + "a carteira: a data vem do informe ou do comunicado do fundo.";

    private string _dataDoDesenquadramento = "";
    /// <summary>Data do desenquadramento que o fundo comunicou (dd/mm/aaaa).</summary>
    public string DataDoDesenquadramento
    {
        get => _dataDoDesenquadramento;
        set => SetProperty(ref _dataDoDesenquadramento, value);
    }

    private string _prazoDepoisDoDesenquadramento = "";
    /// <summary>Prazo fiscal depois do desenquadramento (curto ou longo — como está no regulamento).</summary>
    public string PrazoDepoisDoDesenquadramento
    {
        get => _prazoDepoisDoDesenquadramento;
        set => SetProperty(ref _prazoDepoisDoDesenquadramento, value);
    }
    public IReadOnlyList<string> PrazosDepoisDoDesenquadramento { get; } = new[] { "longo", "curto" };

    private RelayCommand? _cmdDesenquadrar;
    public RelayCommand DesenquadrarCommand => _cmdDesenquadrar ??= new(Desenquadrar);

    /// <summary>Registra o desenquadramento do fundo de ações escolhido.</summary>
    private void Desenquadrar()
    {
        try
        {
            // The checks run in order, and each failure returns with nothing written: a
            // fund-of-stocks holding has to be chosen, the date has to be readable and a real ISO
            // date, it may not be after today, and the fiscal term for afterwards has to be given.
            ExigirEscrita();
            if (Escolhida is not { } id || !_aplicacoes.EhFundoDeAcoes(id))
            { Dizer("Escolha o fundo de ações que desenquadrou."); return; }
            var data = DataDoDominio.LerParaIso(DataDoDesenquadramento);
            if (data is null || !System.DateTime.TryParseExact(data, "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out _))
            { Dizer($"Data inválida: «{DataDoDesenquadramento}». Use o formato dd/mm/aaaa."); return; }
            // ISO strings of equal width compare in calendar order, so a greater ordinal value
            // means a later day; today itself is accepted.
            if (string.CompareOrdinal(data, _hoje) > 0)
            { Dizer($"{DataDoDesenquadramento} é depois de hoje: o desenquadramento se registra quando acontece."); return; }
            if (string.IsNullOrWhiteSpace(PrazoDepoisDoDesenquadramento))
            { Dizer($"Informe o prazo fiscal do fundo depois do desenquadramento (curto ou longo), " +
                $"como está no regulamento ou na lâmina. Nada foi gravado."); return; }

            var fundo = _aplicacoes.Obter(id)?.Nome ?? "o fundo";
            // The service returns the date, the gain up to it, the tax on that gain and the term
            // that applies afterwards, all of which the message below reports.
            var dq = _fundos.RegistrarDesenquadramento(id, data, PrazoDepoisDoDesenquadramento, _agoraIso);
            var voz = dq.Data.ParaTela();
            Recarregar();
            // Reassigning the same id does not change Escolhida, so its setter reloads events but
            // skips refilling the form. That is why the term from the record is copied into
            // NovoPrazoFiscal right after.
            Escolhida = id;
            NovoPrazoFiscal = dq.PrazoDepois;
            Dizer($"«{fundo}» deixou de ser fundo de ações em {voz}. "
                + (dq.Imposto > 0
                    ? $"O ganho até a data, {dq.Ganho.ToString("N2", Br)}, paga 15%: {dq.Imposto.ToString("N2", Br)}, retido pelo fundo (Lei 14.754/2023, art. 21, § 4º) — "
                        + "registrado como come-cotas nessa data, para o saldo fechar; confira com o informe. "
                    : "Até a data não houve ganho: nada a reter. ")
                + $"Dali em diante, regime geral ({dq.PrazoDepois} prazo): come-cotas em maio e novembro e a tabela no resgate.");
            // Both of these read the repository, so they are announced again now that the holding
            // is no longer flagged.
            OnPropertyChanged(nameof(EscolhidaEhFundoDeAcoes));
            OnPropertyChanged(nameof(AvisoDoDesenquadramento));
        }
        catch (Exception e) { Dizer(SemParametro(e.Message)); }
    }

    // As opções de agrupamento da lista; «Instituição» é a padrão.
    public static readonly IReadOnlyList<string> OpcoesDeAgrupamento =
        new[] { "Instituição", "Tipo", "Liquidez", "Vencimento", "Caixinha", "Sem agrupar" };

    private RelayCommand? _cmdCadastrarCommand;
    public RelayCommand CadastrarCommand => _cmdCadastrarCommand ??= new(Cadastrar);

    /// <summary>
    /// Cadastra a aplicação no banco próprio: renda fixa, fundo (com prazo fiscal ou
    /// «fundo de ações») ou previdência (com plano e regime).
    /// </summary>
    private void Cadastrar()
    {
        try
        {
            ExigirEscrita();
            // A null name counts as empty, and leading and trailing spaces are dropped before
            // saving.
            var nome = (NovoNome ?? "").Trim();
            if (nome.Length == 0)
            { Dizer("Informe o nome da aplicação (por exemplo, «CDB do Itaú 2028»)."); return; }
            // Valor vazio é zero: a aplicação entra e o aporte vem depois.
            var v = DinheiroDigitado.Ler(string.IsNullOrWhiteSpace(NovoValor) ? "0" : NovoValor);
            // A parse failure shows the parser's own message; a parsed negative shows the fallback
            // text instead.
            if (!v.EhOk || v.Valor < 0)
            { Dizer(v.Mensagem ?? $"«{NovoValor}» é negativo — o valor aplicado é zero ou positivo."); return; }
            var dtIso = DataDoDominio.LerParaIso(NovaData);
            if (dtIso is null || !DateTime.TryParseExact(dtIso, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var dt))
            { Dizer($"Data inválida: «{NovaData}». Use o formato dd/mm/aaaa."); return; }
            // Dates more than one year ahead are refused, and exactly one year ahead is allowed.
            // Example: with today 2024-06-10, 10/06/2025 passes and 11/06/2025 is refused. If
            // _hoje itself does not parse, this check is skipped.
            if (DateTime.TryParseExact(_hoje, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var hoje)
                && dt > hoje.AddYears(1))
            { Dizer($"A data da aplicação ({NovaData}) está mais de um ano à frente de hoje. "
                + "Confira o ano: a aplicação nasce no dia em que o dinheiro sai da conta."); return; }
            // Fundo precisa de prazo fiscal OU da opção «fundo de ações».
            var prazo = string.IsNullOrWhiteSpace(NovoPrazoFiscal) ? null : NovoPrazoFiscal.Trim();
            // Fund-of-stocks is not a term: here it becomes a flag and the term is nulled, so a
            // fund needs either a real term or that flag. Picking that option for a non-fund class
            // also leaves the term null, with no flag.
            var fundoDeAcoes = NovaClasse == "fundo" && prazo == FundoDeAcoes;
            if (prazo == FundoDeAcoes) prazo = null;
            if (NovaClasse == "fundo" && prazo is null && !fundoDeAcoes)
            { Dizer("Fundo precisa do prazo fiscal (curto ou longo) ou da opção «fundo de ações»: é ele que decide o come-cotas e o IR do resgate."); return; }
            // The rate is read before the class split, so an unreadable rate stops registration
            // for any class.
            if (!LerTaxa(NovaTaxaContratada, out var taxa, out var recusaTaxa))
            { Dizer(recusaTaxa); return; }
            // The pension path requires both a plan and a regime answer, and it stores only name,
            // value, date, plan, regime and account; type, indexer, term and rate from the form
            // are not part of the record.
            if (NovaClasse == "previdencia")
            {
                if (string.IsNullOrWhiteSpace(NovoPlano) || string.IsNullOrWhiteSpace(NovoRegime))
                {
                    Dizer("Previdência precisa do plano (PGBL ou VGBL) e de uma resposta sobre o regime: "
                        + $"«progressivo», «regressivo» — ou «{AindaNaoOptei}», que a Lei 14.803/2024 permite até o "
                        + "primeiro resgate (quem ingressou até 10/01/2024 optou na contratação: informe o regime do "
                        + "contrato). São eles que decidem a BASE e a alíquota do imposto no resgate.");
                    return;
                }
                // The "not chosen yet" option is stored as a null regime, which is what
                // EscolhidaSemRegime and the first-redemption step in LancarEvento look for.
                var regime = NovoRegime.Trim() == AindaNaoOptei ? null : NovoRegime.Trim();
                var inserida = _aplicacoes.Inserir(BRABELIX.Data.Domain.AplicacaoFinanceira.NovaPrevidencia(
                    nome, v.Valor, dt.ToString("yyyy-MM-dd"), NovoPlano.Trim(), regime,
                    contaId: ContaDeAplicacaoEscolhida?.Id));
                // Only name and value are cleared, so the next entry keeps class, plan, regime and
                // date.
                NovoNome = ""; NovoValor = "";
                Recarregar();
                // The account name comes from ContaDeAplicacaoEscolhida after Recarregar, which
                // restores the same account by id as long as it still qualifies.
                Dizer(regime is { } r
                    ? $"«{inserida.Nome}» ({NovoPlano.ToUpperInvariant()}, {r}) cadastrada com {v.Valor.ToString("N2", Br)}."
                        + (ContaDeAplicacaoEscolhida is not null
                            ? $" Na conta «{ContaDeAplicacaoEscolhida.Nome}»." : " Sem conta (sem dono): vincule-a acima.")
                    : $"«{inserida.Nome}» ({NovoPlano.ToUpperInvariant()}, regime ainda não escolhido) cadastrada com {v.Valor.ToString("N2", Br)}. "
                        + "A Lei 14.803/2024 permite adiar a opção até o PRIMEIRO resgate (Lei 11.053/2004, art. 1º, §6º): "
                        + "até lá a tela de Previdência mostra o que cada regime custaria, lado a lado; "
                        + "no primeiro resgate o BRABELIX pergunta, e a escolha é irrevogável.");
                return;
            }
            // A fund picked from the catalogue is used only when the class is fund, so a stale
            // choice never tags an 'rf' holding with a CNPJ.
            FundoParaEscolha? fundoEscolhido = NovaClasse == "fundo" ? FundoEscolhido : null;
            // The factory builds the base record, and the with-expression adds CNPJ, subclass,
            // title and maturity before the single insert.
            var inserida2 = _aplicacoes.Inserir(BRABELIX.Data.Domain.AplicacaoFinanceira.Nova(
                NovaClasse, NovoTipo, nome, v.Valor, dt.ToString("yyyy-MM-dd"),
                indexador: string.IsNullOrWhiteSpace(NovoIndexador) ? null : NovoIndexador.Trim(),
                prazoFiscal: prazo, taxaContratada: taxa,
                contaId: ContaDeAplicacaoEscolhida?.Id)
                with
            {
                Cnpj = fundoEscolhido?.Cnpj,
                Subclasse = fundoEscolhido?.Subclasse,
                // O título escolhido na lista liga a aplicação ao PU do robô.
                Titulo = EhTesouro ? TituloEscolhido?.Titulo : null,
                Vencimento = EhTesouro ? TituloEscolhido?.Vencimento : null,
            });
            // The fund-of-stocks flag is a separate write that needs the id the insert returned.
            if (fundoDeAcoes) _aplicacoes.DefinirFundoDeAcoes(inserida2.Id, true);
            // The title is captured before TituloEscolhido is cleared, so the message can still
            // say whether the holding was linked to prices.
            var titulo = EhTesouro ? TituloEscolhido : null;
            TituloEscolhido = null;
            var caixinhaTxt = "";
            // A new box is created only for 'rf' holdings with a box name typed; the field is
            // cleared afterwards whether or not creation returned a box.
            if (!string.IsNullOrWhiteSpace(NovaCaixinha) && NovaClasse == "rf")
            {
                // A caixinha pode nascer aqui, na mesma operação que cadastra a aplicação.
                var sc = new SaldoEItensDaCaixinha(_conn, _hoje);
                // When Criar returns null, nothing is assigned and the message has no box part.
                if (sc.Criar(NovaCaixinha, inserida2.ContaId) is { } cx)
                {
                    new CaixinhasDoUsuario(_conn, _hoje).Definir(inserida2.Id, cx);
                    sc.Recalcular(cx);
                    caixinhaTxt = $" Na caixinha «{NovaCaixinha.Trim()}».";
                }
                NovaCaixinha = "";
            }
            // Resets the per-holding fields. Setting FundoEscolhido to null does not touch class
            // or type, because its setter ignores null.
            NovoNome = "";
            NovoValor = "";
            NovaTaxaContratada = "";
            FundoEscolhido = null;
            Recarregar();
            // The message is built from parts: date and account (or the unlinked notice), rate,
            // box, a note when the value is zero, notes on price or quote links for treasury
            // titles and funds, and a note for a fund of stocks.
            Dizer($"«{inserida2.Nome}» cadastrada com {v.Valor.ToString("N2", Br)} em {inserida2.DataAplicacao.ParaTela()}"
                + (inserida2.ContaId is { } cid
                    ? $", em «{ContasDeAplicacao.FirstOrDefault(c => c.Id == cid)?.Nome ?? "conta"}» "
                      + $"(de {ContasDeAplicacao.FirstOrDefault(c => c.Id == cid)?.Pessoa ?? "ninguém"})."
                    : " — sem conta: ela fica em «NÃO VINCULADAS» na lateral até você vinculá-la "
                      + "(o combo «Conta onde mora»).")
                + VozDaTaxa(inserida2.TaxaContratada, inserida2.Indexador) + caixinhaTxt
                + (v.Valor == 0m
                    ? " Ela entra na lateral e nas somas no primeiro aporte: pelo extrato («Esta linha é › "
                      + "aporte em aplicação») ou em «Lançar na aplicação», abaixo."
                    : "")
                + (NovaClasse == "rf" && NovoTipo == "tesouro"
                    ? (titulo is null
                        ? " Este título não foi escolhido na lista, então o PU não vem sozinho: sem ele não há posição em unidades — escolha o título na lista para ter."
                        : $" Ligado ao Tesouro: {titulo.Rotulo} — o PU vem do robô.")
                    : "")
                + (NovaClasse == "fundo"
                    ? (fundoEscolhido is null
                        ? " Este fundo não está no catálogo, então a cota não vem sozinha: quando precisar dela (come-cotas, resgate), informe-a à mão."
                        : $" Ligada ao catálogo pelo CNPJ {inserida2.Cnpj}"
                          + (string.IsNullOrEmpty(inserida2.Subclasse)
                              ? "" : $" · {fundoEscolhido.SubclasseNome ?? "subclasse " + inserida2.Subclasse}")
                          + " — a cota vem do robô.")
                    : "")
                + (fundoDeAcoes
                    ? " Fundo de ações, informado por você: sem come-cotas e IR de 15% no resgate (Lei 14.754/2023, art. 24). Confira os 67% em ações no regulamento do fundo."
                    : ""));
        }
        catch (Exception e) { Dizer(e.Message); }
    }

    // --- Aplicação escolhida ------------------------------------------------------

    private long? _escolhida;
    public long? Escolhida
    {
        get => _escolhida;
        set
        {
            // mudou records whether the id really changed; several steps below run only then.
            var mudou = SetProperty(ref _escolhida, value);
            // Events reload on every assignment, even of the same id, so Desenquadrar's
            // reassignment still refreshes the event list.
            RecarregarEventos();
            if (mudou)
            {
                // Changing the holding resets the first-redemption regime and its consent box, so
                // a choice made for one plan cannot carry over to another.
                RegimeNoResgate = "";
                CienteIrrevogavel = false;
                MostrarCaixinhaDa(value);
            }
            // Clears the redemption text that belongs to another holding; a null selection keeps
            // it.
            if (value is { } id && _vozDoResgateDe is { } voz && id != voz) LimparVozDoResgate();
            // On a real change, the registration fields mirror the stored holding, so
            // CorrigirEscolhida starts from its current values.
            if (mudou && value is { } escolhida && _aplicacoes.Obter(escolhida) is { } a)
            {
                NovaClasse = a.Classe;
                NovoTipo = a.Tipo;
                // A fund stored with a null term and the fund-of-stocks flag shows the
                // fund-of-stocks option; any other null term shows blank.
                NovoPrazoFiscal = a.PrazoFiscal ?? (a.Classe == "fundo" && _aplicacoes.EhFundoDeAcoes(a.Id) ? FundoDeAcoes : "");
                NovoIndexador = a.Indexador ?? "";
                NovaTaxaContratada = a.TaxaContratada ?? "";
                NovoPlano = a.Plano ?? "";
                // For pensions, a null regime shows "ainda não optei"; other classes show an empty
                // regime.
                NovoRegime = a.Classe == "previdencia" ? a.RegimeTributario ?? AindaNaoOptei : "";
            }
            // These derived values read the repository or the selection, so they are announced on
            // every assignment.
            OnPropertyChanged(nameof(EscolhidaSemRegime));
            OnPropertyChanged(nameof(AvisoSemRegime));
            OnPropertyChanged(nameof(EscolhidaEhFundoDeAcoes));
            OnPropertyChanged(nameof(AvisoDoDesenquadramento));
        }
    }

    /// <summary>
    /// Has no "not chosen yet" option, because the first redemption has to pick one of the two
    /// regimes.
    /// </summary>
    public IReadOnlyList<string> RegimesDoResgate { get; } = new[] { "", "progressivo", "regressivo" };

    private string _regimeNoResgate = "";
    public string RegimeNoResgate
    {
        get => _regimeNoResgate;
        set => SetProperty(ref _regimeNoResgate, value);
    }

    private bool _cienteIrrevogavel;
    public bool CienteIrrevogavel
    {
        get => _cienteIrrevogavel;
        set => SetProperty(ref _cienteIrrevogavel, value);
    }

    /// <summary>
    /// True only for a pension whose stored regime is null; read fresh from the repository each
    /// time.
    /// </summary>
    public bool EscolhidaSemRegime =>
        Escolhida is { } id && _aplicacoes.Obter(id) is { } a
        && a.Classe == "previdencia" && a.RegimeTributario is null;

    public string AvisoSemRegime => EscolhidaSemRegime
        ? "Este plano ainda não tem regime escolhido. O PRIMEIRO resgate fixa a opção — progressivo ou regressivo — "
          + "e ela é IRREVOGÁVEL para este plano (Lei 11.053/2004, art. 1º, §6º, na redação da Lei 14.803/2024). "
          + "A tela de Previdência mostra o que cada regime custaria, lado a lado, antes de você decidir. "
          + "Aportes e rendimentos podem ser lançados sem escolher."
        : "";

    // --- Eventos de uma aplicação ---------------------------------------------------

    private string _eventoTipo = "rendimento";
    public string EventoTipo
    {
        get => _eventoTipo;
        set => SetProperty(ref _eventoTipo, value);
    }

    private string _eventoValor = "";
    public string EventoValor
    {
        get => _eventoValor;
        set => SetProperty(ref _eventoValor, value);
    }

    /// <summary>
    /// Assigned in the constructor from the registration date; LancarResgate later resets it to
    /// today.
    /// </summary>
    private string _eventoData;
    public string EventoData
    {
        get => _eventoData;
        set => SetProperty(ref _eventoData, value);
    }

    /// <summary>
    /// The stored event type keys; TipoFalado turns the two underscored ones into phrases for
    /// messages.
    /// </summary>
    public IReadOnlyList<string> TiposDeEvento { get; } = new[] { "aporte", "rendimento", "resgate", "ir_retido", "come_cotas" };
    public ObservableCollection<EventoLinhaVM> Eventos { get; } = new();

    private static string TipoFalado(string tipo) => tipo switch
    {
        "ir_retido" => "IR retido",
        "come_cotas" => "come-cotas retido",
        _ => tipo ?? "",
    };

    private RelayCommand? _cmdLancarEventoCommand;
    public RelayCommand LancarEventoCommand => _cmdLancarEventoCommand ??= new(LancarEvento);

    private void LancarEvento()
    {
        try
        {
            ExigirEscrita();
            // Clears any earlier redemption text first, so whatever text remains after this call
            // belongs to this attempt.
            LimparVozDoResgate();
            if (Escolhida is not { } id) { Dizer("Escolha a aplicação antes de lançar."); return; }
            // A leading minus is refused before parsing, so the user gets the explanation that the
            // type, not the sign, sets the direction.
            if ((EventoValor ?? "").TrimStart().StartsWith('-'))
            {
                Dizer($"«{EventoValor!.Trim()}» é negativo: o lançamento leva sempre valor positivo — é o tipo (aporte, resgate, rendimento) "
                    + "que diz o sentido. Para reverter um resgate (ou qualquer outro lançamento), exclua-o na lista abaixo; "
                    + "se o valor estava errado, lance de novo com o valor certo. Nada foi gravado.");
                return;
            }
            var v = DinheiroDigitado.Ler(EventoValor);
            // Zero and negative parsed values are refused; a parse failure shows the parser's
            // message.
            if (!v.EhOk || v.Valor <= 0)
            { Dizer(v.Mensagem ?? $"«{EventoValor}» é zero — um evento move dinheiro; informe um valor maior que zero."); return; }
            // The screen date is converted to ISO and then confirmed as a real calendar date; an
            // impossible day fails at one of the two steps.
            var iso = DataDoDominio.LerParaIso(EventoData);
            if (iso is null || !DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var data))
            { Dizer($"Data inválida: «{EventoData}». Use o formato dd/mm/aaaa."); return; }
            var aplicacao = _aplicacoes.Obter(id);
            // Events dated before the holding's start are refused by ISO string order; a missing
            // holding skips this check.
            if (aplicacao is not null && string.CompareOrdinal(iso, aplicacao.DataAplicacao) < 0)
            {
                Dizer($"Nada foi gravado: {data:dd/MM/yyyy} é antes da aplicação, que começa em {aplicacao.DataAplicacao.ParaTela()}. Confira a data.");
                return;
            }
            // Reformatted from the parsed date, so the stored date is always the canonical
            // yyyy-MM-dd form.
            var dataIso = data.ToString("yyyy-MM-dd");
            // Non-fund redemptions are checked against the ledger balance on that date here; fund
            // redemptions are checked inside MostrarResgate. Example: a balance of 1000.00 and a
            // redemption of 1200.00 leaves the refusal in ResgateTxt and writes nothing.
            if (EventoTipo == "resgate" && _aplicacoes.Obter(id)?.Classe != "fundo")
            {
                var saldo = _fundos.SaldoNaData(id, dataIso);
                if (v.Valor > saldo)
                {
                    // Marks this holding as the owner of the refusal text, so choosing another
                    // holding clears it.
                    _vozDoResgateDe = id;
                    ResgateTxt = $"Resgate não registrado: {v.Valor.ToString("N2", Br)} é maior que o saldo da aplicação na data ({saldo.ToString("N2", Br)}). "
                        + "O saldo só conhece aportes e rendimentos LANÇADOS — quem resgata o valor de MERCADO lança antes o rendimento "
                        + "que faltava (tipo «rendimento», data até a do resgate) e repete o resgate.";
                    OnPropertyChanged(nameof(ResgateTxt));
                    OnPropertyChanged(nameof(TemResgate));
                    Dizer("Resgate não registrado — o valor supera o saldo da aplicação na data; veja a orientação abaixo.");
                    return;
                }
            }
            if (EventoTipo == "resgate")
            {
                // A redemption that would reach money earmarked for goals is refused, naming each
                // goal once; a goal whose name is not found shows as "meta".
                var plano = new MetaService(_conn).PlanoDeResgate(id, v.Valor, dataIso);
                if (plano is not null && plano.PrecisaSairDeMetas > 0)
                {
                    var metas = plano.Metas
                        .Select(m => _conn.ExecuteScalar<string?>("SELECT nome FROM meta WHERE id=@id", new { id = m.Item1 }) ?? "meta")
                        .Distinct()
                        .Select(n => "«" + n + "»");
                    Dizer($"Resgate não registrado: {plano.PrecisaSairDeMetas.ToString("N2", Br)} deste resgate estão separados para {string.Join(", ", metas)}. "
                        + "Faça o resgate pela tela Planejamento › Metas (ela pergunta de qual meta o dinheiro sai), ou desaloque lá primeiro e lance de novo aqui.");
                    return;
                }
            }
            // Runs for every redemption before any write; when it returns true, the tax text stays
            // on screen for the event about to be saved.
            if (EventoTipo == "resgate" && !MostrarResgate(id, v.Valor, dataIso))
            {
                Dizer("Resgate não registrado — o valor supera o que a aplicação tem lançado na data; veja a orientação abaixo.");
                return;
            }
            // Binds the holding only for a redemption on a pension with no regime yet, that is,
            // its first redemption.
            var semRegime = EventoTipo == "resgate"
                && _aplicacoes.Obter(id) is { Classe: "previdencia", RegimeTributario: null } p ? p : null;
            if (semRegime is not null)
            {
                // O primeiro resgate de um plano sem regime fixa a opção, irrevogável.
                var regime = (RegimeNoResgate ?? "").Trim();
                // Anything other than the two regime words, including blank, stops here.
                if (regime is not ("progressivo" or "regressivo"))
                {
                    Dizer($"Este é o PRIMEIRO resgate de «{semRegime.Nome}», e o plano ainda não tem regime escolhido. "
                        + "Escolha o regime (progressivo ou regressivo) no campo «Regime para o primeiro resgate» antes de lançar: "
                        + "a Lei 11.053/2004, art. 1º, §6º, fixa a opção no primeiro resgate, e ela é irrevogável. Nada foi gravado.");
                    return;
                }
                if (!CienteIrrevogavel)
                {
                    Dizer($"Marque a ciência: a escolha do regime «{regime}» é IRREVOGÁVEL — vale para este e para todos os resgates futuros "
                        + $"de «{semRegime.Nome}» (Lei 11.053/2004, art. 1º, §6º). Nada foi gravado.");
                    return;
                }
                // The regime and the event are written in one transaction, so the regime is never
                // set without the redemption being saved, nor the reverse.
                using (var tx = _conn.BeginTransaction())
                {
                    _aplicacoes.Atualizar(semRegime with { RegimeTributario = regime }, tx);
                    _eventos.Inserir(EventoAplicacao.Novo(id, EventoTipo, dataIso, v.Valor, null), tx);
                    tx.Commit();
                }
                // Value, regime and consent are cleared so a second click cannot reuse them.
                EventoValor = "";
                RegimeNoResgate = "";
                CienteIrrevogavel = false;
                Recarregar();
                OnPropertyChanged(nameof(EscolhidaSemRegime));
                OnPropertyChanged(nameof(AvisoSemRegime));
                Dizer($"resgate de {v.Valor.ToString("N2", Br)} lançado em {data:dd/MM/yyyy}. Regime «{regime}» gravado em "
                    + $"«{semRegime.Nome}» — a opção é irrevogável; a apuração está em Investimentos › Previdência (PGBL/VGBL).");
                return;
            }
            // Resgates já lançados que dependem do histórico que este lançamento muda.
            var posteriores = _eventos.DaAplicacaoAte(id, "9999-12-31")
                .Where(e => e.Tipo == "resgate"
                    && (string.CompareOrdinal(e.Data, dataIso) > 0 || e.Data == dataIso && EventoTipo != "resgate"))
                .OrderBy(e => e.Data, StringComparer.Ordinal)
                .ToList();
            // Plain insert without a transaction, the path for every event except a pension's
            // first redemption.
            _eventos.Inserir(EventoAplicacao.Novo(id, EventoTipo, dataIso, v.Valor, null), null);
            EventoValor = "";
            Recarregar();
            // Picks singular or plural wording for the warning below.
            var um = posteriores.Count == 1;
            // Appends the date notice from AvisoDaDataDaOperacao and, for withheld tax on a
            // holding that is exempt for individuals, a prompt to check the statement.
            var aviso = AvisoDaDataDaOperacao.De(iso, _hoje, false)
                + (EventoTipo == "ir_retido" && _aplicacoes.Obter(id) is { } o && RendaFixaIsenta.EhIsentaPf(o.Tipo, ProdutoDa(id))
                    ? " Atenção: esta aplicação é isenta para pessoa física. Confira no informe se houve mesmo retenção."
                    : "");
            Dizer($"{TipoFalado(EventoTipo)} de {v.Valor.ToString("N2", Br)} lançado em {data:dd/MM/yyyy}."
                + aviso
                + (posteriores.Count != 0
                    ? $" Atenção: este lançamento é anterior a {posteriores.Count} resgate{(um ? "" : "s")} já lançado{(um ? "" : "s")} "
                      + $"(o primeiro em {posteriores[0].Data.ParaTela()}): o histórico em que {(um ? "ele se apoia" : "eles se apoiam")} mudou — "
                      + $"o saldo na data e, em fundo e previdência, o imposto apurado {(um ? "desse resgate" : "desses resgates")} passam a contar com este lançamento."
                    : ""));
        }
        catch (Exception e) { Dizer(e.Message); }
    }

    // --- Lista -------------------------------------------------------------------

    private bool _soAEscolhida;
    public bool SoAEscolhida
    {
        get => _soAEscolhida;
        set
        {
            // Changing the flag reloads the list; when it is on but nothing is chosen, every
            // holding is still listed.
            if (SetProperty(ref _soAEscolhida, value))
            {
                OnPropertyChanged(nameof(SoAEscolhidaTxt));
                Recarregar();
            }
        }
    }

    /// <summary>
    /// Shown only when the filter left exactly one row.
    /// </summary>
    public string SoAEscolhidaTxt => SoAEscolhida && Aplicacoes.Count == 1
        ? "Mostrando só «" + Aplicacoes[0].Nome + "», a aplicação aberta pela lateral."
        : "";

    private RelayCommand? _cmdMostrarTodas;
    /// <summary>
    /// Turning the filter off goes through the setter, so the list reloads.
    /// </summary>
    public RelayCommand MostrarTodasCommand => _cmdMostrarTodas ??= new(() => SoAEscolhida = false);

    public void Recarregar()
    {
        // The calendar sync writes, so it runs only when writing is allowed; a SqliteException
        // there is ignored and loading goes on.
        if (PodeEscreverAgora)
        {
            try { CalendarioDasAplicacoes.Sincronizar(_conn, _hoje); }
            catch (SqliteException) { }
        }
        // Accounts load before the rows because ContaTxtDe looks accounts up in ContasDeAplicacao.
        RecarregarContasDeAplicacao();
        RecarregarCaixinhas();
        var caixinhas = new CaixinhasDoUsuario(_conn, _hoje);
        // The rows are rebuilt below, so any open redemption panel is closed.
        LinhaDoResgate = null;
        Aplicacoes.Clear();
        // Covers all three classes, ordered by start date, which as an ISO string sorts in
        // calendar order.
        foreach (var a in _aplicacoes.PorClasse("rf", true)
                     .Concat(_aplicacoes.PorClasse("fundo", true))
                     .Concat(_aplicacoes.PorClasse("previdencia", true))
                     .OrderBy(x => x.DataAplicacao))
        {
            if (SoAEscolhida && Escolhida is { } escolhida && a.Id != escolhida) continue;
            // Each enrichment needs its link: quote positions only for funds with a CNPJ, the
            // accumulated rate only for 'rf' holdings with a mapped series, and unit positions
            // only for treasury holdings with title and maturity. Without the link, the value is
            // null.
            var cotas = a.Classe == "fundo" && !string.IsNullOrWhiteSpace(a.Cnpj)
                ? _cotas.Posicao(a.Id, new ChaveDeFundo(a.Cnpj, a.Subclasse ?? ""), _hoje, null) : null;
            var serie = a.Classe == "rf" ? TaxasDiariasService.SerieDo(a.Indexador) : null;
            var acumulado = serie is null ? null
                : _taxas.Acumulado(serie, a.DataAplicacao, _hoje, TaxasDiariasService.Percentual(a.TaxaContratada));
            var unidades = a.Classe == "rf" && a.Tipo == "tesouro"
                           && !string.IsNullOrWhiteSpace(a.Titulo) && !string.IsNullOrWhiteSpace(a.Vencimento)
                ? _tesouro.Posicao(a.Id, new ChaveDeTitulo(a.Titulo, a.Vencimento), _hoje) : null;
            var produto = ProdutoDa(a.Id);
            // The row balance comes from the goals service's base for today, and the same figure
            // feeds liquidity and the table tax estimate below.
            var saldo = _metas.BaseDaAplicacao(a.Id, _hoje);
            var (resgatavel, taxaAdicional, carenciaAte, irInformado, instituicao) = ExtrasDa(a);
            // Exempt holdings get no 'rf' check and no table estimate.
            var isenta = RendaFixaIsenta.EhIsentaPf(a.Tipo, produto);
            var linha = new AplicacaoLinhaVM(a, saldo,
                _metas.SomaDeEventos(a.Id, "rendimento", null),
                _metas.SomaDeEventos(a.Id, "ir_retido", null),
                cotas, acumulado, unidades, isenta ? null : ConferirRendaFixa(a))
            {
                Produto = produto,
                Aplicado = _metas.AplicadoDaAplicacao(a.Id),
            };
            var caixinha = caixinhas.NomeDe(a.Id);
            linha.ContaTxt = ContaTxtDe(a.ContaId) + OrigemTxtDe(a.OrigemId)
                + (caixinha is not null ? " · caixinha " + caixinha : "") + CarenciaTxtDe(a.Id);
            linha.InstituicaoTxt = InstituicaoDa(a.Id);
            linha.TaxaTxt = PainelDeAplicacoes.TaxaTxt(a.Indexador, a.TaxaContratada, taxaAdicional);
            linha.Liquidez = PainelDeAplicacoes.LiquidezDe(a.Classe, a.Tipo, a.DataVencimento, carenciaAte, resgatavel, saldo, _hoje);
            // Tax preview precedence: a figure reported by the institution; otherwise a table
            // estimate for taxable holdings; exempt holdings show none.
            if (irInformado is { } ir) linha.IrPrevisto = ir;
            else if (!isenta)
                linha.IrPrevisto = CalendarioDasAplicacoes.IrPelaTabela(a.Classe, a.Tipo, a.DataAplicacao, _hoje, saldo, _metas.AplicadoDaAplicacao(a.Id));
            else linha.IrPrevisto = null;
            linha.Resgatavel = resgatavel;
            linha.Instituicao = instituicao;
            // Redemption-tax text precedence: the fund-of-stocks flag, then a recorded unframing
            // date, then the general calendar text.
            if (a.Classe == "fundo" && _aplicacoes.EhFundoDeAcoes(a.Id))
                linha.ImpostoDoResgateTxt = "Fundo de ações (informado por você): IR de 15% no resgate, sem come-cotas.";
            else if (a.Classe == "fundo" && ApuracaoSemestralFundoService.DataDoDesenquadramento(_conn, a.Id) is { } desenquadrou)
                linha.ImpostoDoResgateTxt = "Deixou de ser fundo de ações em " + desenquadrou.ParaTela()
                    + " (Lei 14.754/2023, art. 21, § 3º): regime geral desde então.";
            else
                linha.ImpostoDoResgateTxt = CalendarioDasAplicacoes.ImpostoDoResgate(a.Classe, a.Tipo, a.DataAplicacao, _hoje, a.DataVencimento);
            linha.DataAConfirmar = DataDaAplicacaoDaDeclaracao.PrecisaConfirmar(_conn, a);
            linha.Caixinha = caixinha is not null ? "caixinha " + caixinha : "fora de caixinha";
            // Only 'rf' holdings of type "outro" with no product get a suggestion: the first
            // incentive item cited in their name, if any.
            linha.SugestaoIncentivada = a.Classe == "rf" && a.Tipo == "outro" && produto is null
                ? new RotulosDoRobo(_conn).IncentivadasCitadas(a.Nome).FirstOrDefault()
                : null;
            Aplicacoes.Add(linha);
        }
        OnPropertyChanged(nameof(Vazio));
        OnPropertyChanged(nameof(SoAEscolhidaTxt));
        // Rows are new on each reload, so the handler is attached to each new one to keep
        // TemMarcadas current when a checkbox changes.
        foreach (var l in Aplicacoes) l.PropertyChanged += MarcaDaLinhaMudou;
        OnPropertyChanged(nameof(TemMarcadas));
        OnPropertyChanged(nameof(AvisoDasDatasTxt));
        OnPropertyChanged(nameof(TemAvisoDasDatas));
        // Groups and totals are built from the rebuilt rows, and then the selected holding's
        // events and the portfolio summary are refreshed.
        RecalcularGrupos();
        RecarregarEventos();
        RecarregarResumoDaCarteira();
    }

    // --- Resumo da carteira ------------------------------------------------------

    public const string TituloDoResumo = "A sua carteira por classe";
    public GraficoVM GraficoResumo { get; } = new(TituloDoResumo);
    public ObservableCollection<LinhaDoResumoVM> ResumoDaCarteira { get; } = new();

    public BRABELIX.Data.Services.ResumoDaCarteira? Resumo { get; private set; }

    /// <summary>
    /// A summary that is not empty but whose lines all belong to the "Contas" group counts as no
    /// summary.
    /// </summary>
    public bool TemResumo =>
        Resumo is { Vazio: false } r && r.Linhas.Any(l => l.Grupo != "Contas");

    public string ResumoTotalFmt => Resumo?.Total.ToString("C2", BrR) ?? "";
    public string PatrimonioTotalFmt => Resumo?.PatrimonioTotal.ToString("C2", BrR) ?? "";

    /// <summary>
    /// Mentions how many items without a price are left out of the total.
    /// </summary>
    public string ResumoNota => Resumo is { SemValor: > 0 } r
        ? Plural.De(r.SemValor, "item sem cotação fica", "itens sem cotação ficam") + " fora da soma: clique em Atualizar preços."
        : "";
    public bool TemResumoNota => ResumoNota.Length > 0;

    private void RecarregarResumoDaCarteira()
    {
        BRABELIX.Data.Services.ResumoDaCarteira? resumo;
        // Takes the summary with today as both dates; a SqliteException yields no summary, so the
        // list and the chart come out empty.
        try { resumo = new PatrimonioService(_conn).Resumo(_hoje, _hoje); }
        catch (SqliteException) { resumo = null; }
        Resumo = resumo;
        ResumoDaCarteira.Clear();
        var fatias = GraficosCarteira.FatiasPorClasse(
            (resumo?.Grupos ?? Array.Empty<LinhaDoResumoDaCarteira>()).Select(g => (g.Classe, g.Valor)));
        // Slice colours are keyed by slice label and looked up by group name; a group without a
        // match gets the grey fallback.
        var cores = fatias.ToDictionary(f => f.Rotulo, f => f.Cor);
        if (resumo is not null)
        {
            foreach (var grupo in resumo.Grupos)
            {
                ResumoDaCarteira.Add(new LinhaDoResumoVM(grupo, true, cores.TryGetValue(grupo.Grupo, out var cor) ? cor : "#64748B"));
                // The "Contas" group gets only its header line; every other group lists its items
                // under it.
                if (grupo.Grupo != "Contas")
                    foreach (var item in resumo.Linhas.Where(x => x.Grupo == grupo.Grupo))
                        ResumoDaCarteira.Add(new LinhaDoResumoVM(item, false, ""));
            }
        }
        // The chart's text description is empty when there is no summary or no slice; otherwise it
        // names each group's percent, value and item count, then the total net worth.
        GraficoResumo.Mostrar(
            GraficosCarteira.Rosca(fatias, 170d),
            resumo is null || fatias.Count == 0
                ? ""
                : "A sua carteira por classe, somando " + resumo.Total.ToString("C2", BrR) + ": "
                  + string.Join("; ", resumo.Grupos.Select(g =>
                      $"{g.Classe} {g.Percentual.ToString("N2", BrR)}% ({g.Valor.ToString("C2", BrR)}, {Plural.De(g.Quantidade, "item", "itens")})"))
                  + ". Patrimônio total: " + resumo.PatrimonioTotal.ToString("C2", BrR) + ".",
            Graficos.Tabela(new[] { "grupo", "classe", "quantidade", "valor (R$)", "%" },
                (resumo?.Linhas ?? Array.Empty<LinhaDoResumoDaCarteira>()).Select<LinhaDoResumoDaCarteira, IReadOnlyList<string>>(l => new[]
                {
                    l.Grupo, l.Classe, l.Quantidade.ToString(BrR), l.Valor.ToString("N2", BrR), l.Percentual.ToString("N2", BrR) + "%",
                })));
        // Resumo has a private setter that raises no notice, so it and the values built from it
        // are announced here together.
        foreach (var n in new[] { nameof(Resumo), nameof(TemResumo), nameof(ResumoTotalFmt), nameof(PatrimonioTotalFmt), nameof(ResumoNota), nameof(TemResumoNota) })
            OnPropertyChanged(n);
    }

    /// <summary>O que a instituição informou da aplicação, e a instituição (ou o nome) da conta.</summary>
    private (decimal? Resgatavel, string? TaxaAdicional, string? CarenciaAte, decimal? IrPrevisto, string Instituicao) ExtrasDa(AplicacaoFinanceira a)
    {
        // Institution text is the account's trimmed institution field, or its name when that is
        // blank; "sem conta" when the holding has no account or the account row is missing.
        var instituicao = a.ContaId is { } cid
            ? _conn.ExecuteScalar<string?>(
                  "SELECT COALESCE(NULLIF(trim(instituicao),''), nome) FROM conta WHERE id=@cid", new { cid }) ?? "sem conta"
            : "sem conta";
        try
        {
            // These columns are stored as text and parsed with invariant culture: "1234.56"
            // becomes 1234.56, while null or unreadable text gives null. A SqliteException returns
            // nulls with the institution still filled.
            var (resg, adic, car, ir) = _conn.QuerySingleOrDefault<(string? Resg, string? Adic, string? Car, string? Ir)>(
                "SELECT valor_resgatavel AS Resg, taxa_adicional AS Adic, carencia_ate AS Car, ir_previsto AS Ir FROM aplicacao_financeira WHERE id=@id",
                new { id = a.Id });
            return (DecimalDoTexto(resg), adic, car, DecimalDoTexto(ir), instituicao);
        }
        catch (SqliteException) { return (null, null, null, null, instituicao); }
    }

    // --- Agrupamento e totais -------------------------------------------------------

    private string _agruparPor = "Instituição";
    public string AgruparPor
    {
        get => _agruparPor;
        set
        {
            // A null choice is ignored, and regrouping happens only when the option actually
            // changes.
            if (value is not null && SetProperty(ref _agruparPor, value)) RecalcularGrupos();
        }
    }

    public ObservableCollection<GrupoDeAplicacoes> Grupos { get; } = new();
    /// <summary>
    /// Starts with the totals of an empty list, so the formatted totals have values before the
    /// first reload.
    /// </summary>
    private TotaisDeAplicacoes _totais = PainelDeAplicacoes.Totais(Array.Empty<LinhaDoPainel>());
    public ObservableCollection<SaldoPorTipoVM> PorTipo { get; } = new();

    public string AplicadoTotalFmt => _totais.Aplicado.ToString("C2", Br);
    public string SaldoTotalFmt => _totais.LiquidoHoje.ToString("C2", Br);
    public string IrPrevistoTotalFmt => _totais.IrPrevisto.ToString("C2", Br);
    public string ResgatavelTotalFmt => _totais.ResgatavelHoje.ToString("C2", Br);

    public string SemResgatavelTxt => _totais.SemResgatavel != 0
        ? Plural.De(_totais.SemResgatavel, "aplicação", "aplicações") + " sem a liquidez informada pela instituição"
        : "";

    public bool TemTotais => _totais.Quantas > 0;
    public string AplicadoTotalTxt => "aplicado " + AplicadoTotalFmt;

    public string SemResgatavelCurtoTxt => _totais.SemResgatavel != 0
        ? _totais.SemResgatavel.ToString(CultureInfo.InvariantCulture) + " sem a liquidez informada"
        : "";

    public bool TemPorTipo => PorTipo.Count > 0;
    /// <summary>
    /// Announced by MarcaDaLinhaMudou whenever a row's checkbox changes.
    /// </summary>
    public bool TemMarcadas => Aplicacoes.Any(l => l.Selecionada);

    private void MarcaDaLinhaMudou(object? s, PropertyChangedEventArgs e)
    {
        // Only the checkbox property triggers the notice; other row changes are ignored.
        if (e.PropertyName == "Selecionada") OnPropertyChanged(nameof(TemMarcadas));
    }

    public string AvisoDasDatasTxt
    {
        get
        {
            // None gives empty text; exactly one names the date in use; more give only the count.
            var aConfirmar = Aplicacoes.Where(l => l.DataAConfirmar).ToList();
            if (aConfirmar.Count == 0) return "";
            if (aConfirmar.Count != 1)
                return aConfirmar.Count.ToString(CultureInfo.InvariantCulture)
                    + " aplicações com a data de início a confirmar: o imposto do resgate conta dela. Confirme cada uma na linha.";
            return "1 aplicação com a data de início a confirmar: o imposto do resgate conta dela, e a data em uso é "
                + aConfirmar[0].DataAplicacao.ParaTela() + ". Confirme-a na linha.";
        }
    }
    public bool TemAvisoDasDatas => AvisoDasDatasTxt.Length > 0;

    private void RecalcularPorTipo()
    {
        PorTipo.Clear();
        var cor = 0;
        // Groups by class in the fixed order 'rf', funds, pension, then anything else. Colours are
        // taken from the palette in turn, wrapping round when there are more classes than colours.
        foreach (var g in Aplicacoes.GroupBy(l => l.A.Classe)
                     .OrderBy(x => x.Key switch { "rf" => 0, "fundo" => 1, "previdencia" => 2, _ => 3 }))
        {
            var subtotal = PainelDeAplicacoes.Subtotal(g.Select(l => l.Painel));
            PorTipo.Add(new SaldoPorTipoVM(g.First().ClasseTxt, subtotal.ToString("N2", Br),
                Graficos.Paleta[cor++ % Graficos.Paleta.Count]));
        }
        OnPropertyChanged(nameof(TemPorTipo));
    }

    private void RecalcularGrupos()
    {
        Grupos.Clear();
        // Group keys by option: type with class, a liquidity bucket, the due year taken from the
        // first four characters of the ISO due date ("2028-01-15" gives "vence em 2028"), the box,
        // a single unnamed group, or the institution for "Instituição" and for any unknown value.
        foreach (var g in Aplicacoes.GroupBy(l => AgruparPor switch
                 {
                     "Tipo" => l.TipoTxt + " (" + l.ClasseTxt + ")",
                     "Liquidez" => l.EhDiaria ? "liquidez diária"
                         : l.EhNoVencimento ? "no vencimento"
                         : l.EhCarencia ? "em carência"
                         : l.LiquidezTxt,
                     "Vencimento" => string.IsNullOrWhiteSpace(l.A.DataVencimento)
                         ? "sem vencimento" : "vence em " + l.A.DataVencimento.Substring(0, 4),
                     "Caixinha" => l.Caixinha,
                     "Sem agrupar" => "",
                     _ => l.Instituicao,
                 })
                 .OrderBy(x => x.Key, StringComparer.CurrentCulture))
        {
            var linhas = g.ToList();
            var subtotal = PainelDeAplicacoes.Subtotal(linhas.Select(i => i.Painel));
            // The last argument marks named groups; the "Sem agrupar" group has an empty key and
            // so no header.
            Grupos.Add(new GrupoDeAplicacoes(g.Key,
                Plural.De(linhas.Count, "aplicação", "aplicações") + " · " + subtotal.ToString("C2", Br),
                linhas, g.Key.Length > 0));
        }
        // Totals cover every loaded row regardless of grouping, so with SoAEscolhida on they cover
        // only the shown holding.
        _totais = PainelDeAplicacoes.Totais(Aplicacoes.Select(a => a.Painel).ToList());
        foreach (var n in new[] { nameof(AplicadoTotalFmt), nameof(SaldoTotalFmt), nameof(IrPrevistoTotalFmt), nameof(ResgatavelTotalFmt), nameof(SemResgatavelTxt), nameof(TemTotais) })
            OnPropertyChanged(n);
        foreach (var n in new[] { nameof(AplicadoTotalTxt), nameof(SemResgatavelCurtoTxt) })
            OnPropertyChanged(n);
        RecalcularPorTipo();
    }

    private string InstituicaoDa(long aplicacaoId)
    {
        try
        {
            // Reads the position the institution reported; text values are parsed with invariant
            // culture, and a SqliteException yields an empty phrase.
            var (aplicado, bruto, ir, iof, em) = _conn.QuerySingleOrDefault<(string? Aplicado, string? Bruto, string? Ir, string? Iof, string? Em)>(
                "SELECT valor_original AS Aplicado, valor_bruto AS Bruto, ir_previsto AS Ir, iof_previsto AS Iof, posicao_em AS Em FROM aplicacao_financeira WHERE id=@aplicacaoId",
                new { aplicacaoId });
            return AplicacaoLinhaVM.FraseDaInstituicao(DecimalDaPosicao(aplicado), DecimalDaPosicao(bruto),
                DecimalDaPosicao(ir), DecimalDaPosicao(iof), em);
        }
        catch (SqliteException) { return ""; }
    }

    private string CarenciaTxtDe(long aplicacaoId)
    {
        try
        {
            var ate = _conn.ExecuteScalar<string?>(
                "SELECT carencia_ate FROM aplicacao_financeira WHERE id=@aplicacaoId", new { aplicacaoId });
            // Empty when there is no grace date or it is already past; a date equal to today is
            // still shown. Example: today 2024-06-10 and grace 2024-06-10 give " · carência até
            // 10/06/2024".
            if (ate is null || string.CompareOrdinal(ate, _hoje) < 0) return "";
            return DateTime.TryParseExact(ate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                ? $" · carência até {d:dd/MM/yyyy}" : "";
        }
        catch (SqliteException) { return ""; }
    }

    /// <summary>
    /// Read straight from the table on each call; null when the column is empty.
    /// </summary>
    private string? ProdutoDa(long aplicacaoId) =>
        _conn.ExecuteScalar<string?>("SELECT produto FROM aplicacao_financeira WHERE id=@aplicacaoId", new { aplicacaoId });

    private ConferenciaDaRendaFixa? ConferirRendaFixa(AplicacaoFinanceira a)
    {
        // Checked only for 'rf' holdings of type "cdb", "rdb", "tesouro" or "outro".
        if (a.Classe != "rf" || a.Tipo is not ("cdb" or "rdb" or "tesouro" or "outro")) return null;
        if (!DateOnly.TryParseExact(a.DataAplicacao, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var inicio))
            return null;
        if (!DateOnly.TryParseExact(_hoje, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var hoje))
            return null;
        var eventos = new List<EventoDaRendaFixa>();
        foreach (var ev in _eventos.DaAplicacaoAte(a.Id, "9999-12-31"))
        {
            // A single unreadable event date drops the whole check, instead of checking against a
            // partial history.
            if (!DateOnly.TryParseExact(ev.Data, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var data))
                return null;
            eventos.Add(new EventoDaRendaFixa(ev.Tipo, data, ev.Valor));
        }
        var conferencia = ConferenciaRendaFixa.Conferir(inicio, eventos, hoje);
        // For "outro" holdings, a result whose situation is the enum's default value is
        // suppressed; other types keep every result.
        return a.Tipo == "outro" && conferencia.Situacao == default(SituacaoDaConferencia) ? null : conferencia;
    }

    private void RecarregarEventos()
    {
        Eventos.Clear();
        // With nothing chosen, the list is emptied and only two notices are raised.
        if (Escolhida is not { } id)
        {
            OnPropertyChanged(nameof(SemEventos));
            OnPropertyChanged(nameof(RotuloOcultar));
            return;
        }
        Dictionary<long, (long LancamentoId, long ContaId, string Conta, string Descricao)> noExtrato;
        try
        {
            // Maps each event linked to a statement line to that line's id, account and
            // description; a SqliteException leaves the map empty, so every event shows as posted
            // on this screen.
            noExtrato = _conn.Query<(long Evento, long Lancamento, long Conta, string Nome, string Descricao)>(
                    "SELECT e.id, l.id, l.conta_id, c.nome, l.descricao FROM evento_aplicacao e "
                    + "JOIN lancamento l ON l.id = e.lancamento_id JOIN conta c ON c.id = l.conta_id "
                    + "WHERE e.aplicacao_id = @id", new { id })
                .ToDictionary(x => x.Evento,
                    x => (LancamentoId: x.Lancamento, ContaId: x.Conta, Conta: x.Nome, Descricao: x.Descricao));
        }
        catch (SqliteException) { noExtrato = new(); }
        // Orders by date, then by the service's same-day order for the type, then by id, so the
        // list stays stable across reloads.
        foreach (var ev in _eventos.DaAplicacaoAte(id, "9999-12-31")
                     .OrderBy(e => e.Data, StringComparer.Ordinal)
                     .ThenBy(e => ApuracaoSemestralFundoService.OrdemNoMesmoDia(e.Tipo))
                     .ThenBy(e => e.Id))
            Eventos.Add(noExtrato.TryGetValue(ev.Id, out var x)
                ? new EventoLinhaVM(ev, x.LancamentoId, x.ContaId, x.Conta, x.Descricao)
                : new EventoLinhaVM(ev, null, null, null, null));
        OnPropertyChanged(nameof(SemEventos));
        OnPropertyChanged(nameof(RotuloOcultar));
        OnPropertyChanged(nameof(SaldoNegativoTxt));
        OnPropertyChanged(nameof(TemSaldoNegativo));
    }

    public bool SemEventos => Eventos.Count == 0;

    public string SaldoNegativoTxt
    {
        get
        {
            if (Escolhida is not { } id) return "";
            var linha = Aplicacoes.FirstOrDefault(l => l.A.Id == id);
            // Reads the loaded row, so a chosen holding missing from the rows gives no text.
            if (linha is null || linha.Saldo >= 0) return "";
            return "Esta aplicação está com saldo de " + linha.SaldoFmt + " — negativo. Ninguém tem menos de zero reais aplicado, "
                + "então ou um valor foi digitado errado, ou falta lançar algum aporte ou rendimento. "
                + "Você pode apagar o lançamento errado na lista abaixo e refazê-lo.";
        }
    }
    public bool TemSaldoNegativo => SaldoNegativoTxt.Length > 0;

    /// <summary>
    /// Reads the holding from the repository on each call; null when nothing is chosen or the id is
    /// not found.
    /// </summary>
    private AplicacaoFinanceira? Alvo() => Escolhida is { } id ? _aplicacoes.Obter(id) : null;

    // --- Ações sobre a escolhida ----------------------------------------------------

    private RelayCommand? _cmdRenomearEscolhidaCommand;
    public RelayCommand RenomearEscolhidaCommand => _cmdRenomearEscolhidaCommand ??= new(RenomearEscolhida);

    private void RenomearEscolhida()
    {
        try
        {
            ExigirEscrita();
            if (Alvo() is not { } a) { Dizer("Escolha a aplicação a renomear (o combo acima)."); return; }
            // The new name is taken from the registration name field, which choosing a fund or a
            // title also fills.
            if (string.IsNullOrWhiteSpace(NovoNome))
            { Dizer("Digite o nome novo no campo «nome» do cadastro e clique de novo."); return; }
            // Only the name changes; the events are not touched.
            _aplicacoes.Atualizar(a with { Nome = NovoNome.Trim() }, null);
            Dizer($"«{a.Nome}» agora se chama «{NovoNome.Trim()}». Os lançamentos e o histórico ficaram como estavam.");
            NovoNome = "";
            Recarregar();
        }
        catch (Exception e) { Dizer(e.Message); }
    }

    private RelayCommand? _cmdCorrigirEscolhidaCommand;
    public RelayCommand CorrigirEscolhidaCommand => _cmdCorrigirEscolhidaCommand ??= new(CorrigirEscolhida);

    /// <summary>
    /// Corrige classe, tipo, prazo, indexador, taxa e plano de uma aplicação sem lançamentos;
    /// com lançamentos, só o regime da previdência, enquanto não houver resgate.
    /// </summary>
    private void CorrigirEscolhida()
    {
        try
        {
            ExigirEscrita();
            if (Alvo() is not { } a) { Dizer("Escolha a aplicação a corrigir (o combo acima)."); return; }
            // Reads the events once and counts the redemptions among them.
            var eventos = _eventos.DaAplicacaoAte(a.Id, "9999-12-31");
            var resgates = eventos.Count(e => e.Tipo == "resgate");
            var previdencia = NovaClasse == "previdencia";
            // For pensions, the regime is the typed value, with "not chosen yet" and blank both
            // stored as null; other classes store null.
            var regime = previdencia && !string.IsNullOrWhiteSpace(NovoRegime) && NovoRegime.Trim() != AindaNaoOptei
                ? NovoRegime.Trim() : null;
            var plano = previdencia && !string.IsNullOrWhiteSpace(NovoPlano) ? NovoPlano.Trim() : null;
            if (previdencia && plano is null)
            { Dizer("Previdência precisa do plano (PGBL ou VGBL) — ele é o contrato, não uma opção. Nada foi alterado."); return; }
            // Pensions are stored with type "outro" whatever the type field says.
            var tipo = previdencia ? "outro" : NovoTipo;
            var prazo = string.IsNullOrWhiteSpace(NovoPrazoFiscal) ? null : NovoPrazoFiscal;
            var fundoDeAcoes = NovaClasse == "fundo" && prazo == FundoDeAcoes;
            if (prazo == FundoDeAcoes) prazo = null;
            var indexador = string.IsNullOrWhiteSpace(NovoIndexador) ? null : NovoIndexador;
            if (!LerTaxa(NovaTaxaContratada, out var taxa, out var recusa))
            { Dizer(recusa + " Nada foi alterado."); return; }
            // Regime-only means: the holding is and stays a pension, every other field equals the
            // stored one (null and "" count as equal), and only the regime differs. Example: a
            // PGBL with a null regime, two contributions and no redemption, changed to
            // "regressivo" with nothing else touched, is regime-only and allowed.
            var soORegime = a.Classe == "previdencia" && previdencia && a.Tipo == tipo && a.Plano == plano
                && (a.PrazoFiscal ?? "") == (prazo ?? "") && (a.Indexador ?? "") == (indexador ?? "")
                && (a.TaxaContratada ?? "") == (taxa ?? "")
                && a.RegimeTributario != regime;
            // A regime-only change is refused once any redemption exists.
            if (soORegime && resgates > 0)
            {
                Dizer($"O regime de «{a.Nome}» é IRREVOGÁVEL depois do primeiro resgate (Lei 11.053/2004, art. 1º, §6º, na redação da "
                    + $"Lei 14.803/2024): há {Plural.De(resgates, "resgate lançado", "resgates lançados")}. Nada foi alterado.");
                return;
            }
            // Any other change is refused while the holding has events, since class, type, plan
            // and term shape the tax of each one.
            if (eventos.Count > 0 && !soORegime)
            {
                Dizer($"«{a.Nome}» já tem {Plural.De(eventos.Count, "lançamento", "lançamentos")}: classe, tipo, plano e prazo decidem o imposto "
                    + "de cada um — apague os lançamentos antes de corrigir, ou encerre esta e cadastre certa."
                    + (a.Classe == "previdencia" ? " (Só o REGIME da previdência pode mudar enquanto não há resgate.)" : ""));
                return;
            }
            var corrigida = a with
            {
                Classe = NovaClasse, Tipo = tipo, PrazoFiscal = prazo, Indexador = indexador,
                TaxaContratada = taxa, Plano = plano, RegimeTributario = regime,
            };
            // The record and the fund-of-stocks flag are two separate writes; the flag is set
            // false for every class except a fund with that option.
            _aplicacoes.Atualizar(corrigida, null);
            _aplicacoes.DefinirFundoDeAcoes(a.Id, fundoDeAcoes, null);
            if (soORegime)
                Dizer($"«{a.Nome}»: regime {regime ?? "«ainda não optei»"} gravado (era {a.RegimeTributario ?? "«ainda não optei»"}). "
                    + "Vale para os resgates futuros; aportes e rendimentos não mudam. A opção fica irrevogável no primeiro resgate.");
            else
                Dizer($"«{a.Nome}» corrigida: {corrigida.Classe}/{corrigida.Tipo}"
                    + (corrigida.PrazoFiscal is null ? "" : " · prazo " + corrigida.PrazoFiscal)
                    + (fundoDeAcoes ? " · fundo de ações (15% no resgate, sem come-cotas)" : "")
                    + (corrigida.TaxaContratada is null ? ""
                        : " · taxa " + corrigida.TaxaContratada + " % do " + (TaxasDiariasService.SerieDo(corrigida.Indexador) ?? "indexador"))
                    + (corrigida.Plano is null ? "" : " · " + corrigida.Plano + "/" + (corrigida.RegimeTributario ?? AindaNaoOptei))
                    + ". Sem lançamentos, nada foi reapurado.");
            Recarregar();
            OnPropertyChanged(nameof(EscolhidaSemRegime));
            OnPropertyChanged(nameof(AvisoSemRegime));
        }
        catch (Exception e) { Dizer(e.Message); }
    }

    private RelayCommand? _cmdDebentureCommand;
    public RelayCommand MarcarDebentureCommand => _cmdDebentureCommand ??= new(MarcarDebenture);

    /// <summary>Marca (ou desmarca) a debênture incentivada da Lei 12.431/2011.</summary>
    private void MarcarDebenture()
    {
        try
        {
            ExigirEscrita();
            if (Alvo() is not { } a) { Dizer("Escolha a debênture (o combo acima)."); return; }
            // Only 'rf' holdings of type "outro" can carry the mark.
            if (a.Classe != "rf" || a.Tipo != "outro")
            {
                Dizer($"«{a.Nome}» é {a.Classe}/{a.Tipo}: a marca é para a debênture, que é renda fixa do tipo «outro». Nada foi alterado.");
                return;
            }
            var produto = ProdutoDa(a.Id);
            // The "cri" and "cra" products are refused and left unchanged.
            if (produto is "cri" or "cra")
            {
                Dizer($"«{a.Nome}» é {produto.ToUpperInvariant()} — já isenta pela Lei 11.033/2004, art. 3º. Nada foi alterado.");
                return;
            }
            // Works as a toggle: any product other than the mark is replaced by the mark, and the
            // mark is replaced by null.
            var marcar = produto != "debenture_incentivada";
            _conn.Execute("UPDATE aplicacao_financeira SET produto=@p WHERE id=@id",
                new { p = marcar ? "debenture_incentivada" : null, id = a.Id });
            Dizer(marcar
                ? $"«{a.Nome}» marcada como debênture incentivada (Lei 12.431/2011, art. 2º): isenta para a pessoa física — o rendimento vai em "
                  + "Rendimentos Isentos e Não Tributáveis, e no espelho entra no Grupo 04 · Código 03. A marca é sua: confira na escritura ou "
                  + "no prospecto (a menção à Lei 12.431)."
                : $"«{a.Nome}» desmarcada: volta a ser debênture tributada (tabela regressiva).");
            Recarregar();
        }
        catch (Exception e) { Dizer(e.Message); }
    }

    private RelayCommand? _cmdEncerrarEscolhidaCommand;
    public RelayCommand EncerrarEscolhidaCommand => _cmdEncerrarEscolhidaCommand ??= new(EncerrarEscolhida);

    private void EncerrarEscolhida()
    {
        try
        {
            ExigirEscrita();
            if (Alvo() is not { } a) { Dizer("Escolha a aplicação a encerrar (o combo acima)."); return; }
            // The selection is cleared before the reload, so the event list empties as the lists
            // are rebuilt.
            _aplicacoes.Encerrar(a.Id);
            Dizer($"«{a.Nome}» ENCERRADA: sai das listas; os lançamentos e o come-cotas gravado ficam como história (não apagados).");
            Escolhida = null;
            Recarregar();
        }
        catch (Exception e) { Dizer(e.Message); }
    }

    private RelayCommand<EventoLinhaVM>? _cmdExcluirEventoCommand;
    public RelayCommand<EventoLinhaVM> ExcluirEventoCommand => _cmdExcluirEventoCommand ??= new(ExcluirEvento);

    /// <summary>
    /// Apaga um lançamento da aplicação. Recusa quando a aplicação ficaria com menos do que
    /// está separado para metas, ou quando um resgate já lançado passaria do saldo.
    /// </summary>
    private void ExcluirEvento(EventoLinhaVM? linha)
    {
        try
        {
            ExigirEscrita();
            if (linha is null) { Dizer("Escolha o lançamento a apagar."); return; }
            // The linked statement line is read before deletion, while the link still exists, so
            // it can be detached and named afterwards.
            var noExtrato = _conn.Query<(long LancId, string? Data, string? Conta, string? Descricao)>(
                "SELECT l.id AS LancId, l.data AS Data, c.nome AS Conta, l.descricao AS Descricao FROM evento_aplicacao e "
                + "JOIN lancamento l ON l.id = e.lancamento_id JOIN conta c ON c.id = l.conta_id WHERE e.id = @id",
                new { id = linha.E.Id }).FirstOrDefault();
            // Only contributions and yields add to the balance, so only their removal is checked
            // against goals and later redemptions.
            var entrada = linha.E.Tipo is "aporte" or "rendimento";
            if (entrada)
            {
                var livre = new MetaService(_conn).Livre(linha.E.AplicacaoId, null);
                // Refused when goals hold money and the free part would go below zero. Example:
                // free 300.00 with 1000.00 allocated, and a 500.00 contribution deleted, gives 300
                // - 500 < 0, so nothing is deleted.
                if (livre is not null && livre.Alocado > 0 && livre.Livre - linha.E.Valor < 0)
                {
                    Dizer("Nada foi apagado: sem este lançamento a aplicação ficaria com menos do que os "
                        + livre.Alocado.ToString("N2", Br) + " separados para metas. Desaloque primeiro em Planejamento › Metas e apague de novo.");
                    return;
                }
            }
            var saldoSobrou = true;
            var apagados = 0;
            var datasDosResgates = _conn.Query<string>(
                "SELECT DISTINCT data FROM evento_aplicacao WHERE aplicacao_id=@id AND tipo='resgate'",
                new { id = linha.E.AplicacaoId }).ToList();
            bool SaldoFica(string dt) => _fundos.SaldoNaData(linha.E.AplicacaoId, dt) >= 0;
            // The redemption check applies to 'rf' only, and only when every redemption date has a
            // non-negative balance right now, so an existing shortfall does not block deletion.
            var conferir = entrada
                && _aplicacoes.Obter(linha.E.AplicacaoId)?.Classe == "rf"
                && datasDosResgates.All(SaldoFica);
            // Deletion and the recheck run inside Atomico.ExecutarSe, and the callback's boolean
            // is its verdict: false when some redemption date would go negative after the delete.
            // A delete that removes nothing, or that needs no check, returns true.
            Atomico.ExecutarSe(_conn, "excluir_evento_aplicacao", () =>
            {
                apagados = _eventos.Excluir(linha.E.Id);
                if (apagados == 0 || !conferir) return true;
                saldoSobrou = datasDosResgates.All(SaldoFica);
                return saldoSobrou;
            }, null);
            if (!saldoSobrou)
            {
                Dizer("Nada foi apagado: sem este lançamento, um resgate já lançado ficaria maior que o saldo da aplicação. Apague primeiro o resgate.");
                return;
            }
            if (apagados == 0)
            {
                Dizer("Este lançamento não existe mais — a lista já estava desatualizada.");
                return;
            }
            var extrato = "";
            if (noExtrato.Data is not null)
            {
                // The statement line stays and loses its category, which turns it back into an
                // ordinary entry.
                _conn.Execute("UPDATE lancamento SET categoria_id = NULL WHERE id = @id", new { id = noExtrato.LancId });
                extrato = $" A linha «{noExtrato.Descricao}» de {noExtrato.Data.ParaTela()} segue no extrato da conta «{noExtrato.Conta}», "
                    + "agora como lançamento comum sem categoria — categorize-a pelo ✎ (ou ligue-a de novo à aplicação por «Esta linha é»).";
            }
            LimparVozDoResgate();
            var valor = linha.E.Valor.ToString("N2", Br);
            var data = linha.E.Data.ParaTela();
            var regimeFica = "";
            // When the last redemption of a pension is deleted, its regime is kept and the message
            // explains how to change it.
            if (linha.E.Tipo == "resgate"
                && _aplicacoes.Obter(linha.E.AplicacaoId) is { Classe: "previdencia", RegimeTributario: { } regime }
                && !_eventos.DaAplicacaoAte(linha.E.AplicacaoId, "9999-12-31").Any(ev => ev.Tipo == "resgate"))
                regimeFica = " O regime «" + regime + "», fixado pelo primeiro resgate, continua no plano — o BRABELIX não desfaz a opção por você; "
                    + "para mudá-lo (ou voltar a «ainda não optei»), use «Corrigir campos», permitido enquanto não houver resgate.";
            Recarregar();
            Dizer($"{linha.TipoTxt} de {valor} em {data} apagado. "
                + "O saldo e o imposto desta aplicação foram recalculados. Para corrigir um valor, apague e lance de novo."
                + extrato + regimeFica);
            OnPropertyChanged(nameof(EscolhidaSemRegime));
            OnPropertyChanged(nameof(AvisoSemRegime));
        }
        catch (Exception e) { Dizer(e.Message); }
    }

    /// <summary>
    /// Uses invariant culture: a dot is the decimal mark, so "12.5" reads as 12.5, and null or
    /// unreadable text gives null.
    /// </summary>
    internal static decimal? DecimalDoTexto(string? s) =>
        decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var valor) ? valor : null;

    internal static decimal? DecimalDaPosicao(string? s) =>
        decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var valor) ? valor : null;

    /// <summary>
    /// ToString returns Rotulo, so anything that displays the record as text shows both account and
    /// owner.
    /// </summary>
    public sealed record ContaDeAplicacao(long Id, string Nome, string? Pessoa)
    {
        public string Rotulo => Nome + " — de " + (Pessoa ?? "ninguém");
        public override string ToString() => Rotulo;
    }

    /// <summary>A tela de aplicações só sincroniza o catálogo de fundos.</summary>
    private sealed class SemCatalogoDeAtivos : ICatalogoFonte
    {
        /// <summary>
        /// Every request throws NotSupportedException, whatever catalogue is asked for.
        /// </summary>
        public Task<CatalogoBlocoDto> ObterAsync(string catalogo, System.Threading.CancellationToken ct = default)
            => throw new NotSupportedException("a tela de Aplicações só sincroniza o catálogo de FUNDOS");
    }
}
