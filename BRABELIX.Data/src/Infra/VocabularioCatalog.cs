namespace BRABELIX.Data;

/// <summary>Onde fica o banco de vocabulário local que as ferramentas de semente abrem.</summary>
public static class VocabularioCatalog
{
    /// <summary>
    /// O caminho dado em <c>BRABELIX_VOCABULARIO</c>; sem ele, <c>vocabulario.db</c> na pasta corrente.
    /// </summary>
    public static string PreferredSourceVocabularyPath() =>
        Environment.GetEnvironmentVariable("BRABELIX_VOCABULARIO") is { Length: > 0 } caminho
            ? caminho
            : Path.Combine(Environment.CurrentDirectory, "vocabulario.db");
}
