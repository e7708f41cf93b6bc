/*
 * Drives the monthly budget screen for one month. It reads a panel of ceilings and actual spending
 * through OrcamentoService for the current Ano, Mes and visão, turns the panel into
 * LinhaOrcamentoVM rows and formatted totals, and writes ceilings back through the same service.
 * Recarregar is the hub: every write, month change or visão change ends in it, and it refreshes
 * people, rows, warnings, the usage chart, the history-based builder state and the
 * falta-dar-destino figures. A six-step wizard proposes ceilings from 3, 6 or 12 months of history
 * through OrcamentoPeloHistorico and records them for one or more months. A separate dialog gives
 * ceilings that have no person to a chosen person, but only after a preview made for that exact
 * selection.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>Orçamento do mês: os tetos por categoria com o realizado, o orçamento montado pelo histórico,
/// a visão por pessoa e o que falta dar destino na receita do mês.</summary>
public sealed class OrcamentoViewModel : ViewModelBase, IHospedadaNoMes
{
    /// <summary>Maior teto aceito numa linha, em reais.</summary>
    public const decimal TetoMaximo = 999_999_999m;

    /// <summary>
    /// Number of wizard steps. PassoDoMontar clamps to 1 through this value, and the EmPasso1 to
    /// EmPasso6 flags and the TituloDoPasso switch cover exactly six values.
    /// </summary>
    public const int PassosDoMontar = 6;

    /// <summary>
    /// Brazilian culture used for money shown with N2 and C2: dot for thousands and comma for
    /// decimals, so 1234.5 prints as 1.234,50.
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");
    /// <summary>
    /// Short Portuguese month names indexed from zero, so callers subtract one from a 1 to 12 month
    /// number, as MesAno and FalaDoDono do.
    /// </summary>
    private static readonly string[] MesCurto = { "jan", "fev", "mar", "abr", "mai", "jun", "jul", "ago", "set", "out", "nov", "dez" };

    /// <summary>
    /// Reads the panel and writes ceilings. It is built on the same connection as the category
    /// repository and the history reader, so all of them query the same database.
    /// </summary>
    private readonly OrcamentoService _svc;
    private readonly CategoriaRepository _categorias;
    private readonly SqliteConnection _conn;
    /// <summary>
    /// Today's date as yyyy-MM-dd text. ReferenciaDaBase parses it back with that exact format, and
    /// the same text is handed to FaltaDarDestinoService.
    /// </summary>
    private readonly string _hojeIso;

    /// <summary>
    /// Each command is created on first read through ??= and cached in its field, so each property
    /// hands out one instance for the life of the view model. Recarregar relies on this when it
    /// attaches the same command objects to every new row.
    /// </summary>
    private RelayCommand _cmdMesAnterior;
    private RelayCommand _cmdMesSeguinte;
    private RelayCommand<LinhaOrcamentoVM> _cmdGravarTeto;
    private RelayCommand<LinhaOrcamentoVM> _cmdTirarTeto;
    private RelayCommand<LinhaOrcamentoVM> _cmdAlternarSobra;
    private RelayCommand _cmdAbrirMontar;
    private RelayCommand _cmdFecharMontar;
    private RelayCommand _cmdContinuarMontar;
    private RelayCommand _cmdVoltarMontar;
    private RelayCommand _cmdCriarOrcamento;
    private RelayCommand _cmdVerPessoas;
    private RelayCommand _cmdFecharEscolha;
    private RelayCommand _cmdAbrirDono;
    private RelayCommand _cmdFecharDono;
    private RelayCommand _cmdPreviaDono;
    private RelayCommand _cmdPassarDono;
    private RelayCommand _cmdMarcarTodasSemDono;

    /// <summary>
    /// When hojeIso is given, the caller fixes today's date. When it is null, the date comes from
    /// the process clock.
    /// </summary>
    public OrcamentoViewModel(SqliteConnection conn, int ano, int mes, string hojeIso = null)
    {
        _svc = new OrcamentoService(conn);
        _categorias = new CategoriaRepository(conn);
        _conn = conn;
        // Takes the local calendar date and formats it with the invariant culture, so the text is
        // always yyyy-MM-dd with ASCII digits, whatever the user's culture.
        _hojeIso = hojeIso ?? PerfilDoProcesso.Relogio().Agora.LocalDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // Ano and Mes must be set before Recarregar, because every service call in it reads them.
        Ano = ano;
        Mes = mes;
        Recarregar();
    }

    public int Ano { get; private set; }
    public int Mes { get; private set; }

    public bool EmOMes
    {
        get => _emOMes;
        // Changing this flag also changes MostraSemCategoria, which hides the uncategorized
        // warning while the flag is true.
        set { if (SetProperty(ref _emOMes, value)) OnPropertyChanged(nameof(MostraSemCategoria)); }
    }
    private bool _emOMes;

    public bool MostraSemCategoria => TemSemCategoria && !EmOMes;

    /// <summary>
    /// Holds text typed into Competencia that is not yet a valid month. While it is empty, the
    /// getter shows Ano and Mes instead.
    /// </summary>
    private string _competenciaDigitada = "";

    /// <summary>O mês como texto aaaa-MM: enquanto o texto digitado não é um mês válido, ele fica como está.</summary>
    public string Competencia
    {
        get => !string.IsNullOrEmpty(_competenciaDigitada) ? _competenciaDigitada : $"{Ano:0000}-{Mes:00}";
        set
        {
            // SetProperty stores the raw text first. Only when that text, trimmed, also parses as
            // yyyy-MM are Ano and Mes moved and the buffer cleared, so a half-typed value stays
            // visible instead of being replaced by the current month.
            if (SetProperty(ref _competenciaDigitada, value ?? "")
                && DateTime.TryParseExact(value?.Trim(), "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var data))
            {
                Ano = data.Year;
                Mes = data.Month;
                _competenciaDigitada = "";
                OnPropertyChanged(nameof(Ano));
                OnPropertyChanged(nameof(Mes));
                OnPropertyChanged(nameof(MesFmt));
            }
        }
    }

    /// <summary>
    /// Gives the long month name and year in pt-BR, for example 'março de' followed by the year.
    /// The literal 'de' is quoted so its d is not read as the day specifier.
    /// </summary>
    public string MesFmt => new DateTime(Ano, Mes, 1).ToString("MMMM 'de' yyyy", CultureInfo.GetCultureInfo("pt-BR"));

    public RelayCommand MesAnteriorCommand => _cmdMesAnterior ??= new RelayCommand(() => MoverMes(-1));
    public RelayCommand MesSeguinteCommand => _cmdMesSeguinte ??= new RelayCommand(() => MoverMes(1));

    private void MoverMes(int meses)
    {
        // AddMonths carries across the year. Moving +1 from month 12 lands on month 1 of the next
        // year, and -1 from month 1 lands on month 12 of the previous year.
        var alvo = new DateTime(Ano, Mes, 1).AddMonths(meses);
        IrParaMes(alvo.Year, alvo.Month);
    }

    /// <summary>
    /// Public entry for jumping to a month. It drops any half-typed Competencia text and the last
    /// feedback, and closes the wizard because its bases belong to the old month. It then notifies
    /// the month properties and reloads everything.
    /// </summary>
    public void IrParaMes(int ano, int mes)
    {
        Ano = ano;
        Mes = mes;
        _competenciaDigitada = "";
        ResultadoOrcado = null;
        FecharMontarCommand.Execute(null);
        foreach (var n in new[] { nameof(Ano), nameof(Mes), nameof(MesFmt), nameof(Competencia), nameof(ResultadoOrcado) })
            OnPropertyChanged(n);
        Recarregar();
    }

    /// <summary>
    /// Rebuilt from scratch on every Recarregar: first the lines that have a ceiling, then the
    /// lines that do not.
    /// </summary>
    public ObservableCollection<LinhaOrcamentoVM> Linhas { get; } = new();
    /// <summary>
    /// True when no line has a ceiling, which includes an empty list. It picks between the empty
    /// message and the main wizard button.
    /// </summary>
    public bool Vazio => Linhas.All(l => !l.TemTeto);
    public string MensagemVazio => "Nenhuma categoria tem teto neste mês: digite o teto na linha da categoria e tecle Enter.";
    public string AvisoDeDescarte { get; private set; } = "";
    public bool TemAvisoDeDescarte => AvisoDeDescarte.Length > 0;
    public string SemCategoriaFmt { get; private set; } = "";
    public bool TemSemCategoria => SemCategoriaFmt.Length > 0;
    /// <summary>
    /// Holds the active categories whose Natureza is 'despesa', refilled on each Recarregar.
    /// RotulosDeCategoria exposes their names in the same order.
    /// </summary>
    public IReadOnlyList<BRABELIX.Data.Domain.Categoria> CategoriasDeDespesa { get; private set; } = new List<BRABELIX.Data.Domain.Categoria>();
    public GraficoVM GraficoDeUso { get; } = new GraficoVM("Uso do orçamento por categoria: o gasto sobre o teto do mês");
    public IReadOnlyList<UsoDaCategoria> UsoPorCategoria { get; private set; } = Array.Empty<UsoDaCategoria>();

    public BRABELIX.Data.Services.PainelDoOrcamento Painel { get; private set; }
    /// <summary>
    /// The totals appear only when something is budgeted. A null Painel or an Orcado of zero hides
    /// them.
    /// </summary>
    public bool TemTotal => Painel is { Orcado: > 0 };
    /// <summary>
    /// A negative Sobra prints as 'Passou' followed by its absolute value, so a Sobra of -200 reads
    /// 'Passou R$ 200,00'.
    /// </summary>
    public string TotalFmt => Painel is { Orcado: > 0 } p
        ? $"Orçado R$ {p.Orcado.ToString("N2", Br)} · Gasto R$ {p.Gasto.ToString("N2", Br)} · {(p.Sobra >= 0 ? "Sobra R$ " + p.Sobra.ToString("N2", Br) : "Passou R$ " + (-p.Sobra).ToString("N2", Br))} ({p.Percentual.ToString("0", Br)}% usado)"
        : "";
    /// <summary>
    /// Capped at 100 for the progress bar, while the text keeps the real figure. At 130% used, the
    /// bar fills only to 100.
    /// </summary>
    public double TotalPercentual => Painel is { } p ? (double)Math.Min(100m, p.Percentual) : 0;
    /// <summary>
    /// Colour bands on Percentual: green up to 80, amber above 80 up to 100, and red above 100.
    /// Exactly 80 is green and exactly 100 is amber. All three flags are false when TemTotal is
    /// false.
    /// </summary>
    public bool TotalVerde => TemTotal && Painel.Percentual <= 80m;
    public bool TotalAmbar => TemTotal && Painel.Percentual > 80m && Painel.Percentual <= 100m;
    public bool TotalVermelho => TemTotal && Painel.Percentual > 100m;
    /// <summary>
    /// Spending in categories without a ceiling is reported apart from the total and is hidden when
    /// it is zero.
    /// </summary>
    public string ForaDoOrcadoFmt => Painel is { GastoSemTeto: > 0 } p
        ? $"Fora do orçado: R$ {p.GastoSemTeto.ToString("N2", Br)} em {BRABELIX.App.Services.Plural.De(p.CategoriasSemTetoComGasto, "categoria sem teto", "categorias sem teto")}."
        : "";
    public bool TemForaDoOrcado => ForaDoOrcadoFmt.Length > 0;

    public bool MostrarSemGasto
    {
        get => _mostrarSemGasto;
        // Toggling re-runs Recarregar, because lines without spending are filtered while the list
        // is built, not by the view.
        set { if (SetProperty(ref _mostrarSemGasto, value)) Recarregar(); }
    }
    private bool _mostrarSemGasto;
    /// <summary>
    /// Counts the lines that have no ceiling and zero spending, whatever the toggle is set to. The
    /// toggle label shows this count.
    /// </summary>
    public int QuantasSemGasto { get; private set; }
    public bool TemSemGasto => QuantasSemGasto > 0;
    public string MostrarSemGastoRotulo => _mostrarSemGasto
        ? "Esconder as categorias sem gasto"
        : $"Mostrar as categorias sem gasto ({QuantasSemGasto})";

    public IReadOnlyList<string> RotulosDeCategoria => CategoriasDeDespesa.Select(c => c.Nome).ToList();
    /// <summary>
    /// The last feedback message from a command; null clears it. The setter raises nothing, so each
    /// writer calls NotificarOrcado afterwards.
    /// </summary>
    public string ResultadoOrcado { get; private set; }

    // Definir/alterar o teto de UMA linha: grava e recarrega — os totais e o percentual
    // atualizam na hora.
    public RelayCommand<LinhaOrcamentoVM> GravarTetoCommand => _cmdGravarTeto ??= new RelayCommand<LinhaOrcamentoVM>(linha =>
    {
        // Checks run in this order: write permission, parsing, upper bound, then owner. Each
        // failure puts its message in ResultadoOrcado and stops before anything is written.
        if (linha == null) return;
        // Any exception from ExigirEscrita becomes the feedback, and the command stops there.
        try { ExigirEscrita(); }
        catch (Exception ex) { ResultadoOrcado = ex.Message; NotificarOrcado(); return; }
        var v = DinheiroDigitado.Ler(linha.TetoDigitado);
        // Zero and negative values are refused, using the parser's message or, when it gives none,
        // a hint with an example value.
        if (!v.EhOk || v.Valor <= 0)
        {
            ResultadoOrcado = "«" + linha.Categoria + "»: " + (v.Mensagem ?? "valor inválido — informe o teto (ex.: 800,00).");
            NotificarOrcado();
            return;
        }
        if (v.Valor > TetoMaximo)
        {
            ResultadoOrcado = $"«{linha.Categoria}»: teto grande demais. O máximo é {TetoMaximo.ToString("N2", Br)}.";
            NotificarOrcado();
            return;
        }
        // The owner of the ceiling comes from the current visão and the owners already recorded on
        // the line. The visão may refuse instead of naming an owner.
        var dono = DonoDoGesto(linha);
        if (!dono.Ok) { ResultadoOrcado = "«" + linha.Categoria + "»: " + dono.Recusa; NotificarOrcado(); return; }
        // The ceiling is stored negated, because an expense's orcado is negative. The Orcado < 0
        // checks below and Math.Abs in LerBase read it that way.
        _svc.DefinirOrcado(linha.L.CategoriaId, Ano, Mes, -v.Valor, dono.Dono);
        // Reloads before building the message, so the note below is computed from the updated
        // Painel.
        Recarregar();
        ResultadoOrcado = $"«{linha.Categoria}»: teto de {v.Valor.ToString("N2", Br)} para {Mes:D2}/{Ano}."
            + (Painel is not { } p || p.Orcadas.Count(o => o.Orcado < 0) <= _svc.LinhasDeCima(p.Orcadas.Where(o => o.Orcado < 0).ToList()).Count
                ? "" : " O total conta só a categoria de cima: a que está dentro dela, com teto próprio, não soma de novo.");
        NotificarOrcado();
    });

    /// <summary>
    /// Raises the feedback together with Vazio and MensagemVazio, since a write can also change
    /// whether the list is empty.
    /// </summary>
    private void NotificarOrcado()
    {
        foreach (var n in new[] { nameof(ResultadoOrcado), nameof(Vazio), nameof(MensagemVazio) })
            OnPropertyChanged(n);
    }

    /// <summary>
    /// Rebuilds the whole screen for Ano, Mes and the visão. AtualizarPessoas runs first because it
    /// may reset a visão whose person no longer exists before the panel is read with it.
    /// AtualizarMontar runs after the panel, because LerBase reads Painel's ceilings.
    /// </summary>
    public void Recarregar()
    {
        AtualizarPessoas();
        Linhas.Clear();
        Painel = _svc.Painel(Ano, Mes, _visao);
        // The 'de quem' column appears when people exist and the visão is not exactly one person,
        // that is for Família or several people.
        bool mostraDeQuem = _pessoas.Count > 0 && _visao.Pessoas is not { Count: 1 };
        // Lines with a ceiling get all three commands. The lines without one, added below, get no
        // TirarTetoCommand.
        foreach (var l in Painel.Orcadas)
            Linhas.Add(new LinhaOrcamentoVM(l)
            {
                AlternarSobraCommand = AlternarSobraCommand,
                GravarTetoCommand = GravarTetoCommand,
                TirarTetoCommand = TirarTetoCommand,
                MostraDeQuem = mostraDeQuem,
            });
        QuantasSemGasto = Painel.SemTeto.Count(l => l.Realizado == 0m);
        // A line with no ceiling and zero spending is listed only when MostrarSemGasto is on.
        foreach (var l in Painel.SemTeto.Where(l => _mostrarSemGasto || l.Realizado != 0m))
            Linhas.Add(new LinhaOrcamentoVM(l)
            {
                AlternarSobraCommand = AlternarSobraCommand,
                GravarTetoCommand = GravarTetoCommand,
            });

        // Entries with an impossible date are left out of the actual figures. The warning reports
        // how many there are and their value.
        var (descartados, valorDescartado) = _svc.DescartadosDoMes(Ano, Mes, _visao);
        AvisoDeDescarte = descartados == 0 ? "" :
            $"{Plural.De(descartados, "lançamento", "lançamentos")} deste mês com data impossível ficaram FORA do realizado "
            + $"({valorDescartado.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))}) — o desvio acima está otimista. Corrija a data no extrato.";
        // Uncategorized outflows are likewise outside every line. Their count and value feed a
        // separate warning.
        var (semCategoria, valorSemCategoria) = _svc.SemCategoriaDoMes(Ano, Mes, _visao);
        SemCategoriaFmt = semCategoria == 0 ? "" :
            Plural.De(semCategoria, "lançamento", "lançamentos") + " sem categoria neste mês ("
            + valorSemCategoria.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))
            + " saíram) — fora de toda linha acima. Categorize-os no extrato.";
        foreach (var n in new[] { nameof(AvisoDeDescarte), nameof(TemAvisoDeDescarte), nameof(SemCategoriaFmt), nameof(TemSemCategoria), nameof(MostraSemCategoria) })
            OnPropertyChanged(n);

        CategoriasDeDespesa = _categorias.Listar().Where(c => c.Natureza == "despesa" && c.Ativa).ToList();
        // Notifies in one batch after all derived values are set, so the bindings read the updated
        // totals together.
        foreach (var n in new[]
                 {
                     nameof(RotulosDeCategoria), nameof(Vazio), nameof(Painel), nameof(TemTotal), nameof(TotalFmt),
                     nameof(TotalPercentual), nameof(TotalVerde), nameof(TotalAmbar), nameof(TotalVermelho),
                     nameof(ForaDoOrcadoFmt), nameof(TemForaDoOrcado), nameof(QuantasSemGasto), nameof(TemSemGasto),
                     nameof(MostrarSemGastoRotulo),
                 })
            OnPropertyChanged(n);
        AtualizarUsoPorCategoria();
        AtualizarMontar();
        AtualizarDestino();
    }

    /// <summary>
    /// Public write that takes the value as given, with no sign change and no validation. It uses
    /// the owner the visão assigns to new ceilings and reloads afterwards.
    /// </summary>
    public void DefinirOrcado(long categoriaId, decimal valor)
    {
        _svc.DefinirOrcado(categoriaId, Ano, Mes, valor, _visao.PessoaDoTetoNovo);
        Recarregar();
    }

    /// <summary>Tira a linha do orçamento só neste mês: sem teto, os outros meses ficam como estão.</summary>
    public RelayCommand<LinhaOrcamentoVM> TirarTetoCommand => _cmdTirarTeto ??= new RelayCommand<LinhaOrcamentoVM>(linha =>
    {
        // Only lines with a ceiling can lose it; a null line or a line without a ceiling is
        // ignored.
        if (linha == null || !linha.TemTeto) return;
        try { ExigirEscrita(); }
        catch (Exception ex) { ResultadoOrcado = ex.Message; NotificarOrcado(); return; }
        var dono = DonoDoGesto(linha);
        if (!dono.Ok) { ResultadoOrcado = "«" + linha.Categoria + "»: " + dono.Recusa; NotificarOrcado(); return; }
        // Removes the ceiling for this month only, for the owner chosen by DonoDoGesto.
        _svc.TirarDoOrcamento(linha.L.CategoriaId, Ano, Mes, dono.Dono);
        // The message is built from the old line object before Recarregar replaces the rows. It
        // mentions that the category stays listed as 'sem teto' when it had spending.
        ResultadoOrcado = $"«{linha.Categoria}» saiu do orçamento de {Mes:D2}/{Ano}: sem teto neste mês"
            + (linha.L.Realizado != 0m ? " (o gasto dela segue na lista, como «sem teto»)" : "")
            + ". Os outros meses ficam como estão.";
        Recarregar();
        NotificarOrcado();
    });

    public RelayCommand<LinhaOrcamentoVM> AlternarSobraCommand => _cmdAlternarSobra ??= new RelayCommand<LinhaOrcamentoVM>(linha =>
    {
        if (linha == null) return;
        try { ExigirEscrita(); }
        catch (Exception ex) { ResultadoOrcado = ex.Message; NotificarOrcado(); return; }
        bool leva = !linha.LevaSobra;
        // The carry-over flag belongs to the category alone: DefinirLevaSobra takes no month or
        // owner, so flipping it affects every month.
        _svc.DefinirLevaSobra(linha.L.CategoriaId, leva);
        ResultadoOrcado = leva
            ? "«" + linha.Categoria + "»: o que sobrar do teto passa ao mês seguinte."
            : "«" + linha.Categoria + "»: a sobra não passa mais ao mês seguinte.";
        Recarregar();
        NotificarOrcado();
    });

    /// <summary>
    /// Actual spending of one category in the open month, filtered by the current visão.
    /// </summary>
    public decimal RealizadoDe(long categoriaId) => _svc.RealizadoDaCategoria(categoriaId, Ano, Mes, _visao);

    // Os três números grandes do topo: orçado, gasto e sobra.
    private static string Reais(decimal v) => "R$ " + v.ToString("N2", Br);

    /// <summary>
    /// The three big figures show '—' when nothing is budgeted, which matches TemTotal.
    /// </summary>
    public string OrcadoGrandeFmt => Painel is { Orcado: > 0 } p ? Reais(p.Orcado) : "—";

    public string OrcadoDetalhe => Painel is { Orcado: > 0 } p
        ? "em " + Plural.De(p.Orcadas.Count(l => l.TemTeto), "categoria com teto", "categorias com teto")
        : "";

    public string GastoGrandeFmt => Painel is { Orcado: > 0 } p ? Reais(p.Gasto) : "—";

    public string GastoDetalhe => Painel is { Orcado: > 0 } p ? p.Percentual.ToString("0", Br) + "% do orçado" : "";

    /// <summary>
    /// Shows the sign explicitly: '+' for leftover, a U+2212 minus with the absolute value when
    /// over, and no sign for zero. A Sobra of -150 shows '−R$ 150,00'.
    /// </summary>
    public string SobraGrandeFmt => Painel is { Orcado: > 0 } p
        ? p.Sobra > 0 ? "+" + Reais(p.Sobra) : p.Sobra < 0 ? "−" + Reais(-p.Sobra) : Reais(0m)
        : "—";

    public string SobraDetalhe => Painel is { Orcado: > 0 } p
        ? p.Sobra >= 0 ? "o que ainda cabe no orçado" : "passou do orçado"
        : "";

    /// <summary>
    /// Style class for the leftover figure: 'pos' or 'neg', and null both for exactly zero and for
    /// no budget.
    /// </summary>
    public string SobraClasse => Painel is { Orcado: > 0 } p
        ? p.Sobra > 0 ? "pos" : p.Sobra < 0 ? "neg" : null
        : null;

    private void AtualizarUsoPorCategoria()
    {
        // Keeps only lines with a ceiling and a negative Disponivel, passing the negated
        // Disponivel as the third value. Results are sorted by percentage used, highest first,
        // with ties ordered by name, ignoring case, in the current culture.
        UsoPorCategoria = Painel != null
            ? Painel.Orcadas
                .Where(l => l.TemTeto && l.Disponivel < 0m)
                .Select(l => new UsoDaCategoria(l.Categoria, l.Gasto, -l.Disponivel, l.PercentualUsado))
                .OrderByDescending(u => u.Percentual)
                .ThenBy(u => u.Categoria, StringComparer.CurrentCultureIgnoreCase)
                .ToList()
            : (IReadOnlyList<UsoDaCategoria>)Array.Empty<UsoDaCategoria>();
        var itens = UsoPorCategoria;
        // An empty list clears the chart instead of drawing empty bars.
        if (itens.Count == 0)
            GraficoDeUso.Esvaziar();
        else
            GraficoDeUso.Mostrar(
                GraficosDeUsoEImposto.BarrasDeUso(itens, 720d),
                GraficosDeUsoEImposto.DescreverBarrasDeUso(MesFmt, itens),
                GraficosDeUsoEImposto.TabelaDeUso(itens),
                (largura, _) => GraficosDeUsoEImposto.BarrasDeUso(itens, largura));
        foreach (var n in new[]
                 {
                     nameof(OrcadoGrandeFmt), nameof(OrcadoDetalhe), nameof(GastoGrandeFmt), nameof(GastoDetalhe),
                     nameof(SobraGrandeFmt), nameof(SobraDetalhe), nameof(SobraClasse), nameof(UsoPorCategoria),
                 })
            OnPropertyChanged(n);
    }

    // Montar o orçamento pelo histórico, em passos.
    private BRABELIX.Data.Services.BaseDoOrcamento _base12;
    /// <summary>
    /// Whether the wizard panel is open. It is changed through MontarAberto so the two button flags
    /// refresh.
    /// </summary>
    private bool _montarAberto;
    private BRABELIX.Data.Services.CalculoDoOrcamento _calculo;
    /// <summary>
    /// Rounding step in reais: 0, 10, 50 or 100, where 0 means no rounding.
    /// </summary>
    private int _passoDoArredondamento;
    /// <summary>
    /// The base, calculation and rounding that the current ItensDoMontar were built from; null
    /// forces a rebuild.
    /// </summary>
    private (int Meses, BRABELIX.Data.Services.CalculoDoOrcamento Calculo, int Arredondamento)? _chaveDosItens;
    private int _passo = 1;
    private string _mensagemDoMontar = "";
    /// <summary>
    /// Bases read for 3, 6 and 12 months. They are filled when the wizard opens and reused by every
    /// step.
    /// </summary>
    private readonly Dictionary<int, BRABELIX.Data.Services.BaseDoOrcamento> _bases = new();
    /// <summary>
    /// Wizard defaults: a 6-month base and scope 3, which writes twelve months.
    /// </summary>
    private int _baseMeses = 6;
    private int _alcance = 3;

    public ObservableCollection<ItemDoMontarVM> ItensDoMontar { get; } = new();
    public string ResumoDoMontar { get; private set; } = "";

    /// <summary>
    /// A date in month 3 gives 'mar/' followed by its year.
    /// </summary>
    private static string MesAno(DateTime d) => $"{MesCurto[d.Month - 1]}/{d.Year}";

    /// <summary>
    /// Expects exactly yyyy-MM; any other text throws FormatException.
    /// </summary>
    private static string MesAno(string aaaaMm) => MesAno(DateTime.ParseExact(aaaaMm, "yyyy-MM", CultureInfo.InvariantCulture));

    /// <summary>O mês de referência da base: o mês aberto, mas nunca depois do mês de hoje.</summary>
    private (int Ano, int Mes) ReferenciaDaBase()
    {
        // Both dates are reduced to the first day of their month, so the comparison is by month.
        // Opening a future month makes the base end at the current month.
        var hoje = DateTime.ParseExact(_hojeIso, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var aberto = new DateTime(Ano, Mes, 1);
        var atual = new DateTime(hoje.Year, hoje.Month, 1);
        var referencia = aberto < atual ? aberto : atual;
        return (referencia.Year, referencia.Month);
    }

    /// <summary>
    /// Reads history ending at the reference month. When that is the open month, the result is used
    /// as is. Otherwise, as when a future month is open, JaOrcado and CobertaPor are redone from
    /// the open month's Painel, so the wizard warns about the ceilings of the month being written.
    /// </summary>
    private BRABELIX.Data.Services.BaseDoOrcamento LerBase(int meses)
    {
        var (ano, mes) = ReferenciaDaBase();
        var lida = new OrcamentoPeloHistorico(_conn).Base(ano, mes, meses, _visao);
        if (ano == Ano && mes == Mes) return lida;
        // A base é de outro mês: o que já tem teto é o do mês aberto.
        var tetos = Painel?.Orcadas.ToDictionary(l => l.CategoriaId, l => Math.Abs(l.Orcado)) ?? new Dictionary<long, decimal>();
        var porId = _categorias.Listar().ToDictionary(c => c.Id);
        return lida with
        {
            Categorias = lida.Categorias
                .Select(g => g with
                {
                    JaOrcado = tetos.TryGetValue(g.CategoriaId, out var teto) ? teto : (decimal?)null,
                    CobertaPor = CategoriaDeCimaComTeto(g.CategoriaId, porId, tetos),
                })
                .ToList(),
        };
    }

    /// <summary>O nome da categoria mais próxima acima desta que já tem teto no mês, ou null.</summary>
    private static string CategoriaDeCimaComTeto(long categoriaId, Dictionary<long, BRABELIX.Data.Domain.Categoria> porId, Dictionary<long, decimal> tetos)
    {
        // vistos stops the walk if the parent chain loops back, so a cycle ends with null instead
        // of going around forever.
        var vistos = new HashSet<long>();
        // A category not in the list has no parent to follow, so the answer is null.
        long? paiId = porId.TryGetValue(categoriaId, out var categoria) ? categoria.PaiId : null;
        while (paiId is long id && vistos.Add(id) && porId.TryGetValue(id, out var pai))
        {
            // Returns the nearest ancestor that has a ceiling. For A above B above C, with
            // ceilings on both A and B, C reports B.
            if (tetos.ContainsKey(id)) return pai.Nome;
            paiId = pai.PaiId;
        }
        return null;
    }

    /// <summary>
    /// Needs a 12-month base that allows building and a visão that can own new ceilings. _base12
    /// stays null until the first AtualizarMontar.
    /// </summary>
    public bool PodeMontar => (_base12?.DaParaMontar ?? false) && _visao.GravaTetoNovo;
    public bool BotaoDeMontarPrincipal => !MontarAberto && Vazio;
    public bool BotaoDeMontarSecundario => !MontarAberto && !Vazio;

    public string MotivoDeNaoMontar
    {
        get
        {
            // The visão reason is checked first. The history reason applies only once a base has
            // been read.
            if (!_visao.GravaTetoNovo)
                return "Para montar o orçamento pelo histórico, escolha no topo a Família ou uma pessoa só: cada teto é de uma pessoa.";
            if (_base12 != null && !_base12.DaParaMontar)
                return "Para montar o orçamento pelo histórico, o BRABELIX precisa de pelo menos 2 meses completos com gasto categorizado "
                    + $"(hoje há {Plural.De(_base12.MesesComGasto, "mês", "meses")} nos últimos 12): importe ou categorize os extratos dos últimos meses.";
            return "";
        }
    }

    public bool TemMotivoDeNaoMontar => MotivoDeNaoMontar.Length > 0;

    public string DicaDoMontar => Vazio
        ? "Este mês ainda não tem orçamento: o BRABELIX pode propor um pelo que você gastou nos últimos meses, e você confirma."
        : "O BRABELIX propõe um teto por categoria pelo que você gastou nos últimos meses, e você confirma.";

    private void AtualizarMontar()
    {
        // Called from Recarregar, so the 12-month base and the reasons derived from it follow each
        // reload.
        _base12 = LerBase(12);
        foreach (var n in new[]
                 {
                     nameof(PodeMontar), nameof(MotivoDeNaoMontar), nameof(TemMotivoDeNaoMontar), nameof(DicaDoMontar),
                     nameof(BotaoDeMontarPrincipal), nameof(BotaoDeMontarSecundario),
                 })
            OnPropertyChanged(n);
    }

    public bool MontarAberto
    {
        get => _montarAberto;
        private set
        {
            if (SetProperty(ref _montarAberto, value))
            {
                OnPropertyChanged(nameof(BotaoDeMontarPrincipal));
                OnPropertyChanged(nameof(BotaoDeMontarSecundario));
            }
        }
    }

    public int PassoDoMontar
    {
        get => _passo;
        private set
        {
            // Any value is clamped to 1 through 6 before it is stored, so stepping back from 1 or
            // forward from 6 stays in range.
            _passo = Math.Clamp(value, 1, PassosDoMontar);
            foreach (var n in new[]
                     {
                         nameof(PassoDoMontar), nameof(EmPasso1), nameof(EmPasso2), nameof(EmPasso3), nameof(EmPasso4),
                         nameof(EmPasso5), nameof(EmPasso6), nameof(TituloDoPasso), nameof(PodeVoltar), nameof(PodeContinuar),
                     })
                OnPropertyChanged(n);
        }
    }

    public bool EmPasso1 => _passo == 1;
    public bool EmPasso2 => _passo == 2;
    public bool EmPasso3 => _passo == 3;
    public bool EmPasso4 => _passo == 4;
    public bool EmPasso5 => _passo == 5;
    public bool EmPasso6 => _passo == 6;
    public bool PodeVoltar => _passo > 1;
    public bool PodeContinuar => _passo < PassosDoMontar;

    public string TituloDoPasso => $"Passo {_passo} de {PassosDoMontar}: " + _passo switch
    {
        1 => "quais meses servem de base",
        2 => "como calcular o teto",
        3 => "arredondar o teto",
        4 => "quais categorias entram",
        5 => "para quais meses",
        _ => "confirmar",
    };

    public string MensagemDoMontar
    {
        get => _mensagemDoMontar;
        private set
        {
            // TemMensagemDoMontar is raised on every set, even when the text is unchanged.
            SetProperty(ref _mensagemDoMontar, value ?? "");
            OnPropertyChanged(nameof(TemMensagemDoMontar));
        }
    }

    public bool TemMensagemDoMontar => _mensagemDoMontar.Length > 0;

    public int BaseEscolhida => _baseMeses;

    private void EscolherBase(int meses)
    {
        _baseMeses = meses;
        // Choosing a base clears any step message, since that message may refer to the previous
        // base.
        MensagemDoMontar = "";
        foreach (var n in new[] { nameof(Base3), nameof(Base6), nameof(Base12), nameof(BaseEscolhida) })
            OnPropertyChanged(n);
    }

    /// <summary>
    /// Radio-style properties: a false write is ignored and only a true write picks the value, so
    /// unchecking one button never leaves no choice at all.
    /// </summary>
    public bool Base3 { get => _baseMeses == 3; set { if (value) EscolherBase(3); } }
    public bool Base6 { get => _baseMeses == 6; set { if (value) EscolherBase(6); } }
    public bool Base12 { get => _baseMeses == 12; set { if (value) EscolherBase(12); } }

    private string RotuloDaBase(int meses)
    {
        // Before the bases are read, the label has no range. Afterwards it shows the months
        // covered and how many of them had categorized spending.
        if (!_bases.TryGetValue(meses, out var b))
            return $"Os últimos {meses} meses completos";
        return $"Os últimos {meses} meses completos ({MesAno(b.Desde)} a {MesAno(b.Ate)}): "
            + (b.MesesComGasto == 0 ? "nenhum mês com gasto categorizado" : $"{b.MesesComGasto} de {meses} meses com gasto categorizado");
    }

    public string RotuloBase3 => RotuloDaBase(3);
    public string RotuloBase6 => RotuloDaBase(6) + " (o padrão)";
    public string RotuloBase12 => RotuloDaBase(12);

    public BRABELIX.Data.Services.CalculoDoOrcamento CalculoEscolhido => _calculo;

    private void EscolherCalculo(BRABELIX.Data.Services.CalculoDoOrcamento calculo)
    {
        _calculo = calculo;
        foreach (var n in new[] { nameof(CalculoMedia), nameof(CalculoMediana), nameof(CalculoMaior), nameof(CalculoEscolhido) })
            OnPropertyChanged(n);
    }

    public bool CalculoMedia
    {
        get => _calculo == BRABELIX.Data.Services.CalculoDoOrcamento.Media;
        set { if (value) EscolherCalculo(BRABELIX.Data.Services.CalculoDoOrcamento.Media); }
    }

    public bool CalculoMediana
    {
        get => _calculo == BRABELIX.Data.Services.CalculoDoOrcamento.Mediana;
        set { if (value) EscolherCalculo(BRABELIX.Data.Services.CalculoDoOrcamento.Mediana); }
    }

    public bool CalculoMaior
    {
        get => _calculo == BRABELIX.Data.Services.CalculoDoOrcamento.Maior;
        set { if (value) EscolherCalculo(BRABELIX.Data.Services.CalculoDoOrcamento.Maior); }
    }

    public int ArredondamentoEscolhido => _passoDoArredondamento;

    private void EscolherArredondamento(int passo)
    {
        _passoDoArredondamento = passo;
        foreach (var n in new[] { nameof(ArredondarNao), nameof(Arredondar10), nameof(Arredondar50), nameof(Arredondar100), nameof(ArredondamentoEscolhido) })
            OnPropertyChanged(n);
    }

    public bool ArredondarNao { get => _passoDoArredondamento == 0; set { if (value) EscolherArredondamento(0); } }
    public bool Arredondar10 { get => _passoDoArredondamento == 10; set { if (value) EscolherArredondamento(10); } }
    public bool Arredondar50 { get => _passoDoArredondamento == 50; set { if (value) EscolherArredondamento(50); } }
    public bool Arredondar100 { get => _passoDoArredondamento == 100; set { if (value) EscolherArredondamento(100); } }

    public string ExplicacaoDasCategorias =>
        "Desmarque o que não quer no orçamento e mude o valor, se quiser. A categoria que já tem teto neste mês e a de gasto pontual vêm desmarcadas, para nada passar por cima sem você querer.";

    /// <summary>
    /// Text for an item's origin, such as 'mediana de 6 meses'. Any calculation other than median
    /// or largest falls back to the average text.
    /// </summary>
    private string NomeDoCalculo(int meses) => _calculo switch
    {
        BRABELIX.Data.Services.CalculoDoOrcamento.Mediana => $"mediana de {meses} meses",
        BRABELIX.Data.Services.CalculoDoOrcamento.Maior => $"maior mês dos últimos {meses}",
        _ => $"média de {meses} meses",
    };

    /// <summary>Refaz os itens só quando a base, o cálculo ou o arredondamento mudaram: o que o usuário já editou fica.</summary>
    private void MontarItens()
    {
        // The key is the three choices that change a proposal. Leaving step 3 and coming back with
        // the same choices keeps the user's edits, while changing any of them rebuilds every item
        // and drops those edits.
        var chave = (_baseMeses, _calculo, _passoDoArredondamento);
        // An empty list is rebuilt even when the key is unchanged.
        if (_chaveDosItens == chave && ItensDoMontar.Count > 0) return;
        _chaveDosItens = chave;
        ItensDoMontar.Clear();
        // Without a base of the chosen size, the list stays empty and step 4 then refuses to
        // continue.
        if (!_bases.TryGetValue(_baseMeses, out var b)) return;
        foreach (var g in b.Categorias)
        {
            // Propor applies the chosen calculation to the monthly figures, and Arredondar then
            // applies the rounding step.
            decimal proposto = OrcamentoPeloHistorico.Propor(g.PorMes, _calculo);
            decimal arredondado = OrcamentoPeloHistorico.Arredondar(proposto, _passoDoArredondamento);
            string origem = $"{NomeDoCalculo(_baseMeses)}: {Reais(proposto)}; {g.MesesComGasto} de {_baseMeses} meses com gasto";
            string aviso;
            // The first matching warning wins, in this order: an existing ceiling, coverage by a
            // parent ceiling, one-off spending, then a zero result. Any warning leaves the item
            // unchecked; only items without a warning start checked.
            if (g.JaOrcado is decimal jaOrcado)
                aviso = "já tem teto de " + Reais(jaOrcado) + " neste mês: marque para trocar pelo valor ao lado";
            else if (g.CobertaPor is { } cobertaPor)
                aviso = "já entra no teto de " + cobertaPor + " neste mês";
            else if (g.Pontual)
                aviso = "gasto pontual: só um mês da base teve gasto";
            else if (arredondado <= 0m)
                aviso = "a mediana dá zero: a categoria teve gasto em poucos meses";
            else
                aviso = "";
            ItensDoMontar.Add(new ItemDoMontarVM(g, proposto, arredondado, origem, aviso, aviso.Length == 0));
        }
    }

    /// <summary>
    /// Scope of the write: 1 is only this month, 2 runs through December, and 3 covers twelve
    /// months.
    /// </summary>
    public bool SoEsteMes { get => _alcance == 1; set { if (value) EscolherAlcance(1); } }
    public bool AteDezembro { get => _alcance == 2; set { if (value) EscolherAlcance(2); } }
    public bool DozeMeses { get => _alcance == 3; set { if (value) EscolherAlcance(3); } }

    private void EscolherAlcance(int alcance)
    {
        _alcance = alcance;
        foreach (var n in new[] { nameof(SoEsteMes), nameof(AteDezembro), nameof(DozeMeses), nameof(QuantosMesesGravar) })
            OnPropertyChanged(n);
    }

    /// <summary>
    /// Counts the months written from the open month. In month 9, 'até dezembro' gives 13 - 9 = 4,
    /// that is set through dez.
    /// </summary>
    public int QuantosMesesGravar => _alcance switch
    {
        1 => 1,
        2 => 13 - Mes,
        _ => 12,
    };

    /// <summary>
    /// In December, 'até dezembro' would be the same as 'só este mês', so the option is hidden
    /// then.
    /// </summary>
    public bool TemAteDezembro => Mes < 12;
    public string RotuloSoEsteMes => "Só " + MesFmt;
    public string RotuloAteDezembro => $"De {MesAno(new DateTime(Ano, Mes, 1))} até dez/{Ano}";
    /// <summary>
    /// Twelve months from the open one end eleven months later. Starting in month 3, the range ends
    /// in month 2 of the next year.
    /// </summary>
    public string RotuloDozeMeses => $"Os próximos 12 meses ({MesAno(new DateTime(Ano, Mes, 1))} a {MesAno(new DateTime(Ano, Mes, 1).AddMonths(11))})";
    public string ExplicacaoDosMeses => "Nos meses seguintes, a categoria que já tem teto fica como está.";

    public string SemCategoriaDoMontar { get; private set; } = "";
    public string TrocasDoMontar { get; private set; } = "";
    public bool TemSemCategoriaDoMontar => SemCategoriaDoMontar.Length > 0;
    public bool TemTrocasDoMontar => TrocasDoMontar.Length > 0;

    private List<(ItemDoMontarVM Item, decimal Valor)> Escolhidas(out string recusa)
    {
        // Returns the checked items with their parsed values, or null with recusa set. The first
        // checked item whose value is invalid or not positive stops the scan, and an empty
        // selection is refused too.
        recusa = null;
        var escolhidas = new List<(ItemDoMontarVM Item, decimal Valor)>();
        foreach (var item in ItensDoMontar.Where(x => x.Marcado))
        {
            var v = DinheiroDigitado.Ler(item.ValorDigitado);
            if (!v.EhOk || v.Valor <= 0m)
            {
                recusa = "«" + item.Categoria + "»: " + (v.Mensagem ?? "informe o teto (ex.: 800,00) ou desmarque a categoria.");
                return null;
            }
            escolhidas.Add((item, v.Valor));
        }
        if (escolhidas.Count == 0)
        {
            recusa = "Marque pelo menos uma categoria para entrar no orçamento.";
            return null;
        }
        return escolhidas;
    }

    private void MontarResumo()
    {
        // The summary treats a refused selection as empty instead of failing.
        var escolhidas = Escolhidas(out _) ?? new List<(ItemDoMontarVM Item, decimal Valor)>();
        decimal total = OrcamentoPeloHistorico.TotalPorMes(escolhidas.Select(e => e.Valor));
        var inicio = new DateTime(Ano, Mes, 1);
        // The last month written is QuantosMesesGravar - 1 months after the open one. With a count
        // of 1, start and end are the same and the text says 'só em'.
        var fim = inicio.AddMonths(QuantosMesesGravar - 1);
        string periodo = QuantosMesesGravar == 1 ? "só em " + MesAno(inicio) : "de " + MesAno(inicio) + " a " + MesAno(fim);
        ResumoDoMontar = $"{Reais(total)} por mês em {Plural.De(escolhidas.Count, "categoria", "categorias")}, {periodo}.";

        var b = _bases.TryGetValue(_baseMeses, out var lida) ? lida : null;
        var fora = new List<string>();
        // Reports money the base could not place: uncategorized outflows, with their count, and
        // spending in archived categories.
        if (b != null && b.SemCategoria > 0m)
            fora.Add(Reais(b.SemCategoria) + " sem categoria não entrou (" + Plural.De(b.LancamentosSemCategoria, "saída", "saídas") + " na base): categorize no extrato para entrar.");
        if (b != null && b.Arquivadas > 0m)
            fora.Add(Reais(b.Arquivadas) + " em categorias arquivadas também ficou de fora.");
        SemCategoriaDoMontar = string.Join(" ", fora);

        // Lists each chosen item that replaces an existing ceiling in the open month, with the old
        // and new value.
        var trocas = escolhidas.Where(e => e.Item.G.JaOrcado.HasValue).ToList();
        TrocasDoMontar = trocas.Count == 0 ? "" :
            "O teto de " + string.Join(", ", trocas.Select(t =>
                $"{t.Item.Categoria} em {MesAno(inicio)} passa de {Reais(t.Item.G.JaOrcado.Value)} a {Reais(t.Valor)}")) + ".";
        foreach (var n in new[] { nameof(ResumoDoMontar), nameof(SemCategoriaDoMontar), nameof(TemSemCategoriaDoMontar), nameof(TrocasDoMontar), nameof(TemTrocasDoMontar) })
            OnPropertyChanged(n);
    }

    public RelayCommand AbrirMontarCommand => _cmdAbrirMontar ??= new RelayCommand(() =>
    {
        // Opening re-reads all three bases, so the wizard reflects the current data and visão, and
        // _base12 is kept in step with them.
        _bases.Clear();
        foreach (var meses in new[] { 3, 6, 12 })
            _bases[meses] = LerBase(meses);
        _base12 = _bases[12];
        foreach (var n in new[] { nameof(PodeMontar), nameof(MotivoDeNaoMontar), nameof(TemMotivoDeNaoMontar) })
            OnPropertyChanged(n);
        // When building is not possible, the reason goes to the main feedback and the wizard stays
        // closed.
        if (!PodeMontar)
        {
            ResultadoOrcado = MotivoDeNaoMontar;
            NotificarOrcado();
            return;
        }
        // The default base is 6 months when it has enough data, otherwise 12. The 12-month base is
        // known to allow building, because PodeMontar has just passed.
        EscolherBase(_bases[6].DaParaMontar ? 6 : 12);
        // Forgets the earlier items and their key, so step 3 builds fresh ones for this opening.
        _chaveDosItens = null;
        ItensDoMontar.Clear();
        MensagemDoMontar = "";
        foreach (var n in new[]
                 {
                     nameof(RotuloBase3), nameof(RotuloBase6), nameof(RotuloBase12), nameof(RotuloSoEsteMes),
                     nameof(RotuloAteDezembro), nameof(RotuloDozeMeses), nameof(TemAteDezembro), nameof(QuantosMesesGravar),
                 })
            OnPropertyChanged(n);
        // A scope of 'até dezembro' left from an earlier opening becomes 'só este mês' when the
        // open month is December.
        if (!TemAteDezembro && _alcance == 2) EscolherAlcance(1);
        PassoDoMontar = 1;
        MontarAberto = true;
    });

    public RelayCommand FecharMontarCommand => _cmdFecharMontar ??= new RelayCommand(() =>
    {
        MontarAberto = false;
        MensagemDoMontar = "";
    });

    public RelayCommand VoltarMontarCommand => _cmdVoltarMontar ??= new RelayCommand(() =>
    {
        MensagemDoMontar = "";
        // PodeVoltar hides the button on step 1, and the clamp keeps the step at 1 in any case.
        PassoDoMontar = _passo - 1;
    });

    public RelayCommand ContinuarMontarCommand => _cmdContinuarMontar ??= new RelayCommand(() =>
    {
        MensagemDoMontar = "";
        // Validation happens on leaving a step. Step 1 needs a base that allows building, step 3
        // builds the items shown in step 4, step 4 needs a valid selection, and step 5 builds the
        // summary shown in step 6. Step 2 passes straight through.
        switch (_passo)
        {
            case 1:
                if (!_bases.TryGetValue(_baseMeses, out var b) || !b.DaParaMontar)
                {
                    // b is null when that base was never read, and the count then shows zero.
                    MensagemDoMontar = $"Os últimos {_baseMeses} meses têm só {Plural.De(b?.MesesComGasto ?? 0, "mês", "meses")} com gasto categorizado: escolha uma base "
                        + "maior, ou importe ou categorize os extratos dos últimos meses.";
                    return;
                }
                break;
            case 3:
                MontarItens();
                break;
            case 4:
                if (Escolhidas(out var recusa) == null)
                {
                    MensagemDoMontar = recusa ?? "";
                    return;
                }
                break;
            case 5:
                MontarResumo();
                break;
        }
        PassoDoMontar = _passo + 1;
    });

    public RelayCommand CriarOrcamentoCommand => _cmdCriarOrcamento ??= new RelayCommand(() =>
    {
        // The final write checks write permission and validates the selection again; a failure is
        // shown inside the wizard, not in the main feedback.
        try { ExigirEscrita(); }
        catch (Exception ex) { MensagemDoMontar = ex.Message; return; }
        var escolhidas = Escolhidas(out var recusa);
        if (escolhidas == null)
        {
            MensagemDoMontar = recusa ?? "";
            return;
        }
        // Gravar receives the positive values, the start month, the number of months and the owner
        // for new ceilings. Its result says how many categories were written and how many months
        // kept an existing ceiling.
        var gravacao = new OrcamentoPeloHistorico(_conn).Gravar(
            escolhidas.Select(e => (e.Item.G.CategoriaId, e.Valor)).ToList(),
            Ano, Mes, QuantosMesesGravar, _visao.PessoaDoTetoNovo);
        var inicio = new DateTime(Ano, Mes, 1);
        string periodo = QuantosMesesGravar == 1 ? "em " + MesAno(inicio) : "de " + MesAno(inicio) + " a " + MesAno(inicio.AddMonths(QuantosMesesGravar - 1));
        // Closes the wizard and reloads before composing the message, so the totals on screen
        // already include the new ceilings.
        MontarAberto = false;
        Recarregar();
        ResultadoOrcado = "Orçamento criado pelo histórico: " + Plural.De(gravacao.Categorias, "categoria gravada", "categorias gravadas") + " " + periodo
            + (gravacao.MesesPreservados == 0 ? "."
                : gravacao.MesesPreservados == 1 ? " (1 mês que já tinha teto ficou como estava)."
                : $" ({gravacao.MesesPreservados} meses que já tinham teto ficaram como estavam).");
        NotificarOrcado();
    });

    // Visão do orçamento: a Família, uma pessoa ou várias, e o dono dos tetos sem pessoa.
    private BRABELIX.Data.Services.VisaoDoOrcamento _visao = BRABELIX.Data.Services.VisaoDoOrcamento.Familia;
    /// <summary>
    /// People known to the budget, reread by AtualizarPessoas. The list is empty on a database
    /// error, which hides the visão selector.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<BRABELIX.Data.Services.PessoaDoOrcamento> _pessoas
        = System.Array.Empty<BRABELIX.Data.Services.PessoaDoOrcamento>();
    /// <summary>
    /// The options and their labels start with Família alone; AtualizarPessoas replaces both
    /// together.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<OpcaoDaVisao> _opcoesDaVisao = new[]
    {
        new OpcaoDaVisao("Família (todas as pessoas físicas)", null, false),
    };
    private System.Collections.Generic.IReadOnlyList<string> _rotulosDaVisao = new[] { "Família (todas as pessoas físicas)" };
    private System.Collections.Generic.IReadOnlyList<string> _rotulosDoDono = System.Array.Empty<string>();
    /// <summary>
    /// True while the multi-person picker is open.
    /// </summary>
    private bool _escolhendo;
    private bool _donoAberto;
    /// <summary>
    /// The last preview of the owner change, with the owner id and the sorted category ids it was
    /// made for.
    /// </summary>
    private BRABELIX.Data.Services.DonoDasLinhas _previa;
    private (long Dono, string Linhas)? _chaveDaPrevia;
    /// <summary>
    /// Set while AtualizarPessoas notifies, so the combo writing its index back does not change the
    /// visão.
    /// </summary>
    private bool _relendo;

    public ObservableCollection<PessoaParaEscolherVM> PessoasParaEscolher { get; } = new();
    private string _mensagemDaEscolha = "";
    private System.Collections.Generic.IReadOnlyList<BRABELIX.Data.Services.CategoriaSemDono> _semDono
        = System.Array.Empty<BRABELIX.Data.Services.CategoriaSemDono>();
    public ObservableCollection<CategoriaSemDonoVM> CategoriasSemDono { get; } = new();

    /// <summary>
    /// -1 means no person has been chosen yet.
    /// </summary>
    private int _donoEscolhido = -1;

    public string PreviaDoDonoFmt { get; private set; } = "";

    private string _mensagemDoDono = "";

    public BRABELIX.Data.Services.VisaoDoOrcamento Visao => _visao;

    public IReadOnlyList<BRABELIX.Data.Services.PessoaDoOrcamento> PessoasDoOrcamento => _pessoas;

    private IReadOnlyList<BRABELIX.Data.Services.PessoaDoOrcamento> LerPessoas()
    {
        // A SqliteException yields an empty list instead of failing the whole screen.
        try { return _svc.Pessoas(); }
        catch (SqliteException) { return Array.Empty<BRABELIX.Data.Services.PessoaDoOrcamento>(); }
    }

    private static string RotuloDaPessoa(BRABELIX.Data.Services.PessoaDoOrcamento p)
        => p.Juridica ? p.Nome + " (empresa)" : p.Nome + " (pessoa física)";

    public IReadOnlyList<OpcaoDaVisao> OpcoesDaVisao => _opcoesDaVisao;
    public IReadOnlyList<string> RotulosDaVisao => _rotulosDaVisao;

    private static IReadOnlyList<OpcaoDaVisao> MontarOpcoes(IReadOnlyList<BRABELIX.Data.Services.PessoaDoOrcamento> pessoas)
    {
        // Família comes first, then one option per person, then 'Escolher pessoas…' only when at
        // least two people are not legal entities. One person plus one company give three options
        // and no picker.
        var opcoes = new List<OpcaoDaVisao> { new OpcaoDaVisao("Família (todas as pessoas físicas)", null, false) };
        foreach (var p in pessoas)
            opcoes.Add(new OpcaoDaVisao(RotuloDaPessoa(p), p, false));
        if (pessoas.Count(p => !p.Juridica) >= 2)
            opcoes.Add(new OpcaoDaVisao("Escolher pessoas…", null, true));
        return opcoes;
    }

    public bool MostraSeletorDaVisao => _pessoas.Count > 0;

    public int VisaoEscolhida
    {
        get
        {
            var opcoes = OpcoesDaVisao;
            // While the picker is open or the visão holds several people, the index points at the
            // picker option. If that option does not exist, the code falls through to the checks
            // below.
            if (_escolhendo || _visao.Pessoas is { Count: > 1 })
            {
                int escolher = opcoes.ToList().FindIndex(x => x.Escolher);
                if (escolher >= 0) return escolher;
            }
            if (_visao.EhFamilia) return 0;
            long id = _visao.Pessoas[0];
            // A single-person visão maps to that person's option; an id that is not found maps to
            // Família at index 0.
            int i = opcoes.ToList().FindIndex(x => x.Pessoa != null && x.Pessoa.Id == id);
            return i >= 0 ? i : 0;
        }
        set
        {
            var opcoes = OpcoesDaVisao;
            // Ignores writes during a reread and out-of-range indexes such as -1.
            if (_relendo || value < 0 || value >= opcoes.Count) return;
            var opcao = opcoes[value];
            // Choosing the picker option only opens the picker; the visão changes later through
            // VerPessoasCommand.
            if (opcao.Escolher)
            {
                if (!_escolhendo) AbrirEscolha();
                return;
            }
            // Choosing the current option again does nothing, except while the picker is open,
            // where it also closes the picker.
            if (value == VisaoEscolhida && !_escolhendo) return;
            _escolhendo = false;
            var p = opcao.Pessoa;
            EscolherVisao(p != null
                ? BRABELIX.Data.Services.VisaoDoOrcamento.DaPessoa(p.Id, p.Juridica)
                : BRABELIX.Data.Services.VisaoDoOrcamento.Familia);
        }
    }

    public void EscolherVisao(BRABELIX.Data.Services.VisaoDoOrcamento visao)
    {
        // A new visão clears the feedback and closes the wizard, because bases and ceilings depend
        // on who is being viewed.
        _visao = visao;
        ResultadoOrcado = null;
        FecharMontarCommand.Execute(null);
        Recarregar();
        NotificarVisao();
    }

    private void NotificarVisao()
    {
        foreach (var n in new[]
                 {
                     nameof(Visao), nameof(VisaoEscolhida), nameof(EscolhaAberta), nameof(DeQuemDaVisao),
                     nameof(EhFamilia), nameof(NaEmpresa), nameof(ResultadoOrcado), nameof(TemDestino),
                 })
            OnPropertyChanged(n);
    }

    public bool EhFamilia => _visao.EhFamilia;
    public bool NaEmpresa => _visao.DaEmpresa;

    public string DeQuemDaVisao
    {
        get
        {
            if (_visao.EhFamilia)
                return "Família: os tetos das pessoas físicas e os sem pessoa; o gasto das contas da família (as contas sem titular entram). As empresas ficam fora.";
            // Names come from _pessoas; ids no longer found there are skipped.
            var nomes = _visao.Pessoas
                .Select(id => _pessoas.FirstOrDefault(p => p.Id == id)?.Nome ?? "")
                .Where(n => n.Length > 0)
                .ToList();
            if (_visao.DaEmpresa)
                return nomes.FirstOrDefault() + ": os tetos da empresa e o gasto das contas de que ela é a titular. É a gestão da empresa, não é apuração de imposto.";
            if (nomes.Count == 1)
                return nomes[0] + ": os tetos dessa pessoa e o gasto das contas de que ela é a titular.";
            return Juntar(nomes) + ": os tetos dessas pessoas, somados por categoria, e o gasto das contas de que elas são as titulares.";
        }
    }

    /// <summary>
    /// Three names give 'A, B e C', one name is returned as is, and no names give empty text.
    /// </summary>
    private static string Juntar(IReadOnlyList<string> nomes)
        => nomes.Count > 1
            ? string.Join(", ", nomes.Take(nomes.Count - 1)) + " e " + nomes[nomes.Count - 1]
            : nomes.FirstOrDefault() ?? "";

    public bool EscolhaAberta => _escolhendo;

    public string MensagemDaEscolha
    {
        get => _mensagemDaEscolha;
        private set { if (SetProperty(ref _mensagemDaEscolha, value)) OnPropertyChanged(nameof(TemMensagemDaEscolha)); }
    }

    public bool TemMensagemDaEscolha => _mensagemDaEscolha.Length > 0;

    private void AbrirEscolha()
    {
        _escolhendo = true;
        // Fills the picker with the people who are not legal entities, checking those already in
        // the visão.
        var marcadas = _visao.Pessoas?.ToHashSet() ?? new HashSet<long>();
        PessoasParaEscolher.Clear();
        foreach (var p in _pessoas.Where(p => !p.Juridica))
            PessoasParaEscolher.Add(new PessoaParaEscolherVM(p, marcadas.Contains(p.Id)));
        MensagemDaEscolha = "";
        NotificarVisao();
    }

    public RelayCommand VerPessoasCommand => _cmdVerPessoas ??= new RelayCommand(() =>
    {
        // At least one person must be checked. The chosen ids and their legal-entity flags build
        // the new visão.
        var marcadas = PessoasParaEscolher.Where(p => p.Marcada).Select(p => (p.P.Id, p.P.Juridica)).ToList();
        if (marcadas.Count == 0)
        {
            MensagemDaEscolha = "Marque pelo menos uma pessoa.";
            return;
        }
        _escolhendo = false;
        MensagemDaEscolha = "";
        EscolherVisao(BRABELIX.Data.Services.VisaoDoOrcamento.DasPessoas(marcadas));
    });

    public RelayCommand FecharEscolhaCommand => _cmdFecharEscolha ??= new RelayCommand(() =>
    {
        _escolhendo = false;
        MensagemDaEscolha = "";
        NotificarVisao();
    });

    /// <summary>
    /// Counts the ceilings without a person, summed over all their categories.
    /// </summary>
    public int TetosSemPessoa => _semDono.Sum(c => c.Tetos);

    /// <summary>
    /// The warning is shown only when there are people who could own these ceilings.
    /// </summary>
    public bool TemLinhasSemPessoa => TetosSemPessoa > 0 && _pessoas.Count > 0;

    public string AvisoDasLinhasSemPessoa => TemLinhasSemPessoa
        ? $"{Plural.De(TetosSemPessoa, "teto", "tetos")} em {Plural.De(_semDono.Count, "categoria", "categorias")} ainda {(TetosSemPessoa == 1 ? "está" : "estão")} sem pessoa "
          + "(de antes do orçamento por pessoa). Eles contam na visão Família. Você pode dar um dono a eles, por categoria, e ver antes o que muda."
        : "";

    public bool DonoAberto
    {
        get => _donoAberto;
        private set { if (SetProperty(ref _donoAberto, value)) OnPropertyChanged(nameof(PortaDoDonoVisivel)); }
    }

    public bool PortaDoDonoVisivel => TemLinhasSemPessoa && !_donoAberto;

    public System.Collections.Generic.IReadOnlyList<string> RotulosDoDono => _rotulosDoDono;

    public int DonoEscolhido
    {
        get => _donoEscolhido;
        // Negative indexes from the combo are ignored, and any real change discards the preview.
        set { if (value >= 0 && SetProperty(ref _donoEscolhido, value)) InvalidarPrevia(); }
    }

    public bool TemPreviaDoDono => _previa != null;
    public bool PodePassarAsLinhas => _previa is { Passam: > 0 };
    /// <summary>
    /// The index is bounds-checked because it can point past a list of people that shrank on a
    /// reload.
    /// </summary>
    public string RotuloDoPassar => DonoEscolhido >= 0 && DonoEscolhido < _pessoas.Count
        ? $"Passar os tetos a {_pessoas[DonoEscolhido].Nome}"
        : "Passar os tetos";

    public string MensagemDoDono
    {
        get => _mensagemDoDono;
        private set { if (SetProperty(ref _mensagemDoDono, value)) OnPropertyChanged(nameof(TemMensagemDoDono)); }
    }

    public bool TemMensagemDoDono => _mensagemDoDono.Length > 0;

    private void AtualizarPessoas()
    {
        _pessoas = LerPessoas();
        try { _semDono = _svc.LinhasSemPessoa(); }
        catch (SqliteException) { _semDono = System.Array.Empty<BRABELIX.Data.Services.CategoriaSemDono>(); }
        // If any selected id is gone, the visão falls back to Família before the panel is read.
        if (_visao.Pessoas is { } selecao && selecao.Any(id => _pessoas.All(p => p.Id != id)))
            _visao = BRABELIX.Data.Services.VisaoDoOrcamento.Familia; // a pessoa da seleção sumiu

        var novasOpcoes = MontarOpcoes(_pessoas);
        // Options are replaced only when their labels differ, so an unchanged list keeps the
        // combo's items and selection.
        bool mudaramOpcoes = !novasOpcoes.Select(o => o.Rotulo).SequenceEqual(_rotulosDaVisao);
        if (mudaramOpcoes)
        {
            _opcoesDaVisao = novasOpcoes;
            _rotulosDaVisao = novasOpcoes.Select(o => o.Rotulo).ToList();
            _rotulosDoDono = _pessoas.Select(RotuloDaPessoa).ToList();
        }
        _relendo = true; // a reconstrução das opções devolve a seleção ao combo: sem isto, ela trocaria a visão
        try
        {
            if (mudaramOpcoes)
            {
                OnPropertyChanged(nameof(OpcoesDaVisao));
                OnPropertyChanged(nameof(RotulosDaVisao));
                OnPropertyChanged(nameof(RotulosDoDono));
            }
            OnPropertyChanged(nameof(PessoasDoOrcamento));
            OnPropertyChanged(nameof(MostraSeletorDaVisao));
            OnPropertyChanged(nameof(VisaoEscolhida));
            OnPropertyChanged(nameof(DeQuemDaVisao));
            OnPropertyChanged(nameof(EhFamilia));
            OnPropertyChanged(nameof(NaEmpresa));
            OnPropertyChanged(nameof(TetosSemPessoa));
            OnPropertyChanged(nameof(TemLinhasSemPessoa));
            OnPropertyChanged(nameof(AvisoDasLinhasSemPessoa));
            OnPropertyChanged(nameof(PortaDoDonoVisivel));
        }
        finally { _relendo = false; }
    }

    public RelayCommand AbrirDonoCommand => _cmdAbrirDono ??= new RelayCommand(() =>
    {
        CategoriasSemDono.Clear();
        foreach (var c in _semDono)
            CategoriasSemDono.Add(new CategoriaSemDonoVM(c, InvalidarPrevia));
        // Começa na pessoa da visão, se for uma só; senão, na primeira pessoa física.
        int idx = _visao.Pessoas is { Count: 1 } ? _pessoas.ToList().FindIndex(p => p.Id == _visao.Pessoas[0]) : -1;
        // FindIndex returns -1 when every person is a legal entity, and Math.Max turns that into
        // 0. The field is set directly, skipping the setter, and InvalidarPrevia is called right
        // after.
        _donoEscolhido = idx >= 0 ? idx : Math.Max(0, _pessoas.ToList().FindIndex(p => !p.Juridica));
        InvalidarPrevia();
        MensagemDoDono = "";
        DonoAberto = true;
        OnPropertyChanged(nameof(DonoEscolhido)); OnPropertyChanged(nameof(RotuloDoPassar));
    });

    public RelayCommand FecharDonoCommand => _cmdFecharDono ??= new RelayCommand(() =>
    {
        DonoAberto = false;
        InvalidarPrevia();
        MensagemDoDono = "";
    });

    public RelayCommand MarcarTodasSemDonoCommand => _cmdMarcarTodasSemDono ??= new RelayCommand(() =>
    {
        // Toggles as a group: when every item is checked, all are unchecked; otherwise all are
        // checked. An empty list counts as not all checked.
        bool todas = CategoriasSemDono.Count > 0 && CategoriasSemDono.All(c => c.Marcada);
        foreach (var c in CategoriasSemDono) c.Marcada = !todas;
    });

    /// <summary>Toda mudança na escolha descarta a prévia: ela era de outra escolha.</summary>
    private void InvalidarPrevia()
    {
        // Clears both the preview and its key, so PassarDonoCommand refuses until a new preview is
        // made.
        _previa = null;
        _chaveDaPrevia = null;
        PreviaDoDonoFmt = "";
        OnPropertyChanged(nameof(PreviaDoDonoFmt));
        OnPropertyChanged(nameof(TemPreviaDoDono));
        OnPropertyChanged(nameof(PodePassarAsLinhas));
        OnPropertyChanged(nameof(RotuloDoPassar));
    }

    public RelayCommand PassarDonoCommand => _cmdPassarDono ??= new RelayCommand(() =>
    {
        try { ExigirEscrita(); }
        catch (Exception ex) { MensagemDoDono = ex.Message; return; }
        var (dono, ids) = EscolhaDoDono();
        // Só grava a escolha que tem prévia: a prévia de outra escolha é recusada.
        if (dono == null || _previa == null || _chaveDaPrevia is not { } chave
            || chave.Dono != dono.Id
            || chave.Linhas != string.Join(",", ids.OrderBy(i => i)))
        {
            // A missing or stale preview is refused and dropped, so the next attempt needs a fresh
            // preview.
            MensagemDoDono = "Veja primeiro o que muda.";
            InvalidarPrevia();
            return;
        }
        // DarDono receives the same owner and ids the preview was made for, as the key check above
        // ensures.
        var r = _svc.DarDono(ids, dono.Id);
        ResultadoOrcado = FalaDoDono(r, dono, gravado: true);
        DonoAberto = false;
        InvalidarPrevia();
        MensagemDoDono = "";
        Recarregar();
        NotificarOrcado();
    });

    /// <summary>A pessoa escolhida no diálogo e as categorias marcadas.</summary>
    private System.ValueTuple<BRABELIX.Data.Services.PessoaDoOrcamento, System.Collections.Generic.List<long>> EscolhaDoDono()
        => (DonoEscolhido >= 0 && DonoEscolhido < _pessoas.Count ? _pessoas[DonoEscolhido] : null,
            CategoriasSemDono.Where(c => c.Marcada).Select(c => c.C.CategoriaId).ToList());

    public RelayCommand PreviaDonoCommand => _cmdPreviaDono ??= new RelayCommand(() =>
    {
        var (dono, ids) = EscolhaDoDono();
        // Both a person and at least one category are needed before a preview is asked for.
        if (dono == null) { MensagemDoDono = "Escolha a pessoa que recebe os tetos."; return; }
        if (ids.Count == 0) { MensagemDoDono = "Marque pelo menos uma categoria."; return; }
        MensagemDoDono = "";
        _previa = _svc.PreviaDoDono(ids, dono.Id);
        // The key uses the ids sorted and joined by commas, so the same categories checked in
        // another order still match.
        _chaveDaPrevia = (dono.Id, string.Join(",", ids.OrderBy(i => i)));
        PreviaDoDonoFmt = FalaDoDono(_previa, dono, gravado: false);
        OnPropertyChanged(nameof(PreviaDoDonoFmt));
        OnPropertyChanged(nameof(TemPreviaDoDono));
        OnPropertyChanged(nameof(PodePassarAsLinhas));
        OnPropertyChanged(nameof(RotuloDoPassar));
    });

    private static string FalaDoDono(BRABELIX.Data.Services.DonoDasLinhas d, BRABELIX.Data.Services.PessoaDoOrcamento p, bool gravado)
    {
        // Uses the present tense for the preview and the past tense after writing, singular when
        // exactly one ceiling moves.
        string verbo = gravado ? (d.Passam == 1 ? "passou" : "passaram") : (d.Passam == 1 ? "passa" : "passam");
        var fala = d.Passam == 0
            ? $"Nenhum teto passa a {p.Nome}."
            : $"{BRABELIX.App.Services.Plural.De(d.Passam, "teto", "tetos")} em {BRABELIX.App.Services.Plural.De(d.Categorias, "categoria", "categorias")} {verbo} a {p.Nome}. Os valores ficam como estão.";
        if (d.Ficam.Count > 0)
        {
            // Names at most six kept ceilings, each as category name, short month and year; when
            // there are more, '; e outros' is added.
            var vejaOs = string.Join("; ", d.Ficam.Take(6).Select(f => $"{f.Item1} em {MesCurto[f.Item3 - 1]}/{f.Item2}"));
            fala += $" {(d.Ficam.Count == 1 ? "Fica" : "Ficam")} sem pessoa {BRABELIX.App.Services.Plural.De(d.Ficam.Count, "teto", "tetos")} ({vejaOs}{(d.Ficam.Count > 6 ? "; e outros" : "")}), " +
                    $"porque {p.Nome} já tem teto nessa categoria nesse mês: nada passa por cima.";
        }
        // Ceilings given to a legal entity leave the Família visão, and the text says so.
        if (d.Passam > 0 && p.Juridica) fala += " Esses tetos saem da visão Família e passam a contar só na visão de " + p.Nome + ".";
        return fala;
    }

    /// <summary>De quem é o teto que o gesto na linha grava ou tira, pela visão: ou a recusa.</summary>
    private (bool Ok, long? Dono, string Recusa) DonoDoGesto(LinhaOrcamentoVM linha) => _visao.DonoDoGesto(linha.L.Donos);

    // Falta dar destino: a receita do mês menos os tetos, os aportes e o que as metas pedem.
    private static string ReaisComSimbolo(decimal v) => v.ToString("C2", Br);

    public BRABELIX.Data.Services.DestinoDoMes Destino { get; private set; }

    /// <summary>
    /// The card is shown only in the Família visão, and only when the service reports something.
    /// </summary>
    public bool TemDestino => Destino is { TemAlgo: true } && _visao.EhFamilia;

    public string FaltaDarDestinoFmt => Destino is { TemAlgo: true } d
        ? d.Falta > 0 ? "+" + ReaisComSimbolo(d.Falta) : d.Falta < 0 ? "−" + ReaisComSimbolo(-d.Falta) : ReaisComSimbolo(0m)
        : "—";

    public string FaltaDarDestinoRotulo => "FALTA DAR DESTINO";

    public string FaltaDarDestinoDetalhe => Destino is { TemAlgo: true } d
        ? d.TudoTemDestino ? "tudo tem destino" : d.Falta > 0 ? "da receita do mês" : "o plano passa da renda"
        : "";

    /// <summary>
    /// A negative value gets 'neg', exactly zero gets 'pos', and a positive value gets no class.
    /// </summary>
    public string FaltaDarDestinoClasse => Destino is { TemAlgo: true } d
        ? d.Falta < 0 ? "neg" : d.Falta == 0 ? "pos" : null
        : null;

    public string FaltaDarDestinoConta
    {
        get
        {
            // With no Destino, or nothing in it, the breakdown text is empty.
            if (Destino is not { TemAlgo: true } d) return "";
            return $"Receita do mês {ReaisComSimbolo(d.Receita)} ({ReaisComSimbolo(d.Recebido)} já entraram"
                + (d.AReceber > 0 ? " e " + ReaisComSimbolo(d.AReceber) + " estão a receber na Agenda" : "")
                + ")"
                + $" menos os tetos {ReaisComSimbolo(d.Tetos)} ({Plural.De(d.CategoriasComTeto, "categoria", "categorias")})"
                + ", os aportes da Agenda " + ReaisComSimbolo(d.Aportes)
                + $" e o que as metas pedem por mês {ReaisComSimbolo(d.Metas)} ({Plural.De(d.MetasNaConta, "meta com prazo", "metas com prazo")}): "
                + (d.TudoTemDestino ? "tudo tem destino, cada real da receita do mês tem para onde ir."
                    : d.Falta > 0 ? "falta dar destino a " + ReaisComSimbolo(d.Falta) + "."
                    : "o plano passa da renda em " + ReaisComSimbolo(-d.Falta) + ".");
        }
    }

    private void AtualizarDestino()
    {
        // Database, argument, state and format errors clear Destino, which hides the card; other
        // exception types still propagate.
        try
        {
            // The service gets the same today's date as the rest of the screen.
            Destino = new FaltaDarDestinoService(_conn, _hojeIso).DoMes(Ano, Mes);
        }
        catch (Exception ex) when (ex is SqliteException || ex is ArgumentException || ex is InvalidOperationException || ex is FormatException)
        {
            Destino = null;
        }
        foreach (var n in new[]
                 {
                     nameof(Destino), nameof(TemDestino), nameof(FaltaDarDestinoFmt), nameof(FaltaDarDestinoRotulo),
                     nameof(FaltaDarDestinoDetalhe), nameof(FaltaDarDestinoClasse), nameof(FaltaDarDestinoConta),
                 })
            OnPropertyChanged(n);
    }
}
