using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

/// <summary>
/// Cartão de número do dashboard: rótulo + valor + detalhe. Substitui o
/// bloco rótulo/valor/detalhe duplicado em cada KPI da faixa (mudar o estilo
/// de um número passa a ser uma alteração só, aqui). Vem com ids estáveis
/// para automação: <see cref="ValorId"/> identifica o valor e
/// <c>{ValorId}-rotulo</c> / <c>{ValorId}-detalhe</c> o restante.
/// </summary>
public partial class CartaoDeNumero : Border
{
    public static readonly StyledProperty<string> RotuloProperty =
        AvaloniaProperty.Register<CartaoDeNumero, string>(nameof(Rotulo), "");
    public static readonly StyledProperty<string> ValorProperty =
        AvaloniaProperty.Register<CartaoDeNumero, string>(nameof(Valor), "—");
    public static readonly StyledProperty<string?> DetalheProperty =
        AvaloniaProperty.Register<CartaoDeNumero, string?>(nameof(Detalhe), null);
    public static readonly StyledProperty<string> ValorIdProperty =
        AvaloniaProperty.Register<CartaoDeNumero, string>(nameof(ValorId), "cartao-numero");
    public static readonly StyledProperty<string?> DetalheIdProperty =
        AvaloniaProperty.Register<CartaoDeNumero, string?>(nameof(DetalheId), null);
    /// <summary>Quando preenchida, aplica a classe "pos"/"neg" no valor.</summary>
    public static readonly StyledProperty<string?> ClasseDoValorProperty =
        AvaloniaProperty.Register<CartaoDeNumero, string?>(nameof(ClasseDoValor), null);

    /// <summary>Variante compacta: rótulo e valor na mesma linha, detalhe por ToolTip.</summary>
    public static readonly StyledProperty<bool> CompactoProperty =
        AvaloniaProperty.Register<CartaoDeNumero, bool>(nameof(Compacto));

    /// <summary>
    /// Avalonia picks styles by this key, so the card takes the Border theme. Without it, styles
    /// written for Border would not match a subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Border);

    public string Rotulo { get => GetValue(RotuloProperty); set => SetValue(RotuloProperty, value); }
    public string Valor { get => GetValue(ValorProperty); set => SetValue(ValorProperty, value); }
    public string? Detalhe { get => GetValue(DetalheProperty); set => SetValue(DetalheProperty, value); }
    public string ValorId { get => GetValue(ValorIdProperty); set => SetValue(ValorIdProperty, value); }
    public string? DetalheId { get => GetValue(DetalheIdProperty); set => SetValue(DetalheIdProperty, value); }
    public string? ClasseDoValor { get => GetValue(ClasseDoValorProperty); set => SetValue(ClasseDoValorProperty, value); }
    public bool Compacto { get => GetValue(CompactoProperty); set => SetValue(CompactoProperty, value); }

    public CartaoDeNumero()
    {
        AvaloniaXamlLoader.Load(this);
        // These repeat the classes from the XAML. Adding a class that is already there leaves the
        // set unchanged.
        Classes.Add("card");
        Classes.Add("cartao-numero");

        var valor = this.FindControl<TextBlock>("valor")!;
        var rotulo = this.FindControl<TextBlock>("rotulo")!;
        var detalhe = this.FindControl<TextBlock>("detalhe")!;
        var pilha = this.FindControl<StackPanel>("pilha")!;

        void AplicarIds()
        {
            // O valor é o alvo da A11y/automação — herda o id do cartão; os
            // blocos de apoio ganham id derivado (estável: depende só de XAML).
            AutomationProperties.SetAutomationId(valor, ValorId);
            AutomationProperties.SetAutomationId(rotulo, ValorId + "-rotulo");
            // An empty DetalheId counts as unset, like null, so the derived "-detalhe" id is used.
            AutomationProperties.SetAutomationId(detalhe,
                string.IsNullOrEmpty(DetalheId) ? ValorId + "-detalhe" : DetalheId!);
            // Nome acessível explícito (substitui o nome herdado do rótulo).
            AutomationProperties.SetName(valor, Rotulo);
        }

        void AplicarClasse()
        {
            // Both classes are removed first, so at most one of "pos" or "neg" stays on the value.
            // A null or unknown ClasseDoValor leaves it with neither.
            valor.Classes.Remove("pos");
            valor.Classes.Remove("neg");
            if (ClasseDoValor is "pos" or "neg") valor.Classes.Add(ClasseDoValor!);
        }

        void AplicarModo()
        {
            pilha.Orientation = Compacto ? Orientation.Horizontal : Orientation.Vertical;
            pilha.Spacing = Compacto ? 10 : 3;
            rotulo.VerticalAlignment = Compacto ? VerticalAlignment.Center : VerticalAlignment.Stretch;
            detalhe.IsVisible = !Compacto && !string.IsNullOrEmpty(Detalhe);
            // O detalhe (ex.: "anterior: R$ …") some no compacto — a ToolTip
            // fica no cartão inteiro para não perder a informação.
            ToolTip.SetTip(this, Compacto && !string.IsNullOrEmpty(Detalhe) ? Detalhe : null);
            // The "compacto" class is added or removed on each call, so calling this again with
            // the same mode leaves the classes as they are.
            if (Compacto) Classes.Add("compacto");
            else Classes.Remove("compacto");
        }

        // One handler routes each property to the step that depends on it. Detalhe goes to
        // AplicarModo because it decides both the visibility of the detail line and the tooltip.
        PropertyChanged += (_, e) =>
        {
            if (e.Property == ValorIdProperty || e.Property == RotuloProperty
                || e.Property == DetalheIdProperty) AplicarIds();
            else if (e.Property == ClasseDoValorProperty) AplicarClasse();
            else if (e.Property == CompactoProperty || e.Property == DetalheProperty) AplicarModo();
            else if (e.Property == ValorProperty)
            {
                // Número trocando de mês: anima a troca do valor.
                if (e.OldValue is string antes && antes != e.NewValue as string)
                    Transicoes.NumeroSuave(valor);
            }
        };

        // Properties set before the handler was attached raised no event, so ids and mode are
        // applied once here with the current values.
        AplicarIds();
        AplicarModo();

        // Não existe no assistente guiado (uma tarefa por tela).
        DataContextChanged += (_, _) =>
        {
            // This only ever hides the card and never shows it again, so a later DataContext
            // outside the assistant leaves it hidden. Any DataContext that is not a ViewModelBase
            // changes nothing.
            if (DataContext is ViewModelBase module && module.EmAssistente)
                IsVisible = false;
        };
    }
}
