using BRABELIX.App.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoF;

/// <summary>
/// What the group's tests share: the cloud stand-in over a data folder of their own, the route
/// opened by the program's navigator with the stand-in's address in <c>BRABELIX_NUVEM_URL</c>, and
/// a new profile's licence (its 30-day trial) in a config file of its own.
/// </summary>
internal static class Nuvem
{
    /// <summary>A new, empty data folder for the stand-in (the test writes in it what it needs).</summary>
    public static string PastaDeDados()
    {
        var pasta = Path.Combine(Path.GetTempPath(), "brabelix-nuvem-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(pasta);
        return pasta;
    }

    /// <summary>
    /// Opens <paramref name="rota"/> through the program's navigator while the cloud address points
    /// at <paramref name="url"/> (the screen's clients take it when they are built).
    /// </summary>
    public static T Abrir<T>(string rota, string? url = null) where T : class
    {
        var nav = BRABELIX.App.App.Services.GetRequiredService<Navegador>();
        var antes = Environment.GetEnvironmentVariable("BRABELIX_NUVEM_URL");
        if (url is not null) Environment.SetEnvironmentVariable("BRABELIX_NUVEM_URL", url);
        try
        {
            Assert.True(nav.Abrir(rota), rota);
            return Assert.IsType<T>(nav.TelaAtiva);
        }
        finally
        {
            if (url is not null) Environment.SetEnvironmentVariable("BRABELIX_NUVEM_URL", antes);
        }
    }

    public sealed class Relogio(DateTimeOffset agora) : IClockApp
    {
        public DateTimeOffset Agora { get; set; } = agora;
    }

    /// <summary>A new profile's cloud settings and licence policy, in a file of their own.</summary>
    public static (NuvemConfigService Cfg, PoliticaLicenca Politica, LicencaAppService Validador, Relogio Relogio) PerfilNovo()
    {
        var relogio = new Relogio(DateTimeOffset.Now);
        var cfg = new NuvemConfigService(Path.Combine(PastaDeDados(), "nuvem.json"), relogio);
        var validador = new LicencaAppService(ChavePublicaDaLicenca.Resolver().Pem);
        return (cfg, new PoliticaLicenca(validador, cfg, relogio), validador, relogio);
    }

    /// <summary>Waits (on the UI thread too) until <paramref name="pronto"/> or a few seconds pass.</summary>
    public static async Task Esperar(Func<bool> pronto)
    {
        for (var i = 0; i < 100 && !pronto(); i++) await Task.Delay(50);
        Assert.True(pronto());
    }
}
