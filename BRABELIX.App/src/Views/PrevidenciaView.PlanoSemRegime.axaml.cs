/*
 * Builds one row of a plan table as a fresh panel on each call, with no shared state. A grid shows
 * text cells plus a toggle, and a wrapped detail line sits below the grid. Every cell binding
 * except the detail line's visibility names only a path, so it resolves against the DataContext
 * the row inherits, and missing properties leave cells blank.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
namespace BRABELIX.App.Views;

public partial class PrevidenciaView : UserControl
{
	private static Control CriarLinhaPlanoSemRegime()
	{
		StackPanel painel = new StackPanel
		{
			Spacing = 2.0,
			Margin = new Thickness(0.0, 4.0, 0.0, 4.0)
		};

		// Star columns split the width left after the 70-pixel type column and the auto-sized
		// toggle column in a 2:1:1:1:1.4 ratio, totalling 6.4. With 640 pixels left, the plan gets
		// 200, the next three columns 100 each and the last 140.
		Grid grade = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions
			{
				new ColumnDefinition(2.0, GridUnitType.Star),
				new ColumnDefinition(70.0, GridUnitType.Pixel),
				new ColumnDefinition(1.0, GridUnitType.Star),
				new ColumnDefinition(1.0, GridUnitType.Star),
				new ColumnDefinition(1.0, GridUnitType.Star),
				new ColumnDefinition(1.4, GridUnitType.Star),
				new ColumnDefinition(0.0, GridUnitType.Auto)
			}
		};
		// The grid is added before the detail line, so the detail line always renders underneath
		// the row.
		painel.Children.Add(grade);

		TextBlock plano = new TextBlock
		{
			FontWeight = FontWeight.SemiBold,
			TextWrapping = TextWrapping.Wrap
		};
		Grid.SetColumn(plano, 0);
		plano.Bind(TextBlock.TextProperty, new Binding("Plano"));
		AutomationProperties.SetAutomationId(plano, "previdencia-sem-regime-plano");
		// The accessible name comes from its own property rather than the displayed plan text, so
		// screen readers can get a different wording.
		plano.Bind(AutomationProperties.NameProperty, new Binding("NomeAcessivel"));
		grade.Children.Add(plano);

		TextBlock tipo = new TextBlock();
		Grid.SetColumn(tipo, 1);
		tipo.Bind(TextBlock.TextProperty, new Binding("Tipo"));
		grade.Children.Add(tipo);

		TextBlock saldo = new TextBlock
		{
			HorizontalAlignment = HorizontalAlignment.Right
		};
		Grid.SetColumn(saldo, 2);
		saldo.Bind(TextBlock.TextProperty, new Binding("SaldoFmt"));
		grade.Children.Add(saldo);

		TextBlock aportes = new TextBlock
		{
			HorizontalAlignment = HorizontalAlignment.Right
		};
		Grid.SetColumn(aportes, 3);
		aportes.Bind(TextBlock.TextProperty, new Binding("BaseFmt"));
		grade.Children.Add(aportes);

		TextBlock linha = new TextBlock
		{
			HorizontalAlignment = HorizontalAlignment.Right
		};
		Grid.SetColumn(linha, 4);
		linha.Bind(TextBlock.TextProperty, new Binding("ProgressivoFmt"));
		AutomationProperties.SetAutomationId(linha, "previdencia-sem-regime-linha");
		grade.Children.Add(linha);

		TextBlock regressivo = new TextBlock
		{
			HorizontalAlignment = HorizontalAlignment.Right
		};
		Grid.SetColumn(regressivo, 5);
		regressivo.Bind(TextBlock.TextProperty, new Binding("RegressivoFmt"));
		AutomationProperties.SetAutomationId(regressivo, "previdencia-sem-regime-regressivo");
		grade.Children.Add(regressivo);

		ToggleButton detalheDoPlano = new ToggleButton
		{
			Name = "DetalheDoPlano",
			Content = "Detalhes",
			Margin = new Thickness(8.0, 0.0, 0.0, 0.0)
		};
		Grid.SetColumn(detalheDoPlano, 6);
		detalheDoPlano.Classes.Add("detalhe");
		AutomationProperties.SetAutomationId(detalheDoPlano, "previdencia-sem-regime-detalhes");
		AutomationProperties.SetName(detalheDoPlano, "Mostrar a data do resgate hipotético e os aportes deste plano");
		grade.Children.Add(detalheDoPlano);

		TextBlock detalhe = new TextBlock
		{
			TextWrapping = TextWrapping.Wrap
		};
		detalhe.Bind(TextBlock.TextProperty, new Binding("DetalheFmt"));
		detalhe.Classes.Add("secundario");
		// Setting Source to the toggle makes this binding read the button, not the data context.
		// Each row's detail line follows its own button and stays hidden until that button is
		// checked.
		detalhe.Bind(Visual.IsVisibleProperty, new Binding("IsChecked") { Source = detalheDoPlano });
		AutomationProperties.SetAutomationId(detalhe, "previdencia-sem-regime-detalhe");
		painel.Children.Add(detalhe);

		return painel;
	}
}
