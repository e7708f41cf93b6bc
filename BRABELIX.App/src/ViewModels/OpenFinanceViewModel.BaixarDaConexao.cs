using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Data;
using BRABELIX.Import.Ofx;

namespace BRABELIX.App.ViewModels;

public sealed partial class OpenFinanceViewModel : ViewModelBase
{
    /// <summary>
    /// Baixa o extrato de uma conta (ou cartão) da conexão. Lê o período pedido,
    /// de uma vez se ele cabe em 45 dias e mês a mês se for maior. Junta as
    /// transações que a instituição alterou desde a última leitura. Fora do
    /// cartão, lê também os agendados dos próximos 90 dias. No fim avisa o que
    /// a instituição mudou ou repetiu.
    /// </summary>
    private async Task<OfxDocument> BaixarDaConexaoAsync(ConexaoOfVM item, ContaOfVM conta, DateTime? inicioMinimo, DateTime? desde, CancellationToken ct)
    {
        var hoje = DateTime.ParseExact(_hojeIso, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // The fields holding state from the previous download are reset before any reading, so
        // results from another account or connection never mix into this one.
        _gemeasDaInstituicao.Clear();
        _soDataDoId.Clear();
        // Um mês escolhido é o piso da leitura.
        if (inicioMinimo is { } piso && (desde is null || desde < piso)) desde = piso;
        var transacoes = new List<OfxTransacao>();
        var problemas = new List<string>();
        DateTime? primeira = null, ultima = null;
        _pendentesDoCartao.Clear();
        _pendentesDeContaDeFora = 0;
        _categoriaDaInstituicao.Clear();
        _documentoDaContraparte.Clear();
        _cnpjDoEstabelecimento.Clear();
        _agendados.Clear();
        _agendadosLidos = false;
        var chaves = new ChaveDaInstituicao(_conn, item.Conector, apurar: !Barrado(out _));
        var todasAsLeituras = new List<JsonElement>();
        Dictionary<string, (string DataIso, decimal Valor, string Memo)>? daLeitura = null;

        // Sem data pedida, começa na carga inicial.
        if (!desde.HasValue) desde = InicioDaCargaInicial();
        var inicio = desde.Value.Date;

        // Até 45 dias: uma leitura só, do início até hoje. Mais que isso:
        // um mês por vez, do mais antigo ao atual.
        var curta = (hoje - inicio).TotalDays <= 45d;
        var mesesTotal = curta
            ? 0
            : Math.Clamp(((hoje.Year - inicio.Year) * MesesDeHistorico) + hoje.Month - inicio.Month, 0, MesesDeHistorico);
        for (var mesesAtras = mesesTotal; mesesAtras >= 0; mesesAtras--)
        {
            var mesDaLeitura = new DateTime(hoje.Year, hoje.Month, 1).AddMonths(-mesesAtras);
            // The oldest month begins at the requested start rather than on the 1st. A short read
            // uses that start for its single window.
            var di = mesDaLeitura < inicio || curta ? inicio : mesDaLeitura;
            // Past months end on their last day. The first of the month plus one month minus one
            // day gives, for March, the 31st. The current month ends today.
            var df = mesesAtras == 0
                ? hoje
                : new DateTime(hoje.Year, hoje.Month, 1).AddMonths(-mesesAtras).AddMonths(1).AddDays(-1);
            Progresso = $"{item.Conector} · {conta.Rotulo}: lendo {di:MM/yyyy} ({mesesTotal - mesesAtras + 1} de {mesesTotal + 1})…";
            LendoOMes(mesesTotal - mesesAtras + 1, mesesTotal + 1);
            // At most 50 pages per window. A missing "totalPages" counts as 1, so a response
            // without it ends the window after one page.
            for (var pagina = 1; pagina <= 50; pagina++)
            {
                ct.ThrowIfCancellationRequested();
                var resposta = await _cliente.TransacoesAsync(Jwt, InstallId, item.ItemId,
                    conta.Id, di.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    df.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), pagina, ct);
                if (!resposta.Ok)
                {
                    // A suspended connection aborts the whole download. Any other failure is
                    // recorded for that month only, and the remaining months are still read.
                    if (resposta.Razao == "conexao-suspensa") throw new InvalidOperationException("esta conexão está suspensa — contrate um produto com Open Finance para religar");
                    problemas.Add($"{di:MM/yyyy}: {resposta.Mensagem ?? resposta.Razao}");
                    break;
                }
                using var doc = JsonDocument.Parse(resposta.Json);
                var corpo = doc.RootElement;
                if (corpo.TryGetProperty("results", out var resultados) && resultados.ValueKind == JsonValueKind.Array)
                    foreach (var r in resultados.EnumerateArray())
                        todasAsLeituras.Add(r.Clone());
                var totalDePaginas = corpo.TryGetProperty("totalPages", out var tp) && tp.ValueKind == JsonValueKind.Number ? tp.GetInt32() : 1;
                if (pagina >= totalDePaginas) break;
            }
        }

        // Leitura completa: traz também o que a instituição alterou desde a
        // última marca gravada, com um dia de margem.
        if (desde is not null && problemas.Count == 0)
        {
            var marca = _conn.ExecuteScalar<string?>(
                "SELECT atualizado_em FROM of_marca_dagua WHERE chave=@chave", new { chave = ChaveDe(item, conta) });
            // Without a stored mark, or one that does not parse as a date, nothing extra is
            // fetched.
            if (marca is not null && marca.Length >= FolgaDoTrazerTudoDias
                && DateTime.TryParseExact(marca[..FolgaDoTrazerTudoDias], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var desdeLocal))
            {
                // One day before the mark is the margin that catches changes made around its edge.
                var com = desdeLocal.AddDays(-1);
                var resposta = await _cliente.TransacoesCriadasDesdeAsync(Jwt, InstallId, item.ItemId, conta.Id,
                    com.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + "T03:00:00.000Z", ct);
                // A failed response here is ignored silently and does not add to the problems.
                if (resposta.Ok) foreach (var r in Resultados(resposta.Json)) todasAsLeituras.Add(r.Clone());
            }
        }

        // O que a instituição devolveu, por identificador.
        var porData = new Dictionary<string, (string DataIso, decimal Valor, string Memo)>(StringComparer.Ordinal);
        foreach (var r in todasAsLeituras)
        {
            var t = Mapear(r, conta.EhCartao, out _);
            // TryAdd keeps the first reading of each identifier. Later readings with the same
            // FitId, such as from the changed-since query, do not replace it here.
            if (t is not null) porData.TryAdd(t.FitId, (t.DataIso, t.Valor, t.Memo));
        }
        daLeitura = porData;
        // Every reading, duplicates included, is checked against the stored entries. This is what
        // fills the changed and repeated lists reported below.
        foreach (var r in todasAsLeituras) apurar(r);

        // Agendados (PIX e boleto): de amanhã até 90 dias à frente, todas as páginas.
        if (!conta.EhCartao && problemas.Count == 0)
            for (var pagina = 1; pagina <= FolgaDoTrazerTudoDias; pagina++)
            {
                ct.ThrowIfCancellationRequested();
                var resposta = await _cliente.TransacoesAsync(Jwt, InstallId, item.ItemId,
                    conta.Id, hoje.AddDays(1).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    hoje.AddDays(90).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), pagina, ct);
                // A failed page stops the scheduled read and leaves _agendadosLidos false.
                if (!resposta.Ok) break;
                foreach (var r in Resultados(resposta.Json))
                {
                    var agendado = AgendadoDe(r, _hojeIso);
                    // Scheduled items are deduplicated by external id across pages.
                    if (agendado is not null && _agendados.All(x => x.IdExterno != agendado.IdExterno))
                        _agendados.Add(agendado);
                }
                // Scheduled items count as read only when the last page was reached.
                if (pagina >= TotalDePaginas(resposta.Json)) { _agendadosLidos = true; break; }
            }

        // A instituição mudou data ou valor de uma movimentação já gravada.
        foreach (var m in chaves.Mudancas)
            Tratar("mudou-na-instituicao", $"mudou:{m.IdExterno}:{m.DataNova}:{m.ValorNovo.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
                $"{m.Descricao ?? "movimentação"}: a instituição mudou de {m.DataGravada[8..10]}/{m.DataGravada[5..7]} · {m.ValorGravado.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))} " +
                $"para {m.DataNova[8..10]}/{m.DataNova[5..7]} · {m.ValorNovo.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))} — confira o lançamento",
                "tela.open-finance");

        // A instituição usou a mesma referência em movimentações diferentes.
        foreach (var par in chaves.Repetidas)
            Tratar("mudou-na-instituicao", $"id-repetido:{par.FitId}",
                $"{par.Memo ?? "movimentação"} ({par.DataIso[8..10]}/{par.DataIso[5..7]} · {par.Valor.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))}): " +
                $"a instituição usou a mesma referência em movimentações diferentes. O BRABELIX trouxe as duas: confira o saldo da conta",
                "tela.open-finance");

        return new OfxDocument($"of:{item.Conector ?? "instituicao"}", conta.Id, conta.Moeda,
            conta.Saldo, primeira?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            ultima?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), transacoes, problemas);

        // Each reading becomes a movement of the document once: the institution's key gives it the
        // id it already entered with, and the first and last days bound the period.
        void apurar(JsonElement r)
        {
            if (Mapear(r, conta.EhCartao, out _) is not { } lida) return;
            var t = chaves.Apurar(lida, Str(r, "providerId"));
            if (transacoes.Any(x => x.FitId == t.FitId)) return;
            transacoes.Add(t);
            var dia = DateTime.ParseExact(t.DataIso, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            if (primeira is null || dia < primeira) primeira = dia;
            if (ultima is null || dia > ultima) ultima = dia;
        }
    }

    /// <summary>
    /// Os itens de uma resposta da instituição: a própria lista, quando a raiz
    /// é uma lista, ou a lista em "results".
    /// </summary>
    private static IEnumerable<JsonElement> Resultados(string json)
    {
        using var doc = JsonDocument.Parse(json);
        // The parsed document is disposed when this method ends, so the root is cloned first and
        // the yielded elements stay usable. Parsing happens lazily, on the first enumeration, not
        // at the call.
        var raiz = doc.RootElement.Clone();
        if (raiz.ValueKind == JsonValueKind.Array)
        {
            foreach (var r in raiz.EnumerateArray())
                yield return r;
        }
        else if (raiz.TryGetProperty("results", out var resultados) && resultados.ValueKind == JsonValueKind.Array)
        {
            foreach (var r in resultados.EnumerateArray())
                yield return r;
        }
    }
}
