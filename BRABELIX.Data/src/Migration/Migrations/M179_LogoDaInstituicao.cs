using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// A logo, o nome e a cor de cada instituição, pela chave do conector do Open Finance.
/// Uma instituição pode ter só a cor: sem imagem, também sem tipo.
/// </summary>
public sealed class M179_LogoDaInstituicao : IMigration
{
    public int Version => 179;
    public string Name => "logo-da-instituicao";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // The CHECK ties the image to its type, so either both are filled in or both are NULL,
        // which allows a row with only a color. chave is UNIQUE, with one row per connector.
        cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS logo_instituicao (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    -- «of:<nome do conector>» (a grafia do mapeamento_import das contas do Open Finance)
    chave        TEXT NOT NULL UNIQUE,
    nome         TEXT NOT NULL,
    conector_id  INTEGER NULL,
    url_origem   TEXT NULL,
    -- image/png · image/jpeg · image/svg+xml; NULL = sem imagem (so a cor)
    tipo         TEXT NULL,
    imagem       BLOB NULL,
    resumo       TEXT NULL,
    -- #RRGGBB (a primaryColor do conector), ou NULL
    cor          TEXT NULL,
    baixado_em   TEXT NOT NULL,
    CHECK ((imagem IS NULL) = (tipo IS NULL))
);";
        cmd.ExecuteNonQuery();
    }
}
