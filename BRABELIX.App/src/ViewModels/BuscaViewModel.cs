using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;
using System.Collections.ObjectModel;

namespace BRABELIX.App.ViewModels;

/// <summary>A VM do que o BRABELIX achou pedido por um assunto — a busca (BRABELIX.Data.Services.BuscaService,
/// Evolução 01). A caixa e um botão: a busca roda ao tocar em «Buscar na base», não a cada letra — quem acessa
/// por teclado não arrasta a seleção por três palavras na caixa a cada passo que der (docs/camada-de-tela.md).
/// Lembra o último assunto só enquanto o programa está aberto: não guarda nada em arquivo algum</summary>
public sealed class BuscaViewModel : ViewModelBase
{
    private readonly BuscaService _busca;

    /// <summary>Abre o que foi achado: tipo, Id, rótulo, subtipo. Devolve a frase que a tela diz em voz alta
    /// (vem da janela principal) — ou null, quando ela não sabe abrir aquele tipo ainda</summary>
    private readonly Func<string, long, string, string, string>? _abrirSobre;

    public BuscaViewModel(SqliteConnection conn, Func<string, long, string, string, string>? abrirSobre = null)
    {
        _busca = new BuscaService(conn);
        _abrirSobre = abrirSobre;
    }

    public ObservableCollection<LancamentoAchadoVM> Lancamentos { get; } = [];
    public ObservableCollection<ContaAchadaVM> Contas { get; } = [];
    public ObservableCollection<AtivoAchadoVM> Ativos { get; } = [];

    private string _texto = "";

    /// <summary>o que foi pedido pelo assunto — «19/04», «coffee», «PETR4», «BB Rende Fácil», «184.303»</summary>
    public string Texto
    {
        get => _texto;
        set => SetProperty(ref _texto, value);
    }

    public bool TemLancamentos => Lancamentos.Count > 0;
    public bool TemContas => Contas.Count > 0;
    public bool TemAtivos => Ativos.Count > 0;

    /// <summary>verdadeiro só depois de uma busca que nada achou</summary>
    public bool Vazio => _buscou && Lancamentos.Count == 0 && Contas.Count == 0 && Ativos.Count == 0;

    public string MensagemVazio =>
        "Nada encontrado. Tente outra palavra, parte do nome da conta, o código do ativo ou o valor com centavos.";

    private string _resumo =
        "Digite um texto (uma descrição, o nome de uma conta, o código de um ativo) ou um valor, e clique em «Buscar na base».";

    /// <summary>um rótulo que diz, em palavras, o que foi achado — nunca a tabela inteira: a leitora de tela, ao
    /// receber foco dentro do grupo do resultado, o lê junto com a tabela</summary>
    public string Resumo
    {
        get => _resumo;
        private set => SetProperty(ref _resumo, value);
    }

    private string _tituloDosLancamentos = "Lançamentos";

    /// <summary>o título da tabela dos lançamentos — e exato quando a base achou mais do que os mostrados («Lançamentos
    /// — os 40 mais recentes de 113»)</summary>
    public string TituloDosLancamentos
    {
        get => _tituloDosLancamentos;
        private set => SetProperty(ref _tituloDosLancamentos, value);
    }

    private string _voz = "";

    /// <summary>o que a tela anuncia: a frase devolvida ao abrir um achado da lista, ou o aviso de que esta tela
    /// não tem como abri-lo</summary>
    public string Voz
    {
        get => _voz;
        private set
        {
            // TemVoz depends on Voz, so it is raised only when the value actually changed.
            if (SetProperty(ref _voz, value))
                OnPropertyChanged(nameof(TemVoz));
        }
    }

    public bool TemVoz => Voz.Length > 0;

    public RelayCommand BuscarCommand => _cmdBuscar ??= new RelayCommand(Buscar);

    /// <summary>roda a busca com o texto da caixa</summary>
    public void Buscar()
    {
        // Clear the previous results and announcement first, so a new search never shows rows or
        // speech left over from the last one.
        Voz = "";
        Lancamentos.Clear();
        Contas.Clear();
        Ativos.Clear();

        var texto = (Texto ?? "").Trim();
        if (texto.Length == 0)
        {
            // An empty query counts as no search at all, so Vazio stays false and the "nothing
            // found" message does not appear.
            _buscou = false;
            Resumo = "Digite o que procurar antes de buscar.";
            Notificar();
            return;
        }

        var achado = _busca.Buscar(texto);
        // A search only counts as done when something came back or the normalized text has at
        // least 2 characters. A one-letter query with no hits is treated as too short, not as
        // "nothing found".
        _buscou = !achado.Vazio || BuscaService.Normalizar(texto).Length >= 2;
        foreach (var l in achado.Lancamentos) Lancamentos.Add(new LancamentoAchadoVM(l));
        foreach (var c in achado.Contas) Contas.Add(new ContaAchadaVM(c));
        foreach (var a in achado.Ativos) Ativos.Add(new AtivoAchadoVM(a));

        // The service may return fewer entries than it counted; the title then gives both numbers,
        // e.g. 40 shown of 113.
        TituloDosLancamentos = achado.TotalDeLancamentos > achado.Lancamentos.Count
            ? $"Lançamentos — os {achado.Lancamentos.Count} mais recentes de {achado.TotalDeLancamentos}"
            : "Lançamentos";
        Resumo = achado.Vazio
            ? BuscaService.Normalizar(texto).Length < 2
                ? $"«{texto}» é curto demais: digite ao menos 2 letras, ou um valor (ex.: 1.250,00)."
                : "Nada encontrado com «" + texto + "» — nem lançamento, nem conta, nem ativo."
            : $"Com «{texto}»: {Plural.De(achado.TotalDeLancamentos, "lançamento", "lançamentos")}, {Plural.De(achado.Contas.Count, "conta", "contas")} e {Plural.De(achado.Ativos.Count, "ativo", "ativos")}.";
        // The Tem* and Vazio flags are computed from the collections and have no setters, so they
        // must be raised by hand after every change, including the early return for empty text.
        Notificar();
    }

    private void Notificar()
    {
        // The collections are already filled at this point; raising these properties earlier would
        // let the view read stale counts.
        foreach (var p in new[] { nameof(TemLancamentos), nameof(TemContas), nameof(TemAtivos), nameof(Vazio) })
            OnPropertyChanged(p);
    }

    /// <summary>o que abrir do que foi achado (Evolução 02): sem o callback — a VM usada fora da janela
    /// principal —, avisa; com ele, a mesma frase que essa janela diria</summary>
    private void Abrir(string tipo, long id, string rotulo, string? subtipo)
    {
        if (_abrirSobre is null)
        {
            Voz = "Esta tela não tem como abrir o que achou.";
            return;
        }

        // A null from the callback means the main window cannot open that type yet; it becomes an
        // empty string, which hides the announcement through TemVoz.
        Voz = _abrirSobre(tipo, id, rotulo, subtipo) ?? "";
    }

    public RelayCommand<LancamentoAchadoVM> AbrirLancamentoCommand => _cmdAbrirLancamento ??=
        new RelayCommand<LancamentoAchadoVM>(l => { if (l is not null) Abrir("conta", l.A.ContaId, l.A.Conta, l.A.ContaTipo); });

    public RelayCommand<ContaAchadaVM> AbrirContaCommand => _cmdAbrirConta ??=
        new RelayCommand<ContaAchadaVM>(c => { if (c is not null) Abrir("conta", c.A.Id, c.A.Nome, c.A.Tipo); });

    public RelayCommand<AtivoAchadoVM> AbrirAtivoCommand => _cmdAbrirAtivo ??=
        new RelayCommand<AtivoAchadoVM>(a => { if (a is not null) Abrir("ativo", a.A.Id, a.A.Ticker, null); });

    private RelayCommand? _cmdBuscar;
    private RelayCommand<LancamentoAchadoVM>? _cmdAbrirLancamento;
    private RelayCommand<ContaAchadaVM>? _cmdAbrirConta;
    private RelayCommand<AtivoAchadoVM>? _cmdAbrirAtivo;
    private bool _buscou;
}

/// <summary>Uma conta do resultado da busca (a instituição quando há, e se está ativa ou encerrada — a própria
/// base, não um adjetivo do programa)</summary>
public sealed record ContaAchadaVM(AchadoConta A)
{
    public string Nome => A.Nome;

    public string Detalhe => (string.IsNullOrWhiteSpace(A.Instituicao) ? "" : A.Instituicao + " · ")
                             + (A.Ativa ? "ativa" : "encerrada");
}

/// <summary>Um ativo do resultado da busca — só o código e o nome</summary>
public sealed record AtivoAchadoVM(AchadoAtivo A)
{
    public string Ticker => A.Ticker;
    public string Nome => A.Nome ?? "";
}
