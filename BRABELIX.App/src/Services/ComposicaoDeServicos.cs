using System;
using System.Collections.Generic;
using System.IO;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Backup;
using BRABELIX.Data.Provider;
using BRABELIX.Data.Security;
using BRABELIX.Vocabulario;
using Microsoft.Extensions.DependencyInjection;

namespace BRABELIX.App.Services;

/// <summary>
/// Monta o grafo de serviços do app sem depender de uma janela do Avalonia: a base cifrada, as
/// preferências, a conferência e a migração ao abrir, a licença, a guarda de escrita, o navegador e as
/// telas que se abrem dali.
/// </summary>
public static class ComposicaoDeServicos
{
    /// <summary>
    /// Registra os serviços na ordem em que dependem uns dos outros: a base e o backup, as preferências,
    /// a sessão, a abertura, a licença e a nuvem, a cerca de banco e, por fim, as telas.
    /// </summary>
    public static IServiceCollection Registrar(this IServiceCollection s, OpcoesDeComposicao o)
    {
        // One provider instance is shared by rekey, protection, migration, opening check and
        // automatic backup.
        s.AddSingleton(new SqlCipherProvider());
        s.AddSingleton(sp => new RekeyService(sp.GetRequiredService<SqlCipherProvider>()));
        s.AddSingleton(sp => new ProtegerBancoService(sp.GetRequiredService<SqlCipherProvider>()));
        s.AddSingleton(new BackupService());
        // This runs while the services are being registered, before any provider exists. It
        // ensures the folder is there for prefs.json, nuvem.json and UsoDeFuncoes. If the folder
        // already exists, nothing changes.
        Directory.CreateDirectory(o.PastaDeConfiguracao);
        s.AddSingleton(sp => new PreferenciasService(Path.Combine(o.PastaDeConfiguracao, "prefs.json")));
        s.AddSingleton<SessaoBanco>();
        s.AddSingleton(new PadraoDaBase(o.PastaPadraoDaBase));
        s.AddSingleton<SelecaoDePessoa>();
        s.AddSingleton(
            sp => new UsoDeFuncoes(o.PastaDeConfiguracao, () => DateTime.UtcNow.ToString("yyyy-MM"))
        );
        s.AddSingleton<CanalAvisos>();
        s.AddSingleton<TrabalhoEmCurso>();
        // The migration list is whatever EsquemaBrabelix.Aplicaveis holds when this singleton is
        // first resolved.
        s.AddSingleton<IReadOnlyList<BRABELIX.Data.Migration.IMigration>>(
            _ => BRABELIX.Data.Migration.EsquemaBrabelix.Aplicaveis
        );
        s.AddSingleton(sp => new MigracaoAoAbrir(sp.GetRequiredService<SqlCipherProvider>()));
        s.AddSingleton<AberturaInicial>();
        s.AddSingleton(
            sp =>
                new ConferenciaDaBaseAoAbrir(
                    sp.GetRequiredService<SessaoBanco>(),
                    sp.GetRequiredService<SqlCipherProvider>(),
                    sp.GetRequiredService<CanalAvisos>(),
                    o.ConferirBaseAoAbrir
                )
        );
        // A atualização ao abrir usa as fontes de cotação informadas nas opções; sem elas, as da nuvem.
        s.AddSingleton(
            sp =>
            {
                // Factories run on first resolution, not at registration. That lets this one ask
                // for GuardaDeEscrita and RenovadorDeLicenca even though they are registered
                // further down.
                var sessao = sp.GetRequiredService<SessaoBanco>();
                var preferencias = sp.GetRequiredService<PreferenciasService>();
                var guarda = sp.GetRequiredService<GuardaDeEscrita>();
                // GetService returns null rather than throwing if no renewer is registered, and
                // AtualizacaoAoAbrir receives that null.
                var renovador = sp.GetService<RenovadorDeLicenca>();
                var fabrica = o.AtualizacaoGeralAoAbrir;
                return new AtualizacaoAoAbrir(
                    sessao,
                    preferencias,
                    guarda,
                    () => o.FonteDeCotacoesAoAbrir ?? RegistroTelas.FonteDeCotacoesDaNuvem(),
                    () => o.PedidoAoAbrir ?? RegistroTelas.PedidoDeCotacaoDaNuvem(),
                    null,
                    renovador,
                    fabrica != null ? () => fabrica(sp) : null,
                    null
                );
            }
        );
        s.AddSingleton(
            sp =>
                new Navegador(
                    sp,
                    sp.GetRequiredService<SessaoBanco>(),
                    sp.GetRequiredService<CanalAvisos>()
                )
        );
        s.AddSingleton(
            sp =>
                new BackupAutomaticoService(
                    sp.GetRequiredService<SessaoBanco>(),
                    sp.GetRequiredService<PreferenciasService>(),
                    sp.GetRequiredService<CanalAvisos>(),
                    sp.GetRequiredService<SqlCipherProvider>(),
                    sp.GetRequiredService<BackupService>()
                )
        );
        // A chave pública da licença: a informada nas opções ou, sem ela, a resolvida.
        s.AddSingleton(sp => ChavePublicaDaLicenca.Resolver());
        s.AddSingleton(
            sp => new LicencaAppService(o.PemDaLicenca ?? sp.GetRequiredService<OrigemDaChave>().Pem)
        );
        s.AddSingleton(
            sp => new NuvemConfigService(Path.Combine(o.PastaDeConfiguracao, "nuvem.json"), null)
        );
        s.AddSingleton(
            sp =>
                new PoliticaLicenca(
                    sp.GetRequiredService<LicencaAppService>(),
                    sp.GetRequiredService<NuvemConfigService>(),
                    PerfilDoProcesso.Relogio()
                )
        );
        s.AddSingleton(
            sp =>
                new GuardaDeEscrita(
                    sp.GetRequiredService<PoliticaLicenca>(),
                    sp.GetRequiredService<CanalAvisos>()
                )
        );
        s.AddSingleton(
            sp =>
                new CercaDeBanco(
                    sp.GetRequiredService<SessaoBanco>(),
                    sp.GetRequiredService<GuardaDeEscrita>(),
                    sp.GetRequiredService<Navegador>()
                )
        );
        // Each HTTP client gets its own HttpClient with the default profile. The cloud address is
        // resolved once, when the singleton is built.
        s.AddSingleton<IClienteDeRenovacao>(
            _ => new HttpClienteDeRenovacao(
                ClienteHttp.Novo(ClienteHttp.Padrao),
                EnderecoDaNuvem.Resolver().Url
            )
        );
        s.AddSingleton<IClienteDeAssinatura>(
            _ => new HttpClienteDeAssinatura(
                ClienteHttp.Novo(ClienteHttp.Padrao),
                EnderecoDaNuvem.Resolver().Url
            )
        );
        s.AddSingleton<IClienteDeOpenFinance>(
            sp => new HttpClienteDeOpenFinance(
                ClienteHttp.Novo(ClienteHttp.Padrao),
                EnderecoDaNuvem.Resolver().Url,
                () => sp.GetRequiredService<NuvemConfigService>().ProvaDaInstalacao()
            )
        );
        // O renovador só considera o servidor fora quando o diagnóstico de conexão o aponta assim.
        s.AddSingleton(
            sp =>
                new RenovadorDeLicenca(
                    sp.GetRequiredService<PoliticaLicenca>(),
                    sp.GetRequiredService<NuvemConfigService>(),
                    sp.GetRequiredService<IClienteDeRenovacao>(),
                    PerfilDoProcesso.Relogio(),
                    null,
                    async () =>
                        (
                            await new DiagnosticoDeConexao(
                                EnderecoDaNuvem.Resolver().Url,
                                null,
                                null,
                                null
                            ).MedirAsync()
                        ).Veredito == VereditoDeRede.ServidorFora
                )
        );
        // The first-run client uses the Curto profile instead of the default one used by the other
        // cloud clients.
        s.AddSingleton<IClienteDaPrimeiraAbertura>(
            _ => new HttpClienteDaPrimeiraAbertura(
                ClienteHttp.Novo(ClienteHttp.Curto),
                EnderecoDaNuvem.Resolver().Url
            )
        );
        // This is a singleton, so the first-run answers live in one view model for the whole
        // process.
        s.AddSingleton(
            sp =>
                new PerguntasDaPrimeiraAberturaViewModel(
                    sp.GetRequiredService<NuvemConfigService>(),
                    sp.GetRequiredService<IClienteDaPrimeiraAbertura>()
                )
        );
        s.AddSingleton<PrimeirosPassosViewModel>();
        // Window and password view models are transient, so each resolution gets a new instance
        // with empty state. The singletons they depend on are still shared.
        s.AddTransient<MainWindowViewModel>();
        s.AddTransient<DefinirSenhaViewModel>();
        s.AddTransient<TrocarSenhaViewModel>();
        s.AddTransient<RemoverSenhaViewModel>();
        return s;
    }

    /// <summary>Pasta do perfil do processo.</summary>
    public static string PastaDoUsuario() => PerfilDoProcesso.Pasta();
}

/// <summary>
/// O que a composição precisa saber e que varia por instalação: a pasta de configuração, a chave da
/// licença, as fontes de cotação e a atualização ao abrir, a pasta padrão da base e se a base é
/// conferida ao abrir.
/// </summary>
/// <param name="PemDaLicenca">
/// O PEM com que a licença é conferida; sem ele, o da chave pública resolvida.
/// </param>
/// <param name="FonteDeCotacoesAoAbrir">
/// Quando informada, a fonte de cotações usada ao abrir; senão, a da nuvem.
/// </param>
public sealed record OpcoesDeComposicao(
    string PastaDeConfiguracao,
    string? PemDaLicenca = null,
    ISnapshotFonte? FonteDeCotacoesAoAbrir = null,
    IPedidoDeCotacao? PedidoAoAbrir = null,
    Func<IServiceProvider, AtualizacaoGeral>? AtualizacaoGeralAoAbrir = null,
    string? PastaPadraoDaBase = null,
    bool ConferirBaseAoAbrir = false
);

/// <summary>
/// Um pagamento de cartão sem a perna correspondente: o lançamento, a conta, a data, o valor, a
/// descrição e, se houver, o crédito no cartão.
/// </summary>
public sealed record PagamentoSemPerna(
    long LancamentoId,
    long ContaId,
    string Conta,
    string Data,
    decimal Valor,
    string Descricao,
    long? CreditoNoCartaoId
);
