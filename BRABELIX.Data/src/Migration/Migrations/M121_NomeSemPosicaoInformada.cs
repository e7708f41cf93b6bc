namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M121 — retira do nome da aplicação o sufixo "· posição informada
/// pela instituição": fica só o nome, e um nome que era só o sufixo
/// vira o tipo ("CDB").
/// </summary>
public sealed class M121_NomeSemPosicaoInformada : IMigration
{
    public int Version => 121;
    public string Name => "nome-sem-posicao-informada";

    public void Up(Microsoft.Data.Sqlite.SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // The first UPDATE turns a name that is only the suffix into the tipo label. The second
        // turns 'Tesouro Selic · posição informada pela instituição' into 'Tesouro Selic'. Its
        // length guard skips names that would trim to empty.
        cmd.CommandText = @"
UPDATE aplicacao_financeira
   SET nome = CASE tipo WHEN 'cdb' THEN 'CDB' WHEN 'rdb' THEN 'RDB' WHEN 'lci' THEN 'LCI' WHEN 'lca' THEN 'LCA'
                        WHEN 'tesouro' THEN 'Tesouro' WHEN 'fundo_aberto' THEN 'Fundo' ELSE 'Renda fixa' END
 WHERE trim(nome) = '· posição informada pela instituição';
UPDATE aplicacao_financeira
   SET nome = trim(substr(nome, 1, length(nome) - length(' · posição informada pela instituição')))
 WHERE nome LIKE '% · posição informada pela instituição'
   AND length(trim(substr(nome, 1, length(nome) - length(' · posição informada pela instituição')))) > 0;";
        cmd.ExecuteNonQuery();
    }
}
