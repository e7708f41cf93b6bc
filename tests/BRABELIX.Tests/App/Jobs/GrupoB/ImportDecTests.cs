/*
 * Builds a fixed-width IRPF declaration file line by line and imports it through the .DEC screen.
 * Each record is a space-padded line whose fields sit at given positions. The records are joined
 * with CRLF and encoded as Latin-1 before being written. The test analyses the file, completes the
 * one item that asks for instalment data and confirms. It then checks the counts in the result
 * text and the rows in the person and instalment tables.
 */
using System.Text;
using Avalonia.Headless.XUnit;
using BRABELIX.App.ViewModels;
using Dapper;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoB;

/// <summary>tela.import-dec: the IRPF .DEC brings the declarant, a dependant, an asset and a debt into the base.</summary>
public class ImportDecTests
{
    /// <summary>
    /// Returns a line of exactly tamanho spaces with each text written from its 1-based position
    /// onward; for example, Linha(6, (2, "AB")) gives " AB   ". A field reaching past tamanho makes
    /// the StringBuilder indexer throw, so each size must cover its last field.
    /// </summary>
    private static string Linha(int tamanho, params (int Posicao, string Texto)[] campos)
    {
        var l = new StringBuilder(new string(' ', tamanho));
        foreach (var (p, t) in campos)
            for (var i = 0; i < t.Length; i++) l[p - 1 + i] = t[i];
        return l.ToString();
    }

    [AvaloniaFact]
    public void Declaracao_traz_o_declarante_o_dependente_o_bem_e_a_divida_com_as_parcelas()
    {
        var b = new BaseDoTeste();
        var dec = b.Arquivo("declaracao.DEC", Encoding.Latin1.GetBytes(string.Join("\r\n",
            Linha(40, (1, "IRPF    20262025"), (22, "52998224725")),
            Linha(400, (1, "16"), (3, "52998224725"), (14, "ANA TESTE"), (361, "15031980"), (388, "S")),
            Linha(120, (1, "25"), (3, "52998224725"), (14, "00001"), (19, "21"), (21, "PEDRO TESTE"), (81, "10052012"), (89, "11144477735")),
            Linha(1211, (1, "27"), (14, "31"), (16, "0"), (17, "105"), (20, "ACOES DA EMPRESA X"),
                (532, "0000000100000"), (545, "0000000250050"), (1042, "12345678000199"), (1101, "03")),
            Linha(566, (1, "28"), (14, "11"), (16, "FINANCIAMENTO DO CARRO"), (528, "0000002000000"), (541, "0000001500000"), (554, "0000000500000")),
            "T9")));
        var vm = b.Abrir<ImportDecViewModel>("tela.import-dec");

        vm.CaminhoArquivo = dec;
        vm.Analisar();
        Assert.True(vm.TemPrevia, vm.Resultado);
        var divida = vm.Itens.Single(i => i.PedeParcelas);
        (divida.ParcelasContratadas, divida.ParcelasFaltantes, divida.ValorDaParcela, divida.Incluir) = ("48", "30", "600,00", true);
        vm.Confirmar();

        // The two people are the declarant's record and the dependant's record.
        Assert.Contains("2 pessoas", vm.Resultado);
        Assert.Contains("1 bem ou direito por código", vm.Resultado);
        Assert.Equal(2, b.Conn.ExecuteScalar<int>("SELECT count(*) FROM pessoa WHERE nome IN ('ANA TESTE','PEDRO TESTE')"));
        Assert.Contains("1 empréstimo ou financiamento", vm.Resultado);
        // The 30 instalments left, from the 19th, the first in January of the year after.
        Assert.Equal((30, 19, "2026-01-31"), b.Conn.QuerySingle<(int, int, string)>(
            "SELECT count(*), min(numero), min(vencimento) FROM parcela p JOIN contrato_financiamento c ON c.id=p.contrato_id WHERE c.descricao='FINANCIAMENTO DO CARRO'"));
    }
}
