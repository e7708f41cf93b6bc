/*
 * Builds one row of a list in the OFX import view as a four-column grid whose cells bind to
 * properties of the row's data context. The description fills the first column and a
 * footnote-styled note, capped at 320 wide, sits in the second. The third column holds two
 * day-entry text boxes, shown only when EhCartao is true. The fourth holds a link-styled button
 * that runs CriarContaCommand; the row's PodeCriar controls whether it is shown, and PodeEditar on
 * the enclosing UserControl's DataContext controls whether it is enabled.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace BRABELIX.App.Views;

public partial class ImportOfxView : UserControl
{
  private partial class XamlClosure_51
  {
    /// <summary>
    /// Each call creates a new, separate set of controls, so every row resolves its bindings
    /// against its own data context.
    /// </summary>
    public static object Build_3(IServiceProvider serviceProvider)
    {
      var linha = new Grid
      {
        ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"),
        Margin = new Thickness(0, 2, 0, 2)
      };
      linha.Bind(AutomationProperties.NameProperty, new Binding("RotuloAcessivel"));

      var descricao = new TextBlock
      {
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center
      };
      Grid.SetColumn(descricao, 0);
      descricao.Bind(TextBlock.TextProperty, new Binding("Descricao"));
      linha.Children.Add(descricao);

      var observacao = new TextBlock
      {
        Margin = new Thickness(12, 0, 12, 0),
        VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = TextWrapping.Wrap,
        MaxWidth = 320
      };
      Grid.SetColumn(observacao, 1);
      observacao.Classes.Add("footnote");
      observacao.Bind(TextBlock.TextProperty, new Binding("Observacao"));
      linha.Children.Add(observacao);

      var diasCartao = new WrapPanel
      {
        Margin = new Thickness(0, 0, 12, 0)
      };
      Grid.SetColumn(diasCartao, 2);
      diasCartao.Classes.Add("linha");
      // Hides the whole day-entry panel, both text boxes included, unless EhCartao is true.
      diasCartao.Bind(Visual.IsVisibleProperty, new Binding("EhCartao"));
      linha.Children.Add(diasCartao);

      var campoFechamento = new StackPanel
      {
        Margin = new Thickness(0, 0, 8, 0)
      };
      campoFechamento.Classes.Add("campo");
      // Both day fields share this WrapPanel, so at narrow widths the due-day field wraps below
      // the closing-day field.
      diasCartao.Children.Add(campoFechamento);

      var rotuloFechamento = new TextBlock { Text = "Dia do fechamento" };
      rotuloFechamento.Classes.Add("rotulo");
      campoFechamento.Children.Add(rotuloFechamento);

      var diaFechamento = new TextBox
      {
        Width = 80,
        Watermark = "ex.: 8"
      };
      diaFechamento.Bind(TextBox.TextProperty, new Binding("DiaFechamento"));
      AutomationProperties.SetAutomationId(diaFechamento, "ofx-revisao-dia-fechamento");
      AutomationProperties.SetName(diaFechamento, "Dia de fechamento da fatura deste cartão");
      campoFechamento.Children.Add(diaFechamento);

      var campoVencimento = new StackPanel();
      campoVencimento.Classes.Add("campo");
      diasCartao.Children.Add(campoVencimento);

      var rotuloVencimento = new TextBlock { Text = "Dia do vencimento" };
      rotuloVencimento.Classes.Add("rotulo");
      campoVencimento.Children.Add(rotuloVencimento);

      var diaVencimento = new TextBox
      {
        Width = 80,
        Watermark = "ex.: 15"
      };
      diaVencimento.Bind(TextBox.TextProperty, new Binding("DiaVencimento"));
      AutomationProperties.SetAutomationId(diaVencimento, "ofx-revisao-dia-vencimento");
      AutomationProperties.SetName(diaVencimento, "Dia de vencimento da fatura deste cartão");
      campoVencimento.Children.Add(diaVencimento);

      var criar = new Button
      {
        Padding = new Thickness(0, 2, 0, 2),
        VerticalAlignment = VerticalAlignment.Bottom
      };
      Grid.SetColumn(criar, 3);
      criar.Classes.Add("link");
      criar.Bind(ContentControl.ContentProperty, new Binding("TextoAcao"));
      criar.Bind(Button.CommandProperty, new Binding("CriarContaCommand"));
      criar.Bind(Visual.IsVisibleProperty, new Binding("PodeCriar"));
      // The path starts at DataContext because the relative source resolves to the nearest
      // ancestor UserControl, not to the row's data, so editing can be switched off for every row
      // at once.
      criar.Bind(InputElement.IsEnabledProperty, new Binding("DataContext.PodeEditar")
      {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
        {
          AncestorType = typeof(UserControl)
        }
      });
      AutomationProperties.SetAutomationId(criar, "ofx-revisao-criar");
      AutomationProperties.SetName(criar, "Criar esta conta no BRABELIX");
      linha.Children.Add(criar);

      // The grid is returned without a parent, and the caller attaches it.
      return linha;
    }
  }
}
