/*
 * Shows an Avalonia empty-state panel: a message, an optional action button and a warning line,
 * all loaded from XAML and looked up by name. The constructor gives the children automation ids
 * and accessible names built from FraseId, NomeAcessivel and Rotulo, and reapplies them whenever
 * one of these changes. A button click tries, in order, a bound command, then a route sent to the
 * main window's view model, then opening a toggle and focusing a control found anywhere in the
 * visual tree by automation id. A route's result message is written into Aviso, which drives
 * TemAviso.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;
using System.Linq;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;

namespace BRABELIX.App.Views;

public partial class EstadoVazio : Border
{
    public static readonly StyledProperty<string> FraseProperty =
        AvaloniaProperty.Register<EstadoVazio, string>(nameof(Frase), "");
    public static readonly StyledProperty<string> FraseIdProperty =
        AvaloniaProperty.Register<EstadoVazio, string>(nameof(FraseId), "vazio");
    public static readonly StyledProperty<string?> NomeAcessivelProperty =
        AvaloniaProperty.Register<EstadoVazio, string?>(nameof(NomeAcessivel));
    public static readonly StyledProperty<string?> RotuloProperty =
        AvaloniaProperty.Register<EstadoVazio, string?>(nameof(Rotulo), "");
    public static readonly StyledProperty<ICommand?> CommandProperty =
        AvaloniaProperty.Register<EstadoVazio, ICommand?>(nameof(Command));
    public static readonly StyledProperty<object?> CommandParameterProperty =
        AvaloniaProperty.Register<EstadoVazio, object?>(nameof(CommandParameter));
    public static readonly StyledProperty<string?> FocoIdProperty =
        AvaloniaProperty.Register<EstadoVazio, string?>(nameof(FocoId));
    public static readonly StyledProperty<string?> AbreIdProperty =
        AvaloniaProperty.Register<EstadoVazio, string?>(nameof(AbreId));
    public static readonly StyledProperty<string?> RotaProperty =
        AvaloniaProperty.Register<EstadoVazio, string?>(nameof(Rota));
    public static readonly StyledProperty<string?> AvisoProperty =
        AvaloniaProperty.Register<EstadoVazio, string?>(nameof(Aviso));
    /// <summary>
    /// TemAviso and TemGesto have no backing field; their getters read Aviso and Rotulo, so change
    /// notifications for them are raised by hand in the constructor.
    /// </summary>
    public static readonly DirectProperty<EstadoVazio, bool> TemAvisoProperty =
        AvaloniaProperty.RegisterDirect<EstadoVazio, bool>(nameof(TemAviso), o => o.TemAviso);
    public static readonly DirectProperty<EstadoVazio, bool> TemGestoProperty =
        AvaloniaProperty.RegisterDirect<EstadoVazio, bool>(nameof(TemGesto), o => o.TemGesto);

    /// <summary>
    /// Styles resolve as for a plain Border, so the "vazio" class added in the constructor is the
    /// hook for styling this control.
    /// </summary>
    protected override System.Type StyleKeyOverride => typeof(Border);

    public string Frase { get => GetValue(FraseProperty); set => SetValue(FraseProperty, value); }
    public string FraseId { get => GetValue(FraseIdProperty); set => SetValue(FraseIdProperty, value); }
    public string? NomeAcessivel { get => GetValue(NomeAcessivelProperty); set => SetValue(NomeAcessivelProperty, value); }
    public string? Rotulo { get => GetValue(RotuloProperty); set => SetValue(RotuloProperty, value); }
    public ICommand? Command { get => GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
    public object? CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
    public string? FocoId { get => GetValue(FocoIdProperty); set => SetValue(FocoIdProperty, value); }
    public string? AbreId { get => GetValue(AbreIdProperty); set => SetValue(AbreIdProperty, value); }
    /// <summary>
    /// True only when Rotulo holds non-whitespace text; the "" default gives false.
    /// </summary>
    public bool TemGesto => !string.IsNullOrWhiteSpace(Rotulo);
    public string? Rota { get => GetValue(RotaProperty); set => SetValue(RotaProperty, value); }
    public string? Aviso { get => GetValue(AvisoProperty); set => SetValue(AvisoProperty, value); }
    public bool TemAviso => !string.IsNullOrWhiteSpace(Aviso);

    public EstadoVazio()
    {
        // The XAML must be loaded before FindControl, or the named children would not exist yet.
        AvaloniaXamlLoader.Load(this);
        Classes.Add("vazio");
        var frase = this.FindControl<TextBlock>("frase");
        var gesto = this.FindControl<Button>("gesto");
        var aviso = this.FindControl<TextBlock>("aviso");

        // With the default FraseId "vazio", the ids are "vazio", "vazio-gesto" and "vazio-aviso";
        // two instances with the same FraseId give identical ids to automation tools and to Achar.
        void CorrigirAutomacao()
        {
            AutomationProperties.SetAutomationId(frase, FraseId);
            AutomationProperties.SetAutomationId(gesto, FraseId + "-gesto");
            AutomationProperties.SetAutomationId(aviso, FraseId + "-aviso");
            AutomationProperties.SetName(aviso, "Por que a tela não abriu");
            AutomationProperties.SetName(frase, NomeAcessivel ?? "Por que esta tela está vazia");
            AutomationProperties.SetName(gesto, string.IsNullOrWhiteSpace(Rotulo) ? "Próximo passo" : Rotulo);
        }

        // Applies the default values once, since PropertyChanged fires only on later changes.
        CorrigirAutomacao();

        PropertyChanged += (_, e) =>
        {
            if (e.Property == FraseIdProperty || e.Property == NomeAcessivelProperty || e.Property == RotuloProperty)
                CorrigirAutomacao();
            if (e.Property == RotuloProperty)
                RaisePropertyChanged(TemGestoProperty, !string.IsNullOrWhiteSpace(e.OldValue as string), TemGesto);
            if (e.Property == AvisoProperty)
                RaisePropertyChanged(TemAvisoProperty, !string.IsNullOrWhiteSpace(e.OldValue as string), TemAviso);
        };

        gesto.Click += (_, _) =>
        {
            // A set command takes priority and ends the handler, even when CanExecute returns
            // false, so Rota, AbreId and FocoId are then ignored.
            if (Command != null)
            {
                if (Command.CanExecute(CommandParameter))
                    Command.Execute(CommandParameter);
                return;
            }

            // A route also ends the handler, so AbreId and FocoId only act when neither Command
            // nor Rota is set.
            if (!string.IsNullOrWhiteSpace(Rota)) { Aviso = Navegar(Rota); return; }

            // AbreId and FocoId can both act on the same click: the toggle is checked first, then
            // focus moves.
            if (!string.IsNullOrWhiteSpace(AbreId) && Achar(AbreId) is ToggleButton botao)
            {
                botao.IsChecked = true;
                botao.BringIntoView();
            }

            if (!string.IsNullOrWhiteSpace(FocoId) && Achar(FocoId) is Control destino)
            {
                destino.BringIntoView();
                destino.Focus();
            }
        };
    }

    private string Navegar(string rota)
    {
        // When the top level's DataContext is not a MainWindowViewModel, or the call yields null,
        // the fixed message is returned and ends up in Aviso.
        var janela = TopLevel.GetTopLevel(this)?.DataContext as BRABELIX.App.ViewModels.MainWindowViewModel;
        return janela?.NavegarPara(rota) ?? "Esta tela não tem navegador.";
    }

    private Control? Achar(string id)
    {
        // When the control is not attached to a visual tree, there is nothing to search and the
        // click has no effect.
        if (this.GetVisualRoot() is not Visual raiz)
            return null;

#pragma warning disable AVLN3001
        // The first control whose automation id matches is used, so when several share an id, only
        // the first one found is opened or focused.
        return raiz.GetVisualDescendants()
            .OfType<Control>()
            .FirstOrDefault(c => AutomationProperties.GetAutomationId(c) == id);
#pragma warning restore AVLN3001
    }
}
