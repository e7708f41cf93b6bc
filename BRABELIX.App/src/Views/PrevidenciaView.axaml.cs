using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;

namespace BRABELIX.App.Views;

public partial class PrevidenciaView : UserControl
{
    /// <summary>
    /// Builds the layout in code (PrevidenciaView.Tela: Build); child controls exist only afterward.
    /// </summary>
    public PrevidenciaView()
        => Build(null!, this);
}
