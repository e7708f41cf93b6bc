using System.Net.Http;
using BRABELIX.Data.Services;      // PendenciaCatalogoService, FusaoCatalogoAtivos, PendenciaNaFila, LaudoDaFusao
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>A atualização de catálogos: o espelho dos catálogos, a fila de pendências e o envio dela.</summary>
public sealed class AtualizadorDeCatalogoService
{
    private readonly SqliteConnection _conn;
    private readonly ICatalogoFonte _fonte;
    private readonly IPendenciaDestino? _destino;
    private readonly ICatalogoFundosFonte? _fundos;

    public AtualizadorDeCatalogoService(SqliteConnection conn, ICatalogoFonte fonte,
        IPendenciaDestino? destino = null, ICatalogoFundosFonte? fundos = null)
    {
        _conn = conn; _fonte = fonte; _destino = destino; _fundos = fundos;
    }

    /// <summary>Espelha o catálogo de fundos.</summary>
    public async Task<LaudoDaFusao> AtualizarFundosAsync(string agoraIso, CancellationToken ct = default)
    {
        var cat = FusaoCatalogoFundosService.Catalogo;
        // With no funds source configured, the result is an empty report and nothing is merged.
        if (_fundos is null) return LaudoDaFusao.Nada(cat.Nome, "—");
        CatalogoFundosBlocoDto bloco;
        List<FundoRecebido> itens;
        try
        {
            bloco = await _fundos.ObterFundosAsync(ct);
        }
        catch (Exception e) when (e is HttpRequestException or InvalidOperationException
                                      or TaskCanceledException)
        {
            return LaudoDaFusao.Nada(cat.Nome, "—");
        }
        // Carga acima do limite: recusa por inteiro, em vez de espelhar pela metade.
        if (bloco.Excedeu) return LaudoDaFusao.Nada(cat.Nome, bloco.Data);
        // A null sub-class becomes an empty string, so the merge never receives null in that
        // field.
        itens = bloco.Itens.Select(i => new FundoRecebido(i.Cnpj, i.Subclasse ?? "", i.Nivel,
            i.Nome, i.Situacao, i.Classificacao, i.TribLongoPrazo, i.VigenciaFim, i.SubclasseNome)).ToList();
        return new FusaoCatalogoFundosService(_conn).Fundir(bloco.Data, agoraIso, itens);
    }

    /// <summary>Espelha o catálogo de ativos.</summary>
    public async Task<LaudoDaFusao> AtualizarAtivosAsync(string agoraIso, CancellationToken ct = default)
    {
        var cat = FusaoCatalogoAtivosService.Catalogo;
        CatalogoBlocoDto bloco;
        List<ItemDoCatalogoRecebido> itens;
        try
        {
            bloco = await _fonte.ObterAsync(cat.Nome, ct);
        }
        catch (Exception e) when (e is HttpRequestException or InvalidOperationException
                                      or TaskCanceledException)
        {
            return LaudoDaFusao.Nada(cat.Nome, "—");
        }
        // If fetching fails, the catch above returns early, so the merge only ever runs on a block
        // that arrived whole.
        itens = bloco.Itens.Select(i => new ItemDoCatalogoRecebido(i.Chave, i.Classe, i.Tipo,
            i.Segmento, i.Setor, i.Nome, i.Cnpj)).ToList();
        return new FusaoCatalogoAtivosService(_conn).Fundir(bloco.Data, agoraIso, itens);
    }

    /// <summary>
    /// Envia as pendências da fila (só as que ainda não foram). Cada uma que sai é marcada como
    /// enviada; na primeira que falhar, para — o resto fica para a próxima.
    /// </summary>
    /// <returns>Quantas foram enviadas.</returns>
    public async Task<int> EnviarPendenciasAsync(string agoraIso, CancellationToken ct = default)
    {
        if (_destino is null) return 0;
        var svc = new PendenciaCatalogoService(_conn);
        var enviadas = 0;
        // Items are sent one by one in the order ParaEnviar yields them; stopping at the first
        // failure keeps later items from overtaking an unsent one.
        foreach (PendenciaNaFila p in svc.ParaEnviar())
        {
            try
            {
                await _destino.EnviarAsync(p.Catalogo, p.Codigo, ct);
            }
            catch (Exception e) when (e is HttpRequestException or InvalidOperationException
                                          or TaskCanceledException)
            {
                break;   // sem nuvem / caiu: o resto fica para a próxima
            }
            // Marking happens only after a successful send, so a failure never marks an item that
            // did not leave; a crash between the send and the mark can send it again.
            svc.MarcarEnviada(p.Id, agoraIso);
            enviadas++;
        }
        return enviadas;
    }
}
