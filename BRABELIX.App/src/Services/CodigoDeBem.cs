/*
 * Immutable record for one asset code within a group, with defaults for its optional document and
 * detail fields.
 */
namespace BRABELIX.App.Services;

public sealed record CodigoDeBem(
    string Grupo,
    string Codigo,
    string Nome,
    int Pagina,
    DocumentoDoCodigo Documento = DocumentoDoCodigo.Nenhum,
    bool DocumentoObrigatorio = false,
    string Discriminar = "",
    bool SempreNoBrasil = false)
{
    /// <summary>
    /// Joins group and code with a dot, so Grupo "01" and Codigo "02" give "01.02".
    /// </summary>
    public string GrupoECodigo => Grupo + "." + Codigo;

    public override string ToString() => Codigo + " – " + Nome;
}
