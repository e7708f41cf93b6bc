using System;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.App.ViewModels;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace BRABELIX.App.Services;

/// <summary>
/// Os passos da partida do app: os serviços que precisam nascer primeiro, a decisão de que base e tela abrir, e os
/// avisos que acompanham a abertura.
/// </summary>
public static class PartidaDoApp
{
    /// <summary>
    /// Cria a atualização ao abrir, a cerca do banco e a conferência da base, liga as cotações da gravação quando o
    /// perfil do processo as traz, decide a abertura e abre a tela correspondente. Depois publica a mensagem da
    /// partida e os avisos de backup, de licença e do termo, e dispara a renovação da licença em segundo plano.
    /// Qualquer falha leva à tela de escolha da base.
    /// </summary>
    public static VereditoDaPartida Executar(IServiceProvider sp)
    {
        try
        {
            // These are resolved only for what happens when they are built; their instances are
            // not used here.
            sp.GetRequiredService<AtualizacaoAoAbrir>();
            sp.GetRequiredService<CercaDeBanco>();
            sp.GetRequiredService<ConferenciaDaBaseAoAbrir>();
            var gravacao = BRABELIX.App.Services.PerfilDoProcesso.CotacoesDaGravacao;
            if (gravacao is not null)
            {
                BRABELIX.App.Services.CotacoesDaGravacao
                    .Ligar(sp.GetRequiredService<SessaoBanco>(), gravacao);
            }
            MedidorDaPartida.Marca("partida: a atualização ao abrir e a cerca da base nasceram");

            var veredito = sp.GetRequiredService<AberturaInicial>().Decidir();
            string? falhaDaTela = null; // o último aviso quando a tela inicial não abriu
            MedidorDaPartida.Marca($"partida: a base decidida e aberta ({veredito.Que})");

            if (veredito.Que == Partida.Cockpit)
            {
                var sessao_p = sp.GetRequiredService<SessaoBanco>();
                var nav = sp.GetRequiredService<Navegador>();
                var entrar = "tela.cockpit";
                try
                {
                    var conn = sessao_p.Conexao;
                    // Only a failure while deciding between the wizard and the cockpit is caught
                    // here; that failure is logged and the cockpit still opens.
                    if (conn is not null && AssistenteDeComeco.DeveComecar(conn))
                        entrar = "tela.assistente";
                }
                catch (Exception ex)
                {
                    RegistroDeFalhas.Gravar(ex, "partida");
                }
                if (!nav.Abrir(entrar))
                {
                    // The last notice is read before the restore screen opens, so it describes why
                    // the first screen failed, not anything the fallback posts.
                    falhaDaTela = sp.GetRequiredService<CanalAvisos>().Ultimo?.Texto ?? "";
                    nav.Abrir("banco.restaurar");
                }

                // The call is not awaited, so startup continues while the update check runs.
                if (AtualizacaoNaAbertura.PrecisaDoAvisoDoDia)
                    AtualizadorDoInstalador.ProcurarNaPartidaAsync(
                        sp.GetRequiredService<PreferenciasService>(),
                        sp.GetRequiredService<CanalAvisos>(),
                        PerfilDoProcesso.Relogio().Agora.LocalDateTime.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));

                MedidorDaPartida.Marca("partida: o Cockpit montado");
            }
            else if (veredito.Que is Partida.PrimeiraVez or Partida.SaudeDaBase)
            {
                var nav = sp.GetRequiredService<Navegador>();
                nav.Abrir("banco.abrir");
                // The entry hooks only run when the opened screen really is the database view
                // model.
                if (nav.TelaAtiva is BaseDeDadosViewModel baseVm)
                {
                    baseVm.EntrouPelaPartida();
                    baseVm.MostrarRecusaDaPartida(veredito);
                }
            }

            var canal = sp.GetRequiredService<CanalAvisos>();
            // A screen failure takes priority over the verdict message, so only one startup
            // message is posted.
            if (falhaDaTela is not null)
                canal.Atencao("A base abriu, mas a tela inicial não. " + falhaDaTela
                    + " Se a falha se repetir, restaure a cópia mais recente nesta tela.");
            else if (veredito.Que == Partida.Cockpit || veredito.Que == Partida.PrimeiraVez)
                canal.Info(veredito.Mensagem); // neutra — não precisa parecer um alerta
            else
                canal.Atencao(veredito.Mensagem);

            if (veredito.Que == Partida.Cockpit)
            {
                var aviso = sp.GetRequiredService<BackupAutomaticoService>().AvisoDaFalhaAnterior();
                if (aviso is not null) canal.Atencao(aviso);
            }

            if (veredito.Que == Partida.Cockpit)
            {
                var lembrete = sp.GetRequiredService<BackupAutomaticoService>().Lembrete();
                if (lembrete is not null) canal.Atencao(lembrete);
            }

            try
            {
                // GetService is used because the license policy may not be registered; any failure
                // only loses this notice.
                if (sp.GetService(typeof(PoliticaLicenca)) is PoliticaLicenca politica)
                {
                    var fim = politica.AvisoDoFimDoPrazo();
                    if (fim is not null) canal.Atencao(fim);
                }
            }
            catch { }

            try
            {
                if (sp.GetService(typeof(PoliticaLicenca)) is PoliticaLicenca politicaTermo)
                {
                    var termo = new TermoViewModel();
                    var aviso = politicaTermo.AvisoDoTermoVigente(termo.Versao, termo.DataDaVersao, termo.Hash);
                    if (aviso is not null) canal.Atencao(aviso);
                }
            }
            catch { }

            var renovador = sp.GetService(typeof(RenovadorDeLicenca));
            // Fire and forget: all exceptions are swallowed so a background renewal never brings
            // down the app.
            if (renovador is RenovadorDeLicenca)
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    try { await ((RenovadorDeLicenca)renovador).TentarAsync(); } catch { }
                });

            return veredito;
        }
        catch (Exception ex)
        {
            try
            {
                sp.GetRequiredService<CanalAvisos>().Atencao(
                    "Não consegui decidir a abertura (" + ex.GetType().Name + "). Escolha ou crie uma base.");
            }
            catch { }
            // Any startup failure falls back to PrimeiraVez, the verdict that sends the user to
            // choose or create a database.
            return new VereditoDaPartida(Partida.PrimeiraVez, null, "Escolha ou crie uma base.", null);
        }
    }
}
