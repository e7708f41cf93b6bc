using System.Collections.Generic;

namespace BRABELIX.App.Services;

/// <summary>Descrição vetorial do logotipo BRABELIX.</summary>
/// <param name="X">Origem horizontal do desenho.</param>
/// <param name="Y">Origem vertical do desenho.</param>
/// <param name="Largura">Largura do desenho.</param>
/// <param name="Altura">Altura do desenho.</param>
/// <param name="Formas">Formas que compõem o desenho.</param>
public sealed record DesenhoDoLogo(
    double X,
    double Y,
    double Largura,
    double Altura,
    IReadOnlyList<FormaDoLogo> Formas);
