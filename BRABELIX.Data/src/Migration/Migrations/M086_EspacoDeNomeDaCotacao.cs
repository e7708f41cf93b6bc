using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// <b>86 · Cotação: o espaço de nome do ativo declarado (U265, C-361)</b>
///
/// <c>cotacao_local</c> passa a guardar o ativo no seu espaço de nome: cripto vira
/// <c>CRIPTO|X</c> e ativo americano vira <c>EUA|X</c>. Só o nome ainda sem espaço é
/// repinado, e o critério é a <b>origem da linha</b> (fonte, provedor e carimbo), nunca a
/// forma do nome sozinha.
/// </summary>
public sealed class M086_EspacoDeNomeDaCotacao : IMigration
{
    public int Version => 86;
    public string Name => "cotacao-local-espaco-de-nome-eua-e-cripto";

    public void Up(SqliteConnection conn)
    {
        // Primeiro as criptos (informadas na tela de Criptos ou de snapshot com par de moeda),
        // depois os ativos americanos de snapshot sem par.
        using var c = conn.CreateCommand();
        // Order matters. The first UPDATE adds a '|', and the second skips any name that already
        // has one, so a TwelveData snapshot stamped 'PTAX venda' (no slash) becomes CRIPTO, not
        // EUA. The same filter makes a rerun change nothing. Example: ' abc' becomes 'CRIPTO|ABC'.
        c.CommandText = """
            UPDATE cotacao_local SET ativo_ref = 'CRIPTO|' || UPPER(TRIM(ativo_ref))
             WHERE ativo_ref NOT LIKE '%|%'
               AND ( (fonte = 'manual' AND carimbo = 'informada manualmente (tela de Criptos)')
                  OR (fonte = 'snapshot' AND provedor IN ('TwelveData','servidor')
                      AND (carimbo LIKE '%/BRL%' OR carimbo LIKE '%/USD%' OR carimbo LIKE '%PTAX venda%')) );

            UPDATE cotacao_local SET ativo_ref = 'EUA|' || UPPER(TRIM(ativo_ref))
             WHERE ativo_ref NOT LIKE '%|%'
               AND fonte = 'snapshot' AND provedor IN ('Yahoo','TwelveData')
               AND carimbo NOT LIKE '%/%';
            """;
        c.ExecuteNonQuery();
    }
}
