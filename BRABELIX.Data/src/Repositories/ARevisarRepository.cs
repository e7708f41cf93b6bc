using Dapper;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Domain;

namespace BRABELIX.Data.Repositories
{
    /// <summary>
    /// Fila de lançamentos que o contador ainda precisa revisar (tabela a_revisar).
    /// </summary>
    public sealed class ARevisarRepository : RepositorioBase
    {
        /// <summary>
        /// These fragments assume the entry table is aliased as l, and they are spliced into WHERE
        /// clauses by string concatenation.
        /// </summary>
        public const string SqlPedeDecisao =
            "l.categoria_id IS NULL AND l.transferencia_id IS NULL AND l.parcela_id IS NULL AND l.compra_parcelada_id IS NULL" +
            " AND NOT EXISTS (SELECT 1 FROM lancamento_parte p WHERE p.lancamento_id = l.id)" +
            " AND NOT EXISTS (SELECT 1 FROM evento_aplicacao e WHERE e.lancamento_id = l.id)" +
            " AND NOT EXISTS (SELECT 1 FROM operacao o WHERE o.lancamento_id = l.id)" +
            " AND NOT EXISTS (SELECT 1 FROM evento_exterior x WHERE x.lancamento_id = l.id)";

        public const string CodigoEmprestimoRecebido = "V2-11-02-06";

        /// <summary>
        /// Only positive amounts with the received-loan category count, and valor is cast so the
        /// comparison is numeric. The contract link is found through an external id like
        /// 'extrato-emprestimo:42' for entry 42.
        /// </summary>
        public const string SqlEmprestimoSemContrato =
            "l.transferencia_id IS NULL AND CAST(l.valor AS REAL) > 0" +
            " AND l.categoria_id IN (SELECT id FROM categoria WHERE codigo = '" + CodigoEmprestimoRecebido + "')" +
            " AND NOT EXISTS (SELECT 1 FROM of_vinculo v JOIN contrato_financiamento cf ON cf.id = v.alvo_id" +
            "                  WHERE v.tipo = 'contrato' AND v.id_externo = 'extrato-emprestimo:' || l.id)";

        /// <summary>
        /// SQLite's LIKE ignores case for ASCII letters, so lowercase descriptions containing the
        /// word also match.
        /// </summary>
        public const string SqlCriptoSemOperacao =
            "l.transferencia_id IS NULL AND l.descricao LIKE '%CRIPTOATIVO%'" +
            " AND l.categoria_id IN (SELECT id FROM categoria WHERE codigo IN ('V2-11-05-05','V2-11-05-06'))" +
            " AND NOT EXISTS (SELECT 1 FROM cripto_operacao co WHERE co.lancamento_id = l.id)";

        public ARevisarRepository(
            Microsoft.Data.Sqlite.SqliteConnection conn,
            TimedExecutor? timing = null) : base(conn, timing)
        { }

        /// <summary>Marca estes lançamentos como pendentes de revisão. OR IGNORE: um lançamento já
        /// marcado fica como está. Tudo dentro de um savepoint, desfeito por inteiro se algum falhar.</summary>
        public int Inserir(IEnumerable<long> lancamentos, string agoraIso)
            => Timing.Run("ARevisar.Inserir", () =>
            {
                var marcados = 0;
                // The savepoint nests inside any transaction already open on the connection, so
                // this call's inserts can be undone without touching the caller's work.
                Conn.Execute("SAVEPOINT a_revisar_inserir");
                try
                {
                    // The sequence is enumerated inside the savepoint, so an exception thrown
                    // while enumerating also undoes the rows already inserted. Ignored duplicates
                    // add 0 to the count.
                    foreach (var id in lancamentos)
                        marcados += Conn.Execute(
                            "INSERT OR IGNORE INTO a_revisar(lancamento_id, entrou_em) VALUES(@id, @agoraIso)",
                            new { id, agoraIso });
                    Conn.Execute("RELEASE a_revisar_inserir");
                }
                catch
                {
                    // Both statements go in one call because ROLLBACK TO alone leaves the
                    // savepoint open, and RELEASE then removes it.
                    Conn.Execute("ROLLBACK TO a_revisar_inserir; RELEASE a_revisar_inserir");
                    throw;
                }
                return marcados;
            });

        /// <summary>Marca só os lançamentos que pedem decisão: sem categoria e sem vínculo
        /// (<see cref="SqlPedeDecisao"/>), empréstimo recebido sem contrato ligado
        /// (<see cref="SqlEmprestimoSemContrato"/>) ou criptoativo sem operação registrada
        /// (<see cref="SqlCriptoSemOperacao"/>).</summary>
        public int InserirOsQuePedemDecisao(IEnumerable<long> lancamentos, string agoraIso)
            => Timing.Run("ARevisar.InserirOsQuePedemDecisao", () =>
            {
                // An empty list returns 0 without touching the database. All ids travel as one
                // JSON array, such as [3,8,15], which json_each unpacks, so one statement serves
                // any count.
                var lista = lancamentos.ToList();
                if (lista.Count == 0) return 0;
                // OR IGNORE keeps the entrou_em of entries already queued, and the result counts
                // only new rows.
                return Conn.Execute(
                    @"INSERT OR IGNORE INTO a_revisar(lancamento_id, entrou_em)
                      SELECT l.id, @agoraIso FROM lancamento l
                      WHERE l.id IN (SELECT value FROM json_each(@ids))
                        AND ((" + SqlPedeDecisao + @")
                             OR (" + SqlEmprestimoSemContrato + @")
                             OR (" + SqlCriptoSemOperacao + "))",
                    new { agoraIso, ids = System.Text.Json.JsonSerializer.Serialize(lista) });
            });

        /// <summary>Tira da revisão os lançamentos desta origem que já são transferência.</summary>
        public int TirarAsTransferenciasDaOrigem(long origemId)
            => Timing.Run("ARevisar.TirarAsTransferenciasDaOrigem", () =>
                Conn.Execute(
                    @"DELETE FROM a_revisar WHERE lancamento_id IN
                      (SELECT id FROM lancamento WHERE origem_id=@origemId AND transferencia_id IS NOT NULL)",
                    new { origemId }));

        /// <summary>Traz para a revisão os lançamentos dentro da lente de datas que estão sem categoria,
        /// sem transferência, sem parcela e sem evento ou operação ligados, e que ainda não estão lá.</summary>
        public int TrazerSemCategoria(string agoraIso)
            => Timing.Run("ARevisar.TrazerSemCategoria", () =>
                Conn.Execute(
                    @"INSERT OR IGNORE INTO a_revisar(lancamento_id, entrou_em)
                      SELECT l.id, @agoraIso FROM lancamento l
                      WHERE l.categoria_id IS NULL AND l.transferencia_id IS NULL
                        AND l.parcela_id IS NULL AND l.compra_parcelada_id IS NULL
                        AND " + DataCalendario.SqlLente("l.data") + @"
                        AND NOT EXISTS (SELECT 1 FROM a_revisar r WHERE r.lancamento_id = l.id)
                        AND NOT EXISTS (SELECT 1 FROM lancamento_parte p WHERE p.lancamento_id = l.id)
                        AND NOT EXISTS (SELECT 1 FROM evento_aplicacao e WHERE e.lancamento_id = l.id)
                        AND NOT EXISTS (SELECT 1 FROM operacao o WHERE o.lancamento_id = l.id)
                        AND NOT EXISTS (SELECT 1 FROM evento_exterior x WHERE x.lancamento_id = l.id)",
                    new { agoraIso }));

        /// <summary>Volta estes lançamentos para a revisão com a hora atual. OR IGNORE: os que já
        /// estão lá ficam como estão.</summary>
        public int Reabrir(IEnumerable<long> lancamentos)
            => Timing.Run("ARevisar.Reabrir", () =>
            {
                // One timestamp in round-trip ISO 8601 format is shared by the whole batch.
                var agora = DateTimeOffset.UtcNow.ToString("O");
                var reabertos = 0;
                foreach (var id in lancamentos)
                    reabertos += Conn.Execute(@"INSERT OR IGNORE INTO a_revisar(lancamento_id, entrou_em)
                           VALUES(@id, @agora)", new { id, agora });
                return reabertos;
            });

        /// <summary>Tira estes lançamentos da revisão: o contador os conferiu.</summary>
        public int MarcarRevisado(IEnumerable<long> lancamentos)
            => Timing.Run("ARevisar.MarcarRevisado", () =>
            {
                var marcados = 0;
                foreach (var id in lancamentos)
                    marcados += Conn.Execute("DELETE FROM a_revisar WHERE lancamento_id=@id", new { id });
                return marcados;
            });

        /// <summary>Os que ainda faltam revisar com data dentro da lente, do mais recente para o mais
        /// antigo, com a conta do outro lado quando o lançamento é transferência.</summary>
        public IReadOnlyList<LinhaARevisar> Pendentes()
            => Timing.Run("ARevisar.Pendentes", () => Conn.Query<LinhaARevisar>(
                @"SELECT l.id AS Id, l.data AS Data, l.descricao AS Descricao, l.valor AS Valor,
                        l.conta_id AS ContaId, c.nome AS Conta, l.categoria_id AS CategoriaId,
                        k.nome AS Categoria, l.transferencia_id AS TransferenciaId,
                        (SELECT c2.nome FROM lancamento l2 JOIN conta c2 ON c2.id = l2.conta_id
                         WHERE l2.transferencia_id = l.transferencia_id AND l2.id <> l.id LIMIT 1) AS OutraConta,
                        (SELECT c2.tipo FROM lancamento l2 JOIN conta c2 ON c2.id = l2.conta_id
                         WHERE l2.transferencia_id = l.transferencia_id AND l2.id <> l.id LIMIT 1) AS TipoDaConta
                   FROM a_revisar r JOIN lancamento l ON l.id = r.lancamento_id JOIN conta c ON c.id = l.conta_id
                   LEFT JOIN categoria k ON k.id = l.categoria_id
                  WHERE " + DataCalendario.SqlLente("l.data") + " ORDER BY l.data DESC, l.id DESC").AsList());

        /// <summary>
        /// This counts every queued row without the date lens, so it can be larger than
        /// Pendentes().Count.
        /// </summary>
        public int Contar() => Timing.Run("ARevisar.Contar", () =>
            Conn.ExecuteScalar<int>("SELECT count(*) FROM a_revisar"));
    }
}
