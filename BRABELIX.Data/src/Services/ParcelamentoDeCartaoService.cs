using System.Globalization;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>
/// O PARCELAMENTO DO CARTÃO: uma compra de N parcelas no cartão vira
/// <see cref="CompraParcelada"/> + N <see cref="Lancamento"/>s — todos na conta-cartão, cada
/// parcela numa fatura própria (a data anda mês a mês e, com dia de fechamento, nunca cai numa
/// fatura já usada), com o id da compra na <c>CompraParceladaId</c>.
/// A <c>CompraParcelada.ValorTotal</c> guarda o TOTAL INFORMADO como veio (comprei 500 em 12x —
/// fica 500), NÃO a soma do arredondamento em centavos: a última parcela leva o excedente.
/// </summary>
public sealed class ParcelamentoDeCartaoService
{
    private readonly SqliteConnection _conn;
    private readonly ContaRepository _contas;
    private readonly LancamentoRepository _lanc;
    private readonly CompraParceladaRepository _compras;

    public ParcelamentoDeCartaoService(SqliteConnection conn)
    {
        _conn = conn;
        _contas = new ContaRepository(conn);
        _lanc = new LancamentoRepository(conn);
        _compras = new CompraParceladaRepository(conn);
    }

    /// <summary>Compra inteira de <paramref name="valorTotal"/> em <paramref name="parcelas"/>,
    /// desde a 1ª: cada parcela é o total ÷ parcelas arredondado em centavos; a última fecha o
    /// total.</summary>
    public CompraFeita Comprar(long contaId, string dataIso, string descricao, long? categoriaId,
        decimal valorTotal, int parcelas)
    {
        var cartao = _contas.Obter(contaId) ?? throw new InvalidOperationException("Conta inexistente.");
        if (cartao.Tipo != "cartao")
            throw new InvalidOperationException("Parcelamento é do CARTÃO: esta conta não é cartão — "
                + "lance o valor inteiro, ou use o cartão.");
        if (parcelas < 2)
            throw new InvalidOperationException("Parcelar pede 2 parcelas ou mais — com 1, lance o "
                + "valor inteiro.");
        // This upper bound also caps the number of entries written in one transaction.
        if (parcelas > 120)
            throw new InvalidOperationException("Mais de 120 parcelas não é compra de cartão — confira o número.");
        if (valorTotal == 0m)
            throw new InvalidOperationException("O valor da compra é zero — nada a parcelar.");
        // Rounding uses the absolute value, so negative totals pass. For example, 0,01 in 3x
        // rounds to 0,00 per instalment and is rejected before anything is written.
        if (Math.Round(Math.Abs(valorTotal) / parcelas, 2, MidpointRounding.AwayFromZero) == 0m)
            throw new InvalidOperationException($"Em {parcelas} parcelas, cada uma ficaria em 0,00: "
                + "confira o valor e o número de parcelas. Nada foi gravado.");
        // The exact format with the invariant culture rejects any non-calendar day, such as the
        // 30th of February.
        if (!DateTime.TryParseExact(dataIso, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var d0))
            throw new InvalidOperationException($"A data «{dataIso}» não é um dia do calendário.");

        // Worked example: 100 in 3x gives instalments of 33,33, and the last is 100 − 66,66 =
        // 33,34. The sum of the entries always equals valorTotal exactly.
        decimal parcela = Math.Round(valorTotal / parcelas, 2, MidpointRounding.AwayFromZero);
        // A última parcela leva o que o arredondamento deixou de fora.
        decimal ultima = valorTotal - parcela * (parcelas - 1);

        // Every insert runs on t. Any failure rolls back the purchase and all its entries, so a
        // CompraParcelada is never left with only part of its instalments.
        using var t = _conn.BeginTransaction();
        try
        {
            var compra = _compras.Inserir(CompraParcelada.Nova(
                contaId, descricao, valorTotal, parcelas, dataIso, categoriaId), t);

            var ls = new List<Lancamento>(parcelas);
            var faturas = DatasPorFatura(d0, parcelas, cartao.DiaFechamento);
            for (int k = 0; k < parcelas; k++)
            {
                decimal valor = k == parcelas - 1 ? ultima : parcela;
                string data = faturas[k].ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                ls.Add(_lanc.Inserir(Lancamento.Novo(contaId, data, valor, categoriaId,
                           $"{descricao} ({k + 1}/{parcelas})") with { CompraParceladaId = compra.Id }, t));
            }
            t.Commit();
            return new CompraFeita(compra, ls);
        }
        catch { t.Rollback(); throw; }
    }

    /// <summary>Uma data por parcela, mês a mês a partir de <paramref name="d0"/>. Com dia de
    /// fechamento, uma data que cairia até o fechamento da fatura anterior passa para o dia
    /// seguinte a ele — cada parcela numa fatura própria.</summary>
    private static IReadOnlyList<DateTime> DatasPorFatura(DateTime d0, int quantas, int? diaFechamento)
    {
        var datas = new List<DateTime>(quantas);
        DateTime? fechamentoAnterior = null;
        for (int i = 0; i < quantas; i++)
        {
            var d = d0.AddMonths(i);
            if (diaFechamento is int dia)
            {
                // AddMonths always counts from d0, never from the previous date, so month-end
                // clamping does not build up: day 31 gives the 28th/29th in February and the 31st
                // again in March. When d falls on or before the previous closing, it moves to the
                // day after that closing so two instalments never share a statement.
                if (fechamentoAnterior is DateTime f && d <= f)
                    d = f.AddDays(1);
                // Recomputed from the possibly shifted d, so each instalment is checked against
                // the closing that follows the one before it. Without a closing day, the dates
                // stay plain month-by-month.
                fechamentoAnterior = FaturaCartaoService.ProximaOcorrencia(d.AddDays(-1), dia);
            }
            datas.Add(d);
        }
        return datas;
    }

    /// <summary>Compra de <paramref name="parcelas"/> já em andamento: da
    /// <paramref name="parcelaAtual"/> até a <c>parcelas</c>-ésima (faltam
    /// parcelas-parcelaAtual+1), nas faturas que FALTAM.
    /// A PARCELA é exata — cada lançamento nasce com <paramref name="valorDaParcela"/>; a
    /// <see cref="CompraParcelada.ValorTotal"/> guarda <c>valorDaParcela × faltam</c>.</summary>
    public CompraFeita LancarParcelasQueFaltam(long contaId, string dataDaParcelaAtualIso,
        string descricao, long? categoriaId, decimal valorDaParcela, int parcelaAtual, int parcelas)
    {
        var cartao = _contas.Obter(contaId) ?? throw new InvalidOperationException("Conta inexistente.");
        if (cartao.Tipo != "cartao")
            throw new InvalidOperationException("Parcelamento é do CARTÃO: esta conta não é cartão — "
                + "lance o valor inteiro, ou use o cartão.");
        if (parcelas < 2)
            throw new InvalidOperationException("Parcelar pede 2 parcelas ou mais — com 1, lance o "
                + "valor inteiro.");
        if (parcelas > 120)
            throw new InvalidOperationException("Mais de 120 parcelas não é compra de cartão — confira o número.");
        // Instalment 1 is rejected on purpose because Comprar covers a purchase from its start.
        // The range is 2 to parcelas.
        if (parcelaAtual < 2 || parcelaAtual > parcelas)
        {
            throw new InvalidOperationException(parcelaAtual == 1
                ? "Na parcela 1, lance a compra inteira (o valor total e o número de parcelas): "
                  + "as parcelas nascem desde a primeira."
                : $"A parcela em que você está vai de 2 a {parcelas} — confira o número.");
        }
        // Only zero is rejected here. Negative values pass.
        if (valorDaParcela == 0m)
            throw new InvalidOperationException("O valor da parcela é zero — nada a lançar.");
        if (!DateTime.TryParseExact(dataDaParcelaAtualIso, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var d0))
            throw new InvalidOperationException($"A data «{dataDaParcelaAtualIso}» não é um dia do calendário.");

        // With 12 instalments and the current one at 4, faltam = 9 (instalments 4 to 12). The
        // ValorTotal stored below is 9 × the instalment value, not the full 12.
        int faltam = parcelas - parcelaAtual + 1;
        // O marco retroage pra parcela 1 (o contrato se firmou quando ela nasceu).
        string dataDaCompra = d0.AddMonths(-(parcelaAtual - 1))
                                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        using var t = _conn.BeginTransaction();
        try
        {
            // Valor canônico: parcelas exatas, total = a soma dos lançamentos que se seguem.
            var compra = _compras.Inserir(CompraParcelada.Nova(
                contaId, descricao, valorDaParcela * faltam, parcelas, dataDaCompra, categoriaId), t);

            var ls = new List<Lancamento>(faltam);
            var faturas = DatasPorFatura(d0, faltam, cartao.DiaFechamento);
            for (int k = parcelaAtual; k <= parcelas; k++)   // a parcela atual → a parcela-ésima
            {
                // The index runs from 0 to faltam−1, so faturas[0] is d0, which is the current
                // instalment's own date.
                var fatura = faturas[k - parcelaAtual];
                string data = fatura.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                ls.Add(_lanc.Inserir(Lancamento.Novo(contaId, data, valorDaParcela, categoriaId,
                           $"{descricao} ({k}/{parcelas})") with { CompraParceladaId = compra.Id }, t));
            }
            t.Commit();
            return new CompraFeita(compra, ls);
        }
        catch { t.Rollback(); throw; }
    }
}

/// <summary>A compra parcelada gravada (a mãe) e os lançamentos das parcelas (as filhas), na ordem das faturas.</summary>
public sealed record CompraFeita(CompraParcelada Mae, IReadOnlyList<Lancamento> Filhas);
