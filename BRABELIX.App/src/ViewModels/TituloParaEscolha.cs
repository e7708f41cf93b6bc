namespace BRABELIX.App.ViewModels;

// Monta a apresentação do Real da aplicação no detalhe: rótulos prontos e o resultado em
// frase, para a tela só mostrar e nunca decidir nada.

using BRABELIX.App.Services;
using BRABELIX.Vocabulario;

/// <summary>Um título escolhido do resgate, pronto para listar na janela.</summary>
public sealed record TituloParaEscolha(string Titulo, string Vencimento)
{
    /// <summary>
    /// The maturity date is converted from the domain format to the screen format, so titles with
    /// the same name stay distinguishable.
    /// </summary>
    public string Rotulo => $"{Titulo} {DataDoDominio.ParaTela(Vencimento)}";
    /// <summary>
    /// ToString returns Rotulo so a list showing the object displays the label.
    /// </summary>
    public override string ToString() => Rotulo;
}
