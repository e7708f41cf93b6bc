using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;
using System.Globalization;

namespace BRABELIX.App.Services;

/// <summary>O JCP de um ano. Soma cada pagamento de <c>tipo='jcp'</c> no ano, dentro da
/// lente de datas: o valor bruto e o IRRF informado. Cada um é multiplicado pela fração do
/// recorte no ativo na data do pagamento. A fração é calculada pelas posições do
/// <see cref="PosicaoService"/>. Também conta quantos pagamentos entraram.</summary>
public static class JcpDaBolsaNoAno
{
    public static Soma Do(SqliteConnection conn, EscopoDoEspelho escopo, int ano)
    {
        List<(long AtivoId, string Data, string ValorBruto, string? IrrfInformado)> provs;
        try
        {
            provs = conn.Query<(long AtivoId, string Data, string ValorBruto, string? IrrfInformado)>(
                "SELECT p.ativo_id, p.data, p.valor_bruto, p.irrf_informado FROM provento p " +
                "WHERE p.tipo = 'jcp' AND substr(p.data,1,4)=@a AND " + DataCalendario.SqlLente("p.data"),
                new { a = ano.ToString("D4", CultureInfo.InvariantCulture) }).ToList();
        }
        catch (SqliteException)
        {
            // A database error gives an empty sum rather than failing the caller.
            return new Soma(0m, 0m, 0);
        }
        if (provs.Count == 0) return new Soma(0m, 0m, 0);

        // When the whole house or ownerless items are in scope, every payout counts in full and no
        // positions are read.
        bool todos = escopo.EhDaCasa || escopo.SemDonoEntra;
        var posicoes = new PosicaoService(conn);
        decimal bruto = 0m, irrf = 0m;
        int considerados = 0;
        foreach (var (ativoId, data, valorBruto, irrfInformado) in provs)
        {
            decimal q = FracaoNoAtivo(ativoId, data);
            // Payouts where the chosen people held nothing are dropped and not counted in
            // Pagamentos.
            if (q <= 0m) continue;
            bruto += ValorBr(valorBruto) * q;
            irrf += ValorBr(irrfInformado) * q;
            considerados++;
        }
        // Rounding happens once on the totals, not per payout, so fractional shares add up before
        // the cut to cents.
        return new Soma(decimal.Round(bruto, 2, MidpointRounding.AwayFromZero),
            decimal.Round(irrf, 2, MidpointRounding.AwayFromZero), considerados);

        // A posição de uma pessoa, ou da casa quando não há pessoa, na data. Uma posição
        // insuficiente conta como zero.
        decimal Posicao(long ativoId, string dataIso, long? pessoaId)
        {
            try
            {
                return posicoes.Posicao(ativoId, dataIso, pessoaId).Quantidade;
            }
            catch (PosicaoInsuficienteException)
            {
                return 0m;
            }
        }

        // A fração do recorte no ativo, na data do pagamento: a soma das posições das
        // pessoas do escopo sobre a da casa, até 1. Vale 1 quando o escopo entra inteiro ou
        // a casa não tem posição, e 0 quando as pessoas não têm.
        decimal FracaoNoAtivo(long ativoId, string dataIso)
        {
            if (todos) return 1m;
            decimal daBolsa = escopo.Pessoas.Sum(p => Posicao(ativoId, dataIso, p));
            if (daBolsa <= 0m) return 0m;
            decimal daCasa = Posicao(ativoId, dataIso, null);
            // Example: people hold 30, the house 120, so a quarter of each payout counts; a house
            // with no position gives 1.
            return daCasa <= 0m ? 1m : Math.Min(1m, daBolsa / daCasa);
        }
        // Values are stored as invariant-culture text; null or empty counts as zero.
        static decimal ValorBr(string? s) => string.IsNullOrEmpty(s!)
            ? 0m : decimal.Parse(s!, CultureInfo.InvariantCulture);
    }

    public sealed record Soma(decimal Bruto, decimal Irrf, int Pagamentos);
}
