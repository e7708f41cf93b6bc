/*
 * Pairs a rental's id with an Operacao value in one immutable record.
 */
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Repositories;

public sealed record OperacaoDoAluguel(long AluguelId, Operacao Operacao);
