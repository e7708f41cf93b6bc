/*
 * Stores and reads donation receipts in a SQLite table through Dapper, and each call runs inside a
 * named Timing.Run. Inserir writes the caller's values unchanged. It turns the decimal amount into
 * invariant-culture text and the booleans into 0/1, then returns the new row id from
 * last_insert_rowid in the same command. DoAno and DoBem read rows as tuples, with the amount as
 * text and the flags as integers, and Materializa rebuilds each one as a Doacao.
 * BensDoadosAMercado returns the distinct asset ids flagged as donated at market value and skips
 * receipts that have no bem_id.
 */
using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Repositories;

/// <summary>Recibo de doação/antecipação de legítima — aceita destino bem OU lançamento.</summary>
public sealed record Doacao(long Id, long? BemId, long? LancamentoId, string Data, string TipoDestino,
    long? DonatarioPessoaId, long? DonatarioBeneficiarioId, decimal Valor, bool AValorDeMercado,
    string? Usufruto, bool AdiantamentoLegitima, string CriadoEm, long? DoadorPessoaId = null);

/// <summary>
/// The connection and the optional timing executor go straight to RepositorioBase, and the members
/// below reach them through Conn and Timing.
/// </summary>
public sealed class DoacaoRepository(SqliteConnection conn, BRABELIX.Data.Infra.TimedExecutor? timing = null) : RepositorioBase(conn, timing)
{
    /// <summary>
    /// Alias for the base Conn property, so the queries below can use the _conn name.
    /// </summary>
    private SqliteConnection _conn => Conn;

    /// <summary>
    /// Creation timestamp for criado_em, taken in UTC with second precision and a literal Z suffix.
    /// Its fields are zero-padded and ordered from year to second.
    /// </summary>
    private static string Agora() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

    /// <summary>Persiste recibo anexado a um bem OU a um lançamento. Apura nada — grava os valores recebidos.</summary>
    public long Inserir(long? bemId, long? lancamentoId, string dataIso, string tipoDestino,
        long? donatarioPessoaId, long? donatarioBeneficiarioId, decimal valor, bool aValorDeMercado,
        string? usufruto, bool adiantamentoLegitima, long? doadorPessoaId = null) =>
        Timing.Run("Doacao.Inserir", () => _conn.ExecuteScalar<long>("""
            INSERT INTO doacao(bem_id,lancamento_id,data,tipo_destino,donatario_pessoa_id,donatario_beneficiario_id,valor,a_valor_de_mercado,usufruto,adiantamento_legitima,criado_em,doador_pessoa_id)
            VALUES(@bemId,@lancamentoId,@dataIso,@tipoDestino,@donatarioPessoaId,@donatarioBeneficiarioId,@valor,@aMercado,@usufruto,@adiantamento,@agora,@doadorPessoaId); SELECT last_insert_rowid();
            """, new { bemId, lancamentoId, dataIso, tipoDestino, donatarioPessoaId, donatarioBeneficiarioId,
                valor = valor.ToString(CultureInfo.InvariantCulture), aMercado = aValorDeMercado ? 1 : 0, usufruto,
                adiantamento = adiantamentoLegitima ? 1 : 0, agora = Agora(), doadorPessoaId }));

    /// <summary>Doações do ano-base. <c>data</c> é texto ISO-8601 com zero à esquerda (<see cref="Inserir"/>),
    /// então o prefixo alfabético bate com o ano.</summary>
    public IReadOnlyList<Doacao> DoAno(int ano) =>
        Timing.Run("Doacao.DoAno", () => _conn.Query<(long Id, long? BemId, long? LancamentoId, string Data, string TipoDestino, long? DonatarioPessoaId, long? DonatarioBeneficiarioId, string Valor, long AValorDeMercado, string? Usufruto, long AdiantamentoLegitima, string CriadoEm, long? DoadorPessoaId)>(
            "SELECT id, bem_id, lancamento_id, data, tipo_destino, donatario_pessoa_id, donatario_beneficiario_id, valor, a_valor_de_mercado, usufruto, adiantamento_legitima, criado_em, doador_pessoa_id FROM doacao WHERE substr(data,1,4)=@anoTexto ORDER BY data, id",
            new { anoTexto = ano.ToString("D4") }).Select(Materializa).ToList());

    /// <summary>Doações de um bem específico.</summary>
    public IReadOnlyList<Doacao> DoBem(long bemId) =>
        Timing.Run("Doacao.DoBem", () => _conn.Query<(long Id, long? BemId, long? LancamentoId, string Data, string TipoDestino, long? DonatarioPessoaId, long? DonatarioBeneficiarioId, string Valor, long AValorDeMercado, string? Usufruto, long AdiantamentoLegitima, string CriadoEm, long? DoadorPessoaId)>(
            "SELECT id, bem_id, lancamento_id, data, tipo_destino, donatario_pessoa_id, donatario_beneficiario_id, valor, a_valor_de_mercado, usufruto, adiantamento_legitima, criado_em, doador_pessoa_id FROM doacao WHERE bem_id=@bemId ORDER BY data, id",
            new { bemId }).Select(Materializa).ToList());

    /// <summary>Conjunto de IDs dos bens doados a valor de mercado.</summary>
    public IReadOnlySet<long> BensDoadosAMercado() =>
        Timing.Run("Doacao.BensDoadosAMercado", () => _conn.Query<long>(
            "SELECT DISTINCT bem_id FROM doacao WHERE bem_id IS NOT NULL AND a_valor_de_mercado=1")
            .ToHashSet());

    /// <summary>
    /// Turns a row back into a Doacao. Valor is parsed with the invariant culture, which matches
    /// how Inserir wrote it, so the text "1234.5" becomes 1234.5m whatever the machine culture is.
    /// A flag is true only when the stored integer is exactly 1, so 0 or any other value reads as
    /// false. Valor text that is not a valid decimal makes decimal.Parse throw, and the whole query
    /// call fails.
    /// </summary>
    private static Doacao Materializa((long Id, long? BemId, long? LancamentoId, string Data, string TipoDestino, long? DonatarioPessoaId, long? DonatarioBeneficiarioId, string Valor, long AValorDeMercado, string? Usufruto, long AdiantamentoLegitima, string CriadoEm, long? DoadorPessoaId) r) =>
        new(r.Id, r.BemId, r.LancamentoId, r.Data, r.TipoDestino, r.DonatarioPessoaId, r.DonatarioBeneficiarioId,
            decimal.Parse(r.Valor, CultureInfo.InvariantCulture), r.AValorDeMercado == 1, r.Usufruto, r.AdiantamentoLegitima == 1, r.CriadoEm, r.DoadorPessoaId);
}
