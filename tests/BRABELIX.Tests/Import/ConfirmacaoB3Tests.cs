/*
 * Drives the movements import: a spreadsheet is analysed into a preview and then confirmed into a
 * brokerage account, and a second read yields only duplicates. Other previews are built by hand,
 * with items already importable and included, to reach the crypto and fixed-income paths without a
 * file.
 */
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Import.B3;
using Dapper;
using Xunit;

namespace BRABELIX.Tests.Import;

public class ConfirmacaoB3Tests
{
    private static readonly string[] Cabecalho =
        ["Entrada/Saída", "Data", "Movimentação", "Produto", "Instituição", "Quantidade", "Preço unitário", "Valor da Operação"];

    [Fact]
    public void Movimentacao_da_b3_grava_operacoes_e_provento_na_corretora_e_a_segunda_leitura_so_traz_duplicatas()
    {
        // Two settlement transfers become a purchase and a sale of ITSA4, and the
        // interest-on-equity row becomes an income entry. The preview therefore counts 3 to write:
        // 2 trades and 1 income entry.
        var xlsx = Arquivos.Xlsx(("Movimentação", [
            Cabecalho,
            ["Credito", "15/03/2025", "Transferência - Liquidação", "ITSA4 - ITAUSA S.A.", "XP INVESTIMENTOS", "100", "10,50", "1.050,00"],
            ["Debito", "20/03/2025", "Transferência - Liquidação", "ITSA4 - ITAUSA S.A.", "XP INVESTIMENTOS", "40", "11,00", "440,00"],
            ["Credito", "25/03/2025", "Juros Sobre Capital Próprio", "ITSA4 - ITAUSA S.A.", "XP INVESTIMENTOS", "100", "0,85", "85,00"],
        ]));
        using var b = new BaseTemporaria();
        var corretora = new ContaRepository(b.Conn).Inserir(Conta.Nova("XP", "corretora", "BRL", "XP Investimentos")).Id;
        var svc = new B3ImportService(b.Conn);

        var previa = svc.Analisar("movimentacao.xlsx", xlsx);
        Assert.Equal((3, 2, 1), (previa.ParaGravar, previa.Operacoes, previa.Proventos));
        var r = svc.Confirmar(previa, corretora);

        Assert.Equal((2, 1, 1, "2025-03-15"), (r.Operacoes, r.Proventos, r.AtivosCriados, r.PrimeiraDataRv));
        Assert.Equal([("compra", "2025-03-15", 100m, 10.50m, corretora), ("venda", "2025-03-20", 40m, 11m, corretora)],
            b.Conn.Query<(string, string, decimal, decimal, long)>(
                "SELECT tipo, data, quantidade, preco_unitario, conta_id FROM operacao WHERE origem_id=@o ORDER BY data", new { o = r.OrigemId }));
        // The file's 85,00 is the net amount, so the gross minus the informed withholding has to
        // equal it.
        var jcp = b.Conn.QuerySingle<(string, decimal, decimal)>("SELECT tipo, valor_bruto, irrf_informado FROM provento WHERE origem_id=@o", new { o = r.OrigemId });
        Assert.Equal("jcp", jcp.Item1);
        Assert.Equal(85m, jcp.Item2 - jcp.Item3);
        Assert.Equal("b3", b.Conn.ExecuteScalar<string>("SELECT tipo FROM origem_import WHERE id=@o", new { o = r.OrigemId }));

        // Analysing the same bytes again gives three duplicates and nothing to write, and
        // confirming adds no trade.
        var segunda = svc.Analisar("movimentacao.xlsx", xlsx);
        Assert.Equal((0, 3), (segunda.ParaGravar, segunda.Duplicatas));
        Assert.Equal(0, svc.Confirmar(segunda, corretora).Operacoes);
        Assert.Equal(2, b.Conn.ExecuteScalar<long>("SELECT COUNT(*) FROM operacao"));
    }

    [Fact]
    public void Cripto_sem_custodia_fica_de_fora_e_com_a_custodia_entra()
    {
        using var b = new BaseTemporaria();
        var svc = new B3ImportService(b.Conn);
        // 0.01 units at 600,000 is 6,000, with 6 in costs.
        var linha = new LinhaB3("2025-02-03", "Credito", "Cripto · nota 1 · Compra", "BITCOIN (BTC)", "BTC", "BTG Pactual",
            0.01m, 600000m, 6000m, DestinoB3.CriptoCompra, "", "btgc:1", 0) { Custos = 6m };
        // The local function builds a fresh preview on each call, so the second confirmation
        // starts from untouched items.
        B3Previa Previa() => new()
        {
            ArquivoNome = "nota.pdf", ArquivoHash = "h", Erros = [],
            Itens = [new ItemB3 { Linha = linha, Status = StatusB3.Importavel, Incluir = true }],
        };

        // With no custody chosen, the crypto purchase is counted as lacking custody and is not
        // written.
        var sem = svc.Confirmar(Previa(), null);
        Assert.Equal((0, 1), (sem.Cripto, sem.CriptoSemCustodia));

        var previa = Previa();
        // Setting national custody lets the same line through and stores custodia nacional.
        previa.CustodiaCripto = CustodiaCripto.Nacional;
        var com = svc.Confirmar(previa, null);
        Assert.Equal((1, "2025-02-03"), (com.Cripto, com.PrimeiraDataCripto));
        Assert.Equal(("compra", 0.01m, 6m, "nacional"), b.Conn.QuerySingle<(string, decimal, decimal, string)>(
            "SELECT tipo, quantidade, custos, custodia FROM cripto_operacao"));
    }

    [Fact]
    public void Resgate_que_passa_do_aplicado_lanca_o_rendimento_pela_diferenca()
    {
        using var b = new BaseTemporaria();
        var svc = new B3ImportService(b.Conn);
        // Both lines are the same CDB at one institution and differ only in date, destination,
        // amount and id.
        LinhaB3 Linha(string data, DestinoB3 destino, decimal valor, string id) =>
            new(data, "", "Renda fixa", "CDB Banco X", "CDB Banco X", "BTG Pactual", 1m, null, valor, destino, "", id, 0) { TipoDaAplicacao = "cdb" };
        var previa = new B3Previa
        {
            ArquivoNome = "extrato.xlsx", ArquivoHash = "h", Erros = [],
            Itens = new[] { Linha("2025-01-10", DestinoB3.AporteAplicacao, 1000m, "a"), Linha("2025-06-10", DestinoB3.ResgateAplicacao, 1060m, "r") }
                .Select(l => new ItemB3 { Linha = l, Status = StatusB3.Importavel, Incluir = true }).ToList(),
        };

        var r = svc.Confirmar(previa, b.Conta);

        // Redeeming 1060 against 1000 invested records the 60 difference as a rendimento event
        // after the aporte and the resgate.
        Assert.Equal((2, 1, 1), (r.EventosDeAplicacao, r.AplicacoesCriadas, r.RendimentosNoFechamento));
        Assert.Equal([("aporte", 1000m), ("resgate", 1060m), ("rendimento", 60m)],
            b.Conn.Query<(string, decimal)>("SELECT tipo, valor FROM evento_aplicacao ORDER BY id"));
    }
}
