using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>Uma opção da lupa: o rótulo exibido e o recorte que ela representa.</summary>
public sealed record OpcaoDeQuemDoRelatorio(RecorteDoRelatorio Recorte, string Rotulo);
