using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>Uma linha da grade das categorias por mês: por grupo, por categoria, ou o total do mês.</summary>
public sealed record LinhaDaGrade(string? Grupo, string? Categoria, IReadOnlyList<decimal?> Meses, decimal Total)
{
    /// <summary>
    /// A row without a category is a group or the month total; Grupo may also be null.
    /// </summary>
    public bool EhGrupo => Categoria is null;
    /// <summary>
    /// For a row where both are null this returns null despite the non-null type.
    /// </summary>
    public string Nome => Categoria ?? Grupo!;
}
