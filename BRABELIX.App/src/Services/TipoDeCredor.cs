namespace BRABELIX.App.Services;

/// <summary>
/// O tipo de credor de um financiamento (<c>contrato_financiamento.tipo_credor</c>), na ordem em
/// que as telas o oferecem: a chave gravada e o rótulo dito na tela e no Espelho.
/// </summary>
public static class TipoDeCredor
{
    public static readonly IReadOnlyList<(string Codigo, string Rotulo)> Todos =
    [
        ("banco_publico", "banco público"),
        ("banco_privado", "banco privado"),
        ("cooperativa", "cooperativa de crédito"),
        ("assembleia", "associação ou assembleia"),
        ("sindicato", "sindicato"),
        ("fundo", "fundo"),
    ];

    /// <summary>O rótulo do tipo; um código fora da lista é dito como está gravado.</summary>
    public static string Rotulo(string codigo) =>
        Todos.FirstOrDefault(t => t.Codigo == codigo) is { Codigo: not null } t ? t.Rotulo : codigo;
}
