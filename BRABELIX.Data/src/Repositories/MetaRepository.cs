using Dapper;
using BRABELIX.Data.Domain;

namespace BRABELIX.Data.Repositories;

/// Repositório de Metas — compromisso com um valor. Meta é declaração de OBJETIVO:
/// nunca vira lançamento. Encerrar é a saída LIMPA (o compromisso acabou,
/// o dinheiro continua livre); o rastro das alocações reais é outra coisa
/// (MetaAlocacao), esta tabela só guarda o objetivo.
public sealed class MetaRepository : RepositorioBase
{
    public MetaRepository(Microsoft.Data.Sqlite.SqliteConnection conn,
        BRABELIX.Data.Infra.TimedExecutor? timing = null) : base(conn, timing) { }

    /// <summary>
    /// The aliases match the Meta property names, which Dapper needs to fill the record.
    /// </summary>
    private const string Cols =
        "id AS Id, nome AS Nome, alvo AS Alvo, data_alvo AS DataAlvo, " +
        "horizonte AS Horizonte, horizonte_confirmado AS HorizonteConfirmado, tipo AS Tipo, " +
        "encerrada_em AS EncerradaEm, criado_em AS CriadoEm, objetivo AS Objetivo, " +
        "indice_correcao AS IndiceCorrecao, indice_confirmado AS IndiceConfirmado, alvo_em AS AlvoEm";

    /// <summary>Cria a meta, carimbando Id e CriadoEm (o chamador passa <c>0</c>/<c>null</c>).</summary>
    public Meta Inserir(Meta m) => Timing.Run("Meta.Inserir", () =>
    {
        // A single timestamp serves as both criado_em and the default alvo_em, so both match
        // exactly on a new goal.
        string agora = Agora();
        // last_insert_rowid() runs in the same command and on the same connection, so it returns
        // this row's id.
        long id = Conn.ExecuteScalar<long>(
            "INSERT INTO meta(nome,alvo,data_alvo,horizonte,horizonte_confirmado,tipo,encerrada_em,criado_em," +
            "objetivo,indice_correcao,indice_confirmado,alvo_em) " +
            "VALUES(@Nome,@Alvo,@DataAlvo,@Horizonte,@HorizonteConfirmado,@Tipo,@EncerradaEm,@Agora," +
            "@Objetivo,@IndiceCorrecao,@IndiceConfirmado,@AlvoEm); SELECT last_insert_rowid();",
            new
            {
                m.Nome,
                m.Alvo,
                m.DataAlvo,
                m.Horizonte,
                HorizonteConfirmado = m.HorizonteConfirmado ? 1 : 0,
                m.Tipo,
                m.EncerradaEm,
                Agora = agora,
                m.Objetivo,
                m.IndiceCorrecao,
                IndiceConfirmado = m.IndiceConfirmado ? 1 : 0,
                AlvoEm = m.AlvoEm ?? agora
            });
        // The returned copy repeats the AlvoEm default written to the row, so the caller sees what
        // was stored.
        return m with { Id = id, CriadoEm = agora, AlvoEm = m.AlvoEm ?? agora };
    });

    /// <summary>
    /// Returns null when the id has no row.
    /// </summary>
    public Meta? Obter(long id) => Timing.Run("Meta.Obter", () =>
        Conn.QuerySingleOrDefault<Meta>($"SELECT {Cols} FROM meta WHERE id=@id", new { id }));

    /// As metas, por padrão só as VIVAS (encerrada é saída limpa, some da lista ativa).
    public IReadOnlyList<Meta> Listar(bool incluirEncerradas = false) => Timing.Run("Meta.Listar", () =>
        Conn.Query<Meta>($"SELECT {Cols} FROM meta " +
            (incluirEncerradas ? "" : "WHERE encerrada_em IS NULL ") +
            "ORDER BY COALESCE(data_alvo,'9999-12-31'), id").AsList());

    /// Define o horizonte da meta (pode ser nulo) e o marca como confirmado.
    public void DefinirHorizonte(long id, string? horizonte) => Timing.Run("Meta.DefinirHorizonte", () =>
        Conn.Execute("UPDATE meta SET horizonte=@horizonte, horizonte_confirmado=1 WHERE id=@id", new { id, horizonte }));

    /// <summary>
    /// Like DefinirHorizonte, this marks the value as confirmed, but here the index is a non-null
    /// string.
    /// </summary>
    public void DefinirIndice(long id, string indice) => Timing.Run("Meta.DefinirIndice", () =>
        Conn.Execute("UPDATE meta SET indice_correcao=@indice, indice_confirmado=1 WHERE id=@id", new { id, indice }));

    /// Troca o ALVO de uma meta e data a mudança em <c>alvo_em</c>. Aqui só registra o
    /// alvo e sua data, nunca toca em rateio.
    public void DefinirAlvo(long id, decimal alvo, string alvoEmIso) => Timing.Run("Meta.DefinirAlvo", () =>
        Conn.Execute("UPDATE meta SET alvo=@alvo, alvo_em=@alvoEmIso WHERE id=@id", new { id, alvo, alvoEmIso }));

    /// Saída LIMPA: encerra a meta na data dada, sem apagar nada — ela só sai da lista ativa.
    public void Encerrar(long id, string dataIso) => Timing.Run("Meta.Encerrar", () =>
        Conn.Execute("UPDATE meta SET encerrada_em=@dataIso WHERE id=@id", new { id, dataIso }));
}
