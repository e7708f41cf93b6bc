namespace BRABELIX.Data.Domain;

/// <summary>
/// Origem de importação de lançamentos (REFORMA §2.2, §3.2/§3.3, §4.5).
///
/// <para><c>LANCAMENTO.origem_id</c> rótulo que sistema grava hoje sobre Pluggy Open Finance.
/// Lançamentos atuais (v58, pré-reforma) gravados com <c>origem_id="open_finance"</c>.
/// Pós-reforma (v60 migration completa, API-22): origem passa a ser <c>id_externo="of:{id}"</c>
/// + tabela <c>ORIGEM_IMPORT</c> + <c>SISTEMA_MAP</c>. Catálogo legado permanece no-op v60.</para>
///
/// <para><c>ARQUIVO_NOME</c>/<c>ARQUIVO_HASH</c> para Importar-arquivo (PDF/CSV de banco).
/// Audit "esse CSV de novembro 2025 já foi importado?" via hash SHA-256.</para>
/// </summary>
public sealed record OrigemImport(
    long Id,
    string Tipo,
    string? ArquivoNome,
    string? ArquivoHash,
    string? Layout,
    string ImportadoEm)
{
    /// <summary>
    /// Builds a record with Id 0 and an empty ImportadoEm; file name, hash and layout default to
    /// null, which is the shape of an open-finance origin.
    /// </summary>
    public static OrigemImport Nova(string tipo, string? arquivoNome = null, string? arquivoHash = null, string? layout = null)
        => new(0, tipo, arquivoNome, arquivoHash, layout, "");

    /// <summary>
    /// Tipo value for records created by open-finance sync rather than by file upload.
    /// </summary>
    public const string TipoOpenFinance = "open-finance";
    /// <summary>
    /// Prefixed to an external id, so "of:" + "123" gives "of:123".
    /// </summary>
    public const string PrefixoDoLayoutOf = "of:";
}
