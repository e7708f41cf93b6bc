using System.Net;

namespace BRABELIX.Vocabulario;

/// <summary>
/// O <see cref="HttpClient"/> de todo o programa: todo cliente HTTP nasce aqui.
/// <para>
/// Fora dos testes, os pedidos ao servidor levam o cabeçalho da versão, vão ao host preferido e,
/// quando ele não responde, caem para o outro host. Na bancada de testes, nenhum cliente nascido
/// por aqui fala além do loopback: o destino é RECUSADO antes do socket.</para>
/// </summary>
public static class ClienteHttp
{
    /// <summary>O endereço PRÓPRIO do servidor — vale quando ligado por <see cref="LigarEnderecoProprio"/>.</summary>
    public const string HostDoServidor = "api.servidor-principal.example";

    /// <summary>O host de reserva do servidor — o destino enquanto o endereço próprio está desligado.</summary>
    public const string HostDeReservaDoServidor = "api.servidor-reserva.example";

    /// <summary>O cabeçalho de VERSÃO: em todo pedido ao servidor este cliente escreve a versão do
    /// programa. Vale para os DOIS hosts.</summary>
    public const string CabecalhoDaVersao = "X-BRABELIX-Versao";

    /// <summary>
    /// Stored as int so that Interlocked and Volatile can operate on it.
    /// </summary>
    private static int _proprioLigado;   // 0/1 (Interlocked).
    /// <summary>
    /// Cleared whenever the own-address switch flips, so a host chosen under the old setting is not
    /// reused.
    /// </summary>
    private static string? _preferido;   // null = o destino padrão; senão o host que respondeu por último na troca
    /// <summary>
    /// Once set to 1 it is never reset here; the test lock is one-way for the process.
    /// </summary>
    private static int _travado;         // 1: bancada de testes
    private static int _recusadas;       // destinos recusados na bancada
    private static string? _ultimoRecusado;

    // Prazos de resposta: curto, padrão e longo.
    public static readonly TimeSpan Curto = TimeSpan.FromSeconds(8);
    /// <summary>
    /// The total response timeout used by Novo when no deadline is passed.
    /// </summary>
    public static readonly TimeSpan Padrao = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan Longo = TimeSpan.FromSeconds(120);

    /// <summary>
    /// QUANTO o app espera para ABRIR a conexão: um host mudo NÃO pode segurar a tela nos 30 s.
    /// </summary>
    public static readonly TimeSpan PrazoDeConexao = TimeSpan.FromSeconds(5);

    /// <summary>A VERSÃO DO PROGRAMA, lida UMA vez, do assembly da entrada (ou <c>null</c>).</summary>
    private static readonly string? VersaoDoPrograma = LerVersao();

    /// <summary>O <see cref="HttpClient"/> de um cliente do programa: fora da bancada, com a troca de
    /// host (<see cref="ReservaDoServidor"/>) e o prazo de conexão; na bancada, só com a guarda
    /// (<see cref="GuardaDaBancada"/>).</summary>
    public static HttpClient Novo(TimeSpan? prazo = null) =>
        TravadoNaBancada
            ? new HttpClient(new GuardaDaBancada()) { Timeout = prazo ?? Padrao }
            : new HttpClient(new ReservaDoServidor(ManipuladorComPrazoDeConexao())) { Timeout = prazo ?? Padrao };

    /// <summary>Liga ou desliga o endereço PRÓPRIO (<see cref="HostDoServidor"/>). Quando o estado
    /// muda, o host preferido guardado é esquecido.</summary>
    public static void LigarEnderecoProprio(bool ligado)
    {
        // The cached host is cleared only when the value really changes; repeating the same
        // setting keeps the failover choice.
        if (Interlocked.Exchange(ref _proprioLigado, ligado ? 1 : 0) != (ligado ? 1 : 0))
            Volatile.Write(ref _preferido, null);   // o estado mudou: o host guardado morre.
    }

    /// <summary>Se o endereço próprio está ligado.</summary>
    public static bool EnderecoProprioLigado => Volatile.Read(ref _proprioLigado) == 1;

    /// <summary>Para onde os clientes estão indo AGORA: o host guardado na última troca, ou, sem ele,
    /// o endereço próprio quando ligado e a reserva quando desligado.</summary>
    public static string HostPreferido =>
        Volatile.Read(ref _preferido) ?? (EnderecoProprioLigado ? HostDoServidor : HostDeReservaDoServidor);

    /// <summary>A versão do assembly da entrada como <c>maior.menor.build</c>, ou <c>null</c>.</summary>
    private static string? LerVersao()
    {
        // Any reflection failure yields null, and then the version header is simply omitted.
        try
        {
            var versao = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
            // Build is -1 when it is undefined, so it is clamped: version 2.3 without a build
            // gives "2.3.0".
            return versao is null ? null : $"{versao.Major}.{versao.Minor}.{Math.Max(0, versao.Build)}";
        }
        catch { return null; }
    }

    /// <summary>Se o pedido vai a um dos hosts do servidor — pelo HOST exato, nunca "contém".</summary>
    private static bool EhDoServidor(Uri? u) => u is not null && u.IsAbsoluteUri &&
        (string.Equals(u.Host, HostDoServidor, StringComparison.OrdinalIgnoreCase) ||
         string.Equals(u.Host, HostDeReservaDoServidor, StringComparison.OrdinalIgnoreCase));

    /// <summary>O manipulador de sockets com o prazo de conexão de <see cref="PrazoDeConexao"/>.</summary>
    public static HttpMessageHandler ManipuladorComPrazoDeConexao() =>
        new SocketsHttpHandler { ConnectTimeout = PrazoDeConexao };

    /// <summary>MARCA a bancada: do ponto em diante, nenhum <see cref="HttpClient"/> nascido por
    /// <see cref="Novo"/> ou <see cref="ParaRepasse"/> fala além do loopback.</summary>
    public static void TravarNaBancada() => Interlocked.Exchange(ref _travado, 1);

    /// <summary>O mesmo que <see cref="TravarNaBancada"/>.</summary>
    public static void TravarNoEnsaio() => Interlocked.Exchange(ref _travado, 1);

    /// <summary>O cliente do repasse: sem redirecionamento, sem cookies e sem descompressão — o pedido
    /// passa como veio. Na bancada, atrás da guarda.</summary>
    public static HttpClient ParaRepasse(TimeSpan prazo)
    {
        // Redirects, cookies and decompression are off so the relayed request and response pass
        // unchanged.
        var manipulador = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            ConnectTimeout = TimeSpan.FromSeconds(5),
            AutomaticDecompression = DecompressionMethods.None,
        };
        // In tests the same handler sits behind the loopback guard, so relaying cannot reach
        // outside hosts.
        return TravadoNaBancada
            ? new HttpClient(new GuardaDaBancada(manipulador)) { Timeout = prazo }
            : new HttpClient(manipulador) { Timeout = prazo };
    }

    /// <summary>Se a bancada foi marcada.</summary>
    public static bool TravadoNaBancada => Volatile.Read(ref _travado) == 1;

    /// <summary>Pedido ao servidor: escreve o cabeçalho da versão, leva o pedido ao host preferido e,
    /// se ele falhar, tenta o outro host — que, respondendo, passa a ser o preferido.</summary>
    public sealed class ReservaDoServidor : DelegatingHandler
    {
        public ReservaDoServidor(HttpMessageHandler interno) : base(interno) { }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage requisicao, CancellationToken ct)
        {
            var u = requisicao.RequestUri;
            // Requests to any other host pass through with no version header and no failover.
            if (!EhDoServidor(u))
                return await base.SendAsync(requisicao, ct).ConfigureAwait(false);

            var versao = VersaoDoPrograma;
            // A version header the caller already set is kept and not overwritten.
            if (versao is not null && !requisicao.Headers.Contains(CabecalhoDaVersao))
                requisicao.Headers.TryAddWithoutValidation(CabecalhoDaVersao, versao);

            var preferido = HostPreferido;
            // The alternative is always the other of the two server hosts.
            var outro = string.Equals(preferido, HostDoServidor, StringComparison.OrdinalIgnoreCase)
                ? HostDeReservaDoServidor
                : HostDoServidor;
            // The request is rewritten to the preferred host even when the caller aimed at the
            // other one.
            if (!string.Equals(u!.Host, preferido, StringComparison.OrdinalIgnoreCase))
                requisicao.RequestUri = new UriBuilder(u) { Host = preferido }.Uri;

            // A failure from the first send triggers the retry; an HTTP error status does not,
            // because it returns normally.
            try
            {
                return await base.SendAsync(requisicao, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested && (ex is HttpRequestException || ex is OperationCanceledException))
            {
                // A fresh message is built because an HttpRequestMessage cannot be sent twice.
                var destino = new UriBuilder(requisicao.RequestUri!) { Host = outro }.Uri;
                var nova = new HttpRequestMessage(requisicao.Method, destino)
                {
                    Content = requisicao.Content,
                    Version = requisicao.Version,
                };
                foreach (var cabecalho in requisicao.Headers)
                    nova.Headers.TryAddWithoutValidation(cabecalho.Key, cabecalho.Value);
                // If the second host also fails, its exception propagates and the preferred host
                // stays unchanged.
                var resposta = await base.SendAsync(nova, ct).ConfigureAwait(false);
                // This runs only after a response arrives, so later requests go straight to the
                // host that answered.
                Volatile.Write(ref _preferido, outro);
                return resposta;
            }
        }
    }

    /// <summary>O destino que a bancada recusou — fora do loopback.</summary>
    public sealed class DestinoForaDaBancadaException : HttpRequestException
    {
        public DestinoForaDaBancadaException(Uri? destino)
            : base("bancada: o destino «" + destino?.Host + "» fica FORA desta máquina e é RECUSADO antes do socket (U260) — teste não fala com produção") { }
    }

    /// <summary>O loopback da máquina: os servidores falsos dos testes sobem EM LOCAL; qualquer
    /// outro destino é recusado.</summary>
    private sealed class GuardaDaBancada : DelegatingHandler
    {
        /// <summary>
        /// Without an inner handler the guard uses a plain HttpClientHandler, with no connect
        /// timeout set.
        /// </summary>
        public GuardaDaBancada() : base(new HttpClientHandler()) { }
        public GuardaDaBancada(HttpMessageHandler interno) : base(interno) { }   // a costura do repasse

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage requisicao, CancellationToken ct)
        {
            var u = requisicao.RequestUri;
            // Relative or missing URIs are refused too, because their host cannot be proven to be
            // loopback.
            if (u is null || !u.IsAbsoluteUri || !u.IsLoopback)
            {
                // Counted and recorded before throwing so tests can assert how many calls were
                // blocked and which host was last.
                Interlocked.Increment(ref _recusadas);
                Volatile.Write(ref _ultimoRecusado, u?.IsAbsoluteUri == true ? u.Host : "(relativo)");
                // It throws instead of returning an error response, so callers see it as an
                // HttpRequestException.
                throw new DestinoForaDaBancadaException(u);
            }
            return base.SendAsync(requisicao, ct);
        }
    }

    /// <summary>Destinos recusados desde que a bancada foi marcada.</summary>
    public static int RecusadasPelaBancada => Volatile.Read(ref _recusadas);

    /// <summary>QUE destino a bancada recusou por último (o host, "(relativo)" se não é absoluto),
    /// ou <c>null</c> se nenhum.</summary>
    public static string? UltimoHostRecusado => Volatile.Read(ref _ultimoRecusado);
}
