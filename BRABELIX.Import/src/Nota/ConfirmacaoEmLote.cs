/*
 * Carries four integer counts from a batch confirmation as one immutable record.
 */
using System.Text.Json;
using BRABELIX.Data;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Import.Nota;

public sealed record ConfirmacaoEmLote(int Gravados, int Pulados, int NotasGravadas,
    int NotasQueNaoFecham);
