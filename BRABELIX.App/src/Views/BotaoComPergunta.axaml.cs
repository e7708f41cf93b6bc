/*
 * A confirmation button: clicking the trigger only sets Perguntando to true, and the action waits
 * for a second click. Clicking "sim" sets Perguntando back to false and then runs Command if
 * CanExecute allows it. Clicking "cancelar" or pressing Escape just sets Perguntando to false. A
 * PropertyChanged handler keeps the child buttons' automation ids and names, and the trigger's
 * style classes, in step with the styled properties. When Perguntando flips, the same handler
 * moves focus to "cancelar" or back to the trigger.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using System.Windows.Input;

namespace BRABELIX.App.Views;

/// <summary>
/// Botão que não executa a ação na hora do clique: abre sob ele uma pergunta com "Sim" e "Cancelar",
/// e só o "Sim" executa o comando.
/// </summary>
public partial class BotaoComPergunta : Border
{
    public static readonly StyledProperty<string> RotuloProperty =
        AvaloniaProperty.Register<BotaoComPergunta, string>(nameof(Rotulo), "");

    public static readonly StyledProperty<string> PerguntaProperty =
        AvaloniaProperty.Register<BotaoComPergunta, string>(nameof(Pergunta), "Tem certeza?");

    public static readonly StyledProperty<string> RotuloDoSimProperty =
        AvaloniaProperty.Register<BotaoComPergunta, string>(nameof(RotuloDoSim), "Sim");

    /// <summary>
    /// Used as a prefix for the child automation ids; with the default, the confirm button gets
    /// "botao-com-pergunta-sim".
    /// </summary>
    public static readonly StyledProperty<string> BotaoIdProperty =
        AvaloniaProperty.Register<BotaoComPergunta, string>(nameof(BotaoId), "botao-com-pergunta");

    public static readonly StyledProperty<string?> NomeAcessivelProperty =
        AvaloniaProperty.Register<BotaoComPergunta, string?>(nameof(NomeAcessivel), null);

    public static readonly StyledProperty<string?> DicaProperty =
        AvaloniaProperty.Register<BotaoComPergunta, string?>(nameof(Dica), null);

    /// <summary>
    /// A space-separated list of style classes for the trigger button; "danger big" becomes two
    /// classes.
    /// </summary>
    public static readonly StyledProperty<string> ClasseDoBotaoProperty =
        AvaloniaProperty.Register<BotaoComPergunta, string>(nameof(ClasseDoBotao), "danger");

    public static readonly StyledProperty<ICommand?> CommandProperty =
        AvaloniaProperty.Register<BotaoComPergunta, ICommand?>(nameof(Command), null);

    public static readonly StyledProperty<object?> CommandParameterProperty =
        AvaloniaProperty.Register<BotaoComPergunta, object?>(nameof(CommandParameter), null);

    /// <summary>
    /// The open/closed state of the question; every click handler and the Escape key only change
    /// this value, and its change handler moves the focus.
    /// </summary>
    public static readonly StyledProperty<bool> PerguntandoProperty =
        AvaloniaProperty.Register<BotaoComPergunta, bool>(nameof(Perguntando), false);

    public string Rotulo
    {
        get => GetValue(RotuloProperty);
        set => SetValue(RotuloProperty, value);
    }

    public string Pergunta
    {
        get => GetValue(PerguntaProperty);
        set => SetValue(PerguntaProperty, value);
    }

    public string RotuloDoSim
    {
        get => GetValue(RotuloDoSimProperty);
        set => SetValue(RotuloDoSimProperty, value);
    }

    public string BotaoId
    {
        get => GetValue(BotaoIdProperty);
        set => SetValue(BotaoIdProperty, value);
    }

    public string? NomeAcessivel
    {
        get => GetValue(NomeAcessivelProperty);
        set => SetValue(NomeAcessivelProperty, value);
    }

    public string? Dica
    {
        get => GetValue(DicaProperty);
        set => SetValue(DicaProperty, value);
    }

    public string ClasseDoBotao
    {
        get => GetValue(ClasseDoBotaoProperty);
        set => SetValue(ClasseDoBotaoProperty, value);
    }

    public ICommand? Command
    {
        get => GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public object? CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    public bool Perguntando
    {
        get => GetValue(PerguntandoProperty);
        set => SetValue(PerguntandoProperty, value);
    }

    public BotaoComPergunta()
    {
        // The markup must be loaded before FindControl; the "!" assumes these names exist there,
        // so a renamed element only fails later, on first use.
        AvaloniaXamlLoader.Load(this);

        var gatilho = this.FindControl<Button>("gatilho")!;
        var sim = this.FindControl<Button>("sim")!;
        var cancelar = this.FindControl<Button>("cancelar")!;
        var pergunta = this.FindControl<TextBlock>("pergunta")!;

        // Os ids e nomes de automação vêm das propriedades do próprio controle
        void ApplyAutomationProperties()
        {
            AutomationProperties.SetAutomationId(sim, $"{BotaoId}-sim");
            AutomationProperties.SetAutomationId(cancelar, $"{BotaoId}-cancelar");
            AutomationProperties.SetAutomationId(pergunta, $"{BotaoId}-pergunta");
            AutomationProperties.SetName(sim, RotuloDoSim);
            // For example, Rotulo "Apagar" gives the name "Cancelar: apagar fica como está".
            AutomationProperties.SetName(cancelar, $"Cancelar: {Rotulo.ToLowerInvariant()} fica como está");
        }

        // O estilo do botão-gatilho vem da propriedade e não fica fixo no XAML
        void ApplyClasses()
        {
            // Clearing first stops classes from an earlier value from piling up; it also removes
            // any class the markup put on the trigger.
            gatilho.Classes.Clear();
            foreach (var classe in ClasseDoBotao.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                gatilho.Classes.Add(classe);
            }
        }

        gatilho.Click += (_, _) => Perguntando = true;
        cancelar.Click += (_, _) => Perguntando = false;
        sim.Click += (_, _) =>
        {
            // Command and parameter are read before Perguntando changes, so the values used are
            // the ones present at click time, even if handlers run by that change alter them.
            var command = Command;
            var parametro = CommandParameter;
            Perguntando = false;
            // With no command, or when CanExecute is false, the question still closes and nothing
            // runs.
            if (command is not null && command.CanExecute(parametro))
            {
                command.Execute(parametro);
            }
        };

        // PropertyChanged fires only for later changes, so the initial values are applied here
        // once.
        ApplyAutomationProperties();
        ApplyClasses();

        PropertyChanged += (_, e) =>
        {
            // Ids e nomes de automação acompanham as trocas do BotaoId e dos rótulos
            if (e.Property == BotaoIdProperty || e.Property == RotuloDoSimProperty || e.Property == RotuloProperty)
            {
                ApplyAutomationProperties();
            }

            if (e.Property == ClasseDoBotaoProperty)
            {
                ApplyClasses();
            }

            if (e.Property == PerguntandoProperty)
            {
                // Captured now, so the posted callback focuses the target for this change even if
                // Perguntando changes again before it runs.
                var abrindo = Perguntando;
                // Só move o foco quando ele está neste controle, dentro dele ou em lugar nenhum,
                // sem roubá-lo de outra parte da tela
                if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is Visual focado
                    && focado != this && !this.IsVisualAncestorOf(focado))
                {
                    return;
                }

                // Deferred at Background priority, so focus moves after the current change has
                // been processed; opening focuses "cancelar", so a following Enter or Space
                // cancels rather than confirms.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    (abrindo ? (InputElement)cancelar : gatilho).Focus(NavigationMethod.Tab), Avalonia.Threading.DispatcherPriority.Background);
            }
        };

        // Bubble routing lets Escape pressed on any focused child reach here; the key is marked
        // handled only while the question is open, so at other times it keeps bubbling.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Escape && Perguntando)
            {
                Perguntando = false;
                e.Handled = true;
            }
        }, RoutingStrategies.Bubble);
    }
}
