using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Contracts;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// «Carnê-leão» (tela.carne): the month's income received from individuals and from abroad,
/// apured for one person (with the month's personal deductions, when given) or, for the household,
/// one block per CPF; and the DARF 0190 of the month prepared for the person.
/// </summary>
public sealed class CarneViewModel : ViewModelBase
{
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    private readonly SqliteConnection _conn;
    private readonly ApuracaoCarneService _svc;
    private readonly GeradorDeDarf _darfs;
    private string _competenciaDigitada = "";
    private int _pessoaEscolhida;
    private string _dependentesTxt = "";
    private string _pensaoTxt = "";
    private string _inssTxt = "";
    private string? _resultado;

    public CarneViewModel(SqliteConnection conn, string hojeIso)
    {
        _conn = conn;
        _svc = new ApuracaoCarneService(conn);
        _darfs = new GeradorDeDarf(conn);
        var hoje = DateTime.TryParseExact(hojeIso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var h) ? h : DateTime.Today;
        // The carnê is paid the month after: the screen opens on the month just closed.
        var mes = hoje.AddMonths(-1);
        Ano = mes.Year;
        Mes = mes.Month;
        try { Pessoas = new PessoaRepository(conn).Listar(); }
        catch (SqliteException) { Pessoas = Array.Empty<Pessoa>(); }
        RotulosDePessoa = ["Consolidado (todos os contribuintes)", .. Pessoas.Select(p => p.Nome)];
        Apurar();
    }

    /// <summary>Opens a route of the app (the DARFs); returns the problem, or null.</summary>
    public Func<string, string?>? Navegar { get; set; }

    public int Ano { get; private set; }
    public int Mes { get; private set; }
    public string MesFmt => FichaDeApuracao.Competencia(Ano, Mes);

    /// <summary>The month as «aaaa-MM»; a half-typed text stays until it reads as a month.</summary>
    public string Competencia
    {
        get => _competenciaDigitada.Length > 0 ? _competenciaDigitada : $"{Ano:0000}-{Mes:00}";
        set => SetProperty(ref _competenciaDigitada, value ?? "");
    }

    public RelayCommand VerMesCommand => _cmdVerMes ??= new RelayCommand(() =>
    {
        if (DateTime.TryParseExact(Competencia.Trim(), new[] { "yyyy-MM", "MM/yyyy", "M/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            IrParaMes(d.Year, d.Month);
    });
    private RelayCommand? _cmdVerMes;

    public RelayCommand MesAnteriorCommand => _cmdAnterior ??= new RelayCommand(() => Andar(-1));
    private RelayCommand? _cmdAnterior;
    public RelayCommand MesSeguinteCommand => _cmdSeguinte ??= new RelayCommand(() => Andar(1));
    private RelayCommand? _cmdSeguinte;

    private void Andar(int meses)
    {
        var d = new DateTime(Ano, Mes, 1).AddMonths(meses);
        IrParaMes(d.Year, d.Month);
    }

    public void IrParaMes(int ano, int mes)
    {
        Ano = ano;
        Mes = mes;
        _competenciaDigitada = "";
        Resultado = null;
        Apurar();
    }

    // ---- De quem ---------------------------------------------------------------------------------

    public IReadOnlyList<Pessoa> Pessoas { get; }
    public IReadOnlyList<string> RotulosDePessoa { get; }

    /// <summary>0 = the household (one block per CPF); 1..n = each person, in the order of <see cref="Pessoas"/>.</summary>
    public int PessoaEscolhida
    {
        get => _pessoaEscolhida;
        set { if (SetProperty(ref _pessoaEscolhida, value)) { Resultado = null; Apurar(); } }
    }

    private long? PessoaDoRecorte => _pessoaEscolhida >= 1 && _pessoaEscolhida <= Pessoas.Count ? Pessoas[_pessoaEscolhida - 1].Id : null;
    /// <summary>There are people to choose from (the «Contribuinte» field shows).</summary>
    public bool TemPessoa => Pessoas.Count > 0;

    /// <summary>The month's personal deductions (only for a person): dependents, alimony, INSS.</summary>
    public string DependentesTxt { get => _dependentesTxt; set => SetProperty(ref _dependentesTxt, value ?? ""); }
    public string PensaoTxt { get => _pensaoTxt; set => SetProperty(ref _pensaoTxt, value ?? ""); }
    public string InssTxt { get => _inssTxt; set => SetProperty(ref _inssTxt, value ?? ""); }

    // ---- A apuração -------------------------------------------------------------------------------

    public ApuracaoCarne? Apuracao { get; private set; }
    public ObservableCollection<BlocoCarneDoCpf> PorCpf { get; } = new();
    public ObservableCollection<AbatimentoCarne> Abatimentos { get; } = new();
    public bool EhPorCpf => PorCpf.Count > 0;
    public bool TemApuracao => Apuracao is not null || EhPorCpf;
    public string Motivo { get; private set; } = "";
    public bool TemMotivo => Motivo.Length > 0;

    public string RendaBrutaFmt => Apuracao?.RendaBruta.ToString("N2", Br) ?? "—";
    public string EncargosFmt => Apuracao?.TotalEncargos.ToString("N2", Br) ?? "—";
    public string DeducaoFmt => Apuracao is not { } a ? "—"
        : a.UsouDeducoesPessoais
            ? $"{a.DeducoesPessoais.ToString("N2", Br)} de deduções pessoais (acima do desconto simplificado do mês, {a.SimplificadoDoMes.ToString("N2", Br)})"
            : $"{a.DescontoSimplificado.ToString("N2", Br)} de desconto simplificado";
    public string BaseFmt => Apuracao?.BaseLiquida.ToString("N2", Br) ?? "—";
    public string ImpostoFmt => Apuracao?.Imposto.ToString("N2", Br) ?? "—";
    public string AvisoSemDono => Apuracao?.AvisoSemDono ?? "";
    public bool TemAvisoSemDono => AvisoSemDono.Length > 0;

    /// <summary>The DARF of the month for the person, and where it stands.</summary>
    public Darf? DarfDoMes { get; private set; }

    public string SituacaoTxt => Apuracao is not { } a ? ""
        : a.SemRendimento ? "Sem rendimento de carnê-leão no mês."
        : a.Imposto <= 0m ? "Sem imposto no mês."
        : FichaDeApuracao.AbaixoDoMinimo(a.Imposto) ? "Abaixo de R$ 10: soma ao próximo DARF."
        : FichaDeApuracao.Pago(DarfDoMes, a.Imposto) ?? ("DARF a recolher, " + FichaDeApuracao.Vencimento(Ano, Mes) + ".");

    /// <summary>The DARF can be prepared: one person, tax at or above the minimum, and no paid DARF for the month.</summary>
    public bool PodePrepararDarf => PessoaDoRecorte is not null && Apuracao is { Imposto: > 0m } a && !FichaDeApuracao.AbaixoDoMinimo(a.Imposto)
        && DarfDoMes?.Status is not ("pago" or "pago_parcial");

    public string? Resultado
    {
        get => _resultado;
        private set { if (SetProperty(ref _resultado, value)) OnPropertyChanged(nameof(TemResultado)); }
    }
    public bool TemResultado => !string.IsNullOrEmpty(_resultado);

    /// <summary>Reads the deductions typed for the person; an unreadable field is refused (null and the reason in <see cref="Motivo"/>).</summary>
    private DeducoesPessoaisDoMes? LerDeducoes(out string? recusa)
    {
        recusa = null;
        var dep = 0;
        if (DependentesTxt.Trim().Length > 0 && (!int.TryParse(DependentesTxt.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out dep) || dep > 99))
        {
            recusa = $"Dependentes: «{DependentesTxt.Trim()}» não é um número de pessoas (0, 1, 2…).";
            return null;
        }
        decimal Valor(string txt, string campo, ref string? r)
        {
            if (txt.Trim().Length == 0 || r is not null) return 0m;
            var lido = DinheiroDigitado.Ler(txt);
            if (!lido.EhOk || lido.Valor < 0m) { r = campo + ": " + (lido.Mensagem ?? $"«{txt.Trim()}» não é um valor."); return 0m; }
            return lido.Valor;
        }
        var pensao = Valor(PensaoTxt, "Pensão", ref recusa);
        var inss = Valor(InssTxt, "INSS", ref recusa);
        if (recusa is not null) return null;
        var d = new DeducoesPessoaisDoMes(dep, pensao, inss);
        return d.Vazias ? null : d;
    }

    /// <summary>Apures the month for the chosen person, or per CPF for the household. Nothing is written.</summary>
    public void Apurar()
    {
        Motivo = "";
        Apuracao = null;
        DarfDoMes = null;
        PorCpf.Clear();
        Abatimentos.Clear();
        try
        {
            var pessoa = PessoaDoRecorte;
            if (pessoa is null && _svc.ConsolidadoEhPorCpf(Ano, Mes))
            {
                foreach (var b in _svc.ApurarMesPorCpf(Ano, Mes))
                    PorCpf.Add(new BlocoCarneDoCpf(b, b.PessoaId is { } pid ? _darfs.DoRecorte(M13Codigo.carne_0190, Ano, Mes, pid) : null));
            }
            else if (_svc.RecusaDoConsolidado(Ano, Mes, pessoa) is { } recusa)
            {
                Motivo = recusa;
            }
            else
            {
                DeducoesPessoaisDoMes? deducoes = null;
                if (pessoa is not null)
                {
                    deducoes = LerDeducoes(out var recusaDasDeducoes);
                    if (recusaDasDeducoes is not null) throw new ArgumentException(recusaDasDeducoes);
                }
                Apuracao = deducoes is null ? _svc.ApurarMes(Ano, Mes, pessoa) : _svc.ApurarMes(Ano, Mes, pessoa, deducoes);
                foreach (var a in Apuracao.Abatimentos) Abatimentos.Add(a);
                if (pessoa is not null) DarfDoMes = _darfs.DoRecorte(M13Codigo.carne_0190, Ano, Mes, pessoa);
            }
        }
        catch (ArgumentException ex) { Motivo = ex.Message + " Nada foi apurado."; }
        catch (SqliteException ex) { Motivo = MensagemDeErroDaBase.Para(ex, "apuração do carnê-leão"); }
        Notificar();
    }

    public RelayCommand ApurarCommand => _cmdApurar ??= new RelayCommand(() => { Resultado = null; Apurar(); });
    private RelayCommand? _cmdApurar;

    /// <summary>
    /// Prepares the month's DARF 0190 for the person with the apured tax (or corrects the open one's
    /// value). A paid DARF stays as it is.
    /// </summary>
    public RelayCommand PrepararDarfCommand => _cmdPreparar ??= new RelayCommand(() =>
    {
        Apurar();
        if (PessoaDoRecorte is not { } pessoa) { Resultado = "Escolha a pessoa: o DARF do carnê-leão é de um CPF."; return; }
        if (Apuracao is not { } a) { Resultado = TemMotivo ? Motivo : "Nada apurado no mês."; return; }
        if (Barrado(out var motivo)) { Resultado = motivo; return; }
        try
        {
            GravarApuracao(pessoa, a);
            var darf = _darfs.Gerar(M13Codigo.carne_0190, Ano, Mes, a.Imposto, pessoa, a.Imposto);
            DarfDoMes = darf;
            Resultado = $"DARF 0190 de {MesFmt} preparado: {darf.Valor.ToString("N2", Br)}, vence em "
                + (BRABELIX.Vocabulario.DataDoDominio.ParaTela(darf.Vencimento) ?? darf.Vencimento)
                + $". Pague em {GeradorDeDarf.PortaDosDarfs}.";
        }
        catch (InvalidOperationException ex) { Resultado = ex.Message; }
        catch (SqliteException ex) { Resultado = MensagemDeErroDaBase.Para(ex, "gravação"); }
        Notificar();
    });
    private RelayCommand? _cmdPreparar;

    /// <summary>
    /// Records the month's apuração for the person (motor «carne»), the snapshot the annual
    /// adjustment and the DIRPF mirror read: gross income, the art. 42 exclusions and the tax.
    /// An earlier snapshot of the same month and person is recomputed, not duplicated.
    /// </summary>
    public RelayCommand GravarCommand => _cmdGravar ??= new RelayCommand(() =>
    {
        Apurar();
        if (PessoaDoRecorte is not { } pessoa) { Resultado = "Escolha a pessoa: a apuração do carnê-leão é de um CPF."; return; }
        if (Apuracao is not { } a) { Resultado = TemMotivo ? Motivo : "Nada apurado no mês."; return; }
        if (a.SemRendimento) { Resultado = $"Sem rendimento de carnê-leão em {MesFmt}: nada a gravar."; return; }
        if (Barrado(out var motivo)) { Resultado = motivo; return; }
        try
        {
            GravarApuracao(pessoa, a);
            Resultado = $"Apuração de {MesFmt} gravada: entra nos rendimentos tributáveis do ajuste anual.";
        }
        catch (SqliteException ex) { Resultado = MensagemDeErroDaBase.Para(ex, "gravação"); }
    });
    private RelayCommand? _cmdGravar;

    private void GravarApuracao(long pessoa, ApuracaoCarne a)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, decimal>
        {
            ["renda_bruta"] = a.RendaBruta, ["deducoes"] = a.TotalEncargos, ["imposto"] = a.Imposto,
        });
        var repositorio = new ApuracaoRepository(_conn);
        if (repositorio.DoAno(Ano).FirstOrDefault(x => x.Motor == "carne" && x.CompetenciaMes == Mes && x.PessoaId == pessoa) is { } antiga)
            repositorio.Recompute(antiga.Id, json);
        else
            repositorio.Criar("carne", Ano, Mes, json, null, pessoa);
    }

    public RelayCommand AbrirDarfsCommand => _cmdDarfs ??= new RelayCommand(() =>
    {
        if (Navegar?.Invoke("tela.darf") is { } problema) Resultado = problema;
    });
    private RelayCommand? _cmdDarfs;

    private void Notificar()
    {
        foreach (var n in new[] { nameof(Ano), nameof(Mes), nameof(MesFmt), nameof(Competencia), nameof(TemPessoa),
                     nameof(Apuracao), nameof(EhPorCpf), nameof(TemApuracao), nameof(Motivo), nameof(TemMotivo),
                     nameof(RendaBrutaFmt), nameof(EncargosFmt), nameof(DeducaoFmt), nameof(BaseFmt), nameof(ImpostoFmt),
                     nameof(AvisoSemDono), nameof(TemAvisoSemDono), nameof(DarfDoMes), nameof(SituacaoTxt), nameof(PodePrepararDarf) })
            OnPropertyChanged(n);
    }
}
