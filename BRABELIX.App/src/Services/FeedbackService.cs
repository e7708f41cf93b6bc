/*
 * Declares immutable positional records for report data: instances compare by value, and trailing
 * optional parameters default to null, or to zero for the counter, when callers omit them.
 */
namespace BRABELIX.App.Services;

public sealed record RelatoPedido(
    string InstallId,
    string Categoria,
    string Descricao,
    string AssinaturaId,
    string? Email = null,
    string? Contexto = null,
    string? Versao = null,
    string? Tela = null,
    string? Chave = null);

public sealed record RelatoStatus(
    string Protocolo,
    string Status,
    string Categoria,
    IReadOnlyList<RespostaDoRelato>? Respostas = null);

public sealed record RespostaDoRelato(string Texto, string Em);

public sealed record VersaoInfo(string VersaoAtual, string? MinimaSuportada);

public sealed record RelatoLocal(
    string Protocolo,
    string AssinaturaId,
    string Categoria,
    int RespostasVistas = 0);
