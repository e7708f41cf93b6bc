namespace BRABELIX.Data.Domain;

/// <summary>
/// As fatias do orçamento.
///
/// <para><see cref="Essencial"/>, <see cref="Lazer"/> e
/// <see cref="Compromisso"/> são os bolos que somam o total de gasto.
/// <see cref="Investimento"/> NÃO é gasto: é a fatia do que vira
/// patrimônio. <see cref="ForaDaCesta"/> nunca entra em lugar nenhum:
/// imposto, multa, entrada, dinheiro que só troca de bolso.</para>
/// </summary>
public static class NaturezaDoOrcamento
{
    /// <summary>
    /// The lists and switches below compare these values by exact text.
    /// </summary>
    public const string Essencial = "essencial";
    public const string Lazer = "lazer";
    public const string Compromisso = "compromisso";
    public const string Investimento = "investimento";
    public const string ForaDaCesta = "fora_da_cesta";

    /// <summary>Os três bolos do gasto — <see cref="Investimento"/> NÃO
    /// entra aqui.</summary>
    public static readonly IReadOnlyList<string> DeGasto =
    [
        Essencial, Lazer, Compromisso
    ];

    /// <summary>As quatro fatias que o projetista monta —
    /// <see cref="ForaDaCesta"/> não entra.</summary>
    public static readonly IReadOnlyList<string> Todos =
    [
        Essencial, Lazer, Compromisso, Investimento
    ];

    /// <summary>
    /// Accepts Investimento, which is a slice but not spending. Only DeGasto tells spending apart.
    /// Null and ForaDaCesta give false.
    /// </summary>
    public static bool EhFatia(string? v) => v != null && Todos.Contains(v);

    /// <summary>
    /// An unknown value comes back unchanged, so an unexpected code is shown as itself instead of
    /// throwing.
    /// </summary>
    public static string Rotulo(string n) => n switch
    {
        Essencial => "Essencial",
        Lazer => "Lazer",
        Compromisso => "Compromisso",
        Investimento => "Investimento",
        ForaDaCesta => "fora da cesta do orçamento",
        _ => n,
    };

    public static string Explicacao(string n) => n switch
    {
        Essencial => "o que a casa precisa para funcionar",
        Lazer => "o que dá para adiar sem quebrar nada",
        Compromisso => "parcela contratada — ⚠\uFE0F sai todo mês, queira você ou não",
        Investimento => "o que vira patrimônio — 🔑 e sai ANTES do bolo de gasto",
        ForaDaCesta => "Não se orça: imposto, multa, entrada, dinheiro trocando de bolso",
        _ => n,
    };
}
