/*
 * Declares an immutable record holding two counts and a read-only list of string-and-two-count
 * tuples.
 */
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

public sealed record DonoDasLinhas(
    int Passam,
    int Categorias,
    IReadOnlyList<(string Plano, int Gatilho, int Orfas)> Ficam);
