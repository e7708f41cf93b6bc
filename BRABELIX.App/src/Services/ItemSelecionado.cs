namespace BRABELIX.App.Services;

/// <summary>
/// O «sobre o quê» de uma tela: o tipo do item (<c>conta</c>, <c>ativo</c>, <c>bem</c>,
/// <c>cripto_ativo</c>…), o id dele na base, o rótulo que a pessoa lê e, quando há, o pedido que
/// viaja com o item (a rota viva, a competência, o filtro da lista).
/// </summary>
public sealed record ItemSelecionado(string Tipo, long Id, string Rotulo, string? Pedido = null);
