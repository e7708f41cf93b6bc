using BRABELIX.App.ViewModels;

namespace BRABELIX.App.Services;

/// <summary>
/// Um lugar para onde o usuário pode ir: uma tela a abrir ou uma ação a executar.
///
/// A lista inteira mora em <see cref="RegistroTelas.Destinos"/>.
/// </summary>
/// <param name="Fabrica"><c>null</c>: a rota está prevista mas a tela ainda não foi feita.</param>
/// <param name="PrecisaBanco">A tela lê dados da base — precisa de uma base aberta.</param>
/// <param name="Acao">
/// O destino é <i>fazer</i> algo que termina onde está, não abrir uma tela.
/// </param>
/// <param name="PrecisaSelecao">
/// <c>null</c>: a tela vale por si. Um valor, e o destino exige um item selecionado desse tipo.
/// </param>
/// <param name="FaltaNoDi">O serviço que ainda falta para o destino ficar disponível.</param>
/// <param name="Oferece"><c>conta</c>, <c>ativo</c>, <c>bem</c> ou <c>cripto_ativo</c> — o tipo de item que
/// esta tela lista para seleção.</param>
/// <param name="Tela">A tela instalável que este destino representa, quando há uma.</param>
public sealed record Destino(
    string Rota,
    string Rotulo,
    string Grupo,
    Func<ContextoAbertura, ViewModelBase>? Fabrica = null,
    // True unless said otherwise: every destination of RegistroTelas that works without a base
    // passes false, and the factories' Conexao expects the Navegador to have refused the others.
    bool PrecisaBanco = true,
    Func<ContextoAbertura, ResultadoDaAcao>? Acao = null,
    string? PrecisaSelecao = null,
    string? Entidade = null,
    string? FaltaNoDi = null,
    string? Oferece = null,
    Type? Tela = null,
    string? UsaSelecao = null)
{
    /// <summary>
    /// Only the four types that Oferece documents get a gendered article; any other type reads as
    /// "um item".
    /// </summary>
    private static string Artigo(string tipo) => tipo switch
    {
        "conta" => "uma conta",
        "ativo" => "um ativo",
        "bem" => "um bem",
        "cripto_ativo" => "um cripto-ativo",
        _ => "um item",
    };

    /// <summary>
    /// Scans the whole destination registry on every refusal and takes the first screen that offers
    /// the type, so the registry's order decides which label is named.
    /// </summary>
    private static string Ofertante(string tipo)
    {
        var ofertante = RegistroTelas.Destinos.FirstOrDefault(d => d.Oferece == tipo);
        return ofertante is not null
            ? " A lista está em «" + ofertante.Rotulo + "»."
            : " E hoje nenhuma tela lista isso — a tela de seleção ainda não existe.";
    }

    /// <summary>Diz se o destino pode ser aberto agora, e, se não, por quê.</summary>
    public Disponibilidade Avaliar(SessaoBanco sessao, ItemSelecionado? selecionado)
    {
        // This is checked first: a route with no screen reports that even when no database is
        // open.
        if (Fabrica is null && Acao is null)
            return Disponibilidade.Nao(FaltaNoDi is null
                ? "Ainda não implementada — o destino existe, a tela não."
                : "Esta tela ainda não está disponível nesta versão (falta o serviço " + FaltaNoDi + ").");
        if (PrecisaBanco && !sessao.Aberto)
            return Disponibilidade.Nao("Abra ou crie uma base de dados: esta tela lê dados da base.");
        // With nothing selected the comparison is null != PrecisaSelecao, so it refuses; a
        // selection of some other type also refuses.
        if (PrecisaSelecao is not null && selecionado?.Tipo != PrecisaSelecao)
            return Disponibilidade.Nao("Selecione " + Artigo(PrecisaSelecao)
                + " primeiro — esta tela é sempre sobre algo, e o BRABELIX não escolhe por você."
                + Ofertante(PrecisaSelecao));
        return Disponibilidade.Ok;
    }
}
