/*
 * Builds in code, rather than markup, the controls for one row of the Open Finance accounts table
 * in OpenFinanceView. Each row is a vertical stack. It starts with a section heading, shown only
 * when the row opens a section. Below that is a four-column grid: the account label and its notes,
 * then currency and type, then the balance and its date, then a column of choices about where the
 * account goes. Most elements bind by path to the row item they inherit as DataContext. The
 * "create company" and "hide" buttons instead reach the enclosing UserControl's DataContext
 * through DoViewModel and pass the row item as CommandParameter. The returned tree has no
 * DataContext of its own, so it only shows data once its host supplies the row item.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class OpenFinanceView : UserControl
{
    /// <summary>
    /// Prefixes the path with "DataContext." and resolves it on the nearest UserControl ancestor,
    /// not on the row item. For example, DoViewModel("NaoOcupado") reads DataContext.NaoOcupado of
    /// that ancestor. Because the nearest UserControl wins, placing the row inside another
    /// UserControl would change which object these bindings read.
    /// </summary>
    private static Binding DoViewModel(string caminho) =>
        new Binding("DataContext." + caminho)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        };

    /// <summary>
    /// Returns a new, unshared tree on each call, and the method keeps no state between calls. The
    /// balance text and destination combo are built first because they need calls that an object
    /// initializer cannot express (BindClass and Styles.Add). They are then placed into the tree
    /// below.
    /// </summary>
    private static Control CriarLinhaTabela()
    {
        // This text is right-aligned inside the 150-pixel balance column, so balances of different
        // lengths end at the same right edge.
        var saldo = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right,
            [!TextBlock.TextProperty] = new Binding("SaldoTexto"),
            [AutomationProperties.AutomationIdProperty] = "of-tabela-saldo"
        };
        // Adds the "neg" style class while SaldoNegativo is true and removes it when it turns
        // false. Any style that targets .neg therefore affects only rows whose balance is flagged
        // negative, with no converter on the text itself.
        saldo.BindClass("neg", new Binding("SaldoNegativo"), null);

        // Items come from the row's Destinos, and the selection is bound to DestinoSelecionado, so
        // a pick made here goes back to the row item. The item template is typed to
        // DestinoEncontrado and ignores both of its arguments. It builds each entry with
        // CriarItemDeDestino and matches only items of that type.
        var destino = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            [!ComboBox.ItemsSourceProperty] = new Binding("Destinos"),
            [!ComboBox.SelectedItemProperty] = new Binding("DestinoSelecionado"),
            [AutomationProperties.AutomationIdProperty] = "of-encontrada-destino",
            [AutomationProperties.NameProperty] = "Para onde vai esta conta no BRABELIX",
            ItemTemplate = new FuncDataTemplate<DestinoEncontrado>((_, _) => CriarItemDeDestino())
        };
        // This style targets the ComboBoxItem containers of this combo only, and each container's
        // DataContext is its item. Binding IsEnabled to the item's Habilitada lets the row grey
        // out destinations that cannot be chosen. FallbackValue true keeps an item selectable when
        // Habilitada cannot be resolved, instead of leaving it disabled.
        destino.Styles.Add(new Style(x => x.OfType<ComboBoxItem>())
        {
            Setters =
            {
                new Setter(InputElement.IsEnabledProperty, new Binding("Habilitada") { FallbackValue = true })
            }
        });

        // The 2-pixel top and bottom margins separate rows. The section title adds its own 8-pixel
        // top margin when it appears.
        return new StackPanel
        {
            Margin = new Thickness(0, 2, 0, 2),
            Children =
            {
                new TextBlock
                {
                    // The heading sits outside the grid and follows IniciaSecao, while the grid
                    // follows Visivel. The heading therefore stays visible even when its row's
                    // grid is hidden, and a section keeps its title when that first row's content
                    // is hidden.
                    Classes = { "section-title" },
                    Margin = new Thickness(0, 8, 0, 4),
                    [!TextBlock.TextProperty] = new Binding("TituloSecao"),
                    [!Visual.IsVisibleProperty] = new Binding("IniciaSecao"),
                    [AutomationProperties.AutomationIdProperty] = "of-tabela-secao"
                },
                new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(170, GridUnitType.Pixel)),
                        new ColumnDefinition(new GridLength(150, GridUnitType.Pixel)),
                        new ColumnDefinition(new GridLength(440, GridUnitType.Pixel))
                    },
                    [!Visual.IsVisibleProperty] = new Binding("Visivel"),
                    Children =
                    {
                        new StackPanel
                        {
                            // Column 0 is a star column that takes whatever width remains after
                            // the fixed columns (170 + 150 + 440 = 760 pixels). At a table width
                            // of 1000 pixels, it gets 240. Text here wraps instead of pushing the
                            // other columns out of place.
                            [Grid.ColumnProperty] = 0,
                            VerticalAlignment = VerticalAlignment.Top,
                            Margin = new Thickness(0, 4, 8, 0),
                            Children =
                            {
                                new TextBlock
                                {
                                    // Three wrapping lines stack here: the account label read
                                    // through the nested path Conta.Rotulo, then the Detalhe and
                                    // TextoSemDestino footnotes. Each has an automation id so
                                    // tests and assistive tools can find it.
                                    FontWeight = FontWeight.SemiBold,
                                    TextWrapping = TextWrapping.Wrap,
                                    [!TextBlock.TextProperty] = new Binding("Conta.Rotulo"),
                                    [AutomationProperties.AutomationIdProperty] = "of-encontrada-rotulo"
                                },
                                new TextBlock
                                {
                                    Classes = { "footnote" },
                                    TextWrapping = TextWrapping.Wrap,
                                    [!TextBlock.TextProperty] = new Binding("Detalhe"),
                                    [AutomationProperties.AutomationIdProperty] = "of-tabela-detalhe"
                                },
                                new TextBlock
                                {
                                    Classes = { "footnote" },
                                    TextWrapping = TextWrapping.Wrap,
                                    Margin = new Thickness(0, 2, 0, 0),
                                    [!TextBlock.TextProperty] = new Binding("TextoSemDestino"),
                                    [AutomationProperties.AutomationIdProperty] = "of-tabela-sem-destino"
                                }
                            }
                        },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 1,
                            Orientation = Orientation.Horizontal,
                            Spacing = 6,
                            VerticalAlignment = VerticalAlignment.Top,
                            Margin = new Thickness(0, 4, 0, 0),
                            Children =
                            {
                                new Border
                                {
                                    // The badge border wraps only the currency code. The Tipo text
                                    // sits beside it 6 pixels apart, and both share the fixed
                                    // 170-pixel column, so long type text does not widen the grid.
                                    Classes = { "badge" },
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Child = new TextBlock
                                    {
                                        FontWeight = FontWeight.SemiBold,
                                        Classes = { "footnote" },
                                        [!TextBlock.TextProperty] = new Binding("Moeda"),
                                        [AutomationProperties.AutomationIdProperty] = "of-tabela-moeda"
                                    }
                                },
                                new TextBlock
                                {
                                    Classes = { "footnote" },
                                    VerticalAlignment = VerticalAlignment.Center,
                                    [!TextBlock.TextProperty] = new Binding("Tipo")
                                }
                            }
                        },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 2,
                            VerticalAlignment = VerticalAlignment.Top,
                            Margin = new Thickness(0, 4, 12, 0),
                            Children =
                            {
                                saldo,
                                new TextBlock
                                {
                                    Classes = { "footnote" },
                                    HorizontalAlignment = HorizontalAlignment.Right,
                                    [!TextBlock.TextProperty] = new Binding("DataSaldo")
                                }
                            }
                        },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 3,
                            Spacing = 4,
                            Children =
                            {
                                new StackPanel
                                {
                                    // This question block appears only while PerguntaMesmaConta is
                                    // true. It sits above the destination combo in column 3, so
                                    // the yes/no choice is seen before the destination list.
                                    Spacing = 4,
                                    [!Visual.IsVisibleProperty] = new Binding("PerguntaMesmaConta"),
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // The text colour comes from the WarningDeepBrush
                                            // resource as a dynamic resource, so it follows
                                            // resource changes at run time. The polite live
                                            // setting asks screen readers to announce a new
                                            // question without interrupting what they are reading.
                                            TextWrapping = TextWrapping.Wrap,
                                            [!TextBlock.TextProperty] = new Binding("TextoMesmaConta"),
                                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("WarningDeepBrush"),
                                            [AutomationProperties.AutomationIdProperty] = "of-encontrada-mesma-pergunta",
                                            [AutomationProperties.LiveSettingProperty] = AutomationLiveSetting.Polite
                                        },
                                        new StackPanel
                                        {
                                            Orientation = Orientation.Horizontal,
                                            Spacing = 6,
                                            Children =
                                            {
                                                new Button
                                                {
                                                    // Both answer buttons bind commands on the row item
                                                    // itself, not through DoViewModel, and pass no
                                                    // CommandParameter. Each row handles its own yes or
                                                    // no, and the command decides what changes.
                                                    Classes = { "primary" },
                                                    Content = "Sim, ligar",
                                                    [!Button.CommandProperty] = new Binding("ConfirmarMesmaCommand"),
                                                    [AutomationProperties.AutomationIdProperty] = "of-encontrada-mesma-sim",
                                                    [AutomationProperties.NameProperty] = "Sim, é a mesma conta: ligar a ela"
                                                },
                                                new Button
                                                {
                                                    Classes = { "secondary" },
                                                    Content = "Não, criar outra",
                                                    [!Button.CommandProperty] = new Binding("RecusarMesmaCommand"),
                                                    [AutomationProperties.AutomationIdProperty] = "of-encontrada-mesma-nao",
                                                    [AutomationProperties.NameProperty] = "Não é a mesma conta: criar uma conta nova"
                                                }
                                            }
                                        }
                                    }
                                },
                                destino,
                                new TextBlock
                                {
                                    Classes = { "footnote" },
                                    TextWrapping = TextWrapping.Wrap,
                                    [!TextBlock.TextProperty] = new Binding("Nota"),
                                    [!Visual.IsVisibleProperty] = new Binding("Nota") { Converter = StringConverters.IsNotNullOrEmpty },
                                    [AutomationProperties.AutomationIdProperty] = "of-tabela-nota",
                                    [AutomationProperties.LiveSettingProperty] = AutomationLiveSetting.Polite
                                },
                                new TextBlock
                                {
                                    Classes = { "footnote" },
                                    TextWrapping = TextWrapping.Wrap,
                                    [!TextBlock.TextProperty] = new Binding("TextoDeQuem"),
                                    [AutomationProperties.AutomationIdProperty] = "of-encontrada-de-quem"
                                },
                                new WrapPanel
                                {
                                    Classes = { "linha" },
                                    [!Visual.IsVisibleProperty] = new Binding("CriandoNova"),
                                    Children =
                                    {
                                        new StackPanel
                                        {
                                            // Just before this panel, the Nota line is shown only
                                            // when Nota is neither null nor empty
                                            // (StringConverters.IsNotNullOrEmpty), so an absent
                                            // note takes no space. This WrapPanel appears while
                                            // CriandoNova is true, and its fields wrap to a new
                                            // line when they do not fit the 440-pixel column. The
                                            // Titular field also needs PedeTitular. The
                                            // closing-day and due-day boxes both need EhCartao.
                                            // The day boxes bind text straight to DiaFechamento
                                            // and DiaVencimento, so the row item receives the text
                                            // as typed.
                                            Classes = { "campo" },
                                            Children =
                                            {
                                                new TextBlock { Classes = { "rotulo" }, Text = "Nome da conta nova" },
                                                new TextBox
                                                {
                                                    MinWidth = 200,
                                                    [!TextBox.TextProperty] = new Binding("NomeNova"),
                                                    [AutomationProperties.AutomationIdProperty] = "of-encontrada-nome",
                                                    [AutomationProperties.NameProperty] = "Nome da conta nova"
                                                }
                                            }
                                        },
                                        new StackPanel
                                        {
                                            Classes = { "campo" },
                                            [!Visual.IsVisibleProperty] = new Binding("PedeTitular"),
                                            Children =
                                            {
                                                new TextBlock { Classes = { "rotulo" }, Text = "Titular" },
                                                new ComboBox
                                                {
                                                    MinWidth = 180,
                                                    PlaceholderText = "escolha a pessoa",
                                                    [!ComboBox.ItemsSourceProperty] = new Binding("Pessoas"),
                                                    [!ComboBox.SelectedItemProperty] = new Binding("PessoaSelecionada"),
                                                    [AutomationProperties.AutomationIdProperty] = "of-encontrada-pessoa",
                                                    [AutomationProperties.NameProperty] = "Titular da conta nova"
                                                }
                                            }
                                        },
                                        new StackPanel
                                        {
                                            Classes = { "campo" },
                                            [!Visual.IsVisibleProperty] = new Binding("EhCartao"),
                                            Children =
                                            {
                                                new TextBlock { Classes = { "rotulo" }, Text = "Fechamento (dia)" },
                                                new TextBox
                                                {
                                                    Width = 80,
                                                    [!TextBox.TextProperty] = new Binding("DiaFechamento"),
                                                    [AutomationProperties.AutomationIdProperty] = "of-encontrada-fechamento",
                                                    [AutomationProperties.NameProperty] = "Dia de fechamento da fatura"
                                                }
                                            }
                                        },
                                        new StackPanel
                                        {
                                            Classes = { "campo" },
                                            [!Visual.IsVisibleProperty] = new Binding("EhCartao"),
                                            Children =
                                            {
                                                new TextBlock { Classes = { "rotulo" }, Text = "Vencimento (dia)" },
                                                new TextBox
                                                {
                                                    Width = 80,
                                                    [!TextBox.TextProperty] = new Binding("DiaVencimento"),
                                                    [AutomationProperties.AutomationIdProperty] = "of-encontrada-vencimento",
                                                    [AutomationProperties.NameProperty] = "Dia de vencimento da fatura"
                                                }
                                            }
                                        }
                                    }
                                },
                                new StackPanel
                                {
                                    Classes = { "campo" },
                                    [!Visual.IsVisibleProperty] = new Binding("PedeEmpresa"),
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // This block appears only when PedeEmpresa is true.
                                            // Its label text comes from RotuloEmpresa rather than
                                            // a fixed string, so the row can word the request to
                                            // fit its account.
                                            Classes = { "rotulo" },
                                            TextWrapping = TextWrapping.Wrap,
                                            [!TextBlock.TextProperty] = new Binding("RotuloEmpresa")
                                        },
                                        new StackPanel
                                        {
                                            Orientation = Orientation.Horizontal,
                                            Spacing = 6,
                                            Children =
                                            {
                                                new TextBox
                                                {
                                                    // The empty Binding() on CommandParameter passes the
                                                    // row item itself to the view-level
                                                    // CriarEmpresaCommand, so that one command can tell
                                                    // which row asked. IsEnabled follows the view's
                                                    // NaoOcupado, which turns the button off for every
                                                    // row at once while the view is busy. The "Ocultar
                                                    // por agora" link below uses the same three bindings
                                                    // with OcultarLinhaCommand. Its tooltip says the row
                                                    // stays hidden until the hidden rows are shown
                                                    // again, and that nothing is deleted.
                                                    MinWidth = 200,
                                                    [!TextBox.TextProperty] = new Binding("NomeEmpresa"),
                                                    [AutomationProperties.AutomationIdProperty] = "of-encontrada-nome-empresa",
                                                    [AutomationProperties.NameProperty] = "Nome da empresa"
                                                },
                                                new Button
                                                {
                                                    Classes = { "muted" },
                                                    Content = "Criar a empresa",
                                                    [!Button.CommandParameterProperty] = new Binding(),
                                                    [!InputElement.IsEnabledProperty] = DoViewModel("NaoOcupado"),
                                                    [!Button.CommandProperty] = DoViewModel("CriarEmpresaCommand"),
                                                    [AutomationProperties.AutomationIdProperty] = "of-encontrada-criar-empresa",
                                                    [AutomationProperties.NameProperty] = "Criar a empresa titular desta conta em Pessoas"
                                                }
                                            }
                                        }
                                    }
                                },
                                new Button
                                {
                                    Classes = { "link" },
                                    Content = "Ocultar por agora",
                                    Padding = new Thickness(0),
                                    FontSize = 12,
                                    HorizontalAlignment = HorizontalAlignment.Left,
                                    [!Button.CommandParameterProperty] = new Binding(),
                                    [!Button.CommandProperty] = DoViewModel("OcultarLinhaCommand"),
                                    [!InputElement.IsEnabledProperty] = DoViewModel("NaoOcupado"),
                                    [ToolTip.TipProperty] = "A linha sai da vista da tabela até você clicar em «Mostrar as ocultas»; nada é apagado e ela continua sem destino",
                                    [AutomationProperties.AutomationIdProperty] = "of-tabela-ocultar",
                                    [AutomationProperties.NameProperty] = "Ocultar esta linha da tabela por agora"
                                }
                            }
                        }
                    }
                }
            }
        };
    }
}
