/*
 * Builds, in code, the template for one row of the trunk statement list: a five-column grid
 * holding a checkbox with the date, the operations text, the description, the tags and a strip of
 * action buttons. Row values bind to the row's own item, while commands, a button label and the
 * enabled state go through BindingDaLista to the DataContext of the enclosing ListBox. Every
 * command gets the row's ResultadoIndex as parameter, so the list's view model knows which row
 * acted. Build_12 hands Build_13 and Build_14 to the tag ItemsControl as its panel and item
 * template.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace BRABELIX.App.Views;

public partial class ExtratoTroncoView : UserControl
{
	private partial class XamlClosure_41
	{
		/// <summary>
		/// Each call creates a new, unshared control tree for one row, returned as object for the
		/// caller to cast.
		/// </summary>
		public static object Build_12(IServiceProvider serviceProvider)
		{
			Grid grid = new Grid();
			// Fixed widths of 104, 96 and 124 px; the description takes what is left after the
			// tags' Auto column. For a row 708 px wide, the 4 px side margins leave 700, so 700 -
			// 104 - 96 - 124 = 376 px is split, tags first.
			grid.ColumnDefinitions = new ColumnDefinitions
			{
				new ColumnDefinition(new GridLength(104.0, GridUnitType.Pixel)),
				new ColumnDefinition(new GridLength(96.0, GridUnitType.Pixel)),
				new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
				new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)),
				new ColumnDefinition(new GridLength(124.0, GridUnitType.Pixel))
			};
			grid.Margin = new Thickness(4.0, 1.0, 4.0, 1.0);

			// The first 104 px column is split again: 22 px for the checkbox and the remaining 82
			// px for the date.
			Grid gridData = new Grid();
			grid.Children.Add(gridData);
			Grid.SetColumn(gridData, 0);
			gridData.ColumnDefinitions = new ColumnDefinitions
			{
				new ColumnDefinition(new GridLength(22.0, GridUnitType.Pixel)),
				new ColumnDefinition(new GridLength(1.0, GridUnitType.Star))
			};

			CheckBox checkBox = new CheckBox();
			gridData.Children.Add(checkBox);
			Grid.SetColumn(checkBox, 0);
			// OneWay, so toggling the box does not write IsMarked back; the click reaches the item
			// only through the command bound below.
			checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsMarked")
			{
				Mode = BindingMode.OneWay
			});
			// Zero padding and zero minimum sizes let the checkbox fit inside the 22 px column.
			checkBox.Padding = new Thickness(0.0, 0.0, 0.0, 0.0);
			checkBox.MinWidth = 0.0;
			checkBox.MinHeight = 0.0;
			checkBox.VerticalAlignment = VerticalAlignment.Center;
			checkBox.Bind(Visual.IsVisibleProperty, new Binding("IsSelecionavel"));
			// The command lives on the list's view model, and ResultadoIndex below tells it which
			// row was clicked.
			checkBox.Bind(Button.CommandProperty, BindingDaLista("AlternarMarcaCommand"));
			checkBox.Bind(Button.CommandParameterProperty, new Binding("ResultadoIndex"));
			AutomationProperties.SetAutomationId(checkBox, "tronco-marcar");
			AutomationProperties.SetName(checkBox, "Selecionar esta linha para uma ação em lote");

			TextBlock textBlockData = new TextBlock();
			gridData.Children.Add(textBlockData);
			Grid.SetColumn(textBlockData, 1);
			textBlockData.Bind(TextBlock.TextProperty, new Binding("DataExibicao"));
			textBlockData.VerticalAlignment = VerticalAlignment.Center;
			AutomationProperties.SetAutomationId(textBlockData, "tronco-data");

			TextBlock textBlockOperacao = new TextBlock();
			grid.Children.Add(textBlockOperacao);
			Grid.SetColumn(textBlockOperacao, 1);
			textBlockOperacao.Bind(TextBlock.TextProperty, new Binding("OperacoesExibicao"));
			textBlockOperacao.Classes.Add("muted");
			textBlockOperacao.VerticalAlignment = VerticalAlignment.Center;
			AutomationProperties.SetAutomationId(textBlockOperacao, "tronco-operacao");

			TextBlock textBlockDescricao = new TextBlock();
			grid.Children.Add(textBlockDescricao);
			Grid.SetColumn(textBlockDescricao, 2);
			textBlockDescricao.Bind(TextBlock.TextProperty, new Binding("Descricao"));
			// Long descriptions are cut with an ellipsis, and the tooltip binds the same text so
			// the full value can still be read.
			textBlockDescricao.TextTrimming = TextTrimming.CharacterEllipsis;
			textBlockDescricao.VerticalAlignment = VerticalAlignment.Center;
			textBlockDescricao.Bind(ToolTip.TipProperty, new Binding("Descricao"));
			AutomationProperties.SetAutomationId(textBlockDescricao, "tronco-descricao");

			ItemsControl itemsControl = new ItemsControl();
			grid.Children.Add(itemsControl);
			Grid.SetColumn(itemsControl, 3);
			// A null or empty Tags yields no items, so the Auto column gets only what the empty
			// control measures.
			itemsControl.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tags"));
			itemsControl.VerticalAlignment = VerticalAlignment.Center;
			// Both templates are built through the same serviceProvider this row received.
			itemsControl.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)Build_13(serviceProvider));
			itemsControl.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)Build_14(serviceProvider));

			Grid gridAcoes = new Grid();
			grid.Children.Add(gridAcoes);
			Grid.SetColumn(gridAcoes, 4);
			// The unlink and edit buttons sit in Auto columns; when one is hidden through
			// IsVisible it measures to nothing and its column shrinks.
			gridAcoes.ColumnDefinitions = new ColumnDefinitions
			{
				new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)),
				new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)),
				new ColumnDefinition(new GridLength(1.0, GridUnitType.Star))
			};
			// The 12 px left margin leaves 112 of the 124 px column for the three buttons.
			gridAcoes.Margin = new Thickness(12.0, 0.0, 0.0, 0.0);

			Button button = new Button();
			gridAcoes.Children.Add(button);
			Grid.SetColumn(button, 0);
			button.Classes.Add("link");
			button.Classes.Add("gesto");
			button.Classes.Add("acao");
			// The label text comes from the list's view model, so it is the same for every row.
			button.Bind(ContentControl.ContentProperty, BindingDaLista("RotuloDesunir"));
			button.Padding = new Thickness(4.0, 0.0, 4.0, 0.0);
			button.Bind(Visual.IsVisibleProperty, new Binding("CanUnion"));
			button.Bind(InputElement.IsEnabledProperty, BindingDaLista("IsEnabled"));
			button.Bind(Button.CommandProperty, BindingDaLista("DesunirOperacaoCommand"));
			button.Bind(Button.CommandParameterProperty, new Binding("ResultadoIndex"));
			ToolTip.SetTip(button, "Desfazer a união: as duas linhas, uma em cada conta, voltam a ser lançamentos comuns");
			AutomationProperties.SetAutomationId(button, "tronco-desunir");
			AutomationProperties.SetName(button, "Desfazer a união desta transferência");

			Button button2 = new Button();
			gridAcoes.Children.Add(button2);
			Grid.SetColumn(button2, 1);
			button2.Classes.Add("link");
			button2.Classes.Add("gesto");
			button2.Classes.Add("acao");
			button2.Content = "✎";
			button2.Padding = new Thickness(4.0, 0.0, 4.0, 0.0);
			button2.Bind(Visual.IsVisibleProperty, new Binding("CanEditOp"));
			button2.Bind(Button.CommandProperty, BindingDaLista("EditarOperacaoCommand"));
			button2.Bind(Button.CommandParameterProperty, new Binding("ResultadoIndex"));
			ToolTip.SetTip(button2, "Editar este lançamento");
			AutomationProperties.SetAutomationId(button2, "tronco-editar");
			AutomationProperties.SetName(button2, "Editar lançamento");

			Button button3 = new Button();
			gridAcoes.Children.Add(button3);
			// The delete button follows the list's IsEnabled, as the unlink button does.
			button3.Bind(InputElement.IsEnabledProperty, BindingDaLista("IsEnabled"));
			Grid.SetColumn(button3, 2);
			button3.Classes.Add("link");
			button3.Classes.Add("gesto");
			button3.Classes.Add("acao");
			button3.Content = "excluir";
			button3.Padding = new Thickness(4.0, 0.0, 4.0, 0.0);
			button3.Bind(Visual.IsVisibleProperty, new Binding("CanDeleteOp"));
			button3.Bind(Button.CommandProperty, BindingDaLista("ExcluirOperacaoCommand"));
			button3.Bind(Button.CommandParameterProperty, new Binding("ResultadoIndex"));
			ToolTip.SetTip(button3, "Excluir este lançamento");
			AutomationProperties.SetAutomationId(button3, "tronco-excluir");
			AutomationProperties.SetName(button3, "Excluir lançamento");

			return grid;
		}

		/// <summary>
		/// Builds a binding to a property of the DataContext of the nearest ListBox ancestor, so
		/// the commands and labels come from the list's view model and not from the row's item. If
		/// the row is not hosted inside a ListBox, the binding finds no source and these buttons
		/// get no command.
		/// </summary>
		/// <summary>The tags side by side.</summary>
		public static object Build_13(IServiceProvider serviceProvider) => new WrapPanel { Orientation = Orientation.Horizontal };

		/// <summary>One tag.</summary>
		public static object Build_14(IServiceProvider serviceProvider)
		{
			// The 4 px right margin spaces neighbouring tags in the WrapPanel.
			var tag = new TextBlock { Margin = new Thickness(0.0, 0.0, 4.0, 0.0) };
			tag.Classes.Add("footnote");
			// A binding with no path uses the tag item itself as the text source.
			tag.Bind(TextBlock.TextProperty, new Binding());
			return tag;
		}

		/// <summary>
		/// The path is built by prefixing the name, so "ExcluirOperacaoCommand" becomes
		/// "DataContext.ExcluirOperacaoCommand", resolved against the ancestor found.
		/// </summary>
		private static Binding BindingDaLista(string propriedade)
		{
			return new Binding("DataContext." + propriedade)
			{
				RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
				{
					AncestorType = typeof(ListBox)
				}
			};
		}
	}
}
