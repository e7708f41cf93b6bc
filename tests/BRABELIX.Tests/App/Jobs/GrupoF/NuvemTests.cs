using Avalonia.Headless.XUnit;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using BRABELIX.Nuvem.Stub;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoF;

/// <summary>The screens that send to the cloud or ask it (problem report, support, telemetry, update), against its stand-in.</summary>
public class NuvemTests
{
    private static NuvemConfigService Cfg => BRABELIX.App.App.Services.GetRequiredService<NuvemConfigService>();

    [AvaloniaFact]
    public async Task Relato_fica_no_servidor_e_a_tela_o_lista_com_o_status()
    {
        await using var nuvem = await ServidorDaNuvem.IniciarAsync(Nuvem.PastaDeDados());
        var vm = Nuvem.Abrir<RelatoViewModel>("tela.relato", nuvem.Url);
        vm.Descricao = "O saldo final do extrato aparece zerado ao abrir a conta.";
        vm.EnviarCommand.Execute(null);
        await vm.EnvioEmCurso;

        var relato = Assert.Single(nuvem.Caixa.Relatos);
        Assert.Equal(Cfg.Atual.InstallId, relato.InstallId);
        Assert.Equal("O saldo final do extrato aparece zerado ao abrir a conta.", (string?)relato.Pedido["descricao"]);
        Assert.Contains(relato.Protocolo, vm.ResultadoEnvio);
        await Nuvem.Esperar(() => vm.Meus.Any(m => m.Protocolo == relato.Protocolo && m.Status == "recebido"));
    }

    [AvaloniaFact]
    public async Task Mensagem_ao_suporte_chega_ao_servidor_e_sem_texto_nada_sai()
    {
        await using var nuvem = await ServidorDaNuvem.IniciarAsync(Nuvem.PastaDeDados());
        var vm = Nuvem.Abrir<FaleComOSuporteViewModel>("tela.suporte", nuvem.Url);
        vm.EnviarCommand.Execute(null);
        await vm.EnvioEmCurso;
        Assert.Equal("Escreva a sua mensagem (ao menos 10 caracteres).", vm.Resultado);
        Assert.Empty(nuvem.Caixa.Relatos);

        vm.Mensagem = "Como importo o extrato OFX do meu banco?";
        vm.Email = "maria@exemplo.com.br";
        vm.EnviarCommand.Execute(null);
        await vm.EnvioEmCurso;
        var relato = Assert.Single(nuvem.Caixa.Relatos);
        Assert.Equal("suporte", relato.Categoria);
        Assert.Equal("maria@exemplo.com.br", (string?)relato.Pedido["email"]);
        Assert.Contains(relato.Protocolo, vm.Resultado);
    }

    [AvaloniaFact]
    public async Task Telemetria_ligada_fica_gravada_e_envia_o_uso_do_mes_desligada_nao_envia()
    {
        await using var nuvem = await ServidorDaNuvem.IniciarAsync(Nuvem.PastaDeDados());
        Cfg.DefinirTelemetria(false);
        var vm = Nuvem.Abrir<TelemetriaViewModel>("tela.privacidade", nuvem.Url);

        vm.AlternarTelemetriaCommand.Execute(null);
        Assert.True(Cfg.Atual.TelemetriaLigada);
        Assert.Null(vm.FalhaTelemetria);
        var envio = Assert.Single(nuvem.Caixa.Recebidos("telemetria"));
        Assert.Equal(Cfg.Atual.InstallId, (string?)envio["install_id"]);
        // The month's usage holds the opening of this very screen.
        Assert.True((bool?)envio["uso"]?["funcoes"]?["tela.privacidade"]);

        vm.AlternarTelemetriaCommand.Execute(null);
        Assert.False(Cfg.Atual.TelemetriaLigada);
        Assert.Single(nuvem.Caixa.Recebidos("telemetria"));
    }

    [AvaloniaFact]
    public async Task Atualizacao_pergunta_a_versao_ao_servidor_e_diz_se_esta_e_a_mais_nova()
    {
        var pasta = Nuvem.PastaDeDados();
        var versao = Path.Combine(pasta, "versao.json");
        var minha = CarimboDaBuild.NumeroDaVersao;
        File.WriteAllText(versao, $$"""{"versao_atual": "{{minha}}", "minima_suportada": "{{minha}}"}""");
        await using var nuvem = await ServidorDaNuvem.IniciarAsync(pasta);

        var vm = Nuvem.Abrir<UpdateViewModel>("tela.update", nuvem.Url);
        Assert.False(vm.Falhou);
        Assert.False(vm.HaNovidade);
        Assert.Equal($"Esta versão ({minha}) é a mais nova.", vm.Mensagem);

        File.WriteAllText(versao, """{"versao_atual": "99.0.0"}""");
        vm.VerificarDeNovoCommand.Execute(null);
        Assert.True(vm.HaNovidade);
        Assert.Equal("99.0.0", vm.VersaoNova);
        Assert.Contains("99.0.0", vm.Mensagem);
    }
}
