using System.Globalization;
using System.Text.Json;
using Dapper;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Import.Avenue;

/// <summary>
/// Custo contábil em dólar construído a partir de compras de cobertura: câmbio observado no recibo do cliente quando ele existir e cotação PTAX
/// nas demais. Os movimentos ficam guardados em preferência, sem migração e sem tabela nova. O módulo guarda o movimento e aplica o método do custo
/// médio.
/// </summary>
public static class CustoRefeitoDoExterior
{
    public const string Prefixo = "exterior.compras_cobertas.";

    /// <summary>
    /// Transcreve a lista guardada da aplicação, ordenada pela data. Apontamento que não lê vira lista vazia. Nenhuma escrita.
    /// </summary>
    public static IReadOnlyList<CompraCoberta> Ler(SqliteConnection conn, long aplicacaoId)
    {
        var guardado = new PreferenciaRepository(conn, null).Obter(Prefixo + aplicacaoId.ToString(Inv));
        if (string.IsNullOrEmpty(guardado))
        {
            return Array.Empty<CompraCoberta>();
        }
        try
        {
            // A stored JSON null becomes an empty list rather than null.
            return (JsonSerializer.Deserialize<List<CompraCoberta>>(guardado) ?? new List<CompraCoberta>()).OrderBy(c => c.Data, StringComparer.Ordinal).ToList();
        }
        catch (JsonException)
        {
            return Array.Empty<CompraCoberta>();
        }
    }

    /// <summary>
    /// Acrescenta as extraídas que ainda não estão na lista, pelo identificador. Em caso de acréscimo reescreve em seguida, ordenadas pela data. Devolve
    /// o número de movimentos acrescentados.
    /// </summary>
    public static int Guardar(SqliteConnection conn, long aplicacaoId, IEnumerable<CompraCoberta> novas)
    {
        var atual = Ler(conn, aplicacaoId).ToList();
        // Duplicates are detected by Id against both the stored list and earlier items in the same
        // batch.
        var existentes = new HashSet<string>(atual.Select(c => c.Id), StringComparer.Ordinal);
        var adicionadas = 0;
        foreach (var compra in novas)
        {
            if (existentes.Add(compra.Id))
            {
                atual.Add(compra);
                adicionadas++;
            }
        }
        // Nothing is written when no movement is new.
        if (adicionadas > 0)
        {
            new PreferenciaRepository(conn, null).Definir(Prefixo + aplicacaoId.ToString(Inv), JsonSerializer.Serialize(atual.OrderBy(c => c.Data, StringComparer.Ordinal).ToList()));
        }
        return adicionadas;
    }

    /// <summary>Custo médio até a data, inclusa: cabem só os movimentos de data não posterior à informada.</summary>
    public static CustoRefeito Posicao(IEnumerable<CompraCoberta> movimentos, string ateIso)
    {
        decimal quantidade = 0m, usd = 0m, brl = 0m;
        var compras = 0;
        var peloRecibo = 0;
        var pelaPtax = 0;
        var vendas = 0;
        // Dates are compared as ordinal text, so both sides must share a format that sorts
        // chronologically, such as ISO. The cutoff date is included.
        foreach (var mov in movimentos.Where(m => string.CompareOrdinal(m.Data, ateIso) <= 0).OrderBy(m => m.Data, StringComparer.Ordinal))
        {
            if (mov.Tipo == "compra")
            {
                quantidade += mov.Quantidade;
                usd += mov.Usd;
                brl += mov.Brl;
                compras++;
                // Any source other than "ptax" is counted as a receipt.
                if (mov.Fonte == "ptax")
                {
                    pelaPtax++;
                }
                else
                {
                    peloRecibo++;
                }
            }
            else if (mov.Quantidade > 0m && quantidade > 0m)
            {
                // Cost leaves in proportion to the quantity sold. For example, with 10 units
                // costing 100.00 USD, selling 4 gives parte 0.4 and leaves 60.00. Min caps parte
                // at 1, so overselling never makes cost negative.
                var parte = Math.Min(1m, mov.Quantidade / quantidade);
                usd -= Math.Round(usd * parte, 2, MidpointRounding.AwayFromZero);
                brl -= Math.Round(brl * parte, 2, MidpointRounding.AwayFromZero);
                quantidade = Math.Max(0m, quantidade - mov.Quantidade);
                vendas++;
                // Clears the rounding residue left after selling the whole position.
                if (quantidade == 0m)
                {
                    usd = 0m;
                    brl = 0m;
                }
            }
        }
        return new(quantidade, usd, brl, compras, peloRecibo, pelaPtax, vendas);
    }

    /// <summary>
    /// Custo de cada compra pelas remessas do recibo de data não posterior à dela, consumidas em ordem cronológica; o que faltar é completado pela
    /// cotação da própria compra. Devolve o custo arredondado a centavos e a fonte: "recibo", "ptax" ou "misto".
    /// </summary>
    public static IReadOnlyList<(decimal Custo, string Fonte)> PeloCambio(IReadOnlyList<(string Data, decimal Quantidade, decimal Brl)> compras, IEnumerable<(string Data, decimal Quantidade, decimal Brl)> remessas)
    {
        // Saldo is an array so that consuming a receipt inside the loop persists across purchases.
        // The tuples in the list are copies, but the array is shared. Index 0 is the remaining
        // quantity and index 1 is reais per unit. Receipts with zero quantity or value are
        // dropped, which also avoids dividing by zero.
        var relogio = remessas.Where(r => r.Quantidade > 0m && r.Brl > 0m).OrderBy(r => r.Data, StringComparer.Ordinal).Select(r => (Data: r.Data, Saldo: new[] { r.Quantidade, r.Brl / r.Quantidade })).ToList();
        var resposta = new (decimal Custo, string Fonte)[compras.Count];
        // A ordem das compras é a da entrada para a resposta. O consumo do relógio segue a data das compras também por ele, com a mesma chave e o mesmo comparador, para a afetação de recibo não depender da ordem em que vêm as compras.
        foreach (var i in Enumerable.Range(0, compras.Count).OrderBy(i => compras[i].Data, StringComparer.Ordinal))
        {
            var (data, itens, liquido) = compras[i];
            decimal restante = itens;
            decimal custoRecibo = 0m; var diasRecibo = false;
            foreach (var remessa in relogio)
            {
                if (restante <= 0m) break;
                // Only receipts dated on or before the purchase can cover it. Later receipts keep
                // their balance for later purchases.
                if (string.CompareOrdinal(remessa.Data, data) <= 0 && remessa.Saldo[0] > 0m)
                {
                    var parte = Math.Min(restante, remessa.Saldo[0]);
                    custoRecibo += parte * remessa.Saldo[1];
                    remessa.Saldo[0] -= parte;
                    restante -= parte;
                    diasRecibo = true;
                }
            }
            var dePtax = restante > 0m;
            decimal custoPtax = restante * liquido;
            // A purchase covered partly by receipts and partly by the rate is "misto". For
            // example, take 10 units, a receipt balance of 6 at 5.00 and liquido 5.20: 6×5.00 +
            // 4×5.20 = 50.80, labelled "misto".
            resposta[i] = (Math.Round(custoRecibo + custoPtax, 2, MidpointRounding.AwayFromZero), diasRecibo && dePtax ? "misto" : diasRecibo ? "recibo" : "ptax");
        }
        return resposta;
    }

    /// <summary>
    /// Completa o dólar do último aporte da declaração gravado com zero em dólar, pela posição em custo médio na data, quando a quantidade declarada
    /// coincide com a posição (tolerância de 0,01) e há custo em dólar; grava também a cotação que faz fechar os valores. Devolve se houve escrita.
    /// </summary>
    public static bool CompletarDolarDaAbertura(SqliteConnection conn, long aplicacaoId)
    {
        // The nullable tuple makes "no row" come back as null instead of a default tuple.
        var aporte = conn.QueryFirstOrDefault<(long id, string data, string valor_moeda, string valor_brl, string quantidade)?>(
            "SELECT e.id, e.data, e.valor_moeda, e.valor_brl, e.quantidade FROM evento_exterior e JOIN origem_import o ON o.id = e.origem_id WHERE e.aplicacao_exterior_id=@aplicacaoId AND e.tipo='aporte' AND o.tipo='dirpf' ORDER BY e.data DESC, e.id DESC LIMIT 1",
            new { aplicacaoId });
        if (aporte is not { } linha)
        {
            return false;
        }
        // The update runs only when the stored dollar value parses and is exactly zero. Any
        // unparsable field also stops it.
        if (!decimal.TryParse(linha.valor_moeda, NumberStyles.Number, Inv, out var usd) || usd != 0m) return false;
        if (!decimal.TryParse(linha.quantidade, NumberStyles.Number, Inv, out var quantidadeDeclarada)) return false;
        if (!decimal.TryParse(linha.valor_brl, NumberStyles.Number, Inv, out var brlNaData)) return false;
        var pos = Posicao(Ler(conn, aplicacaoId), linha.data);
        // The position must match the declared quantity within 0.01 and have a positive dollar
        // cost. The cost check also guards the division below.
        if (pos.Quantidade <= 0m || pos.Usd <= 0m || Math.Abs(pos.Quantidade - quantidadeDeclarada) > 0.01m) return false;
        // Values are stored as invariant strings. The quoted rate is reais over dollars, so 5200
        // BRL / 1000 USD gives 5.2, rounded to 8 places.
        conn.Execute("UPDATE evento_exterior SET valor_moeda=@usd, cotacao_informada=@cot WHERE id=@id", new { usd = pos.Usd.ToString(Inv), cot = Math.Round(brlNaData / pos.Usd, 8).ToString(Inv), id = linha.id });
        return true;
    }

    /// <summary>
    /// Keeps the decimal point independent of the machine's culture when parsing and writing.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
