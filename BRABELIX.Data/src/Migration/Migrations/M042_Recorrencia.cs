using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// M042 — A RECORRÊNCIA vira ENTIDADE: gerador contínuo + edição por ocorrência.
/// ADR 0025.
/// </summary>
/// <remarks>
/// <para>Modelo novo: UMA linha-padrão por série em <c>recorrencia</c>, ligada às ocorrências
/// de <c>previsto</c> pelo MESMO <c>grupo</c>. <c>total_ocorrencias</c> NULL = série SEM FIM;
/// <c>cancelada_em</c> NULL = série ativa.</para>
/// <para><b>SEM SEMEAR a tabela</b>: ela nasce VAZIA; o uso manda.</para>
/// </remarks>
public sealed class M042_Recorrencia : IMigration
{
    public int Version => 42;
    public string Name => "recorrencia";

    public void Up(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // A tabela nasce VAZIA; o uso manda (ADR 0025).
        cmd.CommandText = @"
CREATE TABLE recorrencia (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    grupo TEXT NOT NULL UNIQUE,                    -- o elo com previsto.grupo (a série sempre viveu por ele)
    repeticao TEXT NOT NULL CHECK (repeticao IN ('mensal','anual')),
    conta_id INTEGER NOT NULL REFERENCES conta(id) ON DELETE RESTRICT,
    categoria_id INTEGER REFERENCES categoria(id) ON DELETE RESTRICT,
    inicio TEXT NOT NULL,                          -- 1ª ocorrência; o DIA FIXO deriva daqui (clamp no mês curto)
    valor TEXT NOT NULL,                           -- assinado (o padrão da série; a ocorrência pode divergir por edição)
    descricao TEXT,
    total_ocorrencias INTEGER CHECK (total_ocorrencias IS NULL OR total_ocorrencias >= 1),  -- NULL = SEM FIM
    cancelada_em TEXT,                             -- NULL = ativa (o gerador contínuo repõe o horizonte)
    criado_em TEXT NOT NULL
);";
        cmd.ExecuteNonQuery();
    }
}
