using BRABELIX.Data.Domain;

namespace BRABELIX.Data.Services;

/// <summary>Separa, em cada conta e dia, a parte das operações que casa como day trade (a menor
/// quantidade entre compras e vendas do mesmo dia) da parte que sobra e segue para a posição
/// (swing). Operações marcadas como não day trade ficam fora do casamento.</summary>
public static class DayTradeDoDia
{
    /// <summary>Chave conta/dia -> (Compras, Vendas, casada). A casada é o que bate entre as
    /// duas pontas do mesmo dia; o resto é swing. Só entram dias em que algo casa.</summary>
    public static IReadOnlyDictionary<(long? Conta, string Data), Casamento> Casar(IEnumerable<Operacao> ops)
    {
        var r = new Dictionary<(long? Conta, string Data), Casamento>();
        foreach (var g in ops.Where(o => !o.NaoDayTrade).GroupBy(o => (o.ContaId, o.Data))) {
            var c = g.Where(o => o.Tipo == "compra").Sum(o => o.Quantidade);
            var v = g.Where(o => o.Tipo == "venda").Sum(o => o.Quantidade);
            var casada = Math.Min(c, v);
            // A day is stored only when both sides are positive, so lado is never zero when
            // dividing below.
            if (casada > 0) r[g.Key] = new Casamento(c, v, casada);
        }
        return r;
    }

    /// <summary>Operação -> (Quantidade, Custos) que ficam na posição depois do casamento do dia.
    /// O sobrante de cada lado (total do lado menos a casada) é dividido entre as operações desse
    /// lado, em ordem de Id, proporcionalmente à quantidade; a última absorve o arredondamento.
    /// O custo de compra acompanha a fatia pela quantidade.</summary>
    public static IReadOnlyDictionary<long, (decimal Quantidade, decimal Custos)> NaPosicao(
        IReadOnlyList<Operacao> ops)
    {
        var r = new Dictionary<long, (decimal, decimal)>();
        var casar = Casar(ops);
        foreach (var g in ops.Where(o => !o.NaoDayTrade).GroupBy(o => (o.ContaId, o.Data)))
        {
            // Days left out here produce no entry, so De counts their operations whole.
            if (!casar.TryGetValue(g.Key, out var c)) continue;   // sem casamento, nada é day trade
            foreach (var (tipo, lado) in new[] { ("compra", c.Compras), ("venda", c.Vendas) }) {
                // Ordering by Id fixes which operation absorbs the rounding remainder.
                var ordenadas = g.Where(o => o.Tipo == tipo).OrderBy(o => o.Id).ToList();
                // On the smaller side faltam is 0, so every operation there keeps nothing.
                var faltam = lado - c.Casada;
                decimal feita = 0;
                for (var i = 0; i < ordenadas.Count; i++) {
                    var o = ordenadas[i];
                    // a última operação absorve o que sobrou do arredondamento.
                    var fatia = i == ordenadas.Count - 1
                        ? faltam - feita
                        : Math.Round(o.Quantidade * faltam / lado, 10, MidpointRounding.AwayFromZero);
                    feita += fatia;
                    var taxaCompraFatia = tipo == "compra" ? o.Quantidade * o.PrecoUnitario + o.Custos : 0;
                    // The purchase cost moves with the kept quantity. A sale always gets 0. A
                    // zero-quantity operation gets 0 instead of dividing by zero.
                    r[o.Id] = (fatia, o.Quantidade == 0 ? 0
                        : taxaCompraFatia * fatia / o.Quantidade);
                }
            }
        }
        return r;
    }

    /// <summary>A fatia (quantidade, custos) de uma operação segundo <see cref="NaPosicao"/>. Uma
    /// operação fora desse conjunto conta inteira, com o custo total se for compra.</summary>
    public static (decimal Quantidade, decimal Custos) De(Operacao op,
        IReadOnlyDictionary<long, (decimal Quantidade, decimal Custos)> fatias) =>
        fatias.TryGetValue(op.Id, out var f)
            ? f
            : (op.Quantidade, op.Tipo == "compra" ? op.Quantidade * op.PrecoUnitario + op.Custos : 0);

    /// <summary>Quantidade operada de cada lado em um dia, e quanto os dois lados casam.</summary>
    public readonly record struct Casamento(decimal Compras, decimal Vendas, decimal Casada);
}
