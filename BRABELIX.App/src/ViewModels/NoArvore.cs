using System;
using System.Collections.Generic;
using System.Linq;
using BRABELIX.App.Services;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// Strings de ROTA da árvore da esquerda ficam no vocabulário único:
/// nada espalhado como "base:"/$"pessoa:"... pelo resto do app.
/// </summary>
static class PseudoRota
{
    public const string Base = "base:";
    public const string Pessoa = "pessoa:";
    public const string Conta = "conta:";
    /// <summary>Pedido que acompanha a rota de uma conta: abre o extrato só com o que está
    /// sem categoria.</summary>
    public const string PedidoSemCategoria = "sem-categoria";
    public const string PedidoLancamento = "lanc";
    public const string PedidoNovoLancamento = "novo";
    public const string Grupo = "grupo:";
    public const string Aplicacao = "aplicacao:";
    public const string CriptoDoExtrato = "cripto-do-extrato:";
    public const string Bem = "bem:";
    public const string Divida = "divida:";

    public static string ContaSemCategoria(long contaId) => Conta + contaId + ":" + PedidoSemCategoria;

    /// Conta + pedido (sem categoria, novo lançamento ou lançamento específico).
    public static (long Id, string? Pedido)? LerConta(string rota)
    {
        // Ordinal so the prefix match never depends on the current culture.
        if (!rota.StartsWith(Conta, StringComparison.Ordinal))
        {
            return null;
        }

        var partes = rota[Conta.Length..].Split(':');
        // The part after "conta:" up to the first ':' must be a whole number; "conta:" alone or
        // "conta:abc" gives null.
        if (!long.TryParse(partes[0], out var id))
        {
            return null;
        }

        // A specific entry needs a third, numeric part; "conta:7:lanc:x" falls through and comes
        // back with a null request, not an error.
        if (partes.Length > 2 && partes[1] == PedidoLancamento && long.TryParse(partes[2], out _))
        {
            return (id, PedidoLancamento + ":" + partes[2]);
        }

        // Any request other than the two known words is dropped to null, so "conta:7:outro" still
        // opens account 7.
        var pedido = partes.Length > 1 && partes[1] == PedidoSemCategoria ? PedidoSemCategoria
            : partes.Length > 1 && partes[1] == PedidoNovoLancamento ? PedidoNovoLancamento
            : null;

        return (id, pedido);
    }

    public static string ContaComNovoLancamento(long contaId) => Conta + contaId + ":" + PedidoNovoLancamento;

    public static string ContaComLancamento(long contaId, long lancamentoId) =>
        Conta + contaId + ":" + PedidoLancamento + ":" + lancamentoId;

    public static long? LerLancamentoDoPedido(string? pedido) =>
        pedido != null && pedido.StartsWith(PedidoLancamento + ":", StringComparison.Ordinal)
        && long.TryParse(pedido[(PedidoLancamento.Length + 1)..], out var id) ? id : null;

    public static long? LerAplicacao(string rota) =>
        rota.StartsWith(Aplicacao, StringComparison.Ordinal)
        && long.TryParse(rota[Aplicacao.Length..], out var id) ? id : null;

    /// <summary>Rota da cripto ligada a uma linha do extrato (LancamentoId).</summary>
    public static string CriptoDaLinha(long lancamentoId) =>
        CriptoDoExtrato + lancamentoId.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static long? LerCriptoDoExtrato(string rota) =>
        rota.StartsWith(CriptoDoExtrato, StringComparison.Ordinal)
        && long.TryParse(rota[CriptoDoExtrato.Length..], out var id) ? id : null;

    /// <summary>
    /// Only the route prefixes that open a page from the tree; Aplicacao, CriptoDoExtrato and the
    /// request words are left out.
    /// </summary>
    public static readonly string[] Todas =
    {
        Base, Pessoa, Conta, Grupo, Bem, Divida,
    };
}

/// <summary>
/// Um nó da árvore da esquerda, na ordem e no modelo da imagem de referência.
/// </summary>
public sealed class NoArvore
{
    // O aberto/fechado de cada nó é avisado à macro-seção dona dele (AoAbrirOuFechar).
    private bool _aberto;

    public string Estilo { get; init; } = "";

    public string RotuloComAcesso { get; init; } = "";

    public NoArvore(string rotulo, string? rota, bool habilitado, string? motivo,
        IReadOnlyList<NoArvore>? filhos = null, bool aberto = true, string? icone = null,
        string? nome = null, string? valor = null, bool ligadaAoOf = false)
    {
        Rotulo = rotulo;
        Rota = rota;
        Habilitado = habilitado;
        Motivo = motivo;
        // Set on the field, not through Aberto, so the initial state never fires AoAbrirOuFechar
        // (which is not yet assigned during construction anyway).
        _aberto = aberto;
        Icone = icone;
        // Never null, so views can iterate Filhos without a check.
        Filhos = filhos ?? new List<NoArvore>();
        RotuloComAcesso = rotulo;
        // With no name given, the label doubles as the name.
        Nome = nome ?? rotulo;
        Valor = valor;
        LigadaAoOf = ligadaAoOf;
    }

    /// <summary>A conta está casada com um cadastro da OF.</summary>
    public bool LigadaAoOf { get; }

    public string Rotulo { get; }

    /// <summary>O nome da linha; quando não vem, é o próprio rótulo.</summary>
    public string Nome { get; }

    /// <summary>O valor da linha para mostrar na tela. Pode vir seguido de uma nota de
    /// escopo — "fora: R$ 1,00" — que diz que o número não é o da linha inteira.</summary>
    public string? Valor { get; }

    /// <summary>A linha tem valor para mostrar.</summary>
    public bool TemValor => !string.IsNullOrEmpty(Valor);

    /// <summary>O valor como aparece na tela — sem a nota do final, que entra na dica.</summary>
    public string ValorNaTela
    {
        get
        {
            if (string.IsNullOrEmpty(Valor))
            {
                return "";
            }

            int corte = NotasDoTotal.Select(n => Valor.IndexOf(n, StringComparison.Ordinal))
                .Where(i => i >= 0).DefaultIfEmpty(-1).Min();
            return corte >= 0 ? Valor[..corte] : Valor;
        }
    }

    /// <summary>O que segue o valor da linha (a nota de escopo), sem o " · " que a separa.</summary>
    public string NotaDoValor
    {
        get
        {
            // Skips the three characters of " · " that every entry in NotasDoTotal starts with, so
            // this relies on each marker keeping that exact prefix.
            return !string.IsNullOrEmpty(Valor) && ValorNaTela.Length != Valor.Length
                ? Valor[(ValorNaTela.Length + 3)..]
                : "";
        }
    }

    /// <summary>A nota no formato de tela: com "·" separando do valor. "" quando não há.</summary>
    public string NotaDoValorNaTela => NotaDoValor.Length == 0 ? "" : " · " + NotaDoValor;

    /// <summary>Há nota para mostrar na tela.</summary>
    public bool TemNotaDoValor => NotaDoValor.Length > 0;

    /// <summary>A nota é de corte de ESCOPO ("fora: ").</summary>
    public bool ValorParcial => NotaDoValor.Contains("fora: ", StringComparison.Ordinal);

    /// <summary>Na dica aparece no sentido da TELA ("fora: " fica "fora deste total: ").
    /// Quando não há nota — a dica cai no valor liso.</summary>
    public string DicaDoValor => NotaDoValor.Length == 0 ? (Valor ?? "")
        : ValorNaTela + " · " + NotaDoValor.Replace("fora: ", "fora deste total: ", StringComparison.Ordinal);

    public string? Rota { get; }

    public bool Habilitado { get; }

    public string? Motivo { get; }

    /// <summary>Os nós filhos; vazio quando não há.</summary>
    public IReadOnlyList<NoArvore> Filhos { get; }

    /// <summary>Nó de pessoa.</summary>
    public bool EhPessoa => Estilo == "pessoa";

    /// <summary>Nó de faixa.</summary>
    public bool EhFaixa => Estilo == "faixa";

    /// <summary>Nó de instituição.</summary>
    public bool EhInstituicao => Estilo == "instituicao";

    public bool LinhaAcima { get; init; }

    /// <summary>A marca da instituição da linha, quando houver.</summary>
    public BRABELIX.App.Services.MarcaDaInstituicao? Marca { get; init; }

    /// <summary>Tem marca para mostrar.</summary>
    public bool TemMarca => Marca != null;

    /// <summary>O ícone da linha — separado da marca.</summary>
    public string? Icone { get; }

    /// <summary>Tem ícone para mostrar — `Icone` preenchido.</summary>
    public bool TemIcone => Icone != null;

    /// <summary>Tem ícone E não é marca.</summary>
    public bool MostraIcone => TemIcone && Marca == null;

    /// <summary>
    /// The note goes through DicaDoValor so the tooltip shows "fora deste total: " in place of the
    /// short form.
    /// </summary>
    public string? Dica => (Motivo ?? Rotulo) + (LigadaAoOf ? " · ligada ao Open Finance" : "") + (NotaDoValor.Length > 0 ? " · " + DicaDoValor : "");

    /// <summary>O rótulo seguido do motivo: "conformidade — Atualizado".</summary>
    public string? RotuloComMotivo =>
        Motivo is { Length: > 0 } motivo ? $"{Rotulo} — {motivo}" : Rotulo;

    /// <summary>
    /// A node with no route is a section header and opens nothing.
    /// </summary>
    public bool ESecao => Rota == null;

    public bool Aberto
    {
        get => _aberto;
        set
        {
            // Setting the same value again raises no AoAbrirOuFechar, so the owning section is
            // told only of real changes.
            if (_aberto == value)
            {
                return;
            }

            _aberto = value;
            AoAbrirOuFechar?.Invoke(value);
        }
    }

    /// <summary>Avisa o dono (a macro-seção que criou este nó) que ele abriu ou fechou.</summary>
    public Action<bool>? AoAbrirOuFechar { get; init; }

    /// <summary>A dica do nome; quando não vem, é o próprio nome.</summary>
    public string DicaDoNome
    {
        // An explicit null from the initializer also falls back to Nome.
        get => _dicaDoNome ?? Nome;
        init => _dicaDoNome = value;
    }

    private readonly string? _dicaDoNome;

    /// <summary>
    /// Both markers must begin with " · ", the three characters NotaDoValor cuts off.
    /// </summary>
    private static readonly string[] NotasDoTotal = { " · fora: ", " · inclui " };
}
