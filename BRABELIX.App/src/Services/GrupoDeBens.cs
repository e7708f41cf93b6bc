/*
 * Immutable record for an asset group; ToString joins group and name with a dash.
 */
namespace BRABELIX.App.Services;

public sealed record GrupoDeBens(string Grupo, string Nome, int Pagina)
{
    public override string ToString() => Grupo + " – " + Nome;
}
