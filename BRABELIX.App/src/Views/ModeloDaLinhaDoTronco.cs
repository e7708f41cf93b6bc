using Avalonia.Controls;
using Avalonia.Controls.Templates;
using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Views;

/// <summary>
/// Escolhe entre um visual e outro a cada linha, conforme tem célula (caixa) ou não (extrato).
/// É um data template seletor por <see cref="IDataTemplate.Match"/>: sabe dos dois modelos e só aponta — não decide regra.
/// </summary>
public sealed class ModeloDaLinhaDoTronco : IDataTemplate
{
    public IDataTemplate? Propria { get; set; }
    public IDataTemplate? Extrato { get; set; }

    /// <summary>
    /// A row without cells, or any other object, falls to Extrato; if the chosen template is unset,
    /// no control is built and null is returned.
    /// </summary>
    public Control? Build(object? param)
        // Tem célula (caixa) onde cair = é caixa do cartão; mecânico do extrato = lançamento da hora.
        => (param is LinhaDoTronco l && l.Celulas is not null ? Propria : Extrato)?.Build(param);

    /// <summary>
    /// Match accepts every LinhaDoTronco, so Build is the only place that tells the two visuals
    /// apart.
    /// </summary>
    public bool Match(object? data) => data is LinhaDoTronco;
}
