/*
 * Checks DataDoDominio, which turns dd/MM/yyyy screen text into ISO and back, returns null for
 * impossible days, accepts empty input in RecusaDigitada and rejects a bad month. Also checks
 * DocumentoFiscal.Validar, which tells a CPF from a CNPJ, strips punctuation and verifies check
 * digits. It fails a CPF with a changed last digit and one made of a repeated digit.
 */
using BRABELIX.Vocabulario;
using Xunit;

namespace BRABELIX.Tests.Vocabulario;

public class DominioTests
{
    [Fact]
    public void DataDoDominioLeDaTelaEMostraNaTela()
    {
        Assert.Equal("2026-01-31", DataDoDominio.LerParaIso("31/01/2026"));
        Assert.Null(DataDoDominio.LerParaIso("31/02/2026"));
        Assert.Equal("31/01/2026", DataDoDominio.ParaTela("2026-01-31"));
        Assert.Null(DataDoDominio.RecusaDigitada("", "data"));
        Assert.NotNull(DataDoDominio.RecusaDigitada("31/13/2026", "data"));
    }

    [Fact]
    public void DocumentoFiscalConfereOsDigitosVerificadores()
    {
        var cpf = DocumentoFiscal.Validar("529.982.247-25");
        Assert.True(cpf.Valido);
        Assert.Equal(TipoDeDocumento.Cpf, cpf.Tipo);
        Assert.Equal("52998224725", cpf.Normalizado);
        Assert.Equal(TipoDeDocumento.Cnpj, DocumentoFiscal.Validar("11.222.333/0001-81").Tipo);
        Assert.True(DocumentoFiscal.Validar("11.222.333/0001-81").Valido);
        Assert.False(DocumentoFiscal.Validar("529.982.247-24").Valido);
        Assert.False(DocumentoFiscal.Validar("111.111.111-11").Valido);
    }
}
