using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M033 — O TRONCO DO EXTRATO: cofre de anexos, observação, conciliado e etiquetas livres.
/// <para>ADR 0053 · «O TRONCO DO EXTRATO VAI ANTES DO MOTOR DE REGRAS».</para>
/// </summary>
/// <remarks>
/// <para>O cofre de anexos (<c>anexo</c>) guarda o comprovante DENTRO da base; <c>lancamento</c>
/// ganha <c>observacao</c>, <c>conciliado</c> (0/1, DEFAULT 0) e <c>anexo_id</c>.</para>
/// <para><b><c>conciliado</c> É FATO:</b> as triggers recusam qualquer valor fora de 0 e 1, na
/// inserção e na atualização.</para>
/// <para><b>Etiqueta é livre e case-insensitive:</b> «Viagem» e «viagem» são a mesma linha de
/// <c>tag</c>. <c>ON DELETE RESTRICT</c> nos dois lados de <c>lancamento_tag</c>.</para>
/// <para>Migration por ADIÇÃO: as linhas antigas ficam como estão.</para>
/// </remarks>
public sealed class M033_ExtratoTronco : IMigration
{
    public int Version => 33;
    public string Name => "extrato-tronco-observacao-conciliado-anexo-tag";

    public void Up(SqliteConnection conn)
    {
        using (var cmd = conn.CreateCommand())
        {
            // NOCASE folds only ASCII letters. "Viagem" and "viagem" collide on insert, but "Ação"
            // and "AÇÃO" are two tags. RESTRICT on both sides means a tag or lancamento that still
            // has links cannot be deleted until those links are removed.
            cmd.CommandText = @"
-- o cofre dos comprovantes: recibo é PDF e foto, e viaja DENTRO da base (backup de um arquivo só)
CREATE TABLE IF NOT EXISTS anexo (
    id        INTEGER PRIMARY KEY AUTOINCREMENT,
    nome      TEXT NOT NULL,
    mime      TEXT,
    tamanho   INTEGER NOT NULL,
    conteudo  BLOB NOT NULL,
    criado_em TEXT NOT NULL
);

-- a etiqueta LIVRE — e «Viagem» e «viagem» são a MESMA, por construção
CREATE TABLE IF NOT EXISTS tag (
    id   INTEGER PRIMARY KEY AUTOINCREMENT,
    nome TEXT NOT NULL UNIQUE COLLATE NOCASE
);
CREATE TABLE IF NOT EXISTS lancamento_tag (
    lancamento_id INTEGER NOT NULL REFERENCES lancamento(id) ON DELETE RESTRICT,
    tag_id        INTEGER NOT NULL REFERENCES tag(id) ON DELETE RESTRICT,
    PRIMARY KEY (lancamento_id, tag_id)
);
CREATE INDEX IF NOT EXISTS ix_lancamento_tag_tag ON lancamento_tag(tag_id);

-- as três ADITIVAS do tronco (ADR 0053 §1): as antigas ficam como estavam — NULL/0 é honesto
ALTER TABLE lancamento ADD COLUMN observacao TEXT;
ALTER TABLE lancamento ADD COLUMN conciliado INTEGER NOT NULL DEFAULT 0;
ALTER TABLE lancamento ADD COLUMN anexo_id   INTEGER REFERENCES anexo(id);";
            cmd.ExecuteNonQuery();

            using var val = conn.CreateCommand();
            // The same guard runs on insert and on update. A value such as 2 aborts the whole
            // statement with this message. Existing rows got DEFAULT 0 and pass.
            val.CommandText = @"
CREATE TRIGGER IF NOT EXISTS tr_lancamento_conciliado_insert
BEFORE INSERT ON lancamento
FOR EACH ROW WHEN NEW.conciliado NOT IN (0,1)
BEGIN SELECT RAISE(ABORT, 'conciliado e FATO (bate com o extrato do banco): so aceita 0 ou 1'); END;

CREATE TRIGGER IF NOT EXISTS tr_lancamento_conciliado_update
BEFORE UPDATE ON lancamento
FOR EACH ROW WHEN NEW.conciliado NOT IN (0,1)
BEGIN SELECT RAISE(ABORT, 'conciliado e FATO (bate com o extrato do banco): so aceita 0 ou 1'); END;";
            val.ExecuteNonQuery();
        }
    }
}
