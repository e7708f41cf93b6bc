namespace BRABELIX.Vocabulario;

/// <summary>
/// O vocabulário do tratamento fiscal de uma categoria: a coluna é lida por IGUALDADE EXATA pelos
/// motores, então só estes códigos são gravados (os mesmos que as cercas da base aceitam).
/// </summary>
public static class TratamentoFiscal
{
    private static readonly (string Codigo, string Rotulo)[] Catalogo =
    [
        ("carne_leao", "Carnê-Leão"),
        ("carne_leao_fora_da_base", "Carnê-Leão, fora da base"),
        ("carne_leao_quando_retida", "Carnê-Leão, quando retida"),
        ("tributavel_tabela", "Tributável pela tabela progressiva"),
        ("exclusiva_fonte", "Tributação exclusiva na fonte"),
        ("isento", "Isento"),
        ("dividendo_pj", "Dividendo de pessoa jurídica"),
        ("ganho_capital", "Ganho de capital"),
        ("fora_da_base", "Fora da base de cálculo"),
        ("receita_pj", "Receita de pessoa jurídica"),
        ("reduz_base_aluguel", "Reduz a base do aluguel (Carnê-Leão)"),
        ("dedutivel_integral", "Dedutível integral"),
        ("dedutivel_limitado", "Dedutível até o limite"),
        ("dedutivel_condicionado", "Dedutível sob condição"),
        ("imposto_pago", "Imposto pago"),
    ];

    /// <summary>Os códigos conhecidos, na ordem do catálogo.</summary>
    public static readonly IReadOnlyList<string> Conhecidos = Catalogo.Select(c => c.Codigo).ToList();

    /// <summary>O código é do vocabulário (comparação exata).</summary>
    public static bool Aceita(string? codigo) => codigo is not null && Conhecidos.Contains(codigo, StringComparer.Ordinal);

    /// <summary>O rótulo da tela; sem tratamento, «sem tratamento fiscal»; um código desconhecido volta como veio.</summary>
    public static string Rotulo(string? codigo) =>
        codigo is null ? "sem tratamento fiscal"
        : Catalogo.FirstOrDefault(c => c.Codigo == codigo).Rotulo ?? codigo;
}
