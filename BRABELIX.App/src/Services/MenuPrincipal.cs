namespace BRABELIX.App.Services;

/// <summary>Um menu da barra superior: o título e os destinos dele, na ordem do registro.</summary>
public sealed record DominioDoMenu(string Titulo, IReadOnlyList<Destino> Destinos);

/// <summary>
/// A barra de menus da janela principal, montada do <see cref="RegistroTelas.Destinos"/>: cada
/// grupo de destino é um menu, na ordem fixa da barra.
/// </summary>
public static class MenuPrincipal
{
    /// <summary>A ordem dos menus na barra.</summary>
    public static readonly IReadOnlyList<string> Ordem = new[]
    {
        "Arquivo", "Editar", "Exibir", "Lançamentos", "Cadastros", "Investimentos", "Patrimônio",
        "IRPF", "Planejamento", "Relatórios", "Agenda", "Ferramentas", "Ajuda",
    };

    /// <summary>Os menus que têm destino, na ordem da barra.</summary>
    public static IReadOnlyList<DominioDoMenu> Dominios { get; } = Ordem
        .Select(t => new DominioDoMenu(t, RegistroTelas.Destinos.Where(d => d.Grupo == t).ToList()))
        .Where(d => d.Destinos.Count > 0)
        .ToList();

    /// <summary>Onde a rota está no menu («Grupo › Rótulo»), ou <c>null</c> se ela não está em menu nenhum.</summary>
    public static string? CaminhoDe(string rota)
        => Dominios.SelectMany(d => d.Destinos).FirstOrDefault(d => d.Rota == rota) is { } destino
            ? $"{destino.Grupo} › {destino.Rotulo.TrimEnd('…')}"
            : null;
}
