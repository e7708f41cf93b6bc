using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>Um plano sem regime escolhido, como hipótese de resgate, na tela.</summary>
public sealed record PlanoSemRegimeLinha(HipoteseSemRegime H)
{
    static readonly CultureInfo Br = new("pt-BR");
    static string N(decimal v) => v.ToString("N2", Br);
    public string Plano => H.Plano.Nome;
    public string Tipo => (H.Plano.Plano ?? "—").ToUpperInvariant();
    public string SaldoFmt => N(H.Saldo);
    /// <summary>
    /// When the hypothesis failed (Erro set), every computed figure shows a dash instead of a
    /// number, so a partial calculation is never shown as if it were valid.
    /// </summary>
    public string BaseFmt => H.Erro != null ? "—" : N(H.Base);
    public string ProgressivoFmt => H.Erro != null ? "—" : N(H.Progressivo.Imposto);
    public string RegressivoFmt => H.Erro != null
        ? "—" : N(H.Regressivo.Imposto) + " (" + H.Regressivo.Aliquota.ToString("P2", Br) + ")";
    /// <summary>
    /// Every row here is, by construction, a plan with no regime, so the regime text is always the
    /// same constant as the selector's first option.
    /// </summary>
    public string Regime => PrevidenciaViewModel.AindaNaoEscolhido;
    /// <summary>Nome acessível: o plano e o regime.</summary>
    public string NomeAcessivel => Plano + ", regime " + Regime;
    public string DetalheFmt
    {
        get
        {
            if (H.Erro != null)
            {
                return "Não foi possível calcular os dois regimes deste plano: " + H.Erro +
                    " Confira os lançamentos dele (a ordem e os valores).";
            }
            var depois = DataDoDominio.ParaTela(H.DataHipotetica);
            // The slice list shows only when both lists have the same, non-zero count, because the
            // month count is taken by index; otherwise the detail goes without the contributions
            // part.
            var fatias = H.Fatias.Count == H.FatiasEmMeses.Count && H.Fatias.Count > 0
                ? string.Join(" · ", H.Fatias.Select((f, i) =>
                    $"{N(f.Valor)} de {DataDoDominio.ParaTela(f.DataAporte)} ({H.FatiasEmMeses[i].Meses} meses)")) : "";
            // Only VGBL subtracts the contributions from the balance to form the base; any other
            // type, including an unset one shown as a dash, falls to the PGBL sentence.
            var basePor = Tipo == "VGBL"
                ? $"base = {N(H.Saldo)} do saldo − {N(H.AportesDeduzidos)} de aportes"
                : "o PGBL tributa o resgate inteiro";
            return $"Se resgatasse todo o saldo em {depois}: {basePor}." +
                   (fatias.Length > 0 ? " Aportes: " + fatias + "." : "");
        }
    }
}

/// <summary>
/// Previdência do ano: a apuração dos resgates (só leitura), as hipóteses dos planos
/// sem regime escolhido e o cadastro de planos e de aportes da empresa.
/// </summary>
public sealed class PrevidenciaViewModel : ViewModelBase
{
    readonly ApuracaoPrevidenciaService _svc;
    readonly SqliteConnection _conn;
    readonly PrevidenciaForaDaDeclaracao _fora;
    int _ano;

    public const string AindaNaoEscolhido = "ainda não escolhido";

    public PrevidenciaViewModel(SqliteConnection conn, int ano, string? hojeIso = null)
    {
        _svc = new ApuracaoPrevidenciaService(conn);
        _conn = conn;
        _ano = ano;
        // The cut-off suggested for a new plan's balance date depends on "today"; passing hojeIso
        // makes it fixed, and the default is today's date in invariant ISO form.
        _fora = new PrevidenciaForaDaDeclaracao(conn, hojeIso
            ?? DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        _novaData = DataDoDominio.ParaTela(_fora.CorteSugerido());
        _dataDoAporte = "";
        CadastrarPlanoCommand = new RelayCommand(CadastrarPlano);
        RegistrarAporteDaEmpresaCommand = new RelayCommand(RegistrarAporteDaEmpresa);
        // Loading runs last, after the commands and the form defaults exist, because reloading
        // reselects the holder and plan and raises change notifications.
        Recarregar();
    }

    /// <summary>As abas da renda fixa, quando esta tela é uma delas.</summary>
    public AbasDaRendaFixaViewModel? Abas { get; init; }
    public bool TemPosicoesDoOf => PosicoesDoOf.Count > 0;
    public bool TemAportesDaEmpresa => AportesDaEmpresa.Count > 0;
    public bool TemPlanosParaAporte => PlanosParaAporte.Count > 0;

    /// <summary>Titulares e planos — lidos, não cadastrados aqui.</summary>
    public ObservableCollection<Pessoa> Pessoas { get; } = new();
    public ObservableCollection<PlanoDePrevidencia> PlanosParaAporte { get; } = new();
    /// <summary>Posições do Open Finance: leitura, para a minuta não depender de memória.</summary>
    public ObservableCollection<PosicaoDoOfVM> PosicoesDoOf { get; } = new();
    /// <summary>Aportes da empresa que você já registrou, com o botão de desfazer.</summary>
    public ObservableCollection<AporteDaEmpresaVM> AportesDaEmpresa { get; } = new();

    /// <summary>Plano de previdência que ainda não foi cadastrado.</summary>
    string _novaInstituicao = "", _novoNome = "", _novoSaldo = "",
        _novaData, _novoRegime = AindaNaoEscolhido, _valorDoAporte = "";
    Pessoa? _novoTitular;
    PlanoDePrevidencia? _planoDoAporte;
    string _dataDoAporte;
    /// <summary>O aviso da última ação, lido pelo leitor de tela assim que aparece.</summary>
    string _voz = "";

    public string NovaInstituicao { get => _novaInstituicao; set => SetProperty(ref _novaInstituicao, value); }
    public string NovoNome { get => _novoNome; set => SetProperty(ref _novoNome, value); }
    public string NovoSaldo { get => _novoSaldo; set => SetProperty(ref _novoSaldo, value); }
    public string NovaData { get => _novaData; set => SetProperty(ref _novaData, value); }
    public string NovoRegime
    {
        get => _novoRegime;
        // A null from the selector is turned back into the "not yet chosen" option, so the field
        // never holds null and the comparison in CadastrarPlano stays valid.
        set => SetProperty(ref _novoRegime, value ?? AindaNaoEscolhido);
    }
    public Pessoa? NovoTitular { get => _novoTitular; set => SetProperty(ref _novoTitular, value); }
    public PlanoDePrevidencia? PlanoDoAporte { get => _planoDoAporte; set => SetProperty(ref _planoDoAporte, value); }
    public string DataDoAporte { get => _dataDoAporte; set => SetProperty(ref _dataDoAporte, value); }
    public string ValorDoAporte { get => _valorDoAporte; set => SetProperty(ref _valorDoAporte, value); }

    /// <summary>O aviso deste formulário: a confirmação de uma ação ou o motivo de não ter feito.</summary>
    public string Voz { get => _voz; private set { if (SetProperty(ref _voz, value)) OnPropertyChanged(nameof(TemVoz)); } }
    public bool TemVoz => Voz.Length > 0;

    public RelayCommand CadastrarPlanoCommand { get; }
    public RelayCommand RegistrarAporteDaEmpresaCommand { get; }

    /// <summary>
    /// Parses in pt-BR, so "12.345,67" reads as 12345.67; blank, null or unparsable text gives
    /// null, which the callers turn into a spoken request for the value.
    /// </summary>
    static decimal? Valor(string texto) => decimal.TryParse((texto ?? "").Trim(),
        System.Globalization.NumberStyles.Number, CultureInfo.GetCultureInfo("pt-BR"), out var d) ? d : null;

    void CadastrarPlano()
    {
        try
        {
            ExigirEscrita();
            if (Valor(NovoSaldo) is not { } saldo)
            {
                Voz = "Informe o saldo do plano na data, como está no extrato (exemplo: 12.345,67).";
                return;
            }
            var data = DataDoDominio.LerParaIso(NovaData);
            if (data == null) { Voz = "Informe a data do saldo (dd/mm/aaaa)."; return; }
            Voz = _fora.Cadastrar(NovaInstituicao, NovoNome,
                NovoRegime == AindaNaoEscolhido ? null : NovoRegime, NovoTitular?.Id, saldo, data);
            // Only the name, institution and balance are cleared; the date, regime and holder
            // stay, so several plans of the same date and person can be entered in a row.
            NovaInstituicao = ""; NovoNome = ""; NovoSaldo = "";
            Recarregar();
        }
        catch (EscritaBloqueadaException ex) { Voz = ex.Message; }
        catch (ArgumentException ex) { Voz = ex.Message; }
        catch (Exception ex) { Voz = MensagemDeErroDaBase.Para(ex, "gravação"); }
    }

    void RegistrarAporteDaEmpresa()
    {
        try
        {
            ExigirEscrita();
            var plano = PlanoDoAporte;
            if (plano == null) { Voz = "Escolha o plano que recebeu o aporte da empresa."; return; }
            if (Valor(ValorDoAporte) is not { } valor) { Voz = "Informe o valor que a empresa aportou (exemplo: 350,00)."; return; }
            var data = DataDoDominio.LerParaIso(DataDoAporte);
            if (data == null) { Voz = "Informe a data do aporte (dd/mm/aaaa)."; return; }
            Voz = _fora.RegistrarAporteDaEmpresa(plano.Id, data, valor);
            ValorDoAporte = "";
            Recarregar();
        }
        catch (EscritaBloqueadaException ex) { Voz = ex.Message; }
        catch (ArgumentException ex) { Voz = ex.Message; }
        catch (Exception ex) { Voz = MensagemDeErroDaBase.Para(ex, "gravação"); }
    }

    void DesfazerAporte(AporteDaEmpresaVM linha)
    {
        try
        {
            ExigirEscrita();
            // Undo failures arrive as InvalidOperationException, whose message is spoken directly,
            // instead of the ArgumentException used by the two registration forms.
            Voz = _fora.DesfazerAporteDaEmpresa(linha.A.EventoId);
            Recarregar();
        }
        catch (EscritaBloqueadaException ex) { Voz = ex.Message; }
        catch (InvalidOperationException ex) { Voz = ex.Message; }
        catch (Exception ex) { Voz = MensagemDeErroDaBase.Para(ex, "gravação"); }
    }

    void UsarPosicao(PosicaoDoOfVM p)
    {
        NovoNome = p.P.Nome;
        // An empty connector keeps whatever institution was already typed instead of blanking it.
        NovaInstituicao = p.P.Conector.Length > 0 ? p.P.Conector : NovaInstituicao;
        NovoSaldo = p.P.Valor.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
        NovaData = DataDoDominio.ParaTela(p.P.Data);
        if (p.P.Pessoa is { } dono)
            NovoTitular = Pessoas.FirstOrDefault(x => x.Id == dono) ?? NovoTitular;
        // O tipo (PGBL/VGBL) é desta instituição, não da máquina: você confere e acerta.
        Voz = "O formulário abaixo veio com a posição do Open Finance. " +
              "Confira o tipo (PGBL) e o regime, e use «Registrar o plano».";
    }

    void RecarregarForaDaDeclaracao()
    {
        // The chosen holder and plan are remembered by Id before the lists are cleared, then
        // looked up again in the new lists; the new objects replace the old ones.
        long? titular = NovoTitular?.Id;
        Pessoas.Clear();
        try
        {
            var repo = new PessoaRepository(_conn);
            foreach (var p in repo.Listar()) Pessoas.Add(p);
        }
        catch (SqliteException) { /* base antiga: segue sem os titulares */ }
        long? declarante = null;
        try
        {
            var d = new EspelhoDirpfService(_conn).Declarantes();
            declarante = d.FirstOrDefault()?.Id;
        }
        catch (SqliteException) { }
        // Holder choice falls back in order: the same person as before, the first declarant, the
        // first person, or null when there is nobody.
        NovoTitular = Pessoas.FirstOrDefault(p => p.Id == titular)
                   ?? Pessoas.FirstOrDefault(p => p.Id == declarante)
                   ?? Pessoas.FirstOrDefault();
        var plano = PlanoDoAporte?.Id;
        PlanosParaAporte.Clear();
        foreach (var p in _fora.Planos()) PlanosParaAporte.Add(p);
        PlanoDoAporte = PlanosParaAporte.FirstOrDefault(p => p.Id == plano)
                     ?? PlanosParaAporte.FirstOrDefault();
        PosicoesDoOf.Clear();
        foreach (var p in _fora.PosicoesDoOpenFinance()) PosicoesDoOf.Add(new PosicaoDoOfVM(p, UsarPosicao));
        AportesDaEmpresa.Clear();
        foreach (var a in _fora.AportesDaEmpresa()) AportesDaEmpresa.Add(new AporteDaEmpresaVM(a, DesfazerAporte));
        foreach (var c in new[] { nameof(TemPosicoesDoOf), nameof(TemAportesDaEmpresa), nameof(TemPlanosParaAporte) })
            OnPropertyChanged(c);
    }

    public int Ano
    {
        get => _ano;
        // Setting the year always reloads, even when the value did not change.
        set { SetProperty(ref _ano, value); Recarregar(); }
    }

    /// <summary>Opções do seletor de regime, na ordem em que aparecem.</summary>
    public static readonly IReadOnlyList<string> Regimes = new[]
    {
        AindaNaoEscolhido, "progressivo", "regressivo"
    };

    /// <summary>Os resgates do ano, cada um com o imposto que gerou.</summary>
    public ObservableCollection<ResgateLinha> Resgates { get; } = new();

    /// <summary>
    /// Planos sem regime de <i>saída</i>: não entram na apuração, mas não são
    /// invisíveis — aparecem aqui como hipótese.
    /// Texto pronto, não <c>ToString()</c> da linha: esta lista é lida por
    /// <c>AutomationProperties.Name</c>, e o nome automático de um registro repete os
    /// rótulos na ordem das propriedades.
    /// </summary>
    public ObservableCollection<string> SemRegime { get; } = new();

    /// <summary>As mesmas hipóteses como linhas, para a glosa visual com o detalhe do cálculo.</summary>
    public ObservableCollection<PlanoSemRegimeLinha> PlanosSemRegime { get; } = new();
    public bool TemSemRegime => SemRegime.Count > 0;
    public string SemRegimeTituloTxt => Plural.De(PlanosSemRegime.Count, "plano sem regime escolhido", "planos sem regime escolhido");

    /// <summary>
    /// Aberto quando você está no assistente, ou quando o Open Finance mandou uma
    /// posição — você abre e vê o que chegou, sem caçar na barra de cima.
    /// </summary>
    public bool AbrirOPlanoAoEntrar => EmAssistente || TemPosicoesDoOf;

    /// <summary>Planos de previdência cadastrados: para dizer do vazio o próprio motivo, não um genérico.</summary>
    public int PlanosCadastrados { get; private set; }

    public void Recarregar()
    {
        Resgates.Clear();
        SemRegime.Clear();
        // The plan count is set before the notifications below, so the empty message can tell "no
        // plan" apart from "no withdrawal this year".
        PlanosCadastrados = _svc.Planos().Count;
        foreach (var r in _svc.ApurarAno(_ano))
            Resgates.Add(new ResgateLinha(r));
        // Planos sem o regime de saída não apuram — são listados como hipótese, nunca como apuração.
        PlanosSemRegime.Clear();
        foreach (var h in _svc.HipotesesSemRegime(_ano))
        {
            // Both lists are filled in the same loop so SemRegime and PlanosSemRegime keep the
            // same order and count.
            SemRegime.Add(h.Frase);
            PlanosSemRegime.Add(new PlanoSemRegimeLinha(h));
        }
        // Reloading the off-declaration part resets the people and plan lists as well, so each
        // call re-reads the whole screen.
        RecarregarForaDaDeclaracao();
        foreach (var c in new[] { nameof(Vazio), nameof(MensagemVazio), nameof(RotuloDoVazio), nameof(TotalFmt),
                                   nameof(PlanosCadastrados), nameof(TemSemRegime), nameof(PlanosFmt), nameof(ResgatesFmt) })
            OnPropertyChanged(c);
        OnPropertyChanged(nameof(SemRegimeTituloTxt));
        OnPropertyChanged(nameof(AbrirOPlanoAoEntrar));
    }

    public bool Vazio => Resgates.Count == 0;

    public string PlanosFmt => Plural.De(PlanosCadastrados, "plano", "planos");
    public string ResgatesFmt => Plural.De(Resgates.Count, "resgate", "resgates");

    /// <summary>O vazio tem <i>dois</i>, e a frase tem de caber em cada um.</summary>
    public string MensagemVazio => PlanosCadastrados == 0
        ? "Nenhum plano de previdência cadastrado. O cadastro fica em Aplicações e pede o tipo (PGBL ou VGBL) e o regime."
        : $"Você tem {Plural.De(PlanosCadastrados, "plano", "planos")}, e nenhum resgate em {Ano}. " +
          "O imposto da previdência só nasce no RESGATE — enquanto o dinheiro fica, não há apuração.";

    public string RotuloDoVazio => PlanosCadastrados == 0 ? "Criar a aplicação" : "Ver os planos em Aplicações";

    /// <summary>
    /// Computed on every read through the service rather than summed from Resgates, so each refresh
    /// queries again.
    /// </summary>
    public string TotalFmt =>
        _svc.ImpostoDoAno(_ano).ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
}

/// <summary>Uma posição do Open Finance (<see cref="ConferenciaDaImplantacao.PrevidenciaDoOf"/>) na tela.</summary>
public sealed class PosicaoDoOfVM
{
    public PosicaoDoOfVM(ConferenciaDaImplantacao.PrevidenciaDoOf p, Action<PosicaoDoOfVM> usar)
    {
        P = p;
        // The row passes itself to the callback, so the screen knows which position to copy into
        // the form.
        UsarCommand = new RelayCommand(() => usar(this));
    }
    public ConferenciaDaImplantacao.PrevidenciaDoOf P { get; }
    public string Texto => $"{P.Nome}{(P.Conector.Length > 0 ? " · " + P.Conector : "")}: " +
                           $"{P.Valor.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))} em {DataDoDominio.ParaTela(P.Data)}";
    public RelayCommand UsarCommand { get; }
}

/// <summary>Um aporte da empresa já registrado, com a correção (excluir a linha errada).</summary>
public sealed class AporteDaEmpresaVM
{
    public AporteDaEmpresaVM(AporteDaEmpresaFeito a, Action<AporteDaEmpresaVM> desfazer)
    {
        A = a;
        DesfazerCommand = new RelayCommand(() => desfazer(this));
    }
    public AporteDaEmpresaFeito A { get; }
    public string Texto => $"{DataDoDominio.ParaTela(A.Data)} · {A.Plano} · {A.Valor.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))}";
    public RelayCommand DesfazerCommand { get; }
}
