using Avalonia.Data.Converters;

namespace BRABELIX.App.Views;

/// <summary>
/// Conversores de exibição do cadastro em grade (o que se liga ao texto
/// direto não pode transformá-lo).
/// </summary>
public static class ConversoresDaInclusao
{
    /// <summary>
    /// Verdadeiro quando há texto e ele não é a mensagem fixa do lançamento
    /// novo; com a string vazia ou nula, ou com essa mensagem, é falso.
    /// </summary>
    public static readonly IValueConverter ForaDaAjuda = new FuncValueConverter<string?, bool>(t =>
        !string.IsNullOrEmpty(t) &&
        t != "Novo lançamento: preencha e clique «Registrar o lançamento» (a linha fica aberta para o próximo).");
}
