using BRABELIX.App.Services;
using Xunit;

namespace BRABELIX.Tests.App.Services;

/// <summary>O nuvem.json do perfil: a resposta sobre a telemetria e as conexões lembradas, gravadas e relidas.</summary>
public class NuvemConfigTests
{
    [Fact]
    public void A_resposta_sobre_a_telemetria_fica_gravada_e_marca_o_aviso_como_respondido()
    {
        var arquivo = Path.Combine(Path.GetTempPath(), "brabelix-nuvem-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            var cfg = new NuvemConfigService(arquivo);
            Assert.False(cfg.Atual.TelemetriaAvisada);
            cfg.DefinirTelemetria(true);
            Assert.True(cfg.Atual.TelemetriaLigada);
            Assert.True(cfg.Atual.TelemetriaAvisada);
            cfg.DefinirTelemetria(false);

            var relida = new NuvemConfigService(arquivo);
            Assert.False(relida.Atual.TelemetriaLigada);
            Assert.True(relida.Atual.TelemetriaAvisada);
            Assert.Equal(cfg.Atual.InstallId, relida.Atual.InstallId);
        }
        finally { File.Delete(arquivo); }
    }
}
