/*
 * Checks that LeitorDec.Ler reads fixed-width declaration text into a header, a declarant, assets,
 * debts and warnings. The text is built from records made by Linha. One test reads a complete file
 * that ends with a T9 line. Another expects FormatException for input that is not a declaration,
 * for empty bytes and for a header alone. The last expects warnings, not an exception, when the T9
 * line is missing and an asset record is too short.
 */
using System.Text;
using BRABELIX.Import.Dec;
using Xunit;

namespace BRABELIX.Tests.Import;

public class LeitorDecTests
{
    /// <summary>Uma linha do .DEC com cada campo nas posições (1-base) do leiaute.</summary>
    private static string Linha(int tamanho, params (int Posicao, string Texto)[] campos)
    {
        // The buffer starts as tamanho spaces and each field overwrites it one character at a
        // time. p - 1 turns the 1-based layout column into a string index, and a field running
        // past tamanho makes the indexer throw.
        var l = new StringBuilder(new string(' ', tamanho));
        foreach (var (p, t) in campos)
            for (var i = 0; i < t.Length; i++) l[p - 1 + i] = t[i];
        return l.ToString();
    }

    [Fact]
    public void Le_o_cabecalho_o_declarante_um_bem_e_uma_divida()
    {
        // Each record is padded to its own width (40, 400, 1211, 566), and the records are joined
        // with CRLF and encoded as Latin-1, as the reader receives them.
        var texto = string.Join("\r\n",
            Linha(40, (1, "IRPF    20262025"), (22, "12345678909")),
            Linha(400, (1, "16"), (3, "12345678909"), (14, "MARIA DA SILVA"), (361, "15031980"), (388, "S")),
            Linha(1211, (1, "27"), (14, "31"), (16, "0"), (17, "105"), (20, "ACOES DA EMPRESA X"),
                (532, "0000000100000"), (545, "0000000250050"), (1042, "12345678000199"), (1101, "03")),
            Linha(566, (1, "28"), (14, "11"), (16, "FINANCIAMENTO DO CARRO"), (528, "0000002000000"), (541, "0000001500000"), (554, "0000000500000")),
            "T9");

        var d = LeitorDec.Ler(Encoding.Latin1.GetBytes(texto));

        Assert.Equal((2026, 2025, "12345678909"), (d.Cabecalho.Exercicio, d.Cabecalho.AnoCalendario, d.Cabecalho.Cpf));
        Assert.Equal(("MARIA DA SILVA", "1980-03-15", true), (d.Declarante!.Nome, d.Declarante.NascimentoIso, d.Declarante.Completa));
        var bem = Assert.Single(d.Bens);
        // Money fields are digits with two implied decimals, so "0000000250050" reads as 250050 /
        // 100 = 2500.50. Grupo comes from column 1101, while Codigo comes from column 14.
        Assert.Equal(("03", "31", "ACOES DA EMPRESA X", 1000m, 2500.50m, "12345678000199"),
            (bem.Grupo, bem.Codigo, bem.Discriminacao, bem.ValorAnterior, bem.ValorAtual, bem.CpfCnpj));
        // With one asset, TotalDosBens equals that asset's current value, not its previous value.
        Assert.Equal(2500.50m, d.TotalDosBens);
        var divida = Assert.Single(d.Dividas);
        Assert.Equal(("FINANCIAMENTO DO CARRO", 20000m, 15000m, 5000m),
            (divida.Discriminacao, divida.ValorAnoAnterior, divida.ValorAtual, divida.PagamentosNoAno));
        Assert.Empty(d.Avisos);
    }

    [Fact]
    public void Arquivo_que_nao_e_declaracao_ou_so_tem_o_cabecalho_e_recusado()
    {
        Assert.Throws<FormatException>(() => LeitorDec.Ler(Encoding.Latin1.GetBytes("Data;Valor\n01/01/2025;10,00")));
        Assert.Throws<FormatException>(() => LeitorDec.Ler(Array.Empty<byte>()));
        // Ler also takes a string here; a file with a header and no other records is refused the
        // same way as foreign input.
        Assert.Throws<FormatException>(() => LeitorDec.Ler("IRPF    20262025"));
    }

    [Fact]
    public void Sem_o_registro_final_e_com_bem_curto_a_leitura_avisa()
    {
        // This asset record is only 600 wide, shorter than the 1211 used above. It is left out of
        // Bens with a warning, and the absence of the declarant record 16 and of T9 are reported
        // as warnings too.
        var d = LeitorDec.Ler("IRPF    20262025\n" + Linha(600, (1, "27"), (14, "31")));

        Assert.Empty(d.Bens);
        Assert.Contains(d.Avisos, a => a.Contains("registro final (T9)"));
        Assert.Contains(d.Avisos, a => a.Contains("ficou de fora"));
        Assert.Contains(d.Avisos, a => a.Contains("registro 16"));
    }
}
