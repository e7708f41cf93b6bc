/*
 * Checks Plural.De, which uses the singular only for exactly 1, gives zero the plural and formats
 * counts with a dot thousands separator. Also checks ClasseDoPapel.De, which maps registry type
 * text to a class code and returns null for text it does not map, including an empty string.
 */
using BRABELIX.Vocabulario;
using Xunit;

namespace BRABELIX.Tests;

public class VocabularioTests
{
    [Fact]
    public void PluralUsaOSingularSoParaUm()
    {
        Assert.Equal("1 livro", Plural.De(1, "livro", "livros"));
        Assert.Equal("1.500 livros", Plural.De(1500, "livro", "livros"));
        Assert.Equal("0 livros", Plural.De(0, "livro", "livros"));
    }

    [Fact]
    public void ClasseDoPapelSoClassificaOQueORegistroDiz()
    {
        Assert.Equal("acao", ClasseDoPapel.De("Units"));
        Assert.Equal("bdr", ClasseDoPapel.De("BDR Nível 1"));
        Assert.Null(ClasseDoPapel.De("Cotas de Fundos"));
        Assert.Null(ClasseDoPapel.De(""));
    }
}
