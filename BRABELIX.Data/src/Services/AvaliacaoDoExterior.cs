namespace BRABELIX.Data.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;

/// Uma posição aberta de ações no exterior, já avaliada, com o valor em reais.
public sealed record PosicaoExteriorAvaliada(
	long AplicacaoId, long? PessoaId, string Ticker, string Nome, string Moeda,
	decimal Quantidade, decimal? ValorBrl, string DataCotacao, string? Falta,
	// Custo em reais; ausente (null) quando não é conhecido.
	decimal? CustoBrl = null);

/// A corretora do papel: a conta do lançamento mais recente — empate em `data` do
/// evento resolve ao `evento_exterior.id` maior — entre os eventos que referenciam
/// a aplicação.
public sealed record CorretoraDoPapel(
	long AplicacaoId, long ContaId, string Instituicao, long? PessoaDaConta);

/// A avaliação das ações do exterior em posição ao fim de um dia. Sem `Avaliador`
/// registado a avaliação devolve nada.
public static class AvaliacaoDoExterior
{
	/// Operador de avaliação registado. O 2º parâmetro é o corte da posição e o 3º
	/// o dia da cotação.
	public static Func<SqliteConnection, string, string,
		IReadOnlyList<PosicaoExteriorAvaliada>>? Avaliador { get; set; }

	/// Posição avaliada do exterior a `corteIso`; a cotação usa `dataCotacao` ou, sem
	/// ela, o próprio corte. Sem operador registado ou em erro do SQLite, vazio.
	public static IReadOnlyList<PosicaoExteriorAvaliada> Avaliar(
		SqliteConnection conn, string corteIso, string? dataCotacao = null)
	{
		// Read the property once so a concurrent reassignment cannot turn null between the check
		// and the call.
		var avaliador = Avaliador;
		if (avaliador is null)
		{
			return Array.Empty<PosicaoExteriorAvaliada>();
		}
		try
		{
			// With no quote day given, the cut-off day itself is used for quotes.
			return avaliador(conn, corteIso, dataCotacao ?? corteIso);
		}
		catch (SqliteException)
		{
			// A SQLite failure yields an empty list, the same as having no evaluator; other
			// exceptions still propagate.
			return Array.Empty<PosicaoExteriorAvaliada>();
		}
	}

	/// A corretora de cada papel, por `AplicacaoId`. Em erro do SQLite, vazio.
	public static IReadOnlyDictionary<long, CorretoraDoPapel> CorretoraDosPapeis(
		SqliteConnection conn)
	{
		try
		{
			// Each row is one event with its account; grouping by investment and taking the latest
			// date, then the highest event id on a tie, leaves one brokerage per investment. Dates
			// compare as ordinal strings, so they must share one sortable ISO layout. Events with
			// no matching entry or account drop out in the inner joins.
			return conn.Query<(long ApId, long ContaId, string Instituicao, long? PessoaDaConta, string Data, long EventoId)>(
					"SELECT e.aplicacao_exterior_id, c.id, c.instituicao, c.pessoa_id, " +
					"e.data, e.id FROM evento_exterior e " +
					"JOIN lancamento l ON l.id = e.lancamento_id " +
					"JOIN conta c ON c.id = l.conta_id")
				.GroupBy(x => x.ApId)
				.Select(g => g.OrderByDescending(x => x.Data, StringComparer.Ordinal)
					.ThenByDescending(x => x.EventoId).First())
				.ToDictionary(x => x.ApId, x => new CorretoraDoPapel(x.ApId, x.ContaId,
					x.Instituicao, x.PessoaDaConta));
		}
		catch (SqliteException)
		{
			return new Dictionary<long, CorretoraDoPapel>();
		}
	}
}
