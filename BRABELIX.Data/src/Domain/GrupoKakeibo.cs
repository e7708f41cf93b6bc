namespace BRABELIX.Data.Domain;

/// <summary>
/// Destino do que foi gasto de verdade — os quatro grupos do Método
/// Kakeibo, mais a marca de "fora da cesta" para o que não é consumo.
/// </summary>
public static class GrupoKakeibo
{
    /// <summary>
    /// EhGrupo and both switches match these strings by exact text, so changing one changes which
    /// groups are recognised.
    /// </summary>
    public const string Sobrevivencia = "sobrevivencia";
    public const string Opcional = "opcional";
    public const string Cultura = "cultura";
    public const string Extra = "extra";
    /// <summary>Fora da cesta: não é consumo e não entra em
    /// <see cref="Todos"/>.</summary>
    public const string ForaDaCesta = "fora_da_cesta";

    /// <summary>
    /// ForaDaCesta is not listed, so EhGrupo rejects it even though Rotulo and Pergunta still
    /// describe it.
    /// </summary>
    public static readonly IReadOnlyList<string> Todos =
    [
        Sobrevivencia, Opcional, Cultura, Extra
    ];

    /// <summary>
    /// Exact, case-sensitive match. Null and "fora_da_cesta" both give false.
    /// </summary>
    public static bool EhGrupo(string? v) => v != null && Todos.Contains(v);

    /// <summary>Rótulo que o projetista lê.</summary>
    public static string Rotulo(string g) => g switch
    {
        Sobrevivencia => "Sobrevivência",
        Opcional => "Opcional",
        Cultura => "Cultura",
        Extra => "Extra",
        ForaDaCesta => "fora da cesta do consumo",
        _ => g,
    };

    /// <summary>A pergunta que cada grupo responde.</summary>
    public static string Pergunta(string g) => g switch
    {
        Sobrevivencia => "o que a vida exige — moradia, comida, transporte, saúde",
        Opcional => "o que você escolheu — e podia ter adiado",
        Cultura => "o que alimenta — livro, curso, museu, educação",
        Extra => "o que não se planeja — presente, festa, conserto, imprevisto",
        ForaDaCesta => "Não é consumo: aporte, parcela, imposto e dinheiro trocando de bolso",
        _ => g,
    };
}
