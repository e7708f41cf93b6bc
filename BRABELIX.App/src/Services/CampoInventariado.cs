using System.Collections.Generic;

namespace BRABELIX.App.Services;

/// <summary>
/// <para>Um campo da fonte, para a tela onde o operador confirma o de-para.</para>
/// <para>Precisa de mais do que a lista de nomes para ser escolhido: o <i>onde</i> ele aparece
/// (<see cref="Caminho"/>) e com que frequência (<see cref="Presentes"/>).</para>
/// <para>O campo pode levar também os <b>valores</b> que o percorrem
/// (<see cref="Valores"/>), com a contagem de cada um.</para>
/// </summary>
public sealed record CampoInventariado(
    string Fonte,
    string Caminho,
    int Presentes,
    int Registros,
    string Exemplo,
    bool Usado,
    IReadOnlyDictionary<string, int>? Valores = null);
