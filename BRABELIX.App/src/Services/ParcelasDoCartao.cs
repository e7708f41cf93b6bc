using System.Globalization;
using System.Text.RegularExpressions;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Import.Pipeline;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// Do que o banco sabe, recoloca cada PARCELA no mês em que a cobrança caiu —
/// e, quando as demais já foram importadas, completa o que falta da compra.
/// </summary>
public sealed class ParcelasDoCartao
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly SqliteConnection _conn;

    public ParcelasDoCartao(SqliteConnection conn) => _conn = conn;

    /// <summary>
    /// Clamps the day to the length of the month. Day 31 in February 2024 becomes the 29th.
    /// </summary>
    private static DateTime DiaNoMes(int ano, int mes, int dia) =>
        new(ano, mes, Math.Min(dia, DateTime.DaysInMonth(ano, mes)));

    /// <summary>
    /// A fatura em que uma cobrança entra: a do mês do fechamento que vier
    /// depois da data. Uma cobrança que cai exatamente no fechamento é da fatura
    /// que fecha nela.
    /// </summary>
    public static DateTime FechamentoDoCiclo(DateTime data, int dia)
    {
        var neste = DiaNoMes(data.Year, data.Month, dia);
        // A charge on the closing day itself belongs to the invoice that closes that day, which is
        // why the comparison is <= and not <.
        if (data <= neste) return neste;
        var prox = data.AddMonths(1);
        return DiaNoMes(prox.Year, prox.Month, dia);
    }

    /// <summary>
    /// The month index is Year*12 + Month - 1, so adding N moves N months ahead. For example,
    /// 2024-03 is 24290, and 24290 + 10 gives 2025-01.
    /// </summary>
    private static int Indice(DateTime fechamento) => fechamento.Year * 12 + fechamento.Month - 1;

    private static DateTime FechamentoDoIndice(int indice, int dia) =>
        DiaNoMes(indice / 12, indice % 12 + 1, dia);

    /// <summary>
    /// O fechamento da conta mais perto do que a instituição informou: o do mês
    /// anterior, o do mesmo mês ou o do mês seguinte.
    /// </summary>
    public static DateTime FechamentoMaisPerto(DateTime daInstituicao, int dia)
    {
        var candidatos = new[] { -1, 0, 1 }.Select(d => FechamentoDoIndice(Indice(DiaNoMes(daInstituicao.Year, daInstituicao.Month, dia)) + d, dia));
        return candidatos.OrderBy(f => Math.Abs((f - daInstituicao).TotalDays)).First();
    }

    private static DateTime? Dia(string? iso) => iso is { Length: >= 10 }
        && DateTime.TryParseExact(iso[..10], "yyyy-MM-dd", Inv, DateTimeStyles.None, out var d) ? d : null;

    private static string Iso(DateTime d) => d.ToString("yyyy-MM-dd", Inv);

    /// <summary>A descrição sem o número da parcela, para casar a série.</summary>
    public static string SemParcela(string descricao) => Regex.Replace(Regex
        .Replace(Regex.Replace(descricao ?? "", @"\(?\s*(?<!\d)\d{1,3}\s*/\s*\d{1,3}(?!\d)\s*\)?", " "), @"\(\s*\)", " "), @"\s+", " ")
        .Trim(' ', '-', '·');

    private sealed record Linha(long Id, string Data, string? DataFatura, decimal Valor,
        string Descricao, long? CategoriaId, string? FaturaExterna, string? IdExterno,
        long? CompraParceladaId, string? Origem)
    {
        public string Efetiva => DataFatura ?? Data;
    }

    /// <summary>Põe cada parcela da conta na fatura em que a cobrança caiu.</summary>
    public ParcelasOrganizadas Organizar(long contaId, string hojeIso)
    {
        // só cartão tem fatura, e só se a fatura pode ser calculada
        var conta = _conn.QuerySingleOrDefault<(string Tipo, long? Fech)>(
            "SELECT tipo AS Tipo, dia_fechamento AS Fech FROM conta WHERE id=@contaId", new { contaId });
        // A closing day outside 1–31 or an unparseable date for today means no cycle can be
        // computed, so nothing is changed.
        if (conta.Tipo != "cartao" || conta.Fech is not (>= 1 and <= 31) || Dia(hojeIso) is not { } hoje)
            return ParcelasOrganizadas.Nada;
        var dia = (int)conta.Fech;

        // fatura reconstituída: id da fatura na instituição → fechamento real
        Dictionary<string, DateTime> faturasPorIdExterno;
        List<Linha> linhas;
        try
        {
            faturasPorIdExterno = _conn.Query<(string Id, string Fechamento)>(
                    "SELECT id_externo AS Id, fechamento AS Fechamento FROM of_fatura WHERE conta_id=@contaId AND fechamento IS NOT NULL",
                    new { contaId })
                .Where(f => Dia(f.Fechamento) is not null)
                .GroupBy(f => f.Id, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => Dia(g.First().Fechamento)!.Value, StringComparer.Ordinal);

            // sem o pagamento de fatura e sem os lançamentos de fatura do Open Finance
            linhas = _conn.Query<(long Id, string Data, string? DataFatura, string Valor, string Descricao, long? CategoriaId,
                    string? FaturaExterna, string? IdExterno, long? CompraParceladaId, string? Origem)>(
                    "SELECT l.id, l.data, l.data_fatura, l.valor, l.descricao, l.categoria_id, l.fatura_externa, l.id_externo, l.compra_parcelada_id, cp.origem "
                    + "FROM lancamento l LEFT JOIN compra_parcelada cp ON cp.id = l.compra_parcelada_id "
                    + "WHERE l.conta_id=@contaId AND l.transferencia_id IS NULL AND COALESCE(l.categoria_id,0) <> COALESCE((SELECT id FROM categoria WHERE codigo=@cat),0) AND COALESCE(l.id_externo,'') NOT LIKE @sem AND "
                    + DataCalendario.SqlLente("l.data") + " ORDER BY l.data, l.id",
                    new { contaId, cat = "V2-11-05-02", sem = "of-fatura:%" })
                .Select(x => new Linha(x.Id, x.Data, Dia(x.DataFatura) is not null ? x.DataFatura![..10] : null,
                    decimal.Parse(x.Valor, NumberStyles.Number, Inv), x.Descricao, x.CategoriaId, x.FaturaExterna,
                    x.IdExterno, x.CompraParceladaId, x.Origem))
                .ToList();
        }
        catch (SqliteException) { return ParcelasOrganizadas.Nada; }

        var recolocadas = 0;
        var ciclos = new Dictionary<long, int>();

        // a que a instituição diz em que fatura caiu fica no fechamento dessa fatura
        foreach (var l in linhas)
            if (l.FaturaExterna is { } refExterna && faturasPorIdExterno.TryGetValue(refExterna, out var fechamentoReal)
                && Dia(l.Efetiva) is not null)
            {
                // The institution's closing date can differ from the configured closing day. The
                // closest configured closing date among the previous, current and next month is
                // chosen.
                var fc = FechamentoMaisPerto(fechamentoReal, dia);
                PoNa(l, fc);
                ciclos[l.Id] = Indice(fc);
            }

        // as parcelas vindas da instituição, com o número e o total
        List<(Linha l, (int Ix, int Total) a, string Nome)> cicloPor = linhas
            .Where(l => l.Valor < 0 && Dia(l.Efetiva) is not null && ImportService.ParcelaDe(l.Descricao) is not null
                && (l.CompraParceladaId is not null ? l.Origem == "open-finance" : l.IdExterno?.StartsWith("of:", StringComparison.Ordinal) == true))
            .Select(l => (l, a: ImportService.ParcelaDe(l.Descricao)!.Value, Nome: RegraDeCategoriaRepository.Normalizar(l.Descricao)))
            .Where(x => x.Nome.Length > 0)
            .ToList();

        // Only installments linked to a purchase, which have Origem set, get a cycle here from
        // their own date. Those already placed by the institution's invoice keep that cycle.
        foreach (var l in cicloPor.Where(x => x.l.Origem != null && !ciclos.ContainsKey(x.l.Id)))
            ciclos[l.l.Id] = Indice(FechamentoDoCiclo(Dia(l.l.Efetiva)!.Value, dia));

        var parcelas = 0; decimal valor = 0; var sucesso = new List<string>();
        var servico = new ParcelamentoDeCartaoService(_conn);

        foreach (var serie in cicloPor.GroupBy(x => (x.Nome, x.a.Total)))
        {
            // a mesma série separada pelo valor da parcela
            var fotos = new List<List<(Linha l, (int Ix, int Total) a, string)>>();
            foreach (var p in serie.OrderBy(x => x.l.Valor))
            {
                // Installments are sorted by value, so each one is compared only with the last
                // item of the current group. A one-cent tolerance absorbs rounding between
                // installments of the same purchase.
                if (fotos.Count > 0 && Math.Abs(fotos[^1][^1].l.Valor - p.l.Valor) <= 0.01m) fotos[^1].Add(p);
                else fotos.Add(new() { p });
            }

            foreach (var parcelasDestaFoto in fotos)
            {
                // A repeated installment number in the same group means two purchases can't be
                // told apart, so the group is skipped rather than guessing.
                if (parcelasDestaFoto.GroupBy(x => x.a.Ix).Any(g => g.Count() > 1)) continue;
                var pagas = parcelasDestaFoto[0].a.Total;

                // o ciclo da primeira parcela
                int? primeira = null;
                var comCiclo = parcelasDestaFoto.Where(x => ciclos.ContainsKey(x.l.Id))
                    .OrderByDescending(x => x.a.Ix).FirstOrDefault();
                // The highest installment with a known cycle sets the first one. For example,
                // installment 4 in cycle N gives a first installment in cycle N - 3.
                if (comCiclo.l is not null)
                    primeira = ciclos[comCiclo.l.Id] - (comCiclo.a.Ix - 1);
                else
                {
                    var daFatura = parcelasDestaFoto.FirstOrDefault(x => x.a.Ix == 1);
                    if (daFatura.l is not null)
                        primeira = Indice(FechamentoDoCiclo(Dia(daFatura.l.Efetiva)!.Value, dia));
                    else if (parcelasDestaFoto.Count >= 2 && parcelasDestaFoto.Select(x => Indice(FechamentoDoCiclo(Dia(x.l.Efetiva)!.Value, dia))).Distinct().Count() == 1)
                        primeira = Indice(FechamentoDoCiclo(Dia(parcelasDestaFoto[0].l.Efetiva)!.Value, dia));
                    else if (parcelasDestaFoto.Count == 1 && Math.Abs((hoje - Dia(parcelasDestaFoto[0].l.Efetiva)!.Value).TotalDays) <= 45)
                        primeira = Indice(FechamentoDoCiclo(Dia(parcelasDestaFoto[0].l.Efetiva)!.Value, dia)) - (parcelasDestaFoto[0].a.Ix - 1);
                }

                if (primeira is not int ciclo1) continue;

                // recoloca as que ainda não têm ciclo conhecido
                foreach (var (l, a, _) in parcelasDestaFoto.Where(x => !ciclos.ContainsKey(x.l.Id)))
                    PoNa(l, FechamentoDoIndice(ciclo1 + a.Ix - 1, dia));

                // completa o que falta, começando pela primeira parcela que a série ainda deve
                var dona = parcelasDestaFoto.OrderByDescending(x => x.a.Ix).First();
                // When the last installment seen is already the final one, there is nothing left
                // to add.
                if (dona.a.Ix >= pagas) continue;

                var ciclo = ciclo1 + dona.a.Ix - 1;
                var data = Dia(dona.l.Data)!.Value;
                // When the purchase date already falls in the owner's cycle it is kept as the
                // closing date; otherwise the cycle's closing day is used, so the missing
                // installments start from a date inside that cycle.
                var fechamento = Indice(FechamentoDoCiclo(data, dia)) == ciclo ? data : FechamentoDoIndice(ciclo, dia);
                var vencimento = fechamento.AddMonths(1);
                // AddMonths can clamp the day (for example, 31 Jan becomes 28 Feb), so the due
                // date is rechecked to make sure it lands in the next cycle, ciclo + 1.
                if (Indice(FechamentoDoCiclo(vencimento, dia)) != ciclo + 1) vencimento = FechamentoDoIndice(ciclo + 1, dia);

                var desc = SemParcela(dona.l.Descricao);
                // A description made up only of the installment number can't identify the series.
                if (desc.Length == 0) continue;

                try
                {
                    var feita = servico
                        .LancarParcelasQueFaltam(contaId, Iso(vencimento), desc, dona.l.CategoriaId, dona.l.Valor, dona.a.Ix + 1, pagas);
                    // a compra completada fica marcada como do Open Finance
                    _conn.Execute("UPDATE compra_parcelada SET origem=@o WHERE id=@id", new { o = "open-finance", id = feita.Mae.Id });
                    parcelas += feita.Filhas.Count;
                    valor += feita.Filhas.Sum(f => f.Valor);
                    sucesso.Add($"{desc} ({dona.a.Ix + 1}/{pagas} a {pagas}/{pagas})");
                }
                catch (InvalidOperationException) { }
            }
        }

        return new ParcelasOrganizadas(recolocadas, parcelas, valor, sucesso);

        void PoNa(Linha l, DateTime fechamento)
        {
            // Writes data_fatura only when the computed cycle differs from the current one, so
            // recolocadas counts real changes only.
            if (FechamentoDoCiclo(Dia(l.Efetiva)!.Value, dia) == fechamento) return;
            _conn.Execute("UPDATE lancamento SET data_fatura=@df WHERE id=@id", new { df = Iso(fechamento), id = l.Id });
            recolocadas++;
        }
    }

    /// <summary>A soma das parcelas da conta lançadas depois de hoje.</summary>
    public static decimal ParcelasFuturas(SqliteConnection conn, long contaId, string hojeIso) =>
        conn.Query<string>("SELECT valor FROM lancamento WHERE conta_id=@contaId AND compra_parcelada_id IS NOT NULL AND data > @hojeIso AND "
            + DataCalendario.SqlLente("data"), new { contaId, hojeIso })
            .Sum(v => decimal.Parse(v, NumberStyles.Number, Inv));
}
