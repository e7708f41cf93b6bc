namespace BRABELIX.Data.Services;

using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

/// <summary>FUSÃO NO CENTRO: <c>/catalogo/ativos</c>.</summary>
/// <remarks>
/// <para>Última da leva B (ativo/índice/notícia): as três carimbam
/// <c>catalogo_sincronizacao</c>. Pouso ESCALAR como o da IPCA atual — o <c>catalogo_ativo</c>
/// é uma tabela só, sem a trinca historicizada do da Focus.</para>
/// <para>DDL em <c>Schema.g7*</c>: a tabela ganha <c>vigencia_fim</c>
/// (<c>g7-catalogo-vigencia</c>) e o par ticker↔codigonegociacao/Yahoo vai para
/// <c>catalogo_ativo_fonte</c> (<c>g7-catalogo-fontes-auxiliares</c>). No espelho o par vinha no
/// item — <c>codigoNegociacao</c>/<c>chaveYahoo</c>; aqui o ticker do Yahoo é DERIVADO
/// (<c>&lt;ticker&gt;.SA</c>, o padrão da B3 que o próprio mapeador já usava) — e, pela mesma
/// decisão do <c>g7-status-projetado</c>, o <c>status</c> também: o robô o deriva do código do
/// ativo, não há coluna.</para>
/// </remarks>
public sealed class FusaoCatalogoAtivosService
{
    private readonly SqliteConnection _conn;
    public FusaoCatalogoAtivosService(SqliteConnection conn) => _conn = conn;

    public static CatalogoEspelhado Catalogo => CatalogosDoRobo.Por("ativos");

    /// <summary>
    /// <paramref name="agoraIso"/> é o carimbo da linha; <paramref name="dataIso"/>, a validade —
    /// são coisas DIFERENTES na gravação (no espelho o <c>agoraIso</c> era fixo à
    /// <c>REF_ISO</c> — <c>8890210</c>/<c>8892928</c>).
    /// </summary>
    public LaudoDaFusao Fundir(string dataIso, string agoraIso, IReadOnlyList<ItemDoCatalogoRecebido> itens)
    {
        var catalogo = Catalogo;
        var validos = itens.Where(i =>
            ClasseDoPapel.Aceita(i.Classe) && !string.IsNullOrWhiteSpace(i.Chave) && !string.IsNullOrWhiteSpace(i.Nome)).ToList();
        var recusados = itens.Count - validos.Count;
        // With no valid item nothing is opened or written. The retirement pass never runs, so an
        // empty or fully rejected list cannot date every current asset. No synchronisation stamp
        // is taken either.
        if (validos.Count == 0)
            return LaudoDaFusao.Nada(catalogo.Nome, dataIso) with {Recusados = recusados};

        using var tx = _conn.BeginTransaction();

        // ENTRADAS (antes dos itens): tickers que JÁ estavam vigentes, para distinguir entrou de revisou.
        var vigentes = _conn.Query<(string Ticker, string? VigenciaFim)>(
                "SELECT ticker AS Ticker, vigencia_fim AS VigenciaFim FROM catalogo_ativo", transaction: tx)
            .ToDictionary(x => x.Ticker, x => x.VigenciaFim, StringComparer.Ordinal);

        var novos = 0; var revisados = 0; var desvigRevividos = 0;

        // Os que a fonte AINDA devolve, para o fluxo de desvigência.
        _conn.Execute("CREATE TEMP TABLE IF NOT EXISTS fusao_chaves (chave TEXT PRIMARY KEY);DELETE FROM fusao_chaves;", transaction: tx);

        foreach (var item in validos)
        {
            // Lookup, upsert and the retirement key set all use this trimmed, upper-cased form, so
            // " petr4" and "PETR4" are the same asset. The dictionary is a snapshot taken before
            // the loop, so a key repeated in the list is counted once per occurrence.
            var chave = item.Chave.Trim().ToUpperInvariant();
            if (vigentes.TryGetValue(chave, out var fimVigente))
            {
                revisados++;
                // A key that already had an end date is counted both as revised and as revived.
                if (fimVigente is not null) desvigRevividos++;
            }
            else
            {
                novos++;
            }

            // vigencia_inicio and pais are written only on the first insert. A revision keeps the
            // original start date and clears the end date.
            _conn.Execute(@"
INSERT INTO catalogo_ativo(ticker,classe,tipo,segmento,setor,nome,cnpj,pais,fonte,vigencia_inicio,vigencia_fim)
VALUES(@chave,@classe,@tipo,@segmento,@setor,@nome,@cnpj,'BR',@fonte,@data,NULL)
ON CONFLICT(ticker) DO UPDATE SET
    classe = @classe, tipo = @tipo, segmento = @segmento, setor = @setor,
    nome = @nome, cnpj = @cnpj, fonte = @fonte,
    -- ✅ RESSUSCITA: o que a fonte voltou a publicar deixa de estar datado.
    vigencia_fim = NULL;", new
            {
                chave,
                classe = item.Classe,
                tipo = item.Tipo,
                segmento = string.IsNullOrWhiteSpace(item.Segmento) ? null : item.Segmento,
                setor = string.IsNullOrWhiteSpace(item.Setor) ? null : item.Setor,
                nome = item.Nome.Trim(),
                cnpj = string.IsNullOrWhiteSpace(item.Cnpj) ? null : item.Cnpj,
                fonte = $"robô/{catalogo.Nome}",
                data = dataIso,
            }, transaction: tx);

            // O par da Yahoo: o ticker DERIVADO (<chave>.SA — o espelho guardava
            // <c>codigoNegociacao</c>/<c>chaveYahoo</c> no item).
            _conn.Execute(@"INSERT INTO catalogo_ativo_fonte(ticker,fonte,identificador) VALUES(@chave,'yahoo',@id) ON CONFLICT(ticker,fonte) DO UPDATE SET identificador = @id;",
                new {chave, id = chave + ".SA"}, transaction: tx);

            // OR IGNORE absorbs a key repeated within the same list.
            _conn.Execute("INSERT OR IGNORE INTO fusao_chaves(chave) VALUES(@chave);", new {chave}, transaction: tx);
        }

        // DESVIGÊNCIA: o que a LISTA recebida NÃO volta mais é datado com a validade do lote.
        var desvigenciados = _conn.Execute(@"UPDATE catalogo_ativo SET vigencia_fim = @data WHERE vigencia_fim IS NULL AND ticker NOT IN (SELECT chave FROM fusao_chaves);",
            new {data = dataIso}, transaction: tx);
        // The retirement UPDATE above touches only rows still open, so an asset already retired
        // keeps its earlier end date. The temp table is also emptied on creation, in case one is
        // still on the connection.
        _conn.Execute("DROP TABLE IF EXISTS fusao_chaves;", transaction: tx);

        tx.Commit();

        // DEPOIS do commit — o carimbo não toma parte no que a fusão GRAVA.
        new SincronizacaoService(_conn).Carimbar(catalogo.Serie, dataIso, agoraIso);

        return new LaudoDaFusao(catalogo.Nome, dataIso, validos.Count, novos, revisados, desvigRevividos, desvigenciados, recusados);
    }
}
