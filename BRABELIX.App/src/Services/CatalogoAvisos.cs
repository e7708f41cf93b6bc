namespace BRABELIX.App.Services;

/// <summary>Um aviso que pode ser silenciado: a chave da preferência, onde aparece e o que ela poupa.</summary>
public sealed record AvisoCatalogado(string Chave, string Onde, string Descricao, string? Acao = null);

/// <summary>
/// O catálogo dos avisos que podem ser desabilitados.
/// </summary>
public static class CatalogoAvisos
{
    /// <summary>
    /// These strings are the preference keys. Changing a value separates it from any choice already
    /// saved under the old key.
    /// </summary>
    public const string ExtratoDesmarcarConciliado = "extrato.desmarcar-conciliado";
    public const string ExtratoExcluirConciliado = "extrato.excluir-conciliado";

    /// <summary>
    /// Each Acao reads as the option the user turns on to silence that warning. The last entry uses
    /// a literal key with no constant.
    /// </summary>
    public static readonly IReadOnlyList<AvisoCatalogado> Todos =
    [
        new(ExtratoDesmarcarConciliado, "Extrato", "Desmarcar um lançamento CONCILIADO pede um segundo clique (desfaz uma conferência feita contra o extrato).", "Desmarcar lançamento conciliado sem perguntar"),
        new(ExtratoExcluirConciliado, "Extrato", "Excluir um lançamento CONCILIADO pede um segundo clique (remove uma linha já conferida contra o extrato).", "Excluir lançamento conciliado sem perguntar"),
        new("primeiros-passos.nao-mostrar", "Primeiros passos", "O roteiro dos primeiros passos aparece na tela de boas-vindas e no menu Editar. Silenciado, ele para de nascer aberto — e volta a aparecer se você desmarcar aqui.", "Não abrir o roteiro dos primeiros passos sozinho"),
    ];
}
