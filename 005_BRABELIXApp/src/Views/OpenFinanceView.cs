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
            var painel = new StackPanel
            {
                Margin = new Thickness(0, 8, 0, 0)
            };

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
    }
}
