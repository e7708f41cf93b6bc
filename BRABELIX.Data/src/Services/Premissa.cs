namespace BRABELIX.Data.Services;

/// <summary>
/// Uma premissa da projeção: o valor, de onde ele veio e por quê.
/// 
/// As três origens:
/// - <b>dado</b>   — veio da base, e a base é confiável.
/// - <b>usuario</b> — declarado (ou a declarar) pelo usuário; o sistema não inventa.
/// - <b>piso</b>   — valor que a pergunta não alcança: piso documentado, fonte registrada, nunca inventado.
/// </summary>
public sealed record Premissa(
    decimal Valor,
    string  Origem,
    string? Porque = null)
{
    /// <summary>Veio da base, e a base é confiável.</summary>
    public const string Dado = "dado";
    /// <summary>O usuário não declarou; o sistema não inventa. Vira pergunta na etapa 3.</summary>
    public const string Usuario = "usuario";
    /// <summary>Valor que a pergunta não alcança — piso documentado, fonte registrada, nunca inventado.</summary>
    public const string Piso = "piso";

    /// <summary>
    /// Exact, case-sensitive comparison: an Origem that differs from the constants in spelling or
    /// case makes all three flags false. At most one flag is true at a time, since the three
    /// constants differ.
    /// </summary>
    public bool DoDado    => Origem == Dado;
    public bool DoUsuario => Origem == Usuario;
    public bool EhPiso    => Origem == Piso;

    /// <summary>
    /// O usuário informou o valor — vira declaração dele. A origem do dado some: quem passa a
    /// responder é o usuário.
    /// </summary>
    public Premissa ComoDoUsuario(decimal valor) => new(valor, Usuario);
}
