using Avalonia.Headless.XUnit;
using BRABELIX.App.Services;
using BRABELIX.App.ViewModels;
using BRABELIX.Nuvem.Stub;
using BRABELIX.Vocabulario;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BRABELIX.Tests.App.Jobs.GrupoF;

/// <summary>
/// Licence, subscription, Termo and referral screens on a new profile (its 30-day trial), against
/// the stand-in, whose licence routes refuse and whose billing answers unpaid.
/// </summary>
public class LicencaEAssinaturaTests
{
    /// <summary>The «Licença» screen as its routes build it, on its own new profile and the stand-in.</summary>
    private static LicencaViewModel Tela(SecaoDaLicenca secao, string url, NuvemConfigService cfg, PoliticaLicenca politica, LicencaAppService validador)
        => new(validador, cfg, politica, null)
        {
            Secao = secao,
            Chave = ChavePublicaDaLicenca.Resolver(),
            Assinatura = new HttpClienteDeAssinatura(ClienteHttp.Novo(), url),
        };

    [AvaloniaFact]
    public void Licenca_mostra_o_teste_e_os_dias_que_restam()
    {
        var vm = Nuvem.Abrir<LicencaViewModel>("app.licenca");
        Assert.True(vm.EmEstado);
        Assert.Equal("30 dias de teste restando", vm.DiasDeTesteFmt);
        Assert.Contains("restam 30 dias", vm.SituacaoFmt);
    }

    [Fact]
    public async Task Assinar_chega_ao_servidor_que_responde_nao_pago_e_a_tela_diz()
    {
        await using var nuvem = await ServidorDaNuvem.IniciarAsync(Nuvem.PastaDeDados());
        var (cfg, politica, validador, _) = Nuvem.PerfilNovo();
        var vm = Tela(SecaoDaLicenca.Assinar, nuvem.Url, cfg, politica, validador);

        vm.Email = "maria";
        await vm.AssinarCommand.ExecuteAsync(null);
        Assert.StartsWith("Digite o e-mail da assinatura", vm.Resultado);

        vm.Email = "maria@exemplo.com.br";
        await vm.AssinarCommand.ExecuteAsync(null);
        Assert.Contains("nenhuma assinatura está paga", vm.Resultado);
        Assert.False(vm.TemLinkDePagamento);

        await vm.VerificarCompraCommand.ExecuteAsync(null);
        Assert.Equal("Nenhuma compra paga para este e-mail.", vm.Resultado);
        Assert.Null(cfg.Atual.LicencaJwt);
        Assert.Equal(FaseLicenca.Teste, politica.Fase());
    }

    [Fact]
    public async Task Um_codigo_de_indicacao_que_o_servidor_nao_conhece_segura_a_assinatura()
    {
        await using var nuvem = await ServidorDaNuvem.IniciarAsync(Nuvem.PastaDeDados());
        var (cfg, politica, validador, _) = Nuvem.PerfilNovo();
        var vm = Tela(SecaoDaLicenca.Assinar, nuvem.Url, cfg, politica, validador);
        vm.Email = "maria@exemplo.com.br";
        vm.CodigoDoAmigo = " amigo-123 ";
        await vm.AssinarCommand.ExecuteAsync(null);
        Assert.StartsWith("O código de indicação AMIGO-123 não vale (codigo-desconhecido)", vm.Resultado);
    }

    [Fact]
    public async Task No_teste_cancelar_devolver_e_o_codigo_de_indicacao_dizem_que_nao_ha_licenca()
    {
        await using var nuvem = await ServidorDaNuvem.IniciarAsync(Nuvem.PastaDeDados());
        var (cfg, politica, validador, _) = Nuvem.PerfilNovo();
        var vm = Tela(SecaoDaLicenca.Cancelar, nuvem.Url, cfg, politica, validador);
        await vm.CancelarCobrancaCommand.ExecuteAsync(null);
        Assert.Equal("Não há assinatura neste equipamento para cancelar.", vm.Resultado);
        await vm.PedirDevolucaoCommand.ExecuteAsync(null);
        Assert.Equal("Não há assinatura neste equipamento.", vm.Resultado);
        vm.Secao = SecaoDaLicenca.Indicacao;
        Assert.StartsWith("O código de indicação é de quem tem a licença paga ativa", vm.Resultado);
        Assert.False(vm.TemCodigoDeIndicacao);
    }

    /// <summary>
    /// A licence kept on this device that this program cannot check (it holds no public key) goes
    /// to the server with each request; the stand-in refuses or answers unpaid, and each screen
    /// says what it answered.
    /// </summary>
    [Fact]
    public async Task Com_uma_licenca_guardada_que_nao_confere_o_servidor_recusa_e_as_telas_dizem()
    {
        await using var nuvem = await ServidorDaNuvem.IniciarAsync(Nuvem.PastaDeDados());
        var (cfg, politica, validador, _) = Nuvem.PerfilNovo();
        cfg.SalvarLicenca("licenca-guardada-que-nao-confere");
        var vm = Tela(SecaoDaLicenca.Cancelar, nuvem.Url, cfg, politica, validador);

        await vm.CancelarCobrancaCommand.ExecuteAsync(null);
        Assert.Contains("nenhuma assinatura está paga", vm.Resultado);
        await vm.PedirDevolucaoCommand.ExecuteAsync(null);
        Assert.Contains("nenhuma assinatura está paga", vm.Resultado);
        vm.Secao = SecaoDaLicenca.Indicacao;
        await Nuvem.Esperar(() => vm.Resultado?.Contains("licenca-recusada") == true);
        Assert.False(vm.TemCodigoDeIndicacao);

        var termo = new TermoViewModel(cfg, new HttpClienteDeAssinatura(ClienteHttp.Novo(), nuvem.Url));
        await termo.AceitarCommand.ExecuteAsync(null);
        Assert.Equal(termo.Hash, cfg.Atual.TermoAceitoHash);
        Assert.Contains("não o registrou: O servidor de teste não emite nem reconhece licenças", termo.Resultado);
    }

    [AvaloniaFact]
    public async Task Termo_mostra_o_texto_e_guarda_o_aceite_desta_redacao()
    {
        var cfg = BRABELIX.App.App.Services.GetRequiredService<NuvemConfigService>();
        var vm = Nuvem.Abrir<TermoViewModel>("app.termo");
        Assert.StartsWith("TERMO DE LICENÇA", vm.Texto);
        Assert.True(vm.PodeAceitar);

        await vm.AceitarCommand.ExecuteAsync(null);
        Assert.Equal(vm.Hash, cfg.Atual.TermoAceitoHash);
        Assert.False(vm.PodeAceitar);
        Assert.Equal($"Aceite da versão {TermoViewModel.VersaoAtual} registrado neste equipamento.", vm.Resultado);
        Assert.True(new TermoViewModel(cfg).Aceito);
    }

    [AvaloniaFact]
    public async Task Indique_no_teste_diz_que_e_da_licenca_paga_e_recusa_um_email_invalido()
    {
        foreach (var rota in new[] { "tela.indique", "app.indicacao" })
        {
            var vm = Nuvem.Abrir<IndiqueEGanheViewModel>(rota);
            await vm.Carga;
            Assert.Contains("licença paga ativa", vm.Aviso);
            Assert.False(vm.PodeConvidar);
            vm.EmailDoAmigo = "amigo@";
            await vm.ConvidarCommand.ExecuteAsync(null);
            Assert.StartsWith("Confira o e-mail do seu amigo", vm.Resultado);
        }
    }

    // ---- The rules the screens rest on ----------------------------------------------------------

    [Fact]
    public void Os_dias_de_teste_da_tela_caem_com_o_relogio_e_no_fim_a_gravacao_pausa()
    {
        var (cfg, politica, validador, relogio) = Nuvem.PerfilNovo();
        var vm = new LicencaViewModel(validador, cfg, politica, relogio);
        Assert.Equal("30 dias de teste restando", vm.DiasDeTesteFmt);
        relogio.Agora = relogio.Agora.AddDays(29);
        Assert.Equal("1 dia de teste restando", vm.DiasDeTesteFmt);
        Assert.True(politica.PodeEscrever);
        relogio.Agora = relogio.Agora.AddDays(1);
        Assert.Equal("0 dias de teste restando", vm.DiasDeTesteFmt);
        Assert.False(politica.PodeEscrever);
        Assert.DoesNotContain("Tudo liberado", vm.SituacaoFmt);
    }

    [Fact]
    public void Uma_chave_colada_e_recusada_sem_a_chave_publica_e_nada_fica_guardado()
    {
        var (cfg, politica, validador, relogio) = Nuvem.PerfilNovo();
        Assert.False(ChavePublicaDaLicenca.Resolver().TemChave);
        var vm = new LicencaViewModel(validador, cfg, politica, relogio)
        {
            ChaveColada = "eyJhbGciOiJFUzI1NiJ9.eyJleHAiOjQxMDI0NDQ4MDB9.YXNzaW5hdHVyYQ",
        };
        vm.ColarChaveCommand.Execute(null);
        Assert.StartsWith("Esta chave não confere", vm.Resultado);
        Assert.Null(cfg.Atual.LicencaJwt);
        Assert.Equal(FaseLicenca.Teste, politica.Fase());
    }
}
