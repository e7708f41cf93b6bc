using BRABELIX.App.Services;
using Xunit;

namespace BRABELIX.Tests.App.Services;

/// <summary>A política da licença num perfil novo: o teste de 30 dias, os dias que restam e o relógio que não volta.</summary>
public class LicencaTests
{
    private sealed class Relogio(DateTimeOffset agora) : IClockApp
    {
        public DateTimeOffset Agora { get; set; } = agora;
    }

    private static (PoliticaLicenca Politica, Relogio Relogio, string Arquivo) PerfilNovo()
    {
        var relogio = new Relogio(new DateTimeOffset(2026, 3, 1, 12, 0, 0, TimeSpan.Zero));
        var arquivo = Path.Combine(Path.GetTempPath(), "brabelix-nuvem-" + Guid.NewGuid().ToString("N") + ".json");
        var cfg = new NuvemConfigService(arquivo, relogio);
        var politica = new PoliticaLicenca(new LicencaAppService(ChavePublicaDaLicenca.Resolver().Pem), cfg, relogio);
        return (politica, relogio, arquivo);
    }

    [Fact]
    public void Perfil_novo_comeca_no_teste_de_30_dias_com_escrita()
    {
        var (p, _, arquivo) = PerfilNovo();
        try
        {
            Assert.Equal(FaseLicenca.Teste, p.Fase());
            Assert.Equal(PoliticaLicenca.DiasDeTrial, p.DiasDeTrialRestantes());
            Assert.True(p.PodeEscrever);
            Assert.Null(p.MotivoDoBloqueio);
        }
        finally { File.Delete(arquivo); }
    }

    [Fact]
    public void Depois_dos_30_dias_a_escrita_pausa_e_o_motivo_e_dito()
    {
        var (p, relogio, arquivo) = PerfilNovo();
        try
        {
            Assert.Equal(FaseLicenca.Teste, p.Fase());          // o primeiro uso fica gravado
            relogio.Agora = relogio.Agora.AddDays(10);
            Assert.Equal(20, p.DiasDeTrialRestantes());
            relogio.Agora = relogio.Agora.AddDays(21);
            Assert.Equal(0, p.DiasDeTrialRestantes());
            Assert.Equal(FaseLicenca.Expirada, p.Fase());
            Assert.False(p.PodeEscrever);
            Assert.NotNull(p.MotivoDoBloqueio);
        }
        finally { File.Delete(arquivo); }
    }

    [Fact]
    public void Voltar_o_relogio_nao_devolve_dias_de_teste()
    {
        var (p, relogio, arquivo) = PerfilNovo();
        try
        {
            var inicio = relogio.Agora;
            Assert.Equal(30, p.DiasDeTrialRestantes());
            relogio.Agora = inicio.AddDays(25);
            Assert.Equal(5, p.DiasDeTrialRestantes());     // a marca d'água avança aqui
            relogio.Agora = inicio;                        // o relógio da máquina volta
            Assert.Equal(5, p.DiasDeTrialRestantes());
            Assert.Equal(inicio.AddDays(25), p.Agora);
        }
        finally { File.Delete(arquivo); }
    }

    [Fact]
    public void Sem_chave_embutida_nenhuma_licenca_colada_vale()
    {
        var (p, _, arquivo) = PerfilNovo();
        try
        {
            Assert.False(ChavePublicaDaLicenca.Resolver().TemChave);
            var r = p.RegistrarLicencaColada("eyJhbGciOiJFUzI1NiJ9.eyJleHAiOjQxMDI0NDQ4MDB9.assinatura");
            Assert.NotEqual(EstadoLicenca.Ativa, r.Estado);
            Assert.Equal(FaseLicenca.Teste, p.Fase());
        }
        finally { File.Delete(arquivo); }
    }
}
