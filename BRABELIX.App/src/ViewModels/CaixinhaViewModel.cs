/*
 * Backs the screen section that either assembles a new caixinha (a named group of CDB and RDB
 * items inside one investment account) or edits one already saved. ComecarNova and Abrir set up
 * the state, and Recarregar fills the detail snapshot, items and candidates from a fresh
 * SaldoEItensDaCaixinha built over the shared connection. Every write command runs through Gesto,
 * which puts the body's returned sentence in Voz, reloads and then calls the after-save callback.
 * The summary properties have no setters and read _detalhe, so Notificar must raise them after
 * each change to that snapshot.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

public sealed partial class CaixinhaViewModel : ViewModelBase
{
    /// <summary>
    /// The one connection is used both for the direct ExecuteScalar queries here and by every Svc
    /// instance.
    /// </summary>
    private readonly SqliteConnection _conn;
    /// <summary>
    /// Today as an ISO yyyy-MM-dd string. It is handed to each service instance and used as the
    /// date of item balance updates.
    /// </summary>
    private readonly string _hoje;
    /// <summary>
    /// Callback run after each gesture that ends without an exception, once the section has been
    /// reloaded.
    /// </summary>
    private readonly Action _depois;
    private long? _id;
    private bool _criando;
    private AplicacoesViewModel.ContaDeAplicacao? _conta;
    /// <summary>
    /// Snapshot from Svc.Detalhe. When it is null, because nothing is open or the lookup found
    /// nothing, every summary text falls back to "".
    /// </summary>
    private DetalheDaCaixinha? _detalhe;
    private string _dataDoSaldo;
    private string _novoInicio;
    private string _novoVencimento;

    public ObservableCollection<AplicacoesViewModel.ContaDeAplicacao> Contas { get; } = new();

    private string _nome = "";
    public ObservableCollection<ItemDaCaixinhaVM> Itens { get; } = new();
    public ObservableCollection<CandidataDaCaixinhaVM> Candidatas { get; } = new();
    private string _titulo = "";
    private string _voz = "";
    private string _valorDoSaldo = "";

    public CaixinhaViewModel(SqliteConnection conn, string hojeIso, Action depoisDeGravar)
    {
        _conn = conn;
        _hoje = hojeIso;
        _depois = depoisDeGravar;
        _dataDoSaldo = DataDoDominio.ParaTela(hojeIso);
        _novoInicio = _dataDoSaldo;
        // The default maturity is today two years later, so a 29 February start becomes 28
        // February. If hojeIso does not parse exactly, the field starts blank, which AdicionarItem
        // treats as no maturity.
        _novoVencimento = DateTime.TryParseExact(hojeIso, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var data)
            ? DataDoDominio.ParaTela(data.AddYears(2).ToString("yyyy-MM-dd"))
            : "";
    }

    /// <summary>
    /// A new service object is built on each access, so successive calls in one method do not share
    /// an instance.
    /// </summary>
    private SaldoEItensDaCaixinha Svc => new(_conn, _hoje);
    /// <summary>null quando fechada (ou quando se está montando uma nova).</summary>
    public long? Id { get => _id; private set { if (SetProperty(ref _id, value)) { OnPropertyChanged(nameof(Aberta)); OnPropertyChanged(nameof(Visivel)); OnPropertyChanged(nameof(RotuloDoGravar)); } } }
    /// <summary>Uma caixinha já gravada está aberta para editar.</summary>
    public bool Aberta => Id is not null;
    public string RotuloDoGravar => Aberta ? "Gravar o nome e a conta" : "Criar a caixinha";
    /// <summary>Começa a montar uma caixinha do zero.</summary>
    public bool Criando { get => _criando; private set { if (SetProperty(ref _criando, value)) OnPropertyChanged(nameof(Visivel)); } }
    /// <summary>A seção aparece quando uma caixinha está aberta OU quando se está montando uma nova.</summary>
    public bool Visivel => Aberta || Criando;
    /// <summary>
    /// Null from the binding is stored as "", so the later IsNullOrWhiteSpace and Trim calls never
    /// see null.
    /// </summary>
    public string Nome { get => _nome; set => SetProperty(ref _nome, value ?? ""); }
    public string Titulo { get => _titulo; private set => SetProperty(ref _titulo, value); }
    /// <summary>A conta de aplicações em que a caixinha mora — a pessoa e a instituição vêm dela. Escolhe-se ao criar.</summary>
    public AplicacoesViewModel.ContaDeAplicacao? Conta { get => _conta; set => SetProperty(ref _conta, value); }
    /// <summary>A resposta do último gesto.</summary>
    public string Voz { get => _voz; private set { if (SetProperty(ref _voz, value)) OnPropertyChanged(nameof(TemVoz)); } }
    public bool TemVoz => Voz.Length > 0;

    public string SaldoInformadoTxt => _detalhe?.SaldoInformadoTxt ?? "";
    public string SomaDosItensFmt => _detalhe?.SomaDosItensFmt ?? "";
    public string SemDetalheFmt => _detalhe?.SemDetalheFmt ?? "";
    public string TotalFmt => _detalhe?.TotalFmt ?? "";
    public string ItensFmt => _detalhe?.ItensFmt ?? "";
    public string Aviso => _detalhe?.Aviso ?? "";
    public bool TemAviso => Aviso.Length > 0;
    /// <summary>
    /// True only when a snapshot exists and its SemDetalhe amount is above zero.
    /// </summary>
    public bool TemSemDetalhe => _detalhe is { SemDetalhe: > 0 };
    /// <summary>O bruto e o líquido de agora, separados quando o da caixinha tira imposto.</summary>
    public string BrutoFmt => _detalhe?.BrutoFmt ?? "";
    public string ImpostoFmt => _detalhe?.ImpostoFmt ?? "";
    public string LiquidoFmt => _detalhe?.LiquidoFmt ?? "";
    public string ImpostoNotaTxt => _detalhe?.ImpostoNotaTxt ?? "";
    public bool TemImpostoNota => _detalhe?.TemImpostoNota ?? false;
    public bool TemItens => Itens.Count > 0;
    public bool TemCandidatas => Candidatas.Count > 0;

    public string ValorDoSaldo { get => _valorDoSaldo; set => SetProperty(ref _valorDoSaldo, value ?? ""); }
    /// <summary>Dia do saldo da caixinha: começa em hoje e a gente ajusta para a data do extrato.</summary>
    public string DataDoSaldo { get => _dataDoSaldo; set => SetProperty(ref _dataDoSaldo, value ?? ""); }

    // O que se digita para compor a caixinha: cada item é um CDB ou RDB com a data (e o quanto rende).
    public IReadOnlyList<string> TiposDeItem { get; } = ["rdb", "cdb"];
    public IReadOnlyList<string> Indexadores { get; } = ["pos_cdi", "pre", "ipca", "selic"];

    private string _novoTipo = "rdb";
    private string _novoEmissor = "";
    private string _novoIndexador = "pos_cdi";
    private string _novaTaxa = "";
    private string _novoAplicado = "";
    private string _novoSaldoAtual = "";

    public string NovoTipo { get => _novoTipo; set => SetProperty(ref _novoTipo, value ?? "rdb"); }
    public string NovoEmissor { get => _novoEmissor; set => SetProperty(ref _novoEmissor, value ?? ""); }
    public string NovoInicio { get => _novoInicio; set => SetProperty(ref _novoInicio, value ?? ""); }
    /// <summary>Quando vence. Opcional.</summary>
    public string NovoVencimento { get => _novoVencimento; set => SetProperty(ref _novoVencimento, value ?? ""); }
    public string NovoIndexador { get => _novoIndexador; set => SetProperty(ref _novoIndexador, value ?? "pos_cdi"); }
    public string NovaTaxa { get => _novaTaxa; set => SetProperty(ref _novaTaxa, value ?? ""); }
    public string NovoAplicado { get => _novoAplicado; set => SetProperty(ref _novoAplicado, value ?? ""); }
    public string NovoSaldoAtual { get => _novoSaldoAtual; set => SetProperty(ref _novoSaldoAtual, value ?? ""); }

    /// <summary>Começa uma caixinha do zero: o título diz «caixinha nova» e o botão vira «criar».</summary>
    public void ComecarNova(IEnumerable<AplicacoesViewModel.ContaDeAplicacao> contas)
    {
        // No preselected account is passed, so with exactly one account it is picked automatically
        // and with several the user must choose.
        CarregarContas(contas, null);
        Id = null;
        Nome = "";
        Titulo = "Caixinha nova";
        Criando = true;
        Voz = "";
        // The snapshot is cleared before Notificar so the summary fields blank out instead of
        // showing the previously opened caixinha.
        _detalhe = null;
        Itens.Clear();
        Candidatas.Clear();
        Notificar();
    }

    public void Abrir(long grupoId, IEnumerable<AplicacoesViewModel.ContaDeAplicacao> contas)
    {
        // Criando is cleared before Id is set so Visivel stays true through the switch from
        // creating to editing.
        Criando = false;
        Id = grupoId;
        // Olha as coisas direto no banco: não depende da lista ter sido recarregada antes.
        var contaDaAberta = _conn.ExecuteScalar<long?>(
            "SELECT conta_id FROM aplicacao_grupo WHERE id=@grupoId", new { grupoId });
        CarregarContas(contas, contaDaAberta);
        Voz = "";
        Recarregar();
    }

    private void CarregarContas(IEnumerable<AplicacoesViewModel.ContaDeAplicacao> contas, long? escolhida)
    {
        Contas.Clear();
        foreach (var c in contas) Contas.Add(c);
        // With a given account id, the list entry with that Id is chosen, or null if it is absent,
        // even when the list has one entry. Without an id, a single account is chosen and several
        // leave it null.
        Conta = escolhida is { } e
            ? Contas.FirstOrDefault(c => c.Id == e)
            : Contas.Count == 1 ? Contas[0] : null;
    }

    /// <summary>
    /// Only hides the section. The snapshot and the lists stay until the next ComecarNova or Abrir
    /// replaces them.
    /// </summary>
    public void Fechar() { Id = null; Criando = false; Voz = ""; }
    public RelayCommand FecharCommand => _cmdFechar ??= new RelayCommand(Fechar);
    private RelayCommand? _cmdFechar;
    private RelayCommand? _cmdGravarCaixinha;
    private RelayCommand? _cmdInformar;
    private RelayCommand? _cmdAdicionar;
    private RelayCommand? _cmdEscolher;

    private void Recarregar()
    {
        // Does nothing while nothing is open, for example during creation or after a TirarItem
        // with no caixinha.
        if (Id is not { } grupoId) return;
        _detalhe = Svc.Detalhe(grupoId);
        Titulo = _detalhe is null ? "" : $"Caixinha «{_detalhe.Nome}»";
        Nome = _detalhe?.Nome ?? "";
        Itens.Clear();
        // Each row gets this view model so its own save and remove actions call back into
        // AtualizarSaldoDoItem and TirarItem.
        foreach (var i in _detalhe?.Itens ?? Array.Empty<ItemDaCaixinha>()) Itens.Add(new ItemDaCaixinhaVM(i, this));
        Candidatas.Clear();
        foreach (var (id, nome, valor, marcada) in Svc.Candidatas(grupoId))
            Candidatas.Add(new CandidataDaCaixinhaVM(id, nome, valor, marcada));
        // Item novo: começa sugerindo a instituição que os itens já existentes usam.
        if (string.IsNullOrWhiteSpace(NovoEmissor))
            if (Svc.EmissorSugerido(grupoId) is { } sugerido) NovoEmissor = sugerido;
        Notificar();
    }

    private void Notificar()
    {
        // Any new property derived from _detalhe or from the two lists must be added here, or the
        // screen will not refresh it.
        foreach (var nome in new[] { nameof(SaldoInformadoTxt), nameof(SomaDosItensFmt), nameof(SemDetalheFmt), nameof(TotalFmt), nameof(ItensFmt), nameof(Aviso), nameof(TemAviso), nameof(TemSemDetalhe), nameof(TemItens), nameof(TemCandidatas), nameof(BrutoFmt), nameof(ImpostoFmt), nameof(LiquidoFmt), nameof(ImpostoNotaTxt), nameof(TemImpostoNota) })
            OnPropertyChanged(nome);
    }

    private void Gesto(Func<string> corpo)
    {
        // Validation sentences are returned, not thrown, so they also go through Recarregar and
        // _depois. Any exception other than OutOfMemoryException, including one from
        // ExigirEscrita, becomes the message in Voz and skips the reload and the callback.
        try { ExigirEscrita(); Voz = corpo!(); Recarregar(); _depois!(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { Voz = MensagemDeErroDaBase.Para(ex, "gravação"); }
    }

    /// <summary>Cria ou corrige o que está na caixinha: uma nova se não houver aberta, senão grava o nome e a conta dela.</summary>
    public RelayCommand GravarCaixinhaCommand => _cmdGravarCaixinha ??= new RelayCommand(() => Gesto(() =>
    {
        ExigirEscrita();
        if (string.IsNullOrWhiteSpace(Nome)) return "Escreva o nome da caixinha (ex.: «Reserva», «Viagem»).";
        if (Conta is null) return "Escolha a conta de aplicações em que a caixinha mora (a pessoa e a instituição vêm dela).";
        // With a caixinha open the command edits it: it renames, and it moves the caixinha only
        // when the chosen account differs.
        if (Id is { } aberta)
        {
            // Com uma caixinha aberta, reescolher a conta move a caixinha para a nova conta.
            var msg = Svc.Renomear(aberta, Nome);
            // The current account is read from the database, not from Conta, so DefinirConta runs
            // and adds its sentence only on a real change.
            var atual = _conn.ExecuteScalar<long?>("SELECT conta_id FROM aplicacao_grupo WHERE id=@g", new { g = aberta });
            if (atual != Conta.Id)
                msg += " " + Svc.DefinirConta(aberta, Conta.Id);
            return msg;
        }

        // The name is looked up case-insensitively before Criar runs. Typing «reserva» when
        // «Reserva» exists reports that it already existed and opens that one.
        var jaExistiaAntes = _conn.ExecuteScalar<long?>(
            "SELECT id FROM aplicacao_grupo WHERE nome=@n COLLATE NOCASE", new { n = Nome.Trim() });
        var grupoId = Svc.Criar(Nome, Conta.Id).Value;
        Criando = false;          // a sessão de «criar uma caixinha» termina aqui
        // Setting Id here makes Gesto's following Recarregar load the caixinha just created or
        // found.
        Id = grupoId;             // ...e a edição passa a valer nesta caixinha
        if (jaExistiaAntes is not null)
            return $"A caixinha «{Nome.Trim()}» já existia: ela está aberta abaixo.";
        return $"Caixinha «{Nome.Trim()}» criada em «{Conta.Nome}». Informe o saldo dela e escolha ou digite os CDBs e RDBs que a compõem.";
    }));
    public RelayCommand InformarSaldoCommand => _cmdInformar ??= new RelayCommand(() => Gesto(() =>
    {
        if (Id is not { } grupoId) return "Abra a caixinha antes.";
        var valor = BRABELIX.Data.Domain.DinheiroDigitado.Ler(ValorDoSaldo);
        // Blank or unreadable input returns the parser's own message when there is one, otherwise
        // the example hint.
        if (string.IsNullOrWhiteSpace(ValorDoSaldo) || !valor.EhOk) return valor.Mensagem ?? "Informe o saldo da caixinha (ex.: 10.000,00).";
        // The dd/mm/aaaa screen date becomes ISO, and null marks it invalid.
        var dataIso = DataDoDominio.LerParaIso(DataDoSaldo);
        if (dataIso is null) return $"Data inválida: «{DataDoSaldo}». Use o formato dd/mm/aaaa.";
        var msg = Svc.InformarSaldo(grupoId, dataIso, valor.Valor);
        // Only the amount is cleared after a save, so the statement date stays for the next entry.
        ValorDoSaldo = "";
        return msg;
    }));

    public RelayCommand AdicionarItemCommand => _cmdAdicionar ??= new RelayCommand(() => Gesto(() =>
    {
        if (Id is not { } grupoId) return "Abra a caixinha antes.";
        var aplicado = BRABELIX.Data.Domain.DinheiroDigitado.Ler(NovoAplicado);
        if (string.IsNullOrWhiteSpace(NovoAplicado) || !aplicado.EhOk) return aplicado.Mensagem ?? "Informe o valor aplicado (ex.: 500,00).";
        // Today's balance is optional: a blank field passes null, and a filled but unreadable one
        // stops the gesture.
        decimal? saldo = null;
        if (!string.IsNullOrWhiteSpace(NovoSaldoAtual))
        {
            var l = BRABELIX.Data.Domain.DinheiroDigitado.Ler(NovoSaldoAtual);
            if (!l.EhOk) return l.Mensagem ?? $"Saldo de hoje ilegível: «{NovoSaldoAtual}».";
            saldo = l.Valor;
        }
        var inicioIso = DataDoDominio.LerParaIso(NovoInicio);
        if (inicioIso is null) return $"Data do início inválida: «{NovoInicio}». Use dd/mm/aaaa.";
        string? vencimentoIso = null;
        // The maturity is optional. A blank field passes null, but an invalid date stops the
        // gesture.
        if (!string.IsNullOrWhiteSpace(NovoVencimento))
        {
            vencimentoIso = DataDoDominio.LerParaIso(NovoVencimento);
            if (vencimentoIso is null) return $"Data do vencimento inválida: «{NovoVencimento}». Use dd/mm/aaaa.";
        }
        // The rate text is parsed by the shared reader, and its error sentence is shown as it is.
        if (!AplicacoesViewModel.LerTaxa(NovaTaxa, out var taxa, out var erroTaxa)) return erroTaxa!;
        var msg = Svc.AdicionarItem(grupoId, new NovoItemDaCaixinha(NovoTipo, NovoEmissor, inicioIso, vencimentoIso,
            NovoIndexador, taxa, aplicado.Valor, saldo)).Aviso;
        // Only the two amounts are cleared. Type, issuer, dates, indexer and rate stay for the
        // next item, which often shares them.
        NovoAplicado = ""; NovoSaldoAtual = "";
        return msg;
    }));

    /// <summary>Grava como itens da caixinha as candidatas marcadas.</summary>
    public RelayCommand PorEscolhidasCommand => _cmdEscolher ??= new RelayCommand(() => Gesto(() =>
    {
        if (Id is not { } grupoId) return "Abra a caixinha antes.";
        // The ids of the ticked candidates are passed, even when none are ticked.
        return Svc.PorItens(grupoId, Candidatas.Where(c => c.Marcada).Select(c => c.Id));
    }));
    /// <summary>Grava o saldo de hoje digitado na linha do item.</summary>
    internal void AtualizarSaldoDoItem(ItemDaCaixinhaVM item) => Gesto(() =>
    {
        // The balance typed on the row is saved with today as its date. Unlike the other commands,
        // this one does not check that a caixinha is open.
        var l = BRABELIX.Data.Domain.DinheiroDigitado.Ler(item.NovoSaldo);
        if (string.IsNullOrWhiteSpace(item.NovoSaldo) || !l.EhOk)
            return l.Mensagem ?? "Informe o saldo de hoje do item.";
        return Svc.AtualizarSaldoDoItem(item.Id, l.Valor, _hoje);
    });

    internal void TirarItem(ItemDaCaixinhaVM item) => Gesto(() =>
    {
        // With nothing open the gesture yields an empty Voz, yet Gesto still calls the after-save
        // callback.
        if (Id is not { } grupoId) return "";
        return Svc.TirarItem(grupoId, item.Id);
    });

    private static readonly CultureInfo Br = new("pt-BR");
}
