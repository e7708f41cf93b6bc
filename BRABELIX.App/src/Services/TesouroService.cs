using System.Data;
using System.Globalization;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Motores;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

// Cotação do título do Tesouro Direto.
//
// Cada PU nasce ligado à precificação do título (RefCompra/RefVenda) e só vira
// unidades com uma compra e uma venda — `PosicaoEmUnidades`.
public sealed class TesouroService
{
    /// <summary>Quantos dias o recuo pode recuar ao procurar um PU para uma data.</summary>
    public const int JanelaDeRecuo = 4;

    /// <summary>Quantos dias ÚTEIS anteriores a um dia pedido e sem PU entram no recuo.</summary>
    public const int DiasUteisDeRecuo = 3;

    /// <summary>
    /// Os dias a pedir ao servidor para um dia sem PU: o próprio e os
    /// <see cref="DiasUteisDeRecuo"/> dias úteis que o precedem, com os dias não úteis entre eles.
    /// </summary>
    public static IReadOnlyList<DateOnly> DiasDoRecuo(DateOnly pedido)
    {
        // The list starts with the requested day itself, so the caller's exact date is always
        // tried first and the last element is the oldest day reached.
        var dias = new List<DateOnly> { pedido };
        var uteis = 0;
        var dia = pedido.AddDays(-1);
        // The Count cap stops the walk once 11 days are listed even if fewer than three business
        // days were found, so a long run of non-business days cannot loop forever.
        while (uteis < DiasUteisDeRecuo && dias.Count <= 10)
        {
            // Non-business days are added too, so a weekend between the business days is still
            // queried; e.g. from a Monday the list runs Monday, Sunday, Saturday, Friday,
            // Thursday, Wednesday.
            dias.Add(dia);
            if (CalendarioFiscal.EhDiaUtil(dia)) uteis++;
            dia = dia.AddDays(-1);
        }
        return dias;
    }

    private const string Provedor = "Tesouro Transparente";
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly SqliteConnection _conn;
    private readonly CotacaoLocalRepository _cotacoes;
    private readonly SincronizacaoService _sinc;

    public TesouroService(SqliteConnection conn)
    {
        _conn = conn;
        _cotacoes = new CotacaoLocalRepository(conn);
        _sinc = new SincronizacaoService(conn);
    }

    private static bool Dia(string iso, out DateOnly d)
        => DateOnly.TryParseExact(iso, "yyyy-MM-dd", Inv, DateTimeStyles.None, out d);

    private static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", Inv);

    /// <summary>A frase, em portugues, da falta de PU para uma data — uma so, para todo o programa.</summary>
    public static string SemPuPara(string dataIso)
    {
        var pedido = DataDoDominio.ParaTela(dataIso);
        // An unparseable date leaves no range to show, so the message repeats the requested date
        // in both places.
        var menor = DateOnly.TryParseExact(dataIso, "yyyy-MM-dd", Inv, DateTimeStyles.None, out var d)
            ? DiasDoRecuo(d)[^1] : (DateOnly?)null;
        var recuo = menor is { } m ? DataDoDominio.ParaTela(Iso(m)) : pedido;
        return $"sem PU para {pedido} (nem entre {recuo} e {pedido}): busque os PUs";
    }

    /// <summary>
    /// Um PU ATÉ uma data: o da própria data, e na falta dele o do dia mais
    /// próximo que o tiver, buscado até <see cref="TesouroService.DiasUteisDeRecuo"/> DIAS ÚTEIS ANTES DA DATA PEDIDA.
    /// Vale para os dois lados de um título: compra E venda.
    /// </summary>
    private PuEncontrado? UltimaAte(string refLocal, string dataIso)
    {
        // An unparseable date gives null, the same as "no PU found", and never throws.
        if (!Dia(dataIso, out var data)) return null;
        foreach (var recuado in DiasDoRecuo(data))
        {
            var d = Iso(recuado);
            // Days are tried newest first, so the nearest earlier quote wins; DataUsada records
            // which day it came from while the requested date is kept alongside.
            var cotacao = _cotacoes.Oficial(refLocal, d);
            if (cotacao is not null) return new PuEncontrado(cotacao.Valor, d, dataIso, cotacao.Fonte, cotacao.Provedor);
        }
        return null;
    }

    public PuEncontrado? PuCompraAte(ChaveDeTitulo t, string dataIso) => UltimaAte(t.RefCompra, dataIso);
    public PuEncontrado? PuVendaAte(ChaveDeTitulo t, string dataIso) => UltimaAte(t.RefVenda, dataIso);

    /// <summary>Os títulos que a base SABE precificar — para o usuário escolher o que sincronizar.</summary>
    public IReadOnlyList<ChaveDeTitulo> TitulosConhecidos()
        => _conn.Query<string>("SELECT DISTINCT ativo_ref FROM cotacao_local WHERE ativo_ref LIKE 'TD|%|venda'")
            .Select(ChaveDeTitulo.DeRef).Where(t => t is not null).Select(t => t!)
            .OrderBy(t => t.Titulo, StringComparer.Ordinal).ThenBy(t => t.Vencimento, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Lê o bloco do Tesouro para a data pedida — e, se ele vier vazio, o dos dias do recuo —
    /// e guarda tanto a compra quanto a venda.
    /// </summary>
    public async Task<LeituraDeTesouro> BuscarAsync(ITesouroFonte fonte, string dataIso,
                                                    IReadOnlyCollection<ChaveDeTitulo>? chaves,
                                                    string? agoraIso,
                                                    CancellationToken ct = default)
    {
        // A null timestamp falls back to the current UTC time in round-trip format, which is what
        // the sync stamp receives.
        agoraIso ??= DateTimeOffset.UtcNow.ToString("O");

        BlocoTesouro bloco;
        try
        {
            bloco = await fonte.ObterAsync(dataIso, ct);
            // Bloco vazio: tenta os dias do recuo, do mais recente ao mais antigo.
            if (!bloco.Excedeu && (bloco.Itens?.Count ?? 0) == 0 && Dia(dataIso, out var pedido))
            {
                foreach (var recuado in DiasDoRecuo(pedido).Skip(1))
                {
                    var d = Iso(recuado);
                    var recente = await fonte.ObterAsync(d, ct);
                    // The first fallback day that has items, or that hit the limit, is kept; if
                    // none does, the empty block for the requested day stays.
                    if (recente.Excedeu || (recente.Itens?.Count ?? 0) != 0) { bloco = recente; break; }
                }
            }
        }
        catch (Exception ex)
        {
            // Dado do Tesouro Transparente: sem conexão, fica como está e a UI segue.
            return new LeituraDeTesouro(dataIso, null, false, 0, 0, 0, 0, 0,
                "Sem conexão com o servidor de preços do Tesouro (" + ex.GetType().Name + "). O que já está na base continua valendo.");
        }

        // When the limit is exceeded the server sent nothing, so nothing is written and every
        // counter is zero.
        if (bloco.Excedeu)
            return new LeituraDeTesouro(
                dataIso, bloco.Data, true, bloco.Teto, 0, 0, 0, 0,
                $"O bloco de {DataDoDominio.ParaTela(bloco.Data)} passou do teto de {bloco.Teto.ToString("N0", CultureInfo.GetCultureInfo("pt-BR"))} títulos e o servidor recusou o bloco inteiro — não veio meio bloco.");

        var itens = bloco.Itens ?? Array.Empty<TesouroItem>();

        if (itens.Count == 0)
            return new LeituraDeTesouro(dataIso, null, false, bloco.Teto, 0, 0, 0, 0,
                $"O servidor não tem PU do Tesouro para {DataDoDominio.ParaTela(dataIso)} nem nos {DiasUteisDeRecuo} dias úteis anteriores — o robô ainda não publicou, ou o Tesouro ainda não divulgou. O que já está na base continua valendo.");

        // A null key set means every item in the block is taken; the titulo|vencimento string must
        // match the form used for each item.
        var pedidos = chaves is null ? null : chaves.Select(c => c.Titulo + "|" + c.Vencimento).ToHashSet(StringComparer.Ordinal);
        int gravados = 0, revisados = 0, inalterados = 0, casados = 0;

        foreach (var item in itens)
        {
            if (pedidos is not null && !pedidos.Contains(item.Titulo + "|" + item.Vencimento)) continue;
            var chave = new ChaveDeTitulo(item.Titulo, item.Vencimento);
            // Both prices must parse with a plain decimal point and be positive, or neither side
            // is stored; a bond with only one valid side is skipped whole and not counted in
            // casados.
            if (!decimal.TryParse(item.PuCompra, NumberStyles.AllowDecimalPoint, Inv, out var pu)
                || !decimal.TryParse(item.PuVenda, NumberStyles.AllowDecimalPoint, Inv, out var puVenda)
                || pu <= 0m || puVenda <= 0m) continue;
            casados++;
            foreach (var (referencia, valor) in new[] { (chave.RefCompra, pu), (chave.RefVenda, puVenda) })
            {
                // Quotes are stored under bloco.Data, which can be an earlier fallback day and not
                // the requested one, so a fallback never writes a price under a date the server
                // did not publish.
                var existente = _cotacoes.Existente(referencia, bloco.Data, "snapshot");
                if (existente is null)
                {
                    _cotacoes.Inserir(CotacaoLocal.Nova(referencia, bloco.Data, valor, "snapshot",
                        "Tesouro Transparente · " + bloco.Data, Provedor));
                    gravados++;
                }
                else if (existente.Valor != valor)
                {
                    // A changed value updates the existing snapshot and records the previous value
                    // in the source text, so rerunning the same day never duplicates rows.
                    _cotacoes.RevisarSnapshot(existente.Id, valor, $"{Provedor} · {bloco.Data} (revisado: era {existente.Valor.ToString(Inv)})", Provedor);
                    revisados++;
                }
                else
                {
                    inalterados++;
                }
            }
        }

        // Avisa o resto do sistema de que a serie de precos do Tesouro mudou.
        if (casados > 0) _sinc.Carimbar("SERIE_PRECO_TESOURO", bloco.Data, agoraIso);

        return new LeituraDeTesouro(dataIso, bloco.Data, false, bloco.Teto, gravados, revisados, inalterados,
            casados, null);
    }

    // --- unidades -----------------------------------------------------------------

    /// <summary>
    /// Os dias em que as unidades do título se mexem: a aplicação e cada aporte ou resgate.
    /// </summary>
    public IReadOnlyList<string> DatasQueMovemUnidades(long aplicacaoId)
    {
        var datas = new List<string>();
        var apli = _conn.ExecuteScalar<string?>(
            "SELECT data_aplicacao FROM aplicacao_financeira WHERE id=@id", new { id = aplicacaoId });
        if (apli is not null) datas.Add(apli);
        datas.AddRange(_conn.Query<string>(
            "SELECT DISTINCT data FROM evento_aplicacao WHERE aplicacao_id=@id AND tipo IN ('aporte','resgate') ORDER BY data",
            new { id = aplicacaoId }));
        // Distinct and ordinal ordering rely on yyyy-MM-dd strings, where text order equals date
        // order; the aplicacao date is also deduplicated against events on the same day.
        return datas.Distinct().OrderBy(d => d, StringComparer.Ordinal).ToList();
    }

    /// <summary>O que a aplicação tem de Tesouro em <paramref name="dataIso"/>, em unidades do título.</summary>
    public PosicaoEmUnidades? Posicao(long aplicacaoId, ChaveDeTitulo t, string dataIso)
    {
        var apli = _conn.QuerySingleOrDefault<(string? Valor, string? Data)>(
            "SELECT valor_aplicado AS Valor, data_aplicacao AS Data FROM aplicacao_financeira WHERE id=@id",
            new { id = aplicacaoId });
        if (apli.Valor is null || apli.Data is null) return null;
        // An ordinal comparison of ISO dates serves as a date comparison here.
        if (string.CompareOrdinal(apli.Data, dataIso) > 0)
            // Antes do aporte: nada foi comprado.
            return new PosicaoEmUnidades(Array.Empty<LoteEmUnidades>(), 0m, null, null);

        var lotes = new List<LoteEmUnidades>();
        var falta = new List<string>();
        void Aportar(string data, decimal valor)
        {
            var pu = PuCompraAte(t, data);
            if (pu is null) { falta.Add(SemPuPara(data)); return; }
            // Units equal the amount divided by the buy PU; e.g. 1000 at a PU of 250 gives 4
            // units.
            lotes.Add(new LoteEmUnidades(data, valor, pu.Pu, pu.DataUsada, valor / pu.Pu));
        }

        // The initial application is always the oldest lot, so FIFO redemptions draw from it
        // first.
        Aportar(apli.Data, decimal.Parse(apli.Valor!, Inv));

        // Um resgate baixa unidades pelo PU de venda da sua data, dos lotes mais antigos primeiro (FIFO).
        foreach (var e in _conn.Query<(long Id, string Tipo, string Data, string Valor)>(
                "SELECT id, tipo, data, valor FROM evento_aplicacao WHERE aplicacao_id=@id AND data<=@ate AND tipo IN ('aporte','resgate')"
                + PosicaoInformada.Filtro(_conn),
                new { id = aplicacaoId, ate = dataIso })
            .OrderBy(x => x.Data, StringComparer.Ordinal)
            .ThenBy(x => x.Tipo == "aporte" ? 0 : 1)
            .ThenBy(x => x.Id))
        {
            var v = decimal.Parse(e.Valor, Inv);
            if (e.Tipo == "aporte") { Aportar(e.Data, v); continue; }

            var pu = PuVendaAte(t, e.Data);
            if (pu is null) { falta.Add(SemPuPara(e.Data)); continue; }     // NUNCA baixar com PU nenhum
            // Units to redeem come from the amount divided by the sell PU; e.g. 500 at 250 gives 2
            // units, taken from the oldest lots until none remain.
            var a = v / pu.Pu;
            // A redemption larger than the holding stops when the lots are empty; the excess is
            // dropped and never goes negative.
            for (var i = 0; i < lotes.Count && a > 0m; i++)
            {
                var baixa = Math.Min(lotes[i].Unidades, a);
                lotes[i] = lotes[i] with { Unidades = lotes[i].Unidades - baixa };
                a -= baixa;
            }
        }

        var venda = PuVendaAte(t, dataIso);
        // A missing PU for the final date is reported, but the units are still returned.
        if (venda is null) falta.Add(SemPuPara(dataIso));
        var restantes = lotes.Where(l => l.Unidades > 0m).ToList();
        return new PosicaoEmUnidades(restantes, restantes.Sum(l => l.Unidades),
            venda, falta.Count == 0 ? null : string.Join("; ", falta.Distinct()));
    }
}
