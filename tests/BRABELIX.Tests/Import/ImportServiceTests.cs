/*
 * Covers the general import service for OFX, PDF and Open Finance data against one checking
 * account. Analisar builds a preview of items, each with a status and an include flag. The
 * matching steps for other sources, possible repetitions, the opening balance and card instalments
 * adjust those items. Confirmar writes what is included and records the origin, so Desfazer can
 * remove it and later reads find duplicates.
 */
using System.Text;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Import.Ofx;
using BRABELIX.Import.Pipeline;
using Dapper;
using Xunit;

namespace BRABELIX.Tests.Import;

public class ImportServiceTests
{
    /// <summary>
    /// Three OFX transactions dated 5, 10 and 15 January, with ids A1–A3.
    /// </summary>
    private static readonly byte[] Extrato = OfxECsvTests.Ofx(
        ("20250105", "-50.00", "A1", "PADARIA"), ("20250110", "1500.00", "A2", "SALARIO"), ("20250115", "-120.40", "A3", "MERCADO"));

    private static List<(string Data, decimal Valor, string Descricao)> Lancamentos(BaseTemporaria b) =>
        b.Conn.Query<(string, decimal, string)>("SELECT data, valor, descricao FROM lancamento WHERE conta_id=@c ORDER BY data", new { c = b.Conta }).ToList();

    [Fact]
    public void Ofx_de_tres_transacoes_entra_na_conta_e_a_segunda_importacao_nao_traz_nada()
    {
        using var b = new BaseTemporaria();
        var svc = new ImportService(b.Conn);

        var previa = svc.Analisar(Extrato, "extrato.ofx");
        // The ledger balance equals −50 + 1500 − 120.40 = 1329.60. All three items are new and
        // none is a duplicate.
        Assert.Equal((3, 0, 1329.60m, "2025-01-01", "2025-01-31"), (previa.ParaGravar, previa.Duplicatas, previa.LedgerBal, previa.De, previa.Ate));
        Assert.Equal(3, svc.Confirmar(previa, b.Conta));
        Assert.Equal([("2025-01-05", -50m, "PADARIA"), ("2025-01-10", 1500m, "SALARIO"), ("2025-01-15", -120.40m, "MERCADO")], Lancamentos(b));
        // The file hash maps back to the account the file went into.
        Assert.Equal(b.Conta, svc.ContaDoArquivoJaImportado(previa.ArquivoHash));

        var segunda = svc.Analisar(Extrato, "extrato.ofx");
        Assert.Equal((0, 3), (segunda.Importaveis, segunda.Duplicatas));
        Assert.Equal(0, svc.Confirmar(segunda, b.Conta));
        Assert.Equal(3, Lancamentos(b).Count);
    }

    [Fact]
    public void Desfazer_tira_as_linhas_da_origem_salvo_as_ja_conferidas()
    {
        using var b = new BaseTemporaria();
        var svc = new ImportService(b.Conn);
        svc.Confirmar(svc.Analisar(Extrato, "extrato.ofx"), b.Conta);
        // UltimaOrigemId holds the origin written by the last Confirmar.
        var origem = svc.UltimaOrigemId!.Value;

        b.Conn.Execute("UPDATE lancamento SET conciliado=1 WHERE descricao='SALARIO'");
        // With one of the three lines reconciled, nothing is removed. The result's third count is
        // that one line, and all three entries remain.
        Assert.Equal(new ImportacaoDesfeita(0, 0, 1), svc.Desfazer(origem));
        Assert.Equal(3, Lancamentos(b).Count);

        b.Conn.Execute("UPDATE lancamento SET conciliado=0");
        // Once no line is reconciled, all three are removed and the same file becomes importable
        // again.
        Assert.Equal(new ImportacaoDesfeita(3, 0, 0), svc.Desfazer(origem));
        Assert.Empty(Lancamentos(b));
        Assert.Equal(3, svc.Analisar(Extrato, "extrato.ofx").Importaveis);
    }

    [Fact]
    public void A_conta_decide_o_que_ja_tem_o_que_e_saldo_e_o_que_vem_antes_do_saldo_inicial()
    {
        using var b = new BaseTemporaria();
        var lancamentos = new LancamentoRepository(b.Conn);
        var saldoInicial = b.Conn.ExecuteScalar<long>("SELECT id FROM categoria WHERE codigo='V2-11-05-02'");
        // Setup: an opening balance on 8 January, a hand-typed grocery entry on 14 January and a
        // salary from another file on 12 January.
        lancamentos.Inserir(Lancamento.Novo(b.Conta, "2025-01-08", 1000m, saldoInicial, "Saldo inicial"));
        var aMao = lancamentos.Inserir(Lancamento.Novo(b.Conta, "2025-01-14", -120.40m, null, "mercado do mês"));
        lancamentos.Inserir(Lancamento.Novo(b.Conta, "2025-01-12", 1500m, null, "Salário", null, "csv:outro-arquivo"));
        var svc = new ImportService(b.Conn);
        var previa = svc.Analisar(OfxECsvTests.Ofx(
            ("20250105", "-50.00", "A1", "PADARIA"), ("20250110", "0.00", "A9", "SALDO ANTERIOR"),
            ("20250112", "1500.00", "A2", "SALARIO"), ("20250115", "-120.40", "A3", "MERCADO")), "extrato.ofx");

        // Only the grocery matches across sources: it has the same amount as the hand-typed entry
        // a day earlier, which makes item 3 a duplicate.
        Assert.Equal(1, svc.CasarComOutraFonte(previa, b.Conta));
        svc.MarcarPossiveisRepeticoes(previa, b.Conta);
        // The bakery row of 5 January comes before the opening balance of 8 January, so it is left
        // out with that reason. The zero SALDO ANTERIOR row is taken as a pseudo-balance.
        svc.DesmarcarAntesDoSaldoInicial(previa, b.Conta);

        Assert.Equal([StatusItem.Importavel, StatusItem.PseudoSaldo, StatusItem.Importavel, StatusItem.Duplicata], previa.Itens.Select(i => i.Status));
        // No item is included. The salary is importable but flagged as a possible repetition of
        // the entry from the other file.
        Assert.Equal([false, false, false, false], previa.Itens.Select(i => i.Incluir));
        Assert.Contains("antes do saldo inicial", previa.Itens[0].Motivo);
        Assert.Equal(1, previa.PossiveisRepeticoes);
        previa.Itens[2].Incluir = true;   // o usuário confere: o salário é outro movimento
        Assert.Equal(1, svc.Confirmar(previa, b.Conta));
        // Confirming writes only the salary. The matched grocery counts as already entered and
        // takes its date from the statement.
        Assert.Equal((1, 1), (svc.UltimosJaLancados, svc.UltimosDatadosPeloExtrato));
        // O lançado à mão passa à data do extrato e fica com o código dele: a releitura não o traz de novo.
        var ligado = lancamentos.Obter(aMao.Id)!;
        Assert.Equal(("2025-01-15", previa.Itens[3].IdExterno, "data digitada: 14/01/2025"), (ligado.Data, ligado.IdExterno, ligado.Observacao));
        // Another file carrying A3 is a duplicate, because the linked entry now holds its external
        // id.
        Assert.Equal(StatusItem.Duplicata, svc.Analisar(OfxECsvTests.Ofx(("20250115", "-120.40", "A3", "MERCADO")), "outro.ofx").Itens[0].Status);
    }

    [Fact]
    public void Arquivo_vazio_ou_de_outro_tipo_nao_traz_linhas()
    {
        using var b = new BaseTemporaria();
        var svc = new ImportService(b.Conn);

        // Empty bytes, plain text and a PDF that is neither an invoice nor a statement all yield
        // no items, and the PDF also reports one error.
        Assert.Empty(svc.Analisar([], "vazio.ofx").Itens);
        Assert.Empty(svc.Analisar(Encoding.UTF8.GetBytes("uma carta, não um extrato"), "carta.txt").Itens);
        var pdf = svc.Analisar(Arquivos.Pdf([(50, 700, "Relatório anual")]), "relatorio.pdf");
        Assert.Empty(pdf.Itens);
        Assert.StartsWith("o PDF não é uma fatura nem um extrato", Assert.Single(pdf.Erros));
    }

    [Fact]
    public void Parcela_do_cartao_ja_lancada_fica_conferida_e_nao_entra_de_novo()
    {
        using var b = new BaseTemporaria();
        var cartao = new ContaRepository(b.Conn).Inserir(Conta.NovoCartao("Cartão", 28, 5)).Id;
        // A −300 purchase in three instalments creates child entries, and the statement's −100
        // PARC 02/03 is matched to the second of them.
        var compra = new ParcelamentoDeCartaoService(b.Conn).Comprar(cartao, "2025-01-10", "LOJA X", null, -300m, 3);
        var svc = new ImportService(b.Conn);
        var previa = svc.Analisar(OfxECsvTests.Ofx(("20250212", "-100.00", "F1", "LOJA X PARC 02/03"), ("20250213", "-35.00", "F2", "FARMACIA")), "fatura.ofx");

        Assert.Equal(1, svc.CasarComParcelas(previa, cartao));
        Assert.Equal([StatusItem.Duplicata, StatusItem.Importavel], previa.Itens.Select(i => i.Status));
        // Only the pharmacy row is written. The matched instalment takes the statement's external
        // id and is marked reconciled.
        Assert.Equal(1, svc.Confirmar(previa, cartao));
        Assert.Equal(1, svc.UltimasParcelasCasadas);
        var parcela = new LancamentoRepository(b.Conn).Obter(compra.Filhas[1].Id)!;
        Assert.Equal((previa.Itens[0].IdExterno, true), (parcela.IdExterno, parcela.Conciliado));
    }

    [Fact]
    public void Open_finance_o_valor_que_a_instituicao_mudou_segue_salvo_no_que_o_usuario_editou()
    {
        using var b = new BaseTemporaria();
        var svc = new ImportService(b.Conn);
        OfxDocument Doc(decimal uber, decimal loja) => new("of:Banco", "1", "BRL", null, null, null,
            [new OfxTransacao("DEBIT", "2025-03-02", uber, "of:t1", "UBER"), new OfxTransacao("DEBIT", "2025-03-03", loja, "of:t2", "LOJA USD")], []);
        svc.Confirmar(svc.Analisar(Doc(-20m, -100m), "Open Finance · Banco", "h1"), b.Conta);
        // Simulates a user edit of the first transaction to −25.
        b.Conn.Execute("UPDATE lancamento SET valor='-25' WHERE id_externo='of:t1'");

        // The institution now reports −22 and −104.50. The untouched entry is updated in place,
        // while the edited one is reported as pending with both values instead of being
        // overwritten.
        var r = svc.AplicarAtualizacoes(Doc(-22m, -104.50m), b.Conta, "2025-03-10");

        Assert.Equal(1, r.Atualizadas);
        Assert.Equal(-104.50m, b.Conn.ExecuteScalar<decimal>("SELECT valor FROM lancamento WHERE id_externo='of:t2'"));
        var p = Assert.Single(r.Pendentes);
        Assert.Equal(("of:t1", -22m, -25m), (p.IdExterno, p.NaInstituicao, p.NoBrabelix));
        // After the update, nothing in the same document counts as new.
        Assert.Equal(0, svc.Analisar(Doc(-22m, -104.50m), "Open Finance · Banco", "h2").Importaveis);
    }
}
