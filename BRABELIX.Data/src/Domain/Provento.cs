namespace BRABELIX.Data.Domain;

/// <summary>
/// Provento recebido em uma posição (dividendo, JSCP, juros, etc.).
/// <para>
/// <see cref="ValorBruto"/> é o valor bruto - nunca o líquido. O IRRF retido na fonte fica em
/// <see cref="IrrfInformado"/>, e o líquido em caixa é <c>ValorBruto - IrrfInformado</c>.
/// </para>
/// </summary>
/// <param name="Id">Identificador. Zero até o banco atribuir na gravação.</param>
/// <param name="AtivoId">Instrumento do provento.</param>
/// <param name="Tipo">Tipo do provento (<see cref="Vocabulario.Catalogo.TipoProvento"/>).</param>
/// <param name="Data">Data de pagamento (<c>YYYY-MM-DD</c>).</param>
/// <param name="ValorBruto">Valor bruto creditado.</param>
/// <param name="IrrfInformado">IRRF retido na fonte informado pelo investidor (0 se não houver).</param>
/// <param name="OrigemId">Referência opcional à extração que originou o registro.</param>
/// <param name="CriadoEm">Timestamp de criação.</param>
/// <param name="FontePjId">
/// Ponteiro opcional para o devedor (<c>Tomador</c>, <c>@pj:N</c>).
/// </param>
/// <param name="LancamentoId">
/// Referência opcional a um lançamento vinculado ao provento. <c>null</c> para o caso comum.
/// </param>
/// <param name="Classificacao">Classificação tributária opcional (um dos <see cref="Classificacoes"/>).</param>
public sealed record Provento(
    long Id,
    long AtivoId,
    string Tipo,
    string Data,
    decimal ValorBruto,
    decimal IrrfInformado,
    long? OrigemId,
    string CriadoEm,
    long? FontePjId = null,
    long? LancamentoId = null,
    string? Classificacao = null)
{
    /// <summary>Fábrica para um provento a inserir (sem Id nem timestamp ainda).</summary>
    public static Provento Novo(long ativoId, string tipo, string data, decimal valorBruto,
        decimal irrfInformado = 0m, long? origemId = null, long? fontePjId = null)
        => new(0, ativoId, tipo, data, valorBruto, irrfInformado, origemId, "",
            fontePjId, LancamentoId: null);

    /// <summary>Valores aceitos para <see cref="Classificacao"/>.</summary>
    public static readonly IReadOnlyList<string> Classificacoes = new[] { "isento", "exclusiva", "tributavel" };
}
