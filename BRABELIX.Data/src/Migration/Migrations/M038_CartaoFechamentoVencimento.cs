using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M038 — O cartão ganha fechamento/vencimento e limite no dado (ADR 0057).
/// Migration por ADIÇÃO: colunas NULL-áveis, com os dias restritos a 1–31.
/// </summary>
public sealed class M038_CartaoFechamentoVencimento : IMigration
{
    public int Version => 38;
    public string Name => "cartao-ganha-fechamento-vencimento-e-limite";

    public void Up(SqliteConnection conn)
    {
        // ⛔ TRAVA: nenhuma grafia de `conta.tipo` é reescrita aqui. Se aparecer dado fora da
        // lista do CHECK da M028, a migration recusa e o defeito fica declarado.
        string[] validos = { "corrente", "poupanca", "cartao", "corretora", "investimento", "exterior", "dinheiro", "outra" };
        var estranhas = new List<string>();
        using (var sel = conn.CreateCommand())
        {
            sel.CommandText = "SELECT DISTINCT tipo FROM conta;";
            using var r = sel.ExecuteReader();
            while (r.Read())
            {
                string t = r.GetString(0);
                if (!validos.Contains(t)) estranhas.Add(t);
            }
        }
        if (estranhas.Count > 0)
            throw new InvalidOperationException(
                "A M038 encontrou grafias de `conta.tipo` fora da lista do CHECK da M028: "
                + string.Join(", ", estranhas.Select(s => $"'{s}'"))
                + " — dado que o CHECK deveria ter impedido. Investigue a origem antes de migrar "
                + "(a doença das duas grafias não se migra por cima).");

        using (var cmd = conn.CreateCommand())
        {
            // NULL passes the CHECKs, while 0 or 32 are rejected. Day 31 is accepted regardless of
            // month length. limite is stored as TEXT.
            cmd.CommandText = @"
ALTER TABLE conta ADD COLUMN dia_fechamento INTEGER NULL CHECK (dia_fechamento BETWEEN 1 AND 31);
ALTER TABLE conta ADD COLUMN dia_vencimento INTEGER NULL CHECK (dia_vencimento BETWEEN 1 AND 31);
ALTER TABLE conta ADD COLUMN limite         TEXT NULL;";
            cmd.ExecuteNonQuery();
        }
    }
}
