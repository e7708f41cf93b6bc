namespace BRABELIX.App.Services;

/// <summary>
/// The page of the IRPF help (Ajuda do IRPF 2026) where each block of the Bens e Direitos code menu
/// stands, kept in GrupoDeBens.Pagina and CodigoDeBem.Pagina. The first commit names the blocks but
/// not their pages; all point at p. 183, the page the program already cites for the Bens e Direitos
/// codes (BensListaViewModel).
/// </summary>
public static class CodigoApropriado
{
    public const int BensDireitosGrupo01 = 183;
    public const int BensDireitosGrupo02 = 183;
    public const int BensDireitosGrupo03 = 183;
    public const int BensDireitosGrupo04 = 183;
}
