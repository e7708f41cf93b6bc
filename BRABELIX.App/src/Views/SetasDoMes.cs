/*
 * Horizontal month picker: two buttons step a year/month pair backward or forward, and a text
 * block shows that month's name in Brazilian Portuguese. Ano and Mes are two-way styled
 * properties, and any change to them, whether from a binding or a click, reaches the
 * PropertyChanged handler, which rewrites the text. Clicks go through Navegar, which relies on the
 * static Mover for the month arithmetic. SeletorId only sets the prefix of the three children's
 * automation ids.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace BRABELIX.App.Views;

/// <summary>Os dois chevrons do seletor de mês, com o mês por extenso entre eles.</summary>
public class SetasDoMes : StackPanel
{
    /// <summary>
    /// pt-BR month names come out in lower case, so PorExtenso(2024, 1) gives "janeiro de 2024".
    /// </summary>
    private static readonly CultureInfo Br = new("pt-BR");

    /// <summary>Ano do mês exibido.</summary>
    public static readonly StyledProperty<int> AnoProperty =
        AvaloniaProperty.Register<SetasDoMes, int>(nameof(Ano), defaultBindingMode: BindingMode.TwoWay);

    /// <summary>Mês exibido (1-12).</summary>
    public static readonly StyledProperty<int> MesProperty =
        AvaloniaProperty.Register<SetasDoMes, int>(nameof(Mes), defaultBindingMode: BindingMode.TwoWay);

    /// <summary>Prefixo dos <c>AutomationId</c> dos três elementos.</summary>
    public static readonly StyledProperty<string> SeletorIdProperty =
        AvaloniaProperty.Register<SetasDoMes, string>(nameof(SeletorId), "competencia", defaultBindingMode: BindingMode.OneWay);

    /// <summary>
    /// Previous-month button, wired to Navegar(-1).
    /// </summary>
    private readonly Button _anterior;
    private readonly Button _seguinte;
    /// <summary>
    /// Shows PorExtenso(Ano, Mes), which is empty while the pair is out of range, such as the
    /// default 0/0.
    /// </summary>
    private readonly TextBlock _extenso;

    public SetasDoMes()
    {
        _anterior = new Button
        {
            Content = "‹",
            MinWidth = 34,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        _seguinte = new Button
        {
            Content = "›",
            MinWidth = 34,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        _extenso = new TextBlock
        {
            MinWidth = 130,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold,
        };

        Orientation = Orientation.Horizontal;
        Spacing = 6;
        VerticalAlignment = VerticalAlignment.Bottom;

        _anterior.Classes.Add("secondary");
        _seguinte.Classes.Add("secondary");
        ToolTip.SetTip(_anterior, "Mês anterior");
        ToolTip.SetTip(_seguinte, "Mês seguinte");
        AutomationProperties.SetName(_anterior, "Mês anterior");
        AutomationProperties.SetName(_seguinte, "Mês seguinte");
        AutomationProperties.SetLiveSetting(_extenso, AutomationLiveSetting.Polite);
        // This Bottom alignment replaces the Center set in the initializer, and together with the
        // bottom margin it lines the text up with the buttons.
        _extenso.Margin = new Thickness(4, 0, 0, 6);
        _extenso.VerticalAlignment = VerticalAlignment.Bottom;

        Children.Add(_anterior);
        Children.Add(_seguinte);
        Children.Add(_extenso);

        // The handler below is attached only after these calls, and it fires only on changes, so
        // these calls supply the first ids and the first text.
        AtualizarIds();
        AtualizarExtenso();

        PropertyChanged += (_, e) =>
        {
            if (e.Property == SeletorIdProperty)
            {
                AtualizarIds();
            }

            if (e.Property == AnoProperty || e.Property == MesProperty)
            {
                AtualizarExtenso();
            }
        };
        _anterior.Click += (_, _) => Navegar(-1);
        _seguinte.Click += (_, _) => Navegar(1);
    }

    /// <summary>Ano do mês exibido.</summary>
    public int Ano
    {
        get => GetValue(AnoProperty);
        set => SetValue(AnoProperty, value);
    }

    /// <summary>Mês exibido (1-12).</summary>
    public int Mes
    {
        get => GetValue(MesProperty);
        set => SetValue(MesProperty, value);
    }

    /// <summary>Prefixo dos <c>AutomationId</c> dos três elementos.</summary>
    public string SeletorId
    {
        get => GetValue(SeletorIdProperty);
        set => SetValue(SeletorIdProperty, value);
    }

    /// <summary>
    /// Avança ou retrocede a competência em <paramref name="meses"/>, entrando no ano novo. Função pura e
    /// estática.
    /// </summary>
    public static (int Ano, int Mes) Mover(int ano, int mes, int meses)
    {
        // Out-of-range input comes back unchanged, which makes Navegar treat the click as a no-op.
        if (mes is < 1 or > 12 || ano is < 1900 or > 9999)
        {
            return (ano, mes);
        }

        // Counts months from year 0. For 2024/12 with +1, 24288 + 11 + 1 = 24300 gives (2025, 1).
        // For 2024/1 with -1, 24287 gives (2023, 12).
        var indice = ano * 12 + (mes - 1) + meses;
        return (indice / 12, indice % 12 + 1);
    }

    /// <summary>O mês por extenso, em português. Vazio se a competência for inválida.</summary>
    public static string PorExtenso(int ano, int mes)
    {
        if (mes is < 1 or > 12 || ano is < 1900 or > 9999)
        {
            return "";
        }

        // The quoted 'de' is a literal, so the result reads like "março de 2025".
        return new DateTime(ano, mes, 1).ToString("MMMM 'de' yyyy", Br);
    }

    private void AtualizarIds()
    {
        // With the default prefix the ids are "competencia-anterior", "competencia-seguinte" and
        // "competencia-extenso".
        AutomationProperties.SetAutomationId(_anterior, SeletorId + "-anterior");
        AutomationProperties.SetAutomationId(_seguinte, SeletorId + "-seguinte");
        AutomationProperties.SetAutomationId(_extenso, SeletorId + "-extenso");
    }

    private void AtualizarExtenso()
    {
        _extenso.Text = PorExtenso(Ano, Mes);
    }

    private void Navegar(int meses)
    {
        var (ano, mes) = Mover(Ano, Mes, meses);
        // When Mover returned the input unchanged, neither property is written.
        if (ano == Ano && mes == Mes)
        {
            return;
        }

        // The year is written first, and only when it differs. Then the month is written, so bound
        // sources receive the year before the month.
        if (ano != Ano)
        {
            Ano = ano;
        }

        Mes = mes;
    }
}
