/*
 * Builds the card that shows one calendar item, laid out as a stack inside a Border. The stack
 * holds the description, a wrapping row with type, value and status, two action buttons and two
 * inline content areas. Item fields such as Descricao, Tipo, ValorFmt, Situacao, Id and the
 * visibility flags bind against the card's own DataContext. The commands and the PodeEscrever gate
 * are instead read from the DataContext of the nearest ancestor ItemsControl, and the item's Id is
 * passed as the command parameter. The two inline areas use templates typed for
 * CalendarioViewModel, built by CriarCartaoDaBaixa and CriarResultadoDoItem.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

/// <summary>
/// Mostra os movimentos lançados e os possíveis (ocorrências dos
/// compromissos), cada um num card da lista.
/// </summary>
public partial class CalendarioView : UserControl
{
    /// <summary>
    /// Card de um item da lista: descrição, tipo, valor, situação e as ações
    /// do item.
    /// </summary>
    private static Control CriarCardDoItem()
    {
        // Every call creates a new tree, so cards never share controls. The automation ids are
        // fixed strings, so every card in a list carries the same ids, and a lookup for one item
        // must be scoped to that item's card. The vertical margin of 2 on each side leaves a
        // 4-unit gap between neighbouring cards (2 below one plus 2 above the next). The action
        // buttons differ in how they are gated. "Pagar o DARF" only toggles visibility through
        // PodePagarODarf. "Baixar" is shown by PodeBaixar and is also disabled while the
        // ancestor's PodeEscrever is false, so it can be visible but greyed out.
        var card = new Border
        {
            Classes = { "cal-item" },
            Margin = new Avalonia.Thickness(0, 2, 0, 2),
            [AutomationProperties.AutomationIdProperty] = "cal-item",
            Child = new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new TextBlock
                    {
                        // Wrapping lets a long description break onto more lines, so the card
                        // grows in height rather than in width. Without it, the text would be
                        // clipped or would push the layout sideways.
                        TextWrapping = TextWrapping.Wrap,
                        FontWeight = FontWeight.SemiBold,
                        [AutomationProperties.AutomationIdProperty] = "cal-item-desc",
                        [!TextBlock.TextProperty] = new Binding("Descricao")
                    },
                    new WrapPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Children =
                        {
                            new TextBlock
                            {
                                // The horizontal WrapPanel moves the value or status onto the next
                                // line when the card is narrow, instead of clipping them. The
                                // right margin of 8 on the type and value keeps the three texts
                                // apart. The status has no margin because nothing follows it. The
                                // status is centred vertically so it lines up with its neighbours
                                // when the line is taller than its own text.
                                Classes = { "muted" },
                                Margin = new Avalonia.Thickness(0, 0, 8, 0),
                                [AutomationProperties.AutomationIdProperty] = "cal-item-tipo",
                                [!TextBlock.TextProperty] = new Binding("Tipo")
                            },
                            new TextBlock
                            {
                                Margin = new Avalonia.Thickness(0, 0, 8, 0),
                                [AutomationProperties.AutomationIdProperty] = "cal-item-valor",
                                [!TextBlock.TextProperty] = new Binding("ValorFmt")
                            },
                            new TextBlock
                            {
                                Classes = { "footnote" },
                                VerticalAlignment = VerticalAlignment.Center,
                                [AutomationProperties.AutomationIdProperty] = "cal-item-situacao",
                                [!TextBlock.TextProperty] = new Binding("Situacao")
                            }
                        }
                    },
                    // Ação do que já está lançado (Recarga): apontar os DARFs.
                    new Button
                    {
                        Content = "Pagar o DARF",
                        Classes = { "secondary" },
                        HorizontalAlignment = HorizontalAlignment.Left,
                        [!Button.IsVisibleProperty] = new Binding("PodePagarODarf"),
                        [!Button.CommandProperty] = new Binding(
                            "DataContext.PagarODarfCommand")
                        {
                            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
                        },
                        [!Button.CommandParameterProperty] = new Binding("Id"),
                        [AutomationProperties.AutomationIdProperty] = "cal-pagar-darf",
                        [AutomationProperties.NameProperty] = "Abrir a tela de DARFs para pagar este DARF"
                    },

                    // Ação do que está pendente (Possível): baixar (lançamento
                    // real).
                    new Button
                    {
                        Content = "Baixar",
                        [!Button.IsEnabledProperty] = new Binding(
                            "DataContext.PodeEscrever")
                        {
                            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
                        },
                        Classes = { "secondary" },
                        HorizontalAlignment = HorizontalAlignment.Left,
                        [!Button.IsVisibleProperty] = new Binding("PodeBaixar"),
                        [!Button.CommandProperty] = new Binding(
                            "DataContext.AbrirBaixaCommand")
                        {
                            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
                        },
                        [!Button.CommandParameterProperty] = new Binding("Id"),
                        [AutomationProperties.AutomationIdProperty] = "cal-baixar",
                        [AutomationProperties.NameProperty] = "Baixar (virar lançamento real)",
                        [ToolTip.TipProperty] = "Baixar este compromisso: ele vira lançamento real"
                    },

                    // Editor de baixa inline, dentro do próprio card.
                    new ContentControl
                    {
                        [!ContentControl.ContentProperty] = new Binding("BaixaNoCalendario"),
                        [!Visual.IsVisibleProperty] = new Binding("EmBaixaNoCalendario"),
                        Margin = new Avalonia.Thickness(0, 4, 0, 0),
                        [AutomationProperties.AutomationIdProperty] = "cal-baixa-editor",
                        ContentTemplate = new FuncDataTemplate<CalendarioViewModel>((_, _) => CriarCartaoDaBaixa())
                    },

                    // Card de retorno autoral, exibido no item da ocorrência.
                    new ContentControl
                    {
                        [!ContentControl.ContentProperty] = new Binding("RetornoNoCalendario"),
                        [!Visual.IsVisibleProperty] = new Binding("TemRetornoNoCalendario"),
                        Margin = new Avalonia.Thickness(0, 4, 0, 0),
                        [AutomationProperties.AutomationIdProperty] = "cal-item-retorno",
                        ContentTemplate = new FuncDataTemplate<CalendarioViewModel>((_, _) => CriarResultadoDoItem())
                    }
                }
            }
        };
        // The "em-baixa" style class is on while Baixado is true and off otherwise, so
        // the card's look follows that flag without any code-behind; null is passed as the
        // binding's anchor.
        card.BindClass("em-baixa", new Binding("Baixado"), null);
        // BindClass is applied after the object initializer because it is a method call and cannot
        // be written inside the initializer. Only the fully bound card leaves the method. Each
        // inline ContentControl is shown by its own flag (EmBaixaNoCalendario or
        // TemRetornoNoCalendario), separately from its content, so its template stays hidden until
        // that flag is true.
        return card;
    }
}
