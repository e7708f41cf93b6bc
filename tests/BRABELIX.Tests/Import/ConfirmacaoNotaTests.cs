/*
 * Imports brokerage notes rendered as PDFs through the PdfSharp extractor and the note import
 * service. The analysis checks that the trades close against the net amount, spreads the implied
 * costs over the trades and marks notes already imported. Confirming writes the trades and one
 * cash leg, and a re-read can rewrite stored costs that differ from the note.
 */
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Import.Nota;
using Dapper;
using Xunit;

namespace BRABELIX.Tests.Import;

public class ConfirmacaoNotaTests
{
    /// <summary>Uma nota do BTG: compra de 100 PETR4 a 30 e venda de 10 VALE3 a 60, líquido de 2.401,20 a pagar (1,20 de custos).</summary>
    private static byte[] Nota(string liquido = "2.401,20") => Arquivos.Pdf([
        (40, 800, "NOTA DE NEGOCIAÇÃO"), (300, 800, "BTG PACTUAL CTVM S.A."),
        (40, 770, "12345678"), (120, 770, "1"), (160, 770, "15/01/2025"),
        (40, 700, "1-BOVESPA"), (100, 700, "C"), (120, 700, "VISTA"), (170, 700, "PETR4"), (220, 700, "PN"),
        (300, 700, "100"), (360, 700, "30,00"), (430, 700, "3.000,00"), (500, 700, "D"),
        (40, 685, "1-BOVESPA"), (100, 685, "V"), (120, 685, "VISTA"), (170, 685, "VALE3"), (220, 685, "ON"),
        (300, 685, "10"), (360, 685, "60,00"), (430, 685, "600,00"), (500, 685, "C"),
        (40, 500, "Líquido para"), (120, 500, "17/01/2025"), (430, 500, liquido), (500, 500, "D"),
    ]);

    private static List<(string, string, decimal, decimal, decimal)> Operacoes(BaseTemporaria b) =>
        b.Conn.Query<(string, string, decimal, decimal, decimal)>(
            "SELECT a.ticker, o.tipo, o.quantidade, o.preco_unitario, o.custos FROM operacao o JOIN ativo a ON a.id = o.ativo_id ORDER BY o.id").ToList();

    [Fact]
    public void Nota_em_pdf_grava_as_operacoes_com_os_custos_rateados_e_a_perna_e_a_segunda_vez_nada()
    {
        using var b = new BaseTemporaria();
        var corretora = new ContaRepository(b.Conn).Inserir(Conta.Nova("BTG", "corretora", "BRL", "BTG Pactual")).Id;
        var svc = new NotaImportService(b.Conn, new PdfSharpNotaExtractor());

        var previa = Assert.Single(svc.Analisar("nota.pdf", Nota()));
        Assert.True(previa.Fecha);
        // Costs are implied: 3,000 bought minus 600 sold is 2,400 payable, so a net of 2,401.20
        // leaves 1.20. The expected split matches volume: 1.20 × 3000/3600 = 1.00 and 1.20 ×
        // 600/3600 = 0.20.
        Assert.Equal([1.00m, 0.20m], previa.Itens.Select(i => i.CustoRateado));
        Assert.Equal((2, false), (previa.ParaGravar, previa.NotaJaImportada));

        // The counts are positional. The 1 matches the single cash entry checked below, and the
        // repeat later reports its two trades in the second place.
        Assert.Equal(new ConfirmacaoEmLote(2, 0, 1, 0), svc.Confirmar([previa], corretora));
        Assert.Equal([("PETR4", "compra", 100m, 30m, 1.00m), ("VALE3", "venda", 10m, 60m, 0.20m)], Operacoes(b));
        var perna = b.Conn.QuerySingle<(string, decimal)>("SELECT data, valor FROM lancamento WHERE conta_id=@corretora", new { corretora });
        // The leg is dated on the settlement day from the "Líquido para" line and debits the full
        // net amount.
        Assert.Equal(("2025-01-17", -2401.20m), perna);
        // Both trades are tied to that cash entry.
        Assert.Equal(2, b.Conn.ExecuteScalar<long>("SELECT COUNT(*) FROM operacao WHERE lancamento_id IS NOT NULL"));

        var segunda = Assert.Single(svc.Analisar("nota.pdf", Nota()));
        Assert.True(segunda.NotaJaImportada);
        Assert.All(segunda.Itens, i => Assert.Equal(StatusNegocio.Duplicata, i.Status));
        Assert.Equal(new ConfirmacaoEmLote(0, 2, 0, 0), svc.Confirmar([segunda], corretora));
        Assert.Equal(2, Operacoes(b).Count);
    }

    [Fact]
    public void Nota_que_nao_fecha_nao_entra()
    {
        using var b = new BaseTemporaria();
        var svc = new NotaImportService(b.Conn, new PdfSharpNotaExtractor());

        // O líquido menor que a soma dos negócios: os custos dariam negativos.
        var previa = Assert.Single(svc.Analisar("nota.pdf", Nota("2.300,00")));

        // With a net of 2,300 the implied costs would be −100, so the note doesn't close and every
        // item is marked and left out. Confirming counts the note in the last place and writes
        // nothing.
        Assert.False(previa.Fecha);
        Assert.All(previa.Itens, i => Assert.Equal((StatusNegocio.NotaNaoFecha, false), (i.Status, i.Incluir)));
        Assert.Equal(new ConfirmacaoEmLote(0, 0, 0, 1), svc.Confirmar([previa], b.Conta));
        Assert.Empty(Operacoes(b));
    }

    [Fact]
    public void Custos_que_leem_diferente_na_nota_ja_importada_se_refazem_sem_mudar_o_preco()
    {
        using var b = new BaseTemporaria();
        var svc = new NotaImportService(b.Conn, new PdfSharpNotaExtractor());
        svc.Confirmar(svc.Analisar("nota.pdf", Nota()), b.Conta);
        // Changes the stored cost of PETR4 so that it differs from what the note reads.
        b.Conn.Execute("UPDATE operacao SET custos='0.50' WHERE ativo_id=(SELECT id FROM ativo WHERE ticker='PETR4')");

        var relida = Assert.Single(svc.Analisar("nota.pdf", Nota()));
        var mudou = Assert.Single(relida.CustosQueMudaram);
        Assert.Equal(("PETR4", 0.50m, 1.00m), (mudou.Ticker, mudou.CustoGravado, mudou.CustoLido));
        Assert.True(relida.PodeRefazerCustos);

        // One operation gets its cost back to 1.00, while price and quantity stay as they were.
        Assert.Equal(1, svc.RefazerCustos(relida));
        Assert.Equal([("PETR4", "compra", 100m, 30m, 1.00m), ("VALE3", "venda", 10m, 60m, 0.20m)], Operacoes(b));
    }
}
