using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace BRABELIX.App.Views;

/// <summary>
/// Nota de rodapé recolhida: mostra a chamada e um botão "Detalhes" que abre ou recolhe o texto.
/// O que define que a nota está aberta é <see cref="Aberta"/>, o estado do <see cref="ToggleButton"/>.
/// Os identificadores de automação derivam de <see cref="NotaId"/>.
/// </summary>
public partial class NotaRecolhida : Border
{
    public static readonly StyledProperty<string> TextoProperty =
        AvaloniaProperty.Register<NotaRecolhida, string>(nameof(Texto), "");

    public static readonly StyledProperty<string?> ChamadaProperty =
        AvaloniaProperty.Register<NotaRecolhida, string?>(nameof(Chamada));

    public static readonly StyledProperty<string> NotaIdProperty =
        AvaloniaProperty.Register<NotaRecolhida, string>(nameof(NotaId), "nota");

    /// <summary>Texto da nota, visível só com a nota aberta.</summary>
    public string Texto
    {
        get => GetValue(TextoProperty);
        set => SetValue(TextoProperty, value);
    }

    /// <summary>O que a nota comenta; escondida quando vazia.</summary>
    public string? Chamada
    {
        get => GetValue(ChamadaProperty);
        set => SetValue(ChamadaProperty, value);
    }
    public string NotaId
    {
        get => GetValue(NotaIdProperty);
        set => SetValue(NotaIdProperty, value);
    }

    /// <summary>A nota está aberta (mostrando o texto).</summary>
    public bool Aberta
    {
        // Aberta reads straight from the ToggleButton, with no property of its own; an unset
        // IsChecked counts as closed.
        get => this.FindControl<ToggleButton>("abrir")?.IsChecked ?? false;
        set
        {
            var b = this.FindControl<ToggleButton>("abrir");
            if (b is not null) b.IsChecked = value;
        }
    }

    public NotaRecolhida()
    {
        InitializeComponent();
        var abrir = this.FindControl<ToggleButton>("abrir")!;
        var texto = this.FindControl<TextBlock>("texto")!;
        void aplicarTags()
        {
            // The ids hang off NotaId, e.g. NotaId "juros" gives "juros-abrir" on the button and
            // "juros" on the text, so each note on a screen needs its own NotaId.
            AutomationProperties.SetAutomationId(abrir, NotaId + "-abrir");
            AutomationProperties.SetAutomationId(texto, NotaId);
            AutomationProperties.SetName(abrir, "Mostrar a nota inteira"
                + (string.IsNullOrWhiteSpace(Chamada) ? "" : ": " + Chamada));
        }
        // This runs once for the default values and again whenever NotaId or Chamada changes,
        // keeping ids and the button name current after XAML sets them.
        aplicarTags();
        PropertyChanged += (_, e) =>
        {
            if (e.Property == NotaIdProperty || e.Property == ChamadaProperty) aplicarTags();
        };
    }
}
