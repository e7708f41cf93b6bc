/*
 * Builds, in code, the item template and items panel for the cockpit's update steps. Each item
 * becomes a grid with a checkbox bound to Ligada and wrapping text bound to Linha, and items flow
 * through a horizontal wrap panel. Both templates are static and shared, but each item gets its
 * own new controls.
 */
using Microsoft.Data.Sqlite;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace BRABELIX.App.Views
{
    public partial class CockpitView : UserControl
    {
        /// <summary>
        /// Ignores the item and name scope, so the bindings resolve against the DataContext the
        /// host gives each row.
        /// </summary>
        public static readonly FuncDataTemplate<object> AtualizarEtapaTemplate =
            new FuncDataTemplate<object>((_, _) => CriarLinhaAtualizarEtapa());

        public static readonly FuncTemplate<Panel?> EtapasPanelTemplate =
            new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });

        private static Control CriarLinhaAtualizarEtapa()
        {
            var grade = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*")
            };

            var ligada = new CheckBox
            {
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 6, 0)
            };
            Grid.SetColumn(ligada, 0);
            ligada.Bind(ToggleButton.IsCheckedProperty, new Binding("Ligada"));
            AutomationProperties.SetAutomationId(ligada, "cockpit-atualizar-etapa-ligada");
            // Every row shares the same automation id, so binding the accessible name to Nome
            // tells the checkboxes apart.
            ligada.Bind(AutomationProperties.NameProperty, new Binding("Nome"));
            grade.Children.Add(ligada);

            var etapa = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(etapa, 1);
            etapa.Bind(TextBlock.TextProperty, new Binding("Linha"));
            etapa.Classes.Add("footnote");
            AutomationProperties.SetAutomationId(etapa, "cockpit-atualizar-etapa");
            // Polite lets screen readers announce changed step text without interrupting.
            AutomationProperties.SetLiveSetting(etapa, AutomationLiveSetting.Polite);
            grade.Children.Add(etapa);

            return grade;
        }
    }
}
