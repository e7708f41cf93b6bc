using Dapper;
using BRABELIX.Data.Domain;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>O horário em que a última passagem do <b>Atualizar</b> terminou e o resumo do que ela
/// trouxe.</summary>
public sealed record CarimboDaAtualizacao(string TerminouEm, string Resumo);

/// <summary>Carimbo do <b>Atualizar</b>: grava, ao fim de uma passagem, o horário e um resumo do que
/// ela trouxe, na tabela <c>atualizacao_geral</c> (de uma linha só, id 1).</summary>
public sealed class CarimboDaAtualizacaoService
{
    /// <summary>
    /// The table is meant to hold only row id 1. Carimbar upserts that id, and Ultimo reads only
    /// that id. The time is stored exactly as the text it receives.
    /// </summary>
    private readonly SqliteConnection _conn;

    public CarimboDaAtualizacaoService(SqliteConnection conn)
    {
        DataMapping.Ensure(); _conn = conn;
    }

    /// <summary>Grava (ou sobrescreve) o carimbo da última passagem.</summary>
    public void Carimbar(string terminouEmIso, string resumo) =>
        _conn.Execute(
            @"
INSERT INTO atualizacao_geral(id, terminou_em, resumo) VALUES(1, @terminouEmIso, @resumo)
ON CONFLICT(id) DO UPDATE SET terminou_em = @terminouEmIso, resumo = @resumo;",
            new { terminouEmIso, resumo });

    /// <summary>O último carimbo, ou nulo se ainda não houve passagem.</summary>
    public CarimboDaAtualizacao? Ultimo() =>
        _conn.QuerySingleOrDefault<CarimboDaAtualizacao>(
            "SELECT terminou_em AS TerminouEm, resumo AS Resumo FROM atualizacao_geral WHERE id = 1");
}
