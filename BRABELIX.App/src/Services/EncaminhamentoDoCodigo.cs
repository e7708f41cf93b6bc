namespace BRABELIX.App.Services;

/// <summary>
/// O lugar, no sistema, onde mora o bem de um código de Bens e direitos. Quem nomeia
/// (<see cref="CodigoDeBensDaAjuda.Nome(string?)"/>) não sabe disso; o F1 e os botões de ir da Janela de
/// Ajuda usam este encaminhamento.
/// </summary>
/// <param name="Onde">O tipo de lugar onde o bem mora.</param>
/// <param name="Rota">A telinha do lugar, para o botão "Abrir ...".</param>
/// <param name="Tela">O nome da telinha, para a frase e para o rótulo do botão.</param>
/// <param name="RotaAlternativa">Onde mais esse bem aparece, quando aparece em dois lados do sistema.</param>
/// <param name="TelaAlternativa">O nome dessa outra telinha.</param>
/// <param name="FraseAlternativa">A frase que explica a alternativa.</param>
public sealed record EncaminhamentoDoCodigo(
    OndeMoraOCodigo Onde,
    string? Rota = null,
    string? Tela = null,
    string? RotaAlternativa = null,
    string? TelaAlternativa = null,
    string? FraseAlternativa = null);
