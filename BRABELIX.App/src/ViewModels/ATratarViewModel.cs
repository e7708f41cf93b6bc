using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using BRABELIX.App.Services;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;

namespace BRABELIX.App.ViewModels;

/// <summary>A projeção de um <see cref="ItemATratar"/> na tela: o tipo em rótulo, a data legível, e a marcação de quem vai dar baixa em vários.</summary>
public sealed class ItemATratarVM(ItemATratar item) : ObservableObject
{
    /// <summary>
    /// Only the view changes this, and nothing is saved until a batch command runs.
    /// </summary>
    private bool _marcado;
    public ItemATratar Item { get; } = item;
    public long Id => Item.Id;

    /// <summary>Marcado para «Marcar como visto» em lote.</summary>
    public bool Marcado { get => _marcado; set => SetProperty(ref _marcado, value); }

    /// <summary>
    /// The text is shown exactly as the notice was written, with no formatting.
    /// </summary>
    public string Texto => Item.Texto;

    /// <summary>O tipo em português de gente (o valor cru segue em <see cref="ItemATratar.Tipo"/>).</summary>
    public string TipoRotulo => RotuloDoTipo(Item.Tipo);

    /// <summary>Os oito tipos, em português; um tipo desconhecido segue cru.</summary>
    public static string RotuloDoTipo(string tipo) => tipo switch
    {
        "sem-categoria" => "sem categoria",
        "transferencia-unida" => "transferência unida",
        "pendente-cartao" => "pendente do cartão",
        "sem-vinculo" => "conta sem vínculo",
        "mes-nao-lido" => "mês não lido",
        "pendente-cancelada" => "pendente cancelada",
        "mudou-na-instituicao" => "mudou na instituição",
        "regra-refeita" => "regra de categoria refeita",
        _ => tipo,
    };

    /// <summary>«22/08 14:12» — quando alertou. A base guarda a data em UTC (ISO 8601); aqui ela ganha o fuso local. Se não der para ler, segue o texto cru.</summary>
    public string QuandoFmt => DateTimeOffset.TryParse(Item.CriadoEm, System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.AssumeUniversal, out var quando)
        ? quando.ToLocalTime().ToString("dd/MM HH:mm", System.Globalization.CultureInfo.InvariantCulture)
        : Item.CriadoEm;

    /// <summary>Uma transferência que o app uniu e que espera confirmação (a linha oferece «Desunir as duas linhas»).</summary>
    public bool EhTransferencia => Item.Tipo == "transferencia-unida";

    /// <summary>O aviso tem para onde levar (o botão «Ir para…»)?</summary>
    public bool TemRota => !string.IsNullOrWhiteSpace(Item.Rota);

    /// <summary>O anúncio da linha para o leitor de tela: o tipo, o texto e a data numa frase só.</summary>
    public string NomeAcessivel => $"{TipoRotulo} · {Texto} · {QuandoFmt}";
}

/// <summary>
/// Um tipo de aviso da tela «A tratar», com seus números. O rótulo do botão diz o que vale
/// para <i>aquele</i> grupo («Marcar como visto», ou «Marcar os 11 como vistos»).
/// </summary>
/// <param name="tipo">O tipo cru do aviso.</param>
/// <param name="itens">Só os dele — vêm do mais novo para o mais antigo, como a tela.</param>
public sealed class GrupoATratarVM(string tipo, IReadOnlyList<ItemATratarVM> itens)
{
    /// <summary>O tipo cru.</summary>
    public string Tipo { get; } = tipo;

    /// <summary>Os itens deste tipo, em ordem.</summary>
    public IReadOnlyList<ItemATratarVM> Itens { get; } = itens;

    /// <summary>Quantos são.</summary>
    public int Quantos => Itens.Count;

    /// <summary>«pendente cancelada (11)» — o rótulo do tipo e a conta.</summary>
    public string Titulo => $"{ItemATratarVM.RotuloDoTipo(Tipo)} ({Quantos})";

    /// <summary>O rótulo do botão deste grupo: «Marcar como visto» quando é um só, «Marcar os N como vistos» quando é mais.</summary>
    public string RotuloMarcar => Quantos == 1 ? "Marcar como visto" : $"Marcar os {Quantos} como vistos";
}

/// <summary>
/// A tela «A tratar»: a lista de <c>itens_a_tratar</c> — os avisos que o GFP deixou
/// escritos para você dar a última olhada (lançamento sem categoria, transferência unida pelo «Atualizar
/// tudo», pendente do cartão, conta sem vínculo, mês que a
/// instituição não mostrou de volta) — e o botão «Marcar como visto», que dá <c>vistoEm</c> ao que você
/// marcou. Cada aviso traz, quando há para onde ir, um botão que leva ao que o tipo precisa.
/// </summary>
public sealed class ATratarViewModel : ViewModelBase
{
    private readonly SqliteConnection _conn;
    private readonly ATratarRepository _repo;
    private readonly Func<string, string>? _navegar;

    /// <summary>A frase da voz quando a lista está zerada.</summary>
    public const string MensagemVazio =
        "Nada a tratar. O «Atualizar tudo» do Open Finance deixa aqui o que pede um olhar: lançamentos sem categoria, "
        + "transferências unidas automaticamente, pendentes do cartão, contas ainda sem vínculo e meses que a instituição não devolveu.";

    /// <summary>Os <i>não vistos</i>, do mais novo para o mais antigo.</summary>
    public ObservableCollection<ItemATratarVM> Itens { get; } = [];

    /// <summary>Os mesmos itens, em grupos por tipo — o que a tela de fato mostra. <see cref="Itens"/> segue a lista plana.</summary>
    public ObservableCollection<GrupoATratarVM> Grupos { get; } = [];

    private string _voz = "";

    public ATratarViewModel(SqliteConnection conn, Func<string, string>? navegar = null, string? hojeIso = null)
    {
        _conn = conn;
        // The repository and the Desunir call share this same connection, so both see the same
        // database.
        _repo = new ATratarRepository(conn);
        _navegar = navegar;
        // The list is filled in the constructor, so Titulo and Vazio are valid as soon as the
        // screen binds.
        Recarregar();
    }

    /// <summary>Quantos estão por tratar.</summary>
    public int Total => Itens.Count;

    /// <summary>A tela sem nada?</summary>
    public bool Vazio => Itens.Count == 0;

    /// <summary>O título da tela — «A tratar — 2 itens»; zerada, «A tratar — nada pendente».</summary>
    public string Titulo => Vazio ? "A tratar — nada pendente" : "A tratar — " + Plural.De(Total, "item", "itens");

    /// <summary>A frase da voz: o resultado do que foi pedido, ou o porquê de não ter dado certo.</summary>
    public string Voz
    {
        get => _voz;
        private set => SetProperty(ref _voz, value);
    }

    /// <summary>Quantos itens estão marcados para o «Marcar como visto» em lote.</summary>
    public int Marcados => Itens.Count(i => i.Marcado);

    /// <summary>Relê a base (depois de dar baixa).</summary>
    public void Recarregar()
    {
        // Rebuilding everything from the database drops any ticks. That is fine after marking,
        // since the ticked rows are gone, but a reload at any other time clears them.
        Itens.Clear();
        foreach (var item in _repo.Abertos()) Itens.Add(new ItemATratarVM(item));
        // Os grupos depois da lista: dentro do tipo, a ordem é a mesma da lista (o mais novo primeiro).
        Grupos.Clear();
        // GroupBy keeps groups in the order each type first appears and keeps the list order
        // inside each group. So groups run newest first by their most recent notice, and items run
        // newest first within a group.
        foreach (var grupo in Itens.GroupBy(i => i.Item.Tipo))
            Grupos.Add(new GrupoATratarVM(grupo.Key, grupo.ToList()));
        // Total, Vazio, Titulo and Marcados are computed from Itens and have no setters, so they
        // have to be announced by hand after every reload.
        foreach (var p in new[] { nameof(Total), nameof(Vazio), nameof(Titulo), nameof(Marcados) }) OnPropertyChanged(p);
    }

    // --- Ações — dar baixa ---

    /// <summary>«Marcar como visto» no grupo inteiro: os itens daquele tipo de uma vez, num lote só (<see cref="ATratarRepository.MarcarVisto"/>).</summary>
    public RelayCommand<GrupoATratarVM> MarcarGrupoVistoCommand => _cmdMarcarGrupoVisto ??= new RelayCommand<GrupoATratarVM>(grupo =>
    {
        if (grupo == null) return;
        int vistos;
        // The write check comes before anything is read or changed; if it throws, its message is
        // spoken and no notice is touched.
        try { ExigirEscrita(); }
        catch (Exception ex) { Voz = ex.Message; return; }
        // The count spoken is the one the repository returns, not the size of the group, so it can
        // come out smaller if some were already seen elsewhere.
        vistos = _repo.MarcarVisto(grupo.Itens.Select(i => i.Id));
        Recarregar();
        Voz = $"{Plural.De(vistos, "aviso", "avisos")} de «{ItemATratarVM.RotuloDoTipo(grupo.Tipo)}» {(vistos == 1 ? "marcado como visto" : "marcados como vistos")}."
              + (Vazio ? " Nada mais a tratar." : "");
    });
    private RelayCommand<GrupoATratarVM>? _cmdMarcarGrupoVisto;

    /// <summary>«Marcar como visto» nos marcados, em lote — um <c>IN (…)</c>, não um <c>UPDATE</c> por linha.</summary>
    public RelayCommand MarcarVistosCommand => _cmdMarcarVistosCommand ??= new RelayCommand(() =>
    {
        int vistos;
        List<long> marcados;
        try { ExigirEscrita(); }
        catch (Exception ex) { Voz = ex.Message; return; }
        marcados = Itens.Where(i => i.Marcado).Select(i => i.Id).ToList();
        // With nothing ticked, the repository is never called and the user is told how to tick
        // rows first.
        if (marcados.Count == 0) { Voz = "Marque as linhas que você já olhou e clique de novo em «Marcar como visto»."; return; }
        vistos = _repo.MarcarVisto(marcados);
        Recarregar();
        Voz = Plural.De(vistos, "item marcado como visto", "itens marcados como vistos") + "."
              + (Vazio ? " Nada mais a tratar." : "");
    });
    private RelayCommand? _cmdMarcarVistosCommand;

    /// <summary>«Marcar todos como vistos».</summary>
    public RelayCommand MarcarTodosVistosCommand => _cmdMarcarTodosVistosCommand ??= new RelayCommand(() =>
    {
        int vistos;
        try { ExigirEscrita(); }
        catch (Exception ex) { Voz = ex.Message; return; }
        // This marks everything open in the database, not just the rows loaded here, so the
        // message can claim nothing is left without checking Vazio.
        vistos = _repo.MarcarTodosVistos();
        Recarregar();
        Voz = Plural.De(vistos, "item marcado como visto", "itens marcados como vistos") + ". Nada mais a tratar.";
    });
    private RelayCommand? _cmdMarcarTodosVistosCommand;

    // --- Ações — levar ao tratamento ---

    /// <summary>«Ir para…»: a tela não navega sozinha — entrega o endereço para o app decidir. O aviso fica onde está: ir olhar não é dar a baixa.</summary>
    public RelayCommand<ItemATratarVM> VerCommand => _cmdVerCommand ??= new RelayCommand<ItemATratarVM>(item =>
    {
        if (item is null || !item.TemRota) return;
        // With no navigator given to the constructor, the button only explains why nothing
        // happened.
        if (_navegar is null) { Voz = "Esta tela não tem navegador."; return; }
        // The app may return null; it becomes an empty message. The notice stays open, since
        // looking is not the same as marking it seen.
        Voz = _navegar(item.Item.Rota!) ?? "";
    });
    private RelayCommand<ItemATratarVM>? _cmdVerCommand;

    /// <summary>«Desunir» no aviso de transferência unida (<c>TransferenciaRepository.Desunir</c>: as pernas viram lançamentos soltos, uma em cada conta, sem categoria), e o aviso vira visto.</summary>
    public RelayCommand<ItemATratarVM> DesunirCommand => _cmdDesunirCommand ??= new RelayCommand<ItemATratarVM>(item =>
    {
        // Only notices that carry a transfer id can be unjoined; any other notice, or a null one,
        // does nothing.
        if (item?.Item.TransferenciaId is not { } parId) return;
        try { ExigirEscrita(); }
        catch (Exception ex) { Voz = ex.Message; return; }
        try
        {
            // Desunir returns how many legs went back to being plain entries; zero means the join
            // had already been undone, and the notice is still marked as seen.
            var duas = new TransferenciaRepository(_conn).Desunir(parId);
            _repo.MarcarVisto([item.Id]);
            Recarregar();
            Voz = duas == 0 ? "Essa união já tinha sido desfeita." : $"União desfeita: as {duas} linhas ficaram como lançamentos comuns, uma em cada conta (sem categoria — categorize no extrato).";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { Voz = "Não deu para desunir: " + ex.Message; }
    });
    private RelayCommand<ItemATratarVM>? _cmdDesunirCommand;

    /// <summary>A conta do Rodapé: quantos avisos estão em aberto na base. Se a leitura falhar, zero.</summary>
    public static int Contar(SqliteConnection conn)
    {
        // Any failure, in the cache or in the query, counts as zero so the footer never breaks.
        try
        {
            // A conta fica guardada por base, para não refazer a query a cada navegação.
            return MemoriaDaBase.Lembrar(conn, "rodape.a-tratar", () => new ATratarRepository(conn).Contar());
        }
        catch { return 0; }
    }
}
