using Avalonia.Threading;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;

namespace BRABELIX.App.Services;

/// <summary>
/// O ÚNICO caminho de abertura de tela do programa: consulta o destino registrado, diz por que está
/// indisponível e faz a falha da abertura sair pelo canal de avisos. O «sobre» é um VALOR ItemSelecionado
/// o caminho todo.
/// </summary>
public sealed class Navegador
{
    private readonly IServiceProvider _sp;
    private readonly SessaoBanco _sessao;
    private readonly CanalAvisos _avisos;
    private ItemSelecionado? _sobreAoAbrir; // o «sobre» com que a tela corrente abriu

    public Navegador(IServiceProvider sp, SessaoBanco sessao, CanalAvisos avisos)
    {
        _sp = sp;
        _sessao = sessao;
        _avisos = avisos;
    }

    public ViewModelBase? TelaAtiva { get; private set; }
    public string? RotaAtiva { get; private set; }
    public HistoricoDeRotas Historico { get; } = new();

    /// <summary>
    /// Sobre o quê está a tela corrente: o que ela própria escolheu (IOfereceSelecao.Selecionado) ou, na falta,
    /// o que a abriu.
    /// </summary>
    public ItemSelecionado? SelecaoCorrente => (TelaAtiva as IOfereceSelecao)?.Selecionado;
    public ItemSelecionado? SobreATela => SelecaoCorrente ?? _sobreAoAbrir;

    public event Action? TelaMudou;

    /// <summary>Avalia sem abrir nada — quem pinta o menu e a barra de atalhos consulta aqui.</summary>
    public Disponibilidade Avaliar(string rota)
    {
        var d = RegistroTelas.Achar(rota);
        return d is null ? Disponibilidade.Nao($"Rota sem destino registrado: '{rota}'.") : d.Avaliar(_sessao, SelecaoCorrente);
    }

    public bool Abrir(string rota) => Abrir(rota, SelecaoCorrente);

    /// <summary>
    /// Abre a rota de menu, atalho ou gaveta: rotas com consulta e pseudo-rotas viram a tela de destino com o
    /// item sobre; item que não está mais na base vira aviso.
    /// </summary>
    public bool AbrirRota(string rota)
    {
        // A query route is tried first as a route with a period; only a parsed item opens it,
        // otherwise the same text falls through to the filtered-assets reader below.
        if (rota.IndexOf('?') > 0)
        {
            var (escolhaPlana, itemPlano) = RotaComCompetencia.Ler(rota);
            if (itemPlano is not null)
            {
                return Abrir(escolhaPlana, itemPlano);
            }
        }
        // Reached only when the period reader gave no item; a filtered list without an item also
        // falls through to the pseudo-routes.
        if (rota.IndexOf('?') > 0)
        {
            var (listaFiltrada, itemFiltrado) = RotaDeAtivosFiltrados.Ler(rota);
            if (itemFiltrado is not null)
            {
                return Abrir(listaFiltrada, itemFiltrado);
            }
        }
        var aplicacaoRecente = PseudoRota.LerAplicacao(rota);
        // An application id that no longer resolves, including when no base is open, becomes a
        // warning instead of an empty screen.
        if (aplicacaoRecente is long idAplicacao)
        {
            var aplicacao = AplicacaoDa(idAplicacao);
            if (aplicacao is null)
            {
                _avisos.Atencao($"Aplicação «{idAplicacao}»: não está mais na base.");
                return false;
            }
            return Abrir("tela.aplicacoes", new ItemSelecionado("aplicacao", aplicacao.Id, aplicacao.Nome, null));
        }
        var linhaCripto = PseudoRota.LerCriptoDoExtrato(rota);
        if (linhaCripto is long idCripto)
        {
            return Abrir("tela.cripto-lista", new ItemSelecionado("extrato-cripto", idCripto, "linha do extrato", null));
        }

        var contaRecente = PseudoRota.LerConta(rota);
        // Not a recent-account pseudo-route: the text is treated as an ordinary route and opened
        // over the current selection.
        if (contaRecente is not (var idConta, var rotaViva))
        {
            return Abrir(rota);
        }

        var conta = ContaDa(idConta);
        if (conta is null)
        {
            _avisos.Atencao($"Conta «{idConta}»: não está mais na base.");
            return false;
        }
        // The target screen depends on the account type, and the live route travels inside the
        // item so that screen can reach it.
        return Abrir(RegistroTelas.RotaSobre("conta", conta.Tipo), new ItemSelecionado("conta", conta.Id, conta.Nome, rotaViva));
    }

    /// <summary>
    /// Avalia como AbrirRota abriria: o mesmo leitor de entrada e a mesma rota efetiva do clique.
    /// </summary>
    public Disponibilidade AvaliarRota(string rota)
    {
        // Only the period reader is applied here, so a filtered-assets route is judged by its list
        // route with no item, while a click may still open it over the item.
        if (rota.IndexOf('?') > 0)
        {
            rota = RotaComCompetencia.Ler(rota).Item1;
        }

        var aplicacaoRecente = PseudoRota.LerAplicacao(rota);
        if (aplicacaoRecente is long idAplicacao)
        {
            return AplicacaoDa(idAplicacao) is not null
                ? Disponibilidade.Ok
                : Disponibilidade.Nao("Esta aplicação não está mais na base.");
        }
        if (PseudoRota.LerCriptoDoExtrato(rota) is long)
        {
            return Avaliar("tela.cripto-lista");
        }
        var contaRecente = PseudoRota.LerConta(rota);
        // Only the account id matters for availability; the live route is ignored here.
        if (contaRecente is not (var idConta, _))
        {
            return Avaliar(rota);
        }

        return ContaDa(idConta) is not null
            ? Disponibilidade.Ok
            : Disponibilidade.Nao("Esta conta não está mais na base.");
    }

    /// <summary>
    /// A rota pede conta e tem fábrica de tela, com a base aberta: sem conta sobre, abre a escolha da conta
    /// no lugar de só anunciar que está indisponível.
    /// </summary>
    public bool AbreEscolhendoAConta(string rota)
    {
        var d = RegistroTelas.Achar(rota);
        // Both the open flag and a non-null connection are required, because the account picker is
        // built directly on the connection.
        return d is not null && d.PrecisaSelecao == "conta" && d.Fabrica is not null
            && _sessao.Aberto && _sessao.Conexao is not null;
    }

    /// <summary>
    /// Monta a escolha da conta no destino da rota já pedida.
    /// </summary>
    private bool AbrirAEscolhaDaConta(Destino destino, string rota)
    {
        try
        {
            if (TelaAtiva is not null)
            {
                // The leaving screen loses its write guard before the picker takes its place, the
                // same order as in Abrir.
                TelaAtiva.Guarda = null;
            }
            var conexao = _sessao.Conexao!;
            // The card route is compared with the route about an account of type "cartao"; only
            // then does the picker restrict itself to cards.
            var soCartao = rota == RegistroTelas.RotaSobre("conta", "cartao");
            // Choosing an account calls back into AbrirRota, so the picker's action goes through
            // the same pseudo-route reading as a menu click.
            Action<string> agirSobreAConta = acao => AbrirRota(acao);
            TelaAtiva = new BRABELIX.App.ViewModels.EscolherContaViewModel(conexao, soCartao, agirSobreAConta,
                PerfilDoProcesso.Relogio().Agora.LocalDateTime.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            TelaAtiva.Guarda = _sp.GetService(typeof(GuardaDeEscrita)) as GuardaDeEscrita;
            RotaAtiva = rota;
            Historico.Lembrar(rota);
            // The picker is about nothing yet, so the previous item must not linger as the subject
            // of the screen.
            _sobreAoAbrir = null;
            TelaMudou?.Invoke();
            _avisos.Info(destino.Rotulo + ": escolha a conta.");
            return true;
        }
        catch (Exception ex)
        {
            _avisos.Falha(destino.Rotulo + " não abriu: " + MensagemDeErroDaBase.Para(ex, destino.Rotulo));
            return false;
        }
    }

    private AplicacaoFinanceira? AplicacaoDa(long id)
        => _sessao.Aberto && _sessao.Conexao is not null ? new AplicacaoFinanceiraRepository(_sessao.Conexao).Obter(id) : null;

    private Conta? ContaDa(long id)
        => _sessao.Aberto && _sessao.Conexao is not null ? new ContaRepository(_sessao.Conexao).Obter(id) : null;

    public bool Abrir(string rota, ItemSelecionado? sobre)
    {
        var destino = RegistroTelas.Achar(rota);
        if (destino is null)
        {
            _avisos.Falha($"Rota sem destino registrado: '{rota}'. Nada foi aberto.");
            return false;
        }

        try
        {
            (_sp.GetService(typeof(UsoDeFuncoes)) as UsoDeFuncoes)?.Marcar(rota);
        }
        catch
        {
            // contagem de uso não bloqueia abrir tela.
        }

        var selecao = sobre;
        var avaliacao = destino.Avaliar(_sessao, selecao);
        // When a route needs an account and none was given, the picker opens instead of a refusal;
        // an item already of type "conta" is never redirected, which keeps a bad account from
        // looping back into the picker.
        if (!avaliacao.Pode && selecao?.Tipo != "conta" && AbreEscolhendoAConta(rota))
        {
            return AbrirAEscolhaDaConta(destino, rota);
        }

        if (!avaliacao.Pode)
        {
            // «indisponível, e diz por quê».
            _avisos.Atencao($"{destino.Rotulo}: {avaliacao.Motivo}");
            return false;
        }

        try
        {
            var contexto = new ContextoAbertura(_sp, selecao);

            // destino que NÃO abre tela (faz uma coisa e volta).
            if (destino.Acao is not null)
            {
                // Action destinations return here without touching TelaAtiva, RotaAtiva or the
                // history, so the current screen stays as it was.
                var resultado = destino.Acao(contexto);
                if (resultado.Fez)
                {
                    _avisos.Info(resultado.Mensagem ?? $"{destino.Rotulo}: feito.");
                }
                else
                {
                    _avisos.Falha(resultado.Mensagem ?? $"{destino.Rotulo}: NÃO foi feito.");
                }

                return resultado.Fez;
            }

            // a tela que sai perde a guarda de escrita antes da nova nascer.
            if (TelaAtiva is not null)
            {
                TelaAtiva.Guarda = null;
            }

            // Fabrica is non-null only by registry convention for destinations without Acao; a
            // null factory throws and ends in the catch below as a failure notice.
            TelaAtiva = destino.Fabrica!(contexto);
            TelaAtiva.Guarda = _sp.GetService(typeof(GuardaDeEscrita)) as GuardaDeEscrita;
            RotaAtiva = rota;
            Historico.Lembrar(rota);
            // The opening item is kept only when its type matches what the destination needs or
            // uses, so an unrelated selection is never shown as the subject.
            _sobreAoAbrir = sobre is not null && (sobre.Tipo == destino.PrecisaSelecao || sobre.Tipo == destino.UsaSelecao)
                ? sobre
                : null;
            // Listeners run after every field is set, so they read the new route, screen and
            // subject together.
            TelaMudou?.Invoke();
            // O aviso diz o que abriu e sobre o quê; as reticências do rótulo saem.
            var foco = SobreATela;
            _avisos.Info(foco is null ? $"Agora em: {destino.Rotulo.TrimEnd('…')}."
                : $"Agora em: {destino.Rotulo.TrimEnd('…')} — {foco.Rotulo}.");
            return true;
        }
        catch (Exception ex)
        {
            // Uma tela que falha ao abrir NÃO derruba o processo — fica dito onde está.
            _avisos.Falha($"{destino.Rotulo} não abriu: {MensagemDeErroDaBase.Para(ex, destino.Rotulo)}");
            return false;
        }
    }
}
