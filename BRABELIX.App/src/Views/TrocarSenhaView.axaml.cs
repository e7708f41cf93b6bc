using Avalonia.Controls;

namespace BRABELIX.App.Views;

/// <summary>A tela «Trocar senha…»: a senha atual, a nova repetida, e a ciência de que a nova é a única chave.</summary>
public partial class TrocarSenhaView : UserControl
{
    public TrocarSenhaView() => InitializeComponent();
}
