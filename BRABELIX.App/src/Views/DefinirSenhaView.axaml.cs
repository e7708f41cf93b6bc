using Avalonia.Controls;

namespace BRABELIX.App.Views;

/// <summary>A tela «Definir senha…»: a senha nova, repetida, e a ciência de que ela é a única chave.</summary>
public partial class DefinirSenhaView : UserControl
{
    public DefinirSenhaView() => InitializeComponent();
}
