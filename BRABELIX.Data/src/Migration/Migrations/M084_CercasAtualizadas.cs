using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// 🔴 <b>84 · Cercas atualizadas</b>
///
/// Recria as cercas de domínio (as da M068) sobre o esquema atual.
/// </summary>
public sealed class M084_CercasAtualizadas : IMigration
{
    public int Version => 84;
    public string Name => "cercas-atualizadas";

    public void Up(SqliteConnection conn)
    {
        // This reuses the M068 routine, so both migrations build the fences from the same code.
        // Run at version 84, it sees the schema as changed by the migrations before it.
        M068_CercasDeDominio.RecriarCercas(conn);
    }

    /// <summary>O vocabulário de tratamento que o programa escreve nas categorias.</summary>
    public static readonly IReadOnlyList<string> VocabularioNaEscrita = new[]
    {
        "carne_leao",
        "carne_leao_fora_da_base",
        "carne_leao_quando_retida",
        "tributavel_tabela",
        "exclusiva_fonte",
        "isento",
        "dividendo_pj",
        "ganho_capital",
        "fora_da_base",
        "receita_pj",
        "reduz_base_aluguel",
        "dedutivel_integral",
        "dedutivel_limitado",
        "dedutivel_condicionado",
        "imposto_pago",
    };
}
