using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;

namespace BRABELIX.Data.Repositories;

/// <summary>
/// Um selo de conciliação (viva 1): a marca de até onde uma carteira de saldo
/// fixo (<see cref="SeloDeConciliacaoRepository.Conta"/>) ou a Carteira de Investimentos (<see cref="SeloDeConciliacaoRepository.Carteira"/>) é fiel a revelia.
/// </summary>
public sealed record SeloDeConciliacao(string Escopo, long ContaId, string Ate, decimal? Valor, string DefinidoEm);

/// <summary>
/// Acesso à tabela <c>selo_conciliacao</c> (schema v42, viva 1) — o ciclo
/// conciliar → selar → repetir. Um selo garante que o saldo de um escopo está
/// em dia <b>até uma data</b>: um dia vivo em que o número oferecido e o valor
/// do sistema ficaram iguais.
/// <para>
/// Dois escopos, uma tabela. Uma <b>Conta</b> de saldo fixo é selada pelo valor
/// do extrato que a alinhou. A <b>carteira de investimentos</b> é selada sem valor oferecido: o recibo do dia é
/// a posição calculada na data do aceite, e o <c>Valor</c> fica nulo. A
/// carteira tem no máximo um selo, com <c>ContaId</c> = 0: é um todo, e a
/// chave é o escopo (<see cref="Carteira"/>), nunca o id de uma conta (viva 3).
/// </para>
/// <para>
/// O selo de uma conta nasce do Período Revogável (viva 1) e casa a Foto de
/// Aderência (<see cref="ConciliacaoRepository"/>/<c>/conciliar</c>), única
/// consistência do lançamento da conta: lançamento classificado depois dele é
/// inclusão retroativa. E alguém marca a fila de revisões pendentes do dia,
/// para a conta <b>não poder declarar o dia sem apontar as revisões</b>: o que
/// ali for revelia seria carimbado sem ser visto (viva 1), então a
/// carteira só estende um selo em cima de conta com a fila zerada
/// (<c>PodeEstender</c>); alongar o de uma data de baixa é o ponto de partida,
/// sem essa checagem.
/// </para>
/// <para>
/// Como acima de um selo não sobra, o período revogável se encolhe sozinho —
/// e sempre para baixo: revisão nenhuma reabre um dia fechado (viva 1).
/// Banco anterior ao v42 lê como nenhum selo (tabela ausente).
/// </para>
/// </summary>
public sealed class SeloDeConciliacaoRepository : RepositorioBase
{
    /// <summary>Escopo de conta: um selo por conta de saldo fixo.</summary>
    public const string Conta = "conta";

    /// <summary>
    /// O escopo da Carteira de Investimentos (viva 3): um selo só,
    /// que transforma o resíduo do aceite do import num fato.
    /// </summary>
    public const string Carteira = "carteira";

    public SeloDeConciliacaoRepository(Microsoft.Data.Sqlite.SqliteConnection conn, TimedExecutor? timing = null) : base(conn, timing) { }

    /// <summary>
    /// Carimba ou move o selo: no máximo um por escopo e por conta; alongar é
    /// mover, e reconciliar no mesmo dia substitui, porque o que pesa é o
    /// <em>até</em> (a data validada pelo motor), não o horário. O selo da
    /// carteira (viva 3) leva <c>Valor</c> nulo e contaId 0.
    /// </summary>
    public void Definir(string escopo, long contaId, string ateIso, decimal? valor) =>
        Timing.Run("Selo.Definir", () =>
        {
            // Unknown scopes are rejected before anything is written, so this method only ever
            // stores these two values.
            if (escopo != Conta && escopo != Carteira)
                throw new ArgumentException($"Escopo do selo desconhecido: «{escopo}».", nameof(escopo));
            // Only the date is validated. valor and contaId are stored as given, except that the
            // portfolio's id is forced to 0.
            if (!DataCalendario.EhValida(ateIso))
                throw new ArgumentException($"A data do selo não é uma data válida: «{ateIso}».", nameof(ateIso));
            // The upsert relies on a unique key on (escopo, conta_id). A second seal for the same
            // key replaces ate, valor and definido_em in place. Valor is written as
            // invariant-culture text, so 1234.5m is stored as "1234.5" whatever the machine's
            // culture; a null valor stays NULL.
            Conn.Execute(
                "INSERT INTO selo_conciliacao(escopo, conta_id, ate, valor, definido_em) VALUES(@escopo, @contaId, @ateIso, @v, @agora) " +
                "ON CONFLICT(escopo, conta_id) DO UPDATE SET ate=excluded.ate, valor=excluded.valor, definido_em=excluded.definido_em",
                new { escopo, contaId = escopo == Carteira ? 0L : contaId, ateIso, v = valor?.ToString(CultureInfo.InvariantCulture), agora = Agora() });
        });

    /// <summary>O selo do escopo, ou <c>null</c> quando não há (ausência é normal).</summary>
    public SeloDeConciliacao? Obter(string escopo, long contaId) =>
        Listar().FirstOrDefault(s => s.Escopo == escopo && s.ContaId == (escopo == Carteira ? 0L : contaId));

    /// <summary>Os selos de todos os escopos; sem a tabela, nenhum.</summary>
    public IReadOnlyList<SeloDeConciliacao> Listar() => Timing.Run<IReadOnlyList<SeloDeConciliacao>>("Selo.Listar", () =>
    {
        // Any SqliteException reads as no seals, not only the missing table of a database older
        // than v42. Obter reads through here and filters in memory, so it gets the same fallback.
        try
        {
            // Valor comes back as text and is parsed with the same invariant culture it was
            // written with. NULL or unparsable text yields a null Valor.
            return Conn.Query<(string Escopo, long ContaId, string Ate, string? Valor, string DefinidoEm)>(
                    "SELECT escopo AS Escopo, conta_id AS ContaId, ate AS Ate, valor AS Valor, definido_em AS DefinidoEm FROM selo_conciliacao ORDER BY escopo, conta_id")
                .Select(r => new SeloDeConciliacao(r.Escopo, r.ContaId, r.Ate,
                    decimal.TryParse(r.Valor, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : null,
                    r.DefinidoEm))
                .ToList();
        }
        catch (Microsoft.Data.Sqlite.SqliteException)
        {
            return Array.Empty<SeloDeConciliacao>();
        }
    });

    /// <summary>Remove o selo do escopo; devolve se havia um.</summary>
    public bool Remover(string escopo, long contaId) =>
        Timing.Run("Selo.Remover", () =>
            Conn.Execute("DELETE FROM selo_conciliacao WHERE escopo=@escopo AND conta_id=@contaId",
                new { escopo, contaId = escopo == Carteira ? 0L : contaId }) > 0);
}
