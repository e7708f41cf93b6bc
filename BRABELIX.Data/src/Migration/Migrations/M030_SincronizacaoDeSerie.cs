namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// <b>M030 — o carimbo de sincronização passa a ser POR SÉRIE, e não um só para o app</b> (B8 cara 18, o nó
/// <c>CTX-COTACAO-CARIMBO-UNICO</c>).
/// </summary>
/// <remarks>
/// <para><b>O defeito que trouxe isto aqui.</b> A cotação guardava duas coisas na mesma coluna
/// <c>data</c>: o <i>dia</i> em que o mercado valeu e o <i>instante</i> em que o app a trouxe. Esta tabela
/// guarda as duas separadas, por série.</para>
/// <para><b>Por que uma tabela e não uma coluna em <c>cotacao</c></b>: a <c>cotacao</c> foi
/// <b>reconstruída</b> pela M018, e um carimbo global num KV chave-valor não diria de que série se trata.</para>
/// </remarks>
public sealed class M030_SincronizacaoDeSerie : IMigration
{
    public int Version => 30;
    public string Name => "carimbo-de-sincronizacao-por-serie";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // serie is the primary key, so each series holds a single stamp that a later write must
        // replace or conflict with. IF NOT EXISTS makes a rerun a no-op.
        cmd.CommandText = """

            CREATE TABLE IF NOT EXISTS sincronizacao_serie (
                serie        TEXT PRIMARY KEY,
                data_valor   TEXT NOT NULL,   -- de que DIA é a cotação que entrou (a data do snapshot)
                extraido_em  TEXT NOT NULL    -- QUANDO o app a trouxe (ISO-8601)
            );
            """;
        cmd.ExecuteNonQuery();
    }
}
