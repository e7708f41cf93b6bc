using BRABELIX.App.ViewModels;
using Xunit;

namespace BRABELIX.Tests.App.ViewModels;

/// <summary>
/// «Is the offered version newer than the installed one?» — the update screen offers an install on
/// it, and the update manifest refuses the same version, a downgrade and a minimum above the
/// installed one on it.
/// </summary>
public class VersaoNovaTests
{
    [Theory]
    [InlineData("1.10.0", "1.9.3", true)]     // part by part, not as text
    [InlineData("2.0.0", "1.99.99", true)]
    [InlineData("1.2.4", "1.2.3", true)]
    [InlineData("v1.3.0-beta", "1.2.9", true)] // a leading v and a suffix after «-» are not compared
    [InlineData("1.2.3", "1.2.3", false)]      // the same version is not newer
    [InlineData("1.2", "1.2.0", false)]        // a missing part counts as 0
    [InlineData("1.2.3", "1.2.4", false)]      // a downgrade is not newer
    [InlineData("1.2.3+build7", "1.2.3", false)]
    public void A_versao_oferecida_so_e_nova_quando_algum_numero_sobe(string oferecida, string instalada, bool nova)
        => Assert.Equal(nova, UpdateViewModel.EhMaisNova(oferecida, instalada));
}
