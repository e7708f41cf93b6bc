/*
 * Builds, in code, the visual trees for three data templates of the Open Finance view: a notice
 * block, a section with a title and a list of rows, and the layout of a single row. Build_8 wires
 * Build_9 as the item template for every entry of the bound Linhas collection. Each row reads its
 * own fields from the row item. Its buttons instead reach commands on the view's own DataContext
 * and pass the row item as the parameter. Each builder makes a fresh control tree on every call
 * and does not use serviceProvider.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class OpenFinanceView : UserControl
{
    private partial class XamlClosure_61
    {
        public static object Build_7(IServiceProvider serviceProvider)
        {
            // Stacks two wrapping text blocks vertically: the main notice first, then the passive
            // footnote beneath it.
            var painel = new StackPanel();

            // Every binding here has no explicit source and reads from the inherited DataContext.
            var aviso = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap
            };
            aviso.Bind(TextBlock.TextProperty, new Binding("Aviso"));
            painel.Children.Add(aviso);

            var avisoPassivo = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap
            };
            avisoPassivo.Bind(TextBlock.TextProperty, new Binding("AvisoPassivo"));
            // The footnote stays in the panel but is bound invisible when MostrarAvisoPassivo is
            // false, so it then takes no height.
            avisoPassivo.Bind(Visual.IsVisibleProperty, new Binding("MostrarAvisoPassivo"));
            avisoPassivo.Classes.Add("footnote");
            painel.Children.Add(avisoPassivo);

            return painel;
        }

        public static object Build_8(IServiceProvider serviceProvider)
        {
            // The top margin of 8 separates this section from the content above it.
            var painel = new StackPanel
            {
                Margin = new Thickness(0, 8, 0, 0)
            };

            // The header row's spacing of 12 only matters once it holds more than the title.
            var cabecalho = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12
            };
            painel.Children.Add(cabecalho);

            var secao = new TextBlock();
            secao.Bind(TextBlock.TextProperty, new Binding("TituloSecao"));
            secao.Classes.Add("section-title");
            secao.VerticalAlignment = VerticalAlignment.Center;
            // UI automation finds the title by this id, so renaming it breaks those lookups.
            AutomationProperties.SetAutomationId(secao, "of-secao");
            cabecalho.Children.Add(secao);

            // One row is generated per entry of Linhas.
            var painelItems = new ItemsControl();
            painel.Children.Add(painelItems);
            painelItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("Linhas"));
            // This template only matches LinhaDoPainelVM items. Rows of any other type fall back
            // to default rendering.
            painelItems.ItemTemplate = new DataTemplate
            {
                DataType = typeof(LinhaDoPainelVM),
                Content = (Func<IServiceProvider, object>)Build_9
            };

            return painel;
        }

        /// <summary>A panel row: the item, where it goes, the suggested gesture and ignore.</summary>
        public static object Build_9(IServiceProvider serviceProvider)
        {
            // Inside a row the DataContext is the row item, so panel-level commands are found by
            // walking up to the nearest UserControl and reading its DataContext. For example,
            // DoPainel("IgnorarLinhaCommand") yields the path "DataContext.IgnorarLinhaCommand",
            // resolved on that ancestor.
            static Binding DoPainel(string caminho) => new("DataContext." + caminho)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
            };
            // The item text and the LigadoA text split the free width equally ("*,*"), while the
            // two buttons take only their own width ("Auto"). Binding Visivel hides a row without
            // removing it from Linhas.
            var linha = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,Auto,Auto"), Margin = new Thickness(0, 1, 0, 1) };
            linha.Bind(Visual.IsVisibleProperty, new Binding("Visivel"));
            // No column is set, so the item text stays in column 0.
            var item = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            item.Bind(TextBlock.TextProperty, new Binding("Item"));
            var ligado = new TextBlock { Classes = { "footnote" }, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            Grid.SetColumn(ligado, 1);
            ligado.Bind(TextBlock.TextProperty, new Binding("LigadoA"));
            var acao = new Button { Classes = { "link" }, Margin = new Thickness(8, 0, 0, 0) };
            Grid.SetColumn(acao, 2);
            acao.Bind(ContentControl.ContentProperty, new Binding("Acao"));
            acao.Bind(Visual.IsVisibleProperty, new Binding("TemAcao"));
            acao.Bind(Button.CommandProperty, DoPainel("ExecutarAcaoCommand"));
            // An empty Binding passes the row's own DataContext, so the command receives the row
            // it was clicked on.
            acao.Bind(Button.CommandParameterProperty, new Binding());
            AutomationProperties.SetAutomationId(acao, "of-linha-acao");
            // The label is fixed text, unlike the action button whose content comes from Acao.
            var ignorar = new Button { Classes = { "link" }, Content = "ignorar", Margin = new Thickness(8, 0, 0, 0) };
            Grid.SetColumn(ignorar, 3);
            ignorar.Bind(Visual.IsVisibleProperty, new Binding("PodeIgnorar"));
            ignorar.Bind(Button.CommandProperty, DoPainel("IgnorarLinhaCommand"));
            // This passes the row item, as the action button does, so the ignore command also
            // knows which row to act on.
            ignorar.Bind(Button.CommandParameterProperty, new Binding());
            linha.Children.Add(item);
            linha.Children.Add(ligado);
            linha.Children.Add(acao);
            linha.Children.Add(ignorar);
            return linha;
        }
    }
}
