/*
 * Builds in code the two templates the view's markup uses: one for a group of aplicações and one
 * for a caixinha candidate. Each call creates a new control tree whose bindings resolve against
 * the item it shows. The group template puts a header with title and subtotal above an
 * ItemsControl of the group's rows, which ModeloDaLinha draws. The candidate template is a single
 * checkbox.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class AplicacoesView : UserControl
{
    // The group (its header and its rows) and the caixinha candidate, as the markup uses them.
    public static FuncDataTemplate<GrupoDeAplicacoes> ModeloDoGrupo { get; } = new((_, _) => (Control)XamlClosure_7.Build_16(null!));
    /// <summary>
    /// Both templates ignore their item and namescope arguments and pass null as the service
    /// provider, which neither Build method reads.
    /// </summary>
    public static FuncDataTemplate<object> ModeloDaCandidata { get; } = new((_, _) => (Control)XamlClosure_7.Build_15(null!));

    private partial class XamlClosure_7
    {
        public static object Build_15(IServiceProvider serviceProvider)
        {
            var checkBox = new CheckBox();
            checkBox.Bind(ContentControl.ContentProperty, new Binding("Nome"));
            // IsChecked binds two-way by default, so ticking the box writes back to Selecionada.
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("Selecionada"));
            AutomationProperties.SetAutomationId(checkBox, "apl-cx-candidata");
            // Every candidate shares one automation id, so the bound name is what tells candidates
            // apart.
            checkBox.Bind(AutomationProperties.NameProperty, new Binding("Nome"));
            return checkBox;
        }

        public static object Build_16(IServiceProvider serviceProvider)
        {
            var grupo = new StackPanel
            {
                Spacing = 2.0,
                Margin = new Thickness(0.0, 0.0, 0.0, 8.0)
            };

            // The star column gives the title all spare width, and the auto column fits the
            // subtotal, which keeps the subtotal at the right edge.
            var cabecalho = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
                },
                Margin = new Thickness(0.0, 6.0, 0.0, 2.0)
            };
            // When TemTitulo is false only the header hides; the rows still show.
            cabecalho.Bind(Visual.IsVisibleProperty, new Binding("TemTitulo"));
            grupo.Children.Add(cabecalho);

            var titulo = new TextBlock
            {
                FontWeight = FontWeight.SemiBold
            };
            Grid.SetColumn(titulo, 0);
            titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
            AutomationProperties.SetAutomationId(titulo, "apl-grupo-titulo");
            cabecalho.Children.Add(titulo);

            var subtotal = new TextBlock();
            Grid.SetColumn(subtotal, 1);
            subtotal.Bind(TextBlock.TextProperty, new Binding("SubtotalFmt"));
            subtotal.Classes.Add("footnote");
            AutomationProperties.SetAutomationId(subtotal, "apl-grupo-subtotal");
            cabecalho.Children.Add(subtotal);

            var lista = new ItemsControl();
            lista.Bind(ItemsControl.ItemsSourceProperty, new Binding("Itens"));
            AutomationProperties.SetAutomationId(lista, "apl-lista");
            // NthChild(2, 0) matches the 2nd, 4th, 6th row and so on. With four rows, rows 2 and 4
            // get ZebraBrush, which follows resource changes.
            lista.Styles.Add(new Style(x => x.OfType<ContentPresenter>().NthChild(2, 0))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("ZebraBrush"))
                }
            });
            lista.ItemTemplate = ModeloDaLinha;
            grupo.Children.Add(lista);

            return grupo;
        }
    }
}
