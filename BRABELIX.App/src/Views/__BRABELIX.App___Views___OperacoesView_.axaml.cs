/*
 * Supplies a shared item template for the operations view that renders each item as a text block
 * showing its Descricao value.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;

namespace BRABELIX.App.Views {
    public partial class OperacoesView : global::Avalonia.Controls.UserControl {
        internal static readonly FuncDataTemplate<object> OperacaoItemTemplate =
            new FuncDataTemplate<object>((item, nameScope) => BuildOperacaoItem());

        private static Control BuildOperacaoItem() {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("Descricao"));
            return textBlock;
        }
    }
}
