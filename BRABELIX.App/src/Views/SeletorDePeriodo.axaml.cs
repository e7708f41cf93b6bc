/*
 * A year-month period picker with two modes, a typed field or a long-form title, plus previous and
 * next arrow buttons and a Ver button. Styled properties feed three setup routines. The
 * constructor runs each routine once, and later property changes rerun only the routines they
 * affect. Each arrow runs its owner-supplied command when one is set. Otherwise the control shifts
 * Competencia itself and then runs Command. The static helpers parse "yyyy-MM" and hand back the
 * input unchanged when parsing fails.
 */
using System;
using System.Globalization;
using System.Windows.Input;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BRABELIX.App.Views;

/// <summary>
/// Seletor de competência (AAAA-MM) com setas de mês anterior e seguinte, campo digitado
/// ou título por extenso e um botão Ver ligado ao comando da tela.
/// </summary>
public partial class SeletorDePeriodo : Border
{
    /// <summary>
    /// Used only by MesPorExtenso to get Portuguese month names.
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>
    /// Binds two-way by default, so a month changed by the arrows flows back to the owner's bound
    /// value without extra binding setup.
    /// </summary>
    public static readonly StyledProperty<string> CompetenciaProperty =
        AvaloniaProperty.Register<SeletorDePeriodo, string>(nameof(Competencia), "", defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);
    public static readonly StyledProperty<ICommand?> CommandProperty =
        AvaloniaProperty.Register<SeletorDePeriodo, ICommand?>(nameof(Command));
    public static readonly StyledProperty<string> RotuloDoVerProperty =
        AvaloniaProperty.Register<SeletorDePeriodo, string>(nameof(RotuloDoVer), "Ver o mês");
    public static readonly StyledProperty<string> SeletorIdProperty =
        AvaloniaProperty.Register<SeletorDePeriodo, string>(nameof(SeletorId), "periodo");
    public static readonly StyledProperty<string?> VerIdProperty =
        AvaloniaProperty.Register<SeletorDePeriodo, string?>(nameof(VerId));
    public static readonly StyledProperty<bool> VerSecundarioProperty =
        AvaloniaProperty.Register<SeletorDePeriodo, bool>(nameof(VerSecundario));
    public static readonly StyledProperty<bool> PorExtensoProperty =
        AvaloniaProperty.Register<SeletorDePeriodo, bool>(nameof(PorExtenso));
    public static readonly StyledProperty<string?> TituloProperty =
        AvaloniaProperty.Register<SeletorDePeriodo, string?>(nameof(Titulo));
    public static readonly StyledProperty<string?> TituloIdProperty =
        AvaloniaProperty.Register<SeletorDePeriodo, string?>(nameof(TituloId));
    public static readonly StyledProperty<ICommand?> AnteriorCommandProperty =
        AvaloniaProperty.Register<SeletorDePeriodo, ICommand?>(nameof(AnteriorCommand));
    public static readonly StyledProperty<ICommand?> SeguinteCommandProperty =
        AvaloniaProperty.Register<SeletorDePeriodo, ICommand?>(nameof(SeguinteCommand));
    public static readonly StyledProperty<string?> AnteriorAutomationIdProperty =
        AvaloniaProperty.Register<SeletorDePeriodo, string?>(nameof(AnteriorAutomationId));
    public static readonly StyledProperty<string?> SeguinteAutomationIdProperty =
        AvaloniaProperty.Register<SeletorDePeriodo, string?>(nameof(SeguinteAutomationId));
    /// <summary>
    /// Inserted into the arrow descriptions in long-form mode; the default yields "Ver o mês
    /// anterior" and "Ver o mês seguinte".
    /// </summary>
    public static readonly StyledProperty<string> PeriodoProperty =
        AvaloniaProperty.Register<SeletorDePeriodo, string>(nameof(Periodo), "o mês");

    public string? VerId { get => GetValue(VerIdProperty); set => SetValue(VerIdProperty, value); }
    public bool VerSecundario { get => GetValue(VerSecundarioProperty); set => SetValue(VerSecundarioProperty, value); }
    public bool PorExtenso { get => GetValue(PorExtensoProperty); set => SetValue(PorExtensoProperty, value); }
    public string? Titulo { get => GetValue(TituloProperty); set => SetValue(TituloProperty, value); }
    public string? TituloId { get => GetValue(TituloIdProperty); set => SetValue(TituloIdProperty, value); }
    public ICommand? AnteriorCommand { get => GetValue(AnteriorCommandProperty); set => SetValue(AnteriorCommandProperty, value); }
    public ICommand? SeguinteCommand { get => GetValue(SeguinteCommandProperty); set => SetValue(SeguinteCommandProperty, value); }
    public string? AnteriorAutomationId { get => GetValue(AnteriorAutomationIdProperty); set => SetValue(AnteriorAutomationIdProperty, value); }
    public string? SeguinteAutomationId { get => GetValue(SeguinteAutomationIdProperty); set => SetValue(SeguinteAutomationIdProperty, value); }
    public string Periodo { get => GetValue(PeriodoProperty); set => SetValue(PeriodoProperty, value); }
    public string Competencia { get => GetValue(CompetenciaProperty); set => SetValue(CompetenciaProperty, value); }
    public ICommand? Command { get => GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
    public string RotuloDoVer { get => GetValue(RotuloDoVerProperty); set => SetValue(RotuloDoVerProperty, value); }
    /// <summary>Identificador base da tela dona; ver e setas o seguem por convenção.</summary>
    public string SeletorId { get => GetValue(SeletorIdProperty); set => SetValue(SeletorIdProperty, value); }

    /// <summary>Desloca AAAA-MM em meses, tolerando entrada inválida (devolve a original).</summary>
    public static string Mover(string? competencia, int meses)
    {
        // Whitespace is trimmed before parsing, and AddMonths crosses year boundaries: "2000-01"
        // with -1 gives "1999-12". On failure the original untrimmed text comes back, or "" for
        // null, and the instance Mover relies on that equality.
        return DateTime.TryParseExact((competencia ?? "").Trim(), "yyyy-MM", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d)
            ? d.AddMonths(meses).ToString("yyyy-MM", CultureInfo.InvariantCulture)
            : competencia ?? "";
    }

    /// <summary>Converte AAAA-MM em "mês de AAAA" (pt-BR). Inválida devolve a original.</summary>
    public static string MesPorExtenso(string? competencia)
    {
        // "2000-03" becomes "março de 2000". An unparsable value is shown as typed rather than
        // throwing.
        return DateTime.TryParseExact((competencia ?? "").Trim(), "yyyy-MM", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d)
            ? d.ToString("MMMM 'de' yyyy", Br)
            : competencia ?? "";
    }

    public SeletorDePeriodo()
    {
        // Must run before anything else, because the handlers and setup methods below use the
        // named parts it creates (anterior, seguinte, ver, titulo, competencia, campoDigitado,
        // painel).
        InitializeComponent();
        // These lambdas call the instance Mover overload, which takes a command, not the static
        // string one.
        anterior.Click += (_, _) => Mover(AnteriorCommand, -1);
        seguinte.Click += (_, _) => Mover(SeguinteCommand, 1);

        // PropertyChanged only reports later changes, so these calls make default and XAML-set
        // values take effect on the parts.
        ConfigurarIdentificadores();
        ConfigurarModoVisual();
        ConfigurarDestaque();
        PropertyChanged += (_, e) =>
        {
            // PorExtenso appears in two groups because it changes both the automation ids and
            // which parts are visible.
            if (e.Property == SeletorIdProperty || e.Property == RotuloDoVerProperty ||
                e.Property == VerIdProperty || e.Property == TituloIdProperty ||
                e.Property == PorExtensoProperty || e.Property == PeriodoProperty ||
                e.Property == AnteriorAutomationIdProperty || e.Property == SeguinteAutomationIdProperty)
                ConfigurarIdentificadores();
            if (e.Property == PorExtensoProperty || e.Property == TituloProperty ||
                e.Property == CompetenciaProperty || e.Property == CommandProperty)
                ConfigurarModoVisual();
            if (e.Property == VerSecundarioProperty)
                ConfigurarDestaque();
        };
    }

    /// <summary>
    /// Rewrites every id, name and tooltip on each call, so any one property change leaves the
    /// whole set consistent.
    /// </summary>
    private void ConfigurarIdentificadores()
    {
        // Identificadores e descrições são definidos em código para manter esta
        // biblioteca genérica: a tela dona fornece apenas um SeletorId. A digitação
        // usa o id + -digitado no modo por extenso e o próprio id no modo digitado.
        AutomationProperties.SetAutomationId(competencia, PorExtenso ? $"{SeletorId}-digitado" : SeletorId);
        AutomationProperties.SetName(competencia, "Competência (AAAA-MM)");
        // In long-form mode the title takes TituloId, or the bare SeletorId when that is blank,
        // while the typed box gets the -digitado suffix, so the two never share an id.
        AutomationProperties.SetAutomationId(
            titulo,
            PorExtenso
                ? string.IsNullOrWhiteSpace(TituloId) ? SeletorId : TituloId!
                : $"{SeletorId}-titulo");
        // A non-blank override wins; null, empty or whitespace falls back to the SeletorId-based
        // name.
        AutomationProperties.SetAutomationId(
            anterior,
            string.IsNullOrWhiteSpace(AnteriorAutomationId)
                ? $"{SeletorId}-anterior"
                : AnteriorAutomationId);
        AutomationProperties.SetAutomationId(
            seguinte,
            string.IsNullOrWhiteSpace(SeguinteAutomationId)
                ? $"{SeletorId}-seguinte"
                : SeguinteAutomationId);
        // Each description serves as both the accessible name and the tooltip of its arrow.
        var descricaoAnterior = PorExtenso ? $"Ver {Periodo} anterior" : "Mês anterior";
        var descricaoSeguinte = PorExtenso ? $"Ver {Periodo} seguinte" : "Mês seguinte";
        AutomationProperties.SetName(anterior, descricaoAnterior);
        ToolTip.SetTip(anterior, descricaoAnterior);
        AutomationProperties.SetName(seguinte, descricaoSeguinte);
        ToolTip.SetTip(seguinte, descricaoSeguinte);
        AutomationProperties.SetAutomationId(
            ver,
            string.IsNullOrWhiteSpace(VerId) ? $"{SeletorId}-ver" : VerId);
        AutomationProperties.SetName(ver, RotuloDoVer);
    }

    private void ConfigurarModoVisual()
    {
        // The typed field and the title are mutually exclusive.
        campoDigitado.IsVisible = !PorExtenso;
        titulo.IsVisible = PorExtenso;
        // Ver is hidden only in long-form mode with no Command; in typed mode it stays visible
        // even without a command.
        ver.IsVisible = !PorExtenso || Command is not null;
        painel.VerticalAlignment = PorExtenso ? Avalonia.Layout.VerticalAlignment.Center : Avalonia.Layout.VerticalAlignment.Bottom;
        ver.VerticalAlignment = PorExtenso ? Avalonia.Layout.VerticalAlignment.Center : Avalonia.Layout.VerticalAlignment.Bottom;
        // An explicit Titulo wins; otherwise the title follows Competencia, and an invalid value
        // appears as its raw text.
        titulo.Text = string.IsNullOrWhiteSpace(Titulo) ? MesPorExtenso(Competencia) : Titulo!;
    }

    // Só o dono sabe qual o fim natural do seletor naquela tela: primário, a menos que declare otherwise.
    private void ConfigurarDestaque()
    {
        // Exactly one of the two style classes is on the button at any time.
        ver.Classes.Set("primary", !VerSecundario);
        ver.Classes.Set("secondary", VerSecundario);
    }

    /// <summary>
    /// Chooses between the owner's arrow command and the control's built-in month shift.
    /// </summary>
    private void Mover(ICommand? daTela, int meses)
    {
        if (daTela is null)
        {
            // Sem comando da tela, o próprio seletor move a competência e dispara o comando Ver.
            var movida = Mover(Competencia, meses);
            // An unparsable Competencia comes back unchanged from the static Mover, so nothing is
            // written and Command is not run.
            if (movida == Competencia)
                return;
            // Written before Execute so the command sees the new month, through the two-way
            // binding, when it runs.
            Competencia = movida;
            // CanExecute and Execute are given a null parameter; a command that refuses leaves the
            // month moved but not loaded.
            if (Command?.CanExecute(null) == true)
                Command.Execute(null);
            return;
        }

        // With an owner command, the move is entirely the owner's job: Competencia is not touched
        // here and Command is not executed.
        if (daTela.CanExecute(null))
            daTela.Execute(null);
    }
}
