using Avalonia.Controls;

namespace BRABELIX.App.Views.Componentes;

/// <summary>O painel «Aprender» (a jornada de estudo por tópicos).</summary>
public partial class AprenderPainel : UserControl
{
    public AprenderPainel() => InitializeComponent();
}
