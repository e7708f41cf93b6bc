using BRABELIX.Data.Migration.Migrations;

namespace BRABELIX.Data.Migration;

/// <summary>
/// Registro das migrations, descobertas por reflexão neste assembly.
/// A ordem de aplicação segue o <see cref="IMigration.Version"/>.
/// </summary>
public static class EsquemaBrabelix
{
    /// <summary>Todas as migrations, na ordem de aplicação.</summary>
    public static IReadOnlyList<IMigration> Todas => _todas.Value;

    /// <summary>A maior <see cref="IMigration.Version"/> entre todas as migrations, inclusive as auxiliares.</summary>
    public static int VersaoAlvo => Todas.Count == 0 ? 0 : Todas.Max(m => m.Version);

    /// <summary>
    /// Apenas as migrations do esquema principal. Uma versão ≥ 9000 é a dos esquemas auxiliares, aplicados
    /// à parte; essas ficam fora desta lista e de <see cref="VersaoAplicavel"/>.
    /// </summary>
    public static IReadOnlyList<IMigration> Aplicaveis => Todas.Where(m => m.Version < 9000).ToList();

    /// <summary>A versão de esquema principal esperada — o maior dos <see cref="Aplicaveis"/>.</summary>
    public static int VersaoAplicavel => Aplicaveis.Count == 0 ? 0 : Aplicaveis.Max(m => m.Version);

    /// <summary>
    /// Descobre as migrations POR REFLEXÃO: qualquer <see cref="IMigration"/> concreta deste assembly entra,
    /// sem precisar de registro manual. O assembly é a lista.
    /// </summary>
    private static IReadOnlyList<IMigration> Descobrir()
    {
        // Each concrete IMigration here needs a public parameterless constructor, or
        // Activator.CreateInstance throws on the first read of Todas. Sorting by Version fixes the
        // apply order.
        var lista = typeof(IMigration).Assembly.GetTypes()
            .Where(t => typeof(IMigration).IsAssignableFrom(t) && t is { IsAbstract: false, IsInterface: false })
            .Select(t => (IMigration)Activator.CreateInstance(t)!)
            .OrderBy(m => m.Version).ToList();

        // Duas migrations numa mesma versão deixariam a ordem de aplicação INDEFINIDA. Falha aqui, no
        // primeiro acesso à lista.
        var repetida = lista.GroupBy(m => m.Version).FirstOrDefault(g => g.Count() > 1);
        if (repetida is not null)
        {
            throw new InvalidOperationException(
                $"Duas migrations com Version = {repetida.Key}: {string.Join(", ", repetida.Select(m => m.GetType().Name))}. "
                + "A ordem de aplicação ficaria indefinida.");
        }
        return lista;
    }

    /// <summary>
    /// As migrations até (e incluindo) uma versão — para montar um banco DE UM ESTADO ANTERIOR e então
    /// conferir o que uma migration nova faz sobre ele.
    /// </summary>
    public static IReadOnlyList<IMigration> Ate(int versao) => Todas.Where(m => m.Version <= versao).ToList();

    /// <summary>
    /// Lazy runs Descobrir on the first read of Todas. In the default thread-safe mode, an
    /// exception from it is cached and rethrown on every later read.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<IMigration>> _todas = new(Descobrir);
}
