/*
 * Holds two static template factories for this view, each call building a fresh control: a
 * TextBlock bound to NavDebug, and an empty StackPanel.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;

namespace BRABELIX.App.Views
{
    public partial class ContasView : UserControl
    {
        /// <summary>
        /// The [!...] indexer binds Text to NavDebug, resolved against the TextBlock's DataContext.
        /// </summary>
        private static readonly FuncTemplate<Control> NavDebugTemplate = new FuncTemplate<Control>(() =>
            new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("NavDebug")
            });

        private static readonly FuncTemplate<Panel> ItemsPanelTemplate = new FuncTemplate<Panel>(() =>
            new StackPanel());
    }
}
