using System;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Migration.Migrations;

/// <summary>
/// Reserva, no histórico, a versão <see cref="NumeroDaSentinela"/>.
///
/// Sozinha, ela não faz nada: não altera o esquema. Existe apenas para que o histórico em
/// <c>schema_version</c> registre esse ponto da lista de migrações.
/// </summary>
public sealed class MigrationSentinela : IMigration
{
    /// <summary>Número da sentinela no histórico.</summary>
    public const int NumeroDaSentinela = 9000;

    public int Version => NumeroDaSentinela;
    public string Name => "sentinela-da-lista-gerada";

    /// <summary>
    /// Empty on purpose: this version alters no schema and exists only to hold its place in the
    /// history.
    /// </summary>
    public void Up(SqliteConnection conn) { }
}
