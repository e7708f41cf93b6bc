using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M031 — <c>pendencia_catalogo</c>: O ÓRGÃO DE ALTAS A VIAJAR COM O DADO.
/// <para>ADR 0052 · «A PERGUNTA MORA NO QUE A PRECISA, O <c>CONSENTIDA</c> NO DADO».</para>
/// </summary>
/// <remarks>
/// <para>O cadastro que o programa aprendeu diante do dono deve viajar com o backup — e
/// «pendente de decisão» só sabia viver na memória do dispositivo.</para>
/// <para>Agora a decisão mora aqui. Uma linha por <c>(catálogo, código)</c> — a chave única
/// garante <b>≤ 1 pergunta por código</b>. A resposta mora no DADO, onde é auditável
/// (<c>enviada_em</c> nasce NULL — NULL é resposta: «aceitou» e «chegou» são fatos diferentes).</para>
/// <para>⛔ <c>consentida INTEGER NOT NULL CHECK (consentida IN (0,1))</c> e <b>sem DEFAULT</b>:
/// a permissão tem de ser um <b>fato gravado</b>, nunca a ausência de um fato.</para>
/// <para>Migration numerada — migração é só AVANÇAR: nada destruído.</para>
/// </remarks>
public sealed class M031_PendenciaDeCatalogo : IMigration
{
    public int Version => 31;
    public string Name => "pendencia-de-catalogo-com-consentimento";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // IF NOT EXISTS makes a rerun a no-op. UNIQUE (catalogo, codigo) makes a second decision
        // for the same code fail at insert, so it cannot add a row. The CHECK rejects a NULL or a
        // 2 for consentida, so the stored answer is always 0 or 1.
        cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS pendencia_catalogo (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    catalogo    TEXT NOT NULL,
    codigo      TEXT NOT NULL,
    -- 1 = o usuário disse sim · 0 = disse não. ⛔ Sem DEFAULT: nascer 'consentida' por omissão seria
    --     exatamente a permissão em branco que a ADR 0052 proíbe.
    consentida  INTEGER NOT NULL CHECK (consentida IN (0,1)),
    decidida_em TEXT NOT NULL,
    -- NULL = ainda não foi ao robô. NULL é resposta: 'aceitou' e 'chegou' são fatos diferentes.
    enviada_em  TEXT,
    UNIQUE (catalogo, codigo)
);";
        cmd.ExecuteNonQuery();
    }
}
