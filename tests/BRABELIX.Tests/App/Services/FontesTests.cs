using Avalonia.Platform;
using SkiaSharp;
using Xunit;

namespace BRABELIX.Tests.App.Services;

/// <summary>
/// The four font families App.cs names (avares://BRABELIX.App/assets/fonts#…) ship in the assembly:
/// a family named there and not served makes Avalonia throw at the first layout that uses it.
/// </summary>
public class FontesTests
{
    private static readonly Uri Pasta = new("avares://BRABELIX.App/assets/fonts");

    [Theory]
    [InlineData("Source Sans 3")]
    [InlineData("Source Serif 4")]
    [InlineData("Spectral")]
    [InlineData("IBM Plex Sans")]
    public void Cada_familia_que_o_App_nomeia_esta_no_assembly_em_tres_pesos(string familia)
    {
        // An asset loader of its own: no Avalonia platform is started for this test.
        var ativos = new StandardAssetLoader(typeof(BRABELIX.App.Services.SessaoBanco).Assembly);
        var pesos = new List<int>();
        foreach (var arquivo in ativos.GetAssets(Pasta, null).Where(u => u.AbsolutePath.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)))
        {
            using var fluxo = ativos.Open(arquivo);
            using var face = SKTypeface.FromStream(fluxo);
            if (face?.FamilyName == familia) pesos.Add(face.FontWeight);
        }
        Assert.Contains((int)SKFontStyleWeight.Normal, pesos);
        Assert.Contains((int)SKFontStyleWeight.SemiBold, pesos);
        Assert.Contains((int)SKFontStyleWeight.Bold, pesos);
    }
}
