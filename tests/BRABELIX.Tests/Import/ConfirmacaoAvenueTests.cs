/*
 * Feeds a CSV statement in US dollars through the analyse-then-confirm flow into a dollar account,
 * and checks the entries and the foreign-event records. Exchange rates come from two callbacks
 * passed to Confirmar. Events without a rate are skipped and completed on a later import, and a
 * re-import finds only duplicates.
 */
using System.Text;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Import.Avenue;
using Dapper;
using Xunit;

namespace BRABELIX.Tests.Import;

public class ConfirmacaoAvenueTests
{
    /// <summary>
    /// Rows run newest first. The oldest row shows a balance of 2000 after a 1000 credit, which
    /// gives the opening balance of 1000 that the preview reports.
    /// </summary>
    private static readonly byte[] Extrato = Encoding.UTF8.GetBytes(string.Join("\n",
        "Data transação,Data liquidação,Descrição,Valor (US$),Saldo (US$)",
        "20/03/2025,20/03/2025,Imposto sobre dividendo de AAPL,-3.00,1606.00",
        "20/03/2025,20/03/2025,Dividendos de AAPL,10.00,1609.00",
        "06/03/2025,10/03/2025,Cobrança de taxa de corretagem de AAPL,-1.00,1599.00",
        "06/03/2025,10/03/2025,\"Compra de 2 AAPL a $ 200,00 cada\",-400.00,1600.00",
        "05/03/2025,05/03/2025,Câmbio de real para dólar,1000.00,2000.00"));

    private static (BaseTemporaria Base, long Conta) BaseComContaEmDolar()
    {
        var b = new BaseTemporaria();
        return (b, new ContaRepository(b.Conn).Inserir(Conta.Nova("Avenue", "exterior", "USD", "Avenue Securities")).Id);
    }

    [Fact]
    public void Extrato_csv_da_avenue_entra_na_conta_em_dolar_com_os_eventos_do_exterior_e_nao_repete()
    {
        var (b, conta) = BaseComContaEmDolar();
        using var _ = b;
        var svc = new AvenueImportService(b.Conn);

        var previa = svc.Analisar([("avenue-report-statement.csv", Extrato)]);
        Assert.Equal((5, 0, 1000m, "2025-03-05", "2025-03-20"), (previa.ParaGravar, previa.Erros.Count, previa.SaldoAbertura, previa.De, previa.Ate));
        // Worked BRL amounts: the purchase plus its fee is 401 × 5 = 2005, the dividend is 10 × 5
        // = 50, and the tax is 3 × 4.9 = 14.70.
        var r = svc.Confirmar(previa, conta, null, _ => 5m, _ => 4.9m);

        Assert.Equal((5, 3, 1, 1000m, 1), (r.Lancamentos, r.Eventos, r.AplicacoesCriadas, r.SaldoAberturaGravado, r.ComprasPelaPtax));
        // The five rows sum to 606 (−3 + 10 − 1 − 400 + 1000). With the stored opening balance of
        // 1000, the account totals 1606.
        Assert.Equal(1606m, b.Conn.Query<decimal>("SELECT valor FROM lancamento WHERE conta_id=@conta", new { conta }).Sum());
        Assert.Equal([("aporte", 401m, 2005m, "2"), ("rendimento", 10m, 50m, null), ("imposto_pago", 3m, 14.70m, null)],
            b.Conn.Query<(string, decimal, decimal, string?)>("SELECT tipo, valor_moeda, valor_brl, quantidade FROM evento_exterior ORDER BY id"));
        // The tax event points at its dividend through rendimento_id.
        Assert.Equal(1, b.Conn.ExecuteScalar<long>(
            "SELECT COUNT(*) FROM evento_exterior i JOIN evento_exterior d ON d.id = i.rendimento_id WHERE i.tipo='imposto_pago' AND d.tipo='rendimento'"));

        var segunda = svc.Analisar([("avenue-report-statement.csv", Extrato)]);
        Assert.Equal((0, 5), (segunda.ParaGravar, segunda.Duplicatas));
        var r2 = svc.Confirmar(segunda, conta, null, _ => 5m, _ => 4.9m);
        Assert.Equal((0, 0, 0), (r2.Lancamentos, r2.Eventos, r2.EventosCompletados));
        Assert.Equal(3, b.Conn.ExecuteScalar<long>("SELECT COUNT(*) FROM evento_exterior"));
    }

    [Fact]
    public void Evento_sem_ptax_fica_de_fora_e_se_completa_na_leitura_seguinte()
    {
        var (b, conta) = BaseComContaEmDolar();
        using var _ = b;
        var svc = new AvenueImportService(b.Conn);

        // Only 6 March has a rate, so only the purchase becomes an event. The dividend and tax of
        // 20 March are skipped and listed as lacking a rate.
        var r = svc.Confirmar(svc.Analisar([("extrato.csv", Extrato)]), conta, null, d => d == "2025-03-06" ? 5m : null, _ => null);
        Assert.Equal((5, 1), (r.Lancamentos, r.Eventos));
        Assert.Equal(["2025-03-20"], r.SemPtax);
        Assert.Equal(["2025-03-20"], r.SemPtaxDeCompra);
        Assert.Equal(2, r.Pulados.Count);

        // The entries are already present, so none is written again. Once rates are available the
        // two skipped events are added, making three in all.
        var r2 = svc.Confirmar(svc.Analisar([("extrato.csv", Extrato)]), conta, null, _ => 5m, _ => 4.9m);
        Assert.Equal((0, 2), (r2.Lancamentos, r2.EventosCompletados));
        Assert.Equal(3, b.Conn.ExecuteScalar<long>("SELECT COUNT(*) FROM evento_exterior"));
    }
}
