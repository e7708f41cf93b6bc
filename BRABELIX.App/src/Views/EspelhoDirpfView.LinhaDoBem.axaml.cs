/*
 * Builds, in code, one table row for an item: a bordered five-column grid whose text, tooltips,
 * visibility and buttons all bind to properties of the item in the row's DataContext. Column 0
 * takes Grupo, column 1 takes Codigo, columns 2 and 3 hold clickable values for Anterior and
 * Atual, and column 4 stacks the wrapping description, extra fields and a footer with location and
 * CNPJ. Each copy button sends its value as the parameter of one shared command found on the
 * enclosing UserControl. Every part gets an automation id so it can be found by UI automation.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace BRABELIX.App.Views;

public partial class EspelhoDirpfView : UserControl
{
    /// <summary>
    /// Static, so it reads no view state. Each call returns a new, unattached Border with no
    /// DataContext of its own, and its bindings resolve once an item is supplied.
    /// </summary>
    private static Control CriarLinhaBem()
    {
        // Row bindings resolve against the item, so commands are looked up on the DataContext of
        // the nearest enclosing UserControl. Every copy button in the row shares that view's
        // CopiarParaOProgramaCommand and differs only in its parameter.
        static Binding Comando(string nome) => new Binding($"DataContext.{nome}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        };

        var linha = new Border();
        // Bound as a dynamic resource, so the brush is looked up in the resources in scope and
        // follows changes to that resource. A plain assignment would fix one brush when the row is
        // built.
        linha.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("FioBrush"));
        // Only the bottom edge is drawn, giving a single dividing line under each row.
        linha.BorderThickness = new Thickness(0, 0, 0, 1);
        linha.Padding = new Thickness(0, 7, 0, 7);

        // The four fixed columns take 48 + 56 + 116 + 116 = 336 pixels, and the star column gets
        // whatever width remains. Children are placed with Grid.SetColumn, so the order they are
        // added in does not decide their column.
        var grade = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(48, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(56, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(116, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(116, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
            }
        };
        linha.Child = grade;

        var grupo = new TextBlock();
        Grid.SetColumn(grupo, 0);
        grupo.Bind(TextBlock.TextProperty, new Binding("Grupo"));
        AutomationProperties.SetAutomationId(grupo, "bens-grupo");
        grade.Children.Add(grupo);

        var codigo = new TextBlock();
        Grid.SetColumn(codigo, 1);
        codigo.Bind(TextBlock.TextProperty, new Binding("Codigo"));
        // Hovering the code shows NomeDoCodigo, while the cell itself shows only Codigo.
        codigo.Bind(ToolTip.TipProperty, new Binding("NomeDoCodigo"));
        AutomationProperties.SetAutomationId(codigo, "bens-codigo");
        grade.Children.Add(codigo);

        var detalhes = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(8, 0, 0, 0)
        };
        // Column 4 is the only star column, so the wrapping text below is limited to the remaining
        // width rather than growing without bound.
        Grid.SetColumn(detalhes, 4);
        grade.Children.Add(detalhes);

        var discriminacao = new TextBlock();
        discriminacao.Bind(TextBlock.TextProperty, new Binding("Discriminacao"));
        discriminacao.TextWrapping = TextWrapping.Wrap;
        AutomationProperties.SetAutomationId(discriminacao, "bens-discriminacao");
        detalhes.Children.Add(discriminacao);

        // Zero padding and left alignment make the button sit flush under the description text.
        var copiarDiscriminacao = new Button
        {
            Content = "Copiar a discriminação",
            Padding = new Thickness(0, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        copiarDiscriminacao.Classes.Add("link");
        copiarDiscriminacao.Bind(Button.CommandProperty, Comando("CopiarParaOProgramaCommand"));
        // The parameter is the same Discriminacao value the text block shows, so the command
        // receives exactly the displayed text.
        copiarDiscriminacao.Bind(Button.CommandParameterProperty, new Binding("Discriminacao"));
        ToolTip.SetTip(copiarDiscriminacao, "Copiar o texto da discriminação para colar no programa da Receita");
        AutomationProperties.SetAutomationId(copiarDiscriminacao, "bens-copiar-discriminacao");
        AutomationProperties.SetName(copiarDiscriminacao, "Copiar a discriminação deste item");
        detalhes.Children.Add(copiarDiscriminacao);

        var demaisCampos = new TextBlock();
        demaisCampos.Bind(TextBlock.TextProperty, new Binding("DemaisCampos"));
        demaisCampos.Classes.Add("footnote");
        demaisCampos.TextWrapping = TextWrapping.Wrap;
        // The extra-fields line is hidden whenever TemDemaisCampos is false, even if DemaisCampos
        // holds text.
        demaisCampos.Bind(Visual.IsVisibleProperty, new Binding("TemDemaisCampos"));
        AutomationProperties.SetAutomationId(demaisCampos, "bens-demais-campos");
        detalhes.Children.Add(demaisCampos);

        // A horizontal WrapPanel lets the label and value pairs move to a new line when column 4
        // is too narrow to fit them side by side.
        var rodape = new WrapPanel { Orientation = Orientation.Horizontal };
        detalhes.Children.Add(rodape);

        var rotuloLocalizacao = new TextBlock
        {
            Text = "Localização: ",
            VerticalAlignment = VerticalAlignment.Center
        };
        rotuloLocalizacao.Classes.Add("footnote");
        rodape.Children.Add(rotuloLocalizacao);

        var localizacao = new TextBlock();
        localizacao.Bind(TextBlock.TextProperty, new Binding("Localizacao"));
        localizacao.Classes.Add("footnote");
        localizacao.TextWrapping = TextWrapping.Wrap;
        localizacao.VerticalAlignment = VerticalAlignment.Center;
        // The right margin of 12 keeps the location value apart from the CNPJ label that follows
        // it.
        localizacao.Margin = new Thickness(0, 0, 12, 0);
        AutomationProperties.SetAutomationId(localizacao, "bens-localizacao");
        rodape.Children.Add(localizacao);

        var rotuloCnpj = new TextBlock
        {
            Text = "CNPJ: ",
            VerticalAlignment = VerticalAlignment.Center
        };
        rotuloCnpj.Classes.Add("footnote");
        rodape.Children.Add(rotuloCnpj);

        var copiarCnpj = new Button();
        copiarCnpj.Classes.Add("link");
        copiarCnpj.Bind(ContentControl.ContentProperty, new Binding("Cnpj"));
        copiarCnpj.Bind(Visual.IsVisibleProperty, new Binding("TemCnpj"));
        copiarCnpj.Padding = new Thickness(0, 0, 0, 0);
        copiarCnpj.Bind(Button.CommandProperty, Comando("CopiarParaOProgramaCommand"));
        copiarCnpj.Bind(Button.CommandParameterProperty, new Binding("Cnpj"));
        ToolTip.SetTip(copiarCnpj, "Copiar o CNPJ");
        AutomationProperties.SetAutomationId(copiarCnpj, "bens-cnpj");
        AutomationProperties.SetName(copiarCnpj, "Copiar o CNPJ deste item");
        rodape.Children.Add(copiarCnpj);

        var cnpjFalta = new TextBlock();
        cnpjFalta.Bind(TextBlock.TextProperty, new Binding("Cnpj"));
        cnpjFalta.Classes.Add("footnote");
        cnpjFalta.Classes.Add("muted");
        cnpjFalta.TextWrapping = TextWrapping.Wrap;
        cnpjFalta.VerticalAlignment = VerticalAlignment.Center;
        // This label and the CNPJ button read the same Cnpj text but show on opposite values of
        // TemCnpj, so exactly one of them is visible at a time. When the item has no button,
        // the text is shown muted and cannot be copied.
        cnpjFalta.Bind(Visual.IsVisibleProperty, new Binding("!TemCnpj"));
        AutomationProperties.SetAutomationId(cnpjFalta, "bens-cnpj-falta");
        rodape.Children.Add(cnpjFalta);

        var copiarAnterior = new Button();
        Grid.SetColumn(copiarAnterior, 2);
        copiarAnterior.Classes.Add("link");
        copiarAnterior.Bind(ContentControl.ContentProperty, new Binding("Anterior"));
        // Here TemAnterior controls whether the button is enabled, not whether it is visible, so
        // the Anterior text stays on screen but cannot be clicked when TemAnterior is false.
        copiarAnterior.Bind(InputElement.IsEnabledProperty, new Binding("TemAnterior"));
        // Right alignment with 8 pixels of right padding lines the values up against the right
        // edge of their 116-pixel column and leaves a gap before the next column.
        copiarAnterior.HorizontalAlignment = HorizontalAlignment.Right;
        copiarAnterior.Padding = new Thickness(0, 0, 8, 0);
        copiarAnterior.VerticalAlignment = VerticalAlignment.Top;
        copiarAnterior.Bind(Button.CommandProperty, Comando("CopiarParaOProgramaCommand"));
        // The copied value is AnteriorParaCopiar, not the displayed Anterior, so the text placed
        // on the clipboard can differ from what the button shows.
        copiarAnterior.Bind(Button.CommandParameterProperty, new Binding("AnteriorParaCopiar"));
        ToolTip.SetTip(copiarAnterior, "Copiar o valor para colar no programa da Receita");
        AutomationProperties.SetAutomationId(copiarAnterior, "bens-anterior");
        AutomationProperties.SetName(copiarAnterior, "Copiar a situação no ano anterior");
        grade.Children.Add(copiarAnterior);

        var copiarAtual = new Button();
        Grid.SetColumn(copiarAtual, 3);
        copiarAtual.Classes.Add("link");
        // This button has no IsEnabled binding, so whether it can be clicked depends only on the
        // shared command.
        copiarAtual.Bind(ContentControl.ContentProperty, new Binding("Atual"));
        copiarAtual.HorizontalAlignment = HorizontalAlignment.Right;
        copiarAtual.Padding = new Thickness(0, 0, 8, 0);
        copiarAtual.VerticalAlignment = VerticalAlignment.Top;
        copiarAtual.Bind(Button.CommandProperty, Comando("CopiarParaOProgramaCommand"));
        copiarAtual.Bind(Button.CommandParameterProperty, new Binding("AtualParaCopiar"));
        ToolTip.SetTip(copiarAtual, "Copiar o valor para colar no programa da Receita");
        AutomationProperties.SetAutomationId(copiarAtual, "bens-atual");
        AutomationProperties.SetName(copiarAtual, "Copiar a situação no ano");
        grade.Children.Add(copiarAtual);

        // The Border is the root of the row, and the grid and every control above hang beneath it.
        return linha;
    }
}
