namespace BRABELIX.Data.Domain;

/// <summary>
/// Tamanho máximo de um NOME digitado pelo projetista.
/// </summary>
public static class LimiteDeNome
{
    public const int Max = 50;

    /// <summary>Recusa; <c>null</c> quando o nome cabe.
    /// O <paramref name="oQue"/> nomeia o campo ("plano", "bem", "meta"…) para a
    /// mensagem dizer onde apertar.</summary>
    public static string? Recusa(string? nome, string oQue = "nome")
    {
        // Null counts as empty and is never refused. Leading and trailing spaces don't count
        // toward the limit.
        string n = (nome ?? "").Trim();
        // Exactly 50 characters passes and 51 is refused. Length counts UTF-16 units, so one emoji
        // can count as two.
        if (n.Length > Max)
        {
            return $"O {oQue} tem {n.Length} caracteres e o limite é {Max}. " +
                   "Encurte antes de gravar.";
        }
        return null;
    }
}

/// <summary>
/// Horizonte de uma META de objetivo — o <b>PRAZO</b> em que o projetista
/// quer ver aquela conta ANDAR.
///
/// <para>Só o horizonte longo entra na projeção de independência
/// financeira.</para>
/// </summary>
public static class HorizonteDaMeta
{
    public const string Curto = "curto";

    public const string Medio = "medio";

    public const string Longo = "longo";

    public static readonly IReadOnlyList<string> Todos = [Curto, Medio, Longo];

    /// <summary>O rótulo que o usuário lê no quadro.</summary>
    public static string Rotulo(string? horizonte) => horizonte switch
    {
        Curto => "Curto prazo (até 12 meses)",
        Medio => "Médio prazo (de 1 a 5 anos)",
        Longo => "Longo prazo (mais de 5 anos)",
        _ => horizonte ?? "",
    };

    /// <summary>Até 12 meses o horizonte é curto.</summary>
    public const int MesesCurto = 12;

    /// <summary>Acima de 60 meses o horizonte é longo.</summary>
    public const int MesesMedio = 60;

    /// <summary>A sugestão derivada do PRAZO da meta, em meses inteiros
    /// entre hoje e a data-alvo; <c>null</c> sem datas válidas.</summary>
    public static string? SugerirPorPrazo(string? dataAlvoIso, string hojeIso)
    {
        if (dataAlvoIso is null || !DataCalendario.EhValida(dataAlvoIso)
            || !DataCalendario.EhValida(hojeIso))
        {
            return null;          // sem data válida, não se sugere — escolhe-se
        }

        int meses = MesesEntre(hojeIso, dataAlvoIso);
        // Worked ranges: 0 to 12 months gives Curto, 13 to 60 gives Medio, and 61 or more gives
        // Longo.
        if (meses <= MesesCurto) return Curto;
        if (meses > MesesMedio) return Longo;
        return Medio;
    }

    /// <summary>Meses inteiros entre duas datas — um mês só conta depois de
    /// completo; nunca negativo.</summary>
    public static int MesesEntre(string deIso, string ateIso)
    {
        // Parse throws on text it cannot read. MesesEntre has no null fallback of its own.
        DateOnly de = DateOnly.Parse(deIso, System.Globalization.CultureInfo.InvariantCulture);
        DateOnly ate = DateOnly.Parse(ateIso, System.Globalization.CultureInfo.InvariantCulture);
        int meses = (ate.Year - de.Year) * 12 + (ate.Month - de.Month);
        // From day 31 of one month to day 29 of the next, the month fields differ by 1 but the
        // count drops to 0.
        if (ate.Day < de.Day) meses--;   // mês de calendário completo, não o mês cruzado
        // A target before today clamps to 0, which SugerirPorPrazo then turns into Curto.
        return meses < 0 ? 0 : meses;
    }

    /// <summary>Só a longa entra na projeção de independência financeira.</summary>
    public static bool EntraNaProjecao(string? horizonte) => horizonte == Longo;

    /// <summary>O efeito de cada horizonte sobre a projeção,
    /// para o cadastro dizer o que a escolha muda.</summary>
    public static string Consequencia(string? horizonte) => horizonte switch
    {
        Curto => "Liquidez imediata · fora da projeção de independência",
        Medio => "Conservador/misto · fora da projeção de independência",
        Longo => "Carteira completa · entra na projeção de independência",
        _ => "",
    };
}
