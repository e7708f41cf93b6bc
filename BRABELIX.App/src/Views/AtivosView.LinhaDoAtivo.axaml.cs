/*
 * Builds the visual row for one asset item as a six-column Grid whose TextBlocks bind by property
 * name to AtivoItemViewModel members. The bindings set no source, so they resolve against whatever
 * DataContext the row inherits. The Inativa flag drives both an "inativa" style class and a
 * badge's visibility, so a row's inactive state shows in two places at once.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

public partial class AtivosView : UserControl
{
    private partial class XamlClosure_14
    {
        /// <summary>
        /// Each call creates a fresh Grid tree and returns it as object, so every row owns its own
        /// controls and bindings.
        /// </summary>
        public static object Build_4(global::System.IServiceProvider? serviceProvider)
        {
            var grade = new Grid();
            // Four columns are fixed at 110, 70, 150 and 130 pixels, 460 in total, and the
            // remaining width is split 2:1 between the star columns. For example, a 760-pixel row
            // leaves 300, giving column 2 200 pixels and column 4 100 pixels.
            grade.ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions
            {
                new Avalonia.Controls.ColumnDefinition(110, global::Avalonia.Controls.GridUnitType.Pixel),
                new Avalonia.Controls.ColumnDefinition(70, global::Avalonia.Controls.GridUnitType.Pixel),
                new Avalonia.Controls.ColumnDefinition(2, global::Avalonia.Controls.GridUnitType.Star),
                new Avalonia.Controls.ColumnDefinition(150, global::Avalonia.Controls.GridUnitType.Pixel),
                new Avalonia.Controls.ColumnDefinition(1, global::Avalonia.Controls.GridUnitType.Star),
                new Avalonia.Controls.ColumnDefinition(130, global::Avalonia.Controls.GridUnitType.Pixel)
            };

            // The name and the inactive badge share column 0, laid out side by side with 6 pixels
            // between them.
            var cabecalho = new StackPanel();
            grade.Children.Add(cabecalho);
            Grid.SetColumn(cabecalho, 0);
            cabecalho.Orientation = Orientation.Horizontal;
            cabecalho.Spacing = 6;

            var nome = new TextBlock();
            cabecalho.Children.Add(nome);
            nome.Bind(TextBlock.TextProperty, new Binding(nameof(AtivoItemViewModel.Nome)));
            // The "inativa" class is added while Inativa is true and removed when it turns false.
            nome.BindClass("inativa", new Binding(nameof(AtivoItemViewModel.Inativa)), null);

            var selo = new Border();
            cabecalho.Children.Add(selo);
            selo.Classes.Add("badge");
            // The badge binds to the same Inativa property as the name's class, so both change
            // together.
            selo.Bind(Visual.IsVisibleProperty, new Binding(nameof(AtivoItemViewModel.Inativa)));
            var textoSelo = new TextBlock();
            selo.Child = textoSelo;
            textoSelo.Text = "inativo";
            textoSelo.Classes.Add("footnote");

            var slug = new TextBlock();
            grade.Children.Add(slug);
            Grid.SetColumn(slug, 1);
            // The Slug value passes through the RotuloDoSlug converter before it is displayed.
            slug.Bind(TextBlock.TextProperty, new Binding(nameof(AtivoItemViewModel.Slug))
            {
                Converter = RotuloDoSlug.Instancia
            });
            slug.Classes.Add("footnote");

            var cnpj = new TextBlock();
            grade.Children.Add(cnpj);
            Grid.SetColumn(cnpj, 2);
            cnpj.Bind(TextBlock.TextProperty, new Binding(nameof(AtivoItemViewModel.Cnpj)));
            cnpj.Classes.Add("footnote");
            // Long text is cut with an ellipsis to fit the star column, and the tooltip below
            // shows the full value.
            cnpj.TextTrimming = TextTrimming.CharacterEllipsis;
            cnpj.Bind(ToolTip.TipProperty, new Binding(nameof(AtivoItemViewModel.Cnpj)));

            var codigoUc = new TextBlock();
            grade.Children.Add(codigoUc);
            Grid.SetColumn(codigoUc, 3);
            codigoUc.Bind(TextBlock.TextProperty, new Binding(nameof(AtivoItemViewModel.CodigoUc)));
            codigoUc.Classes.Add("footnote");
            codigoUc.BindClass("inativa", new Binding(nameof(AtivoItemViewModel.Inativa)), null);
            codigoUc.Margin = new Thickness(8, 0, 0, 0);
            // This cell wraps instead of trimming, so a long code makes the row taller rather than
            // being cut.
            codigoUc.TextWrapping = TextWrapping.Wrap;
            AutomationProperties.SetAutomationId(codigoUc, "ativo-linha-cnpj");

            var municipio = new TextBlock();
            grade.Children.Add(municipio);
            Grid.SetColumn(municipio, 4);
            municipio.Bind(TextBlock.TextProperty, new Binding(nameof(AtivoItemViewModel.Municipio)));
            municipio.Classes.Add("footnote");
            municipio.Margin = new Thickness(8, 0, 0, 0);
            municipio.TextTrimming = TextTrimming.CharacterEllipsis;
            municipio.Bind(ToolTip.TipProperty, new Binding(nameof(AtivoItemViewModel.Municipio)));

            var situacao = new TextBlock();
            grade.Children.Add(situacao);
            Grid.SetColumn(situacao, 5);
            // The same formatted value feeds both the text and the tooltip, so the tooltip shows
            // the full value when the ellipsis cuts it.
            situacao.Bind(TextBlock.TextProperty, new Binding(nameof(AtivoItemViewModel.SituacaoFormatada)));
            situacao.Classes.Add("footnote");
            situacao.Margin = new Thickness(8, 0, 0, 0);
            situacao.TextTrimming = TextTrimming.CharacterEllipsis;
            situacao.Bind(ToolTip.TipProperty, new Binding(nameof(AtivoItemViewModel.SituacaoFormatada)));

            return grade;
        }
    }
}
