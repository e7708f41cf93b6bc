using BRABELIX.App.ViewModels;
using Xunit;

namespace BRABELIX.Tests.App.ViewModels;

/// <summary>
/// The OFX import finds the account of a file by its number (tela.import-ofx): the same account
/// written in different ways matches, a different one doesn't; and the header tags it reads.
/// </summary>
public class ContaDoArquivoTests
{
    [Theory]
    [InlineData("000.123-4", null, "1234", null, true)]      // only digits, no leading zeros
    [InlineData("12345-6", null, "12345", null, true)]       // the check digit after «-» may be missing
    [InlineData("12345", null, "12345-6", null, true)]
    [InlineData("12345", "0001", "12345", "1", true)]        // agencies compared without leading zeros
    [InlineData("12345", "0001", "12345", "0002", false)]    // both agencies given and different
    [InlineData("12345", null, "12345", "0002", true)]       // a missing agency doesn't block
    [InlineData("000112345", null, "12345", "0001", true)]   // the agency glued in front of the number
    [InlineData("12", null, "12", null, false)]              // under three significant digits never matches
    [InlineData("12345", null, "54321", null, false)]
    public void O_mesmo_numero_escrito_de_outro_jeito_e_a_mesma_conta(string a, string? agA, string b, string? agB, bool mesma)
        => Assert.Equal(mesma, ImportOfxViewModel.MesmoNumero(a, agA, b, agB));

    [Fact]
    public void A_etiqueta_do_cabecalho_se_le_com_ou_sem_fechamento()
    {
        const string ofx = "OFXHEADER:100\n<OFX><BANKACCTFROM><BANKID>0341\n<BRANCHID> 0001 </BRANCHID><ACCTID>12345-6\n<ACCTTYPE>CHECKING";
        Assert.Equal("0001", ImportOfxViewModel.ValorDaTag("BRANCHID", ofx));
        Assert.Equal("12345-6", ImportOfxViewModel.ValorDaTag("acctid", ofx));
        Assert.Equal("CHECKING", ImportOfxViewModel.ValorDaTag("ACCTTYPE", ofx));
        Assert.Null(ImportOfxViewModel.ValorDaTag("ORG", ofx));
    }
}
