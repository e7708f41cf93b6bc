namespace BRABELIX.Data.Domain;

/// <summary>
/// Política de custo por bem (M013): custo TOTAL pago ou CONSERVADOR (só a parte financiada).
/// Gravada na coluna bem.politica_custo como "total" / "conservador".
/// </summary>
public enum PoliticaCusto { TotalPago, Conservador }

/// <summary>Extensões da enum PoliticaCusto: ToDb/Parse.</summary>
public static class PoliticaCustoX
{
    public static string ToDb(this PoliticaCusto p) => p == PoliticaCusto.Conservador ? "conservador" : "total";
    /// <summary>
    /// Any text other than "conservador", including null or "total", parses as TotalPago. ToDb
    /// writes "total" for every value that is not Conservador, so the pair round-trips.
    /// </summary>
    public static PoliticaCusto Parse(string? s) => s == "conservador" ? PoliticaCusto.Conservador : PoliticaCusto.TotalPago;
}

/// <summary>Tipos canônicos de componente de custo e a regra de quais entram no custo apurado.</summary>
public static class TiposComponenteCusto
{
    public const string Entrada = "entrada";
    public const string Amortizacao = "amortizacao";
    public const string Juros = "juros";
    public const string Seguro = "seguro";
    public const string Tarifa = "tarifa";
    public const string Multa = "multa";
    public const string CustoAquisicao = "custo_aquisicao";
    public const string Parcela = "parcela";
    public const string Benfeitoria = "benfeitoria";
    public const string ItbiEscritura = "itbi_escritura";

    /// <summary>Conta este tipo em custo_apurado sob a política informada? Multa nunca entra.</summary>
    public static bool Conta(string tipo, PoliticaCusto politica) => tipo != Multa;
}

/// <summary>
/// Calendário das datas digitadas: uma data só é aceita se existir no calendário
/// (nada de 31 de fevereiro) e estiver entre 1900 e 2100.
/// </summary>
public static class DataCalendario
{
    /// <summary>Data ISO (yyyy-MM-dd) real, entre 1900 e 2100? Textos inválidos nunca passam.</summary>
    public static bool EhValida(string? data)
        => data is not null && DateTime.TryParseExact(data, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
               System.Globalization.DateTimeStyles.None, out var d)
           && d.Year >= 1900 && d.Year <= 2100;

    /// <summary>Competência do cartão (yyyy-MM) real, entre 1900 e 2100? "2026-13" não passa.</summary>
    public static bool EhCompetencia(string? competencia)
        => competencia is not null && DateTime.TryParseExact(competencia, "yyyy-MM",
               System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dc)
           && dc.Year >= 1900 && dc.Year <= 2100;

    /// <summary>A mesma defesa para o SQL, por coluna. SQLite não tem cast que falhe, só coerção silenciosa;
    /// <c>date(julianday(x)) = x</c> recusa datas inexistentes (2026-06-31 vira 2026-07-01, ≠) e o intervalo
    /// limita a 1900–2100. coluna é fixo em chamadores internos.</summary>
    public static string SqlLente(string coluna) =>
        $"(COALESCE(date(julianday({coluna})) = {coluna}, 0) " +
        $"AND {coluna} >= '1900-01-01' AND {coluna} <= '2100-12-31')";

    /// <summary>A mesma lente, restrita às contas em reais (moeda 'BRL') de pessoas físicas.
    /// colunaConta é fixo em chamadores internos.</summary>
    public static string SqlLenteEmReais(string colunaData, string colunaConta) =>
        SqlLente(colunaData) + " AND " + colunaConta + " IN (SELECT k.id FROM conta k LEFT JOIN pessoa pk ON pk.id = k.pessoa_id " +
        "WHERE COALESCE(k.moeda,'BRL') = 'BRL' AND COALESCE(pk.natureza,'fisica') <> 'juridica')";
}

/// <summary>
/// O que o consolidado esconde, dito por extenso: contas ocultas e encerradas (todas somadas),
/// encerradas que ainda têm saldo e contas em moeda estrangeira sem cotação, que ficam fora do total.
/// </summary>
public sealed record DeclaracaoDoConsolidado(
    int Contas, int Ocultas, int Encerradas, decimal SaldoDasEncerradas,
    IReadOnlyList<(string Nome, decimal Saldo)> EncerradasComSaldo,
    IReadOnlyList<(string Nome, decimal Saldo, string Moeda)>? SemCotacao = null)
{
    /// <summary>
    /// This property replaces the positional parameter so that a null list becomes empty. Frase and
    /// callers can then read Count without a null check.
    /// </summary>
    public IReadOnlyList<(string Nome, decimal Saldo, string Moeda)> SemCotacao { get; init; } =
        SemCotacao ?? Array.Empty<(string, decimal, string)>();

    /// <summary>
    /// True when at least one closed account still has a balance, independent of Frase.
    /// </summary>
    public bool AlertaDeEncerradaComSaldo => EncerradasComSaldo.Count > 0;
    public string Frase
    {
        get
        {
            var partes = new List<string>();
            if (Ocultas > 0) partes.Add($"{Ocultas} oculta{(Ocultas > 1 ? "s" : "")}");
            if (Encerradas > 0) partes.Add($"{Encerradas} encerrada{(Encerradas > 1 ? "s" : "")}");
            // The "todas somadas" suffix appears only when there are hidden or closed accounts.
            // For example, Ocultas=2 and Encerradas=1 gives "2 ocultas · 1 encerrada, todas
            // somadas". With neither and no foreign accounts, the phrase is an empty string.
            var frase = partes.Count == 0 ? "" : string.Join(" · ", partes) + ", todas somadas";
            if (SemCotacao.Count > 0)
            {
                // Balances are formatted in pt-BR, so 1234.5 shows as "1.234,50".
                var pt = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
                // The separator is added only when there is earlier text, so the phrase never
                // starts with " · ".
                frase += (frase.Length > 0 ? " · " : "")
                    + $"{SemCotacao.Count} conta{(SemCotacao.Count > 1 ? "s" : "")} em moeda estrangeira sem cotação, fora do total (" +
                      string.Join(", ", SemCotacao.Select(x => $"{x.Nome}: {x.Saldo.ToString("N2", pt)} {x.Moeda}")) +
                      ") — grave a cotação da moeda em Exterior";
            }
            return frase;
        }
    }
}

/// <summary>
/// Idade e a Lei 9.250/1995, art. 35: filho e enteado são dependentes com menos de 21 anos,
/// até 24 se cursando ensino superior ou escola técnica, ou de qualquer idade quando
/// incapacitados para o trabalho. Apenas avisa; não remove nenhum dependente.
/// </summary>
public static class DependenciaLegal
{
    public const int LimiteGeral = 21;
    public const int LimiteEstudante = 24;

    /// <summary>Idade em anos em <paramref name="dataIso"/>. null se qualquer data for inválida ou a data for anterior ao nascimento.</summary>
    public static int? IdadeEm(string? nascimentoIso, string dataIso)
    {
        // A null birth date becomes an empty string, so it fails validation and the method returns
        // null instead of throwing. Both dates pass the yyyy-MM-dd check before the Parse calls
        // below, so those calls cannot fail on format.
        if (!DataCalendario.EhValida(nascimentoIso ?? "") || !DataCalendario.EhValida(dataIso)) return null;
        var n = DateTime.Parse(nascimentoIso!, System.Globalization.CultureInfo.InvariantCulture);
        var d = DateTime.Parse(dataIso, System.Globalization.CultureInfo.InvariantCulture);
        // A reference date before the birth date gives no age at all, rather than a negative one.
        if (d < n) return null;
        var idade = d.Year - n.Year;
        // Subtract a year if this year's birthday has not yet come. For example, someone born
        // 2005-03-10 is 21 − 1 = 20 on 2026-03-09. For a 29 February birth in a non-leap year,
        // AddYears lands on 28 February, so the birthday counts from that day.
        if (d < n.AddYears(idade)) idade--;
        return idade;
    }

    /// <summary>O limite de idade só vale para dependente de grau 1 — filho ou enteado; os demais
    /// papéis não têm limite e não recebem o alerta.</summary>
    public static bool TemLimiteDeIdade(string? papel) => papel == "dependente_filho" || papel == "dependente_enteado";

    /// <summary>O texto do alerta, ou null quando não se aplica (menor de 21, ou papel sem limite).
    /// 20→null, 21–23→limite geral, 24 ou mais→limite de estudante.</summary>
    public static string? Alerta(string? nascimentoIso, string dataIso, string? papel = null)
    {
        // A null role skips the role filter, so the age check applies to anyone. A role that is
        // given but has no limit never gets an alert.
        if (papel is not null && !TemLimiteDeIdade(papel)) return null;
        var idade = IdadeEm(nascimentoIso, dataIso);
        // Invalid or out-of-order dates give no alert, the same as being under 21.
        if (idade is null || idade < LimiteGeral) return null;

        // Ages 21 to 23 get the general-limit message. From 24 on, the student limit has also
        // passed.
        if (idade < LimiteEstudante)
            return $"⚠️ Tem {idade} anos — passou do limite geral de {LimiteGeral} (Lei 9.250/1995, art. 35). " +
                   $"Continua dependente até os {LimiteEstudante} se estiver cursando ensino superior ou " +
                   "escola técnica; fora disso, encerre a dependência na data certa — o BRABELIX não remove ninguém.";

        return $"⚠️ Tem {idade} anos — passou do limite de {LimiteEstudante} (Lei 9.250/1995, art. 35). " +
               "Como dependente, só continua se for incapacitado para o trabalho. Confira e, se for o caso, " +
               "encerre a dependência na data certa — o BRABELIX não remove ninguém.";
    }
}

/// <summary>
/// Base dos erros do domínio: cada um carrega a operação que falhou e uma mensagem para o usuário.
/// </summary>
public abstract class DomainException : Exception
{
    public string Operation { get; }
    /// <summary>
    /// Operation is a short label for the failing operation, kept apart from the user-facing
    /// message.
    /// </summary>
    protected DomainException(string operation, string message) : base(message) { Operation = operation; }
}

/// <summary>
/// Exclusão de entidade pai que ainda tem registros vinculados.
/// </summary>
public sealed class FkRestrictException : DomainException
{
    public string Entidade { get; }
    public FkRestrictException(string entidade)
        : base("Excluir", $"Não é possível excluir: há registros vinculados a este(a) {entidade}.")
    {
        Entidade = entidade;
    }
}

/// <summary>
/// Transferência entre contas de moedas diferentes (ex: BRL → USD).
/// </summary>
public sealed class CrossMoedaException : DomainException
{
    public string MoedaOrigem { get; }
    public string MoedaDestino { get; }
    public CrossMoedaException(string moedaOrigem, string moedaDestino)
        : base("Transferencia.Criar",
            $"Transferência entre moedas diferentes ({moedaOrigem} → {moedaDestino}) não é suportada nesta " +
            "versão. Registre como duas operações (saída e entrada) com a conversão explícita.")
    {
        MoedaOrigem = moedaOrigem;
        MoedaDestino = moedaDestino;
    }
}

/// <summary>
/// Posição insuficiente para venda.
/// </summary>
public sealed class PosicaoInsuficienteException : DomainException
{
    public PosicaoInsuficienteException(string ticker)
        : base("Posicao", $"Venda além da posição disponível de {ticker} na data — a quantidade vendida excede a mantida.")
    { }
}

/// <summary>
/// Inserção que viola uma chave única de negócio.
/// </summary>
public sealed class RegistroDuplicadoException : DomainException
{
    public string Entidade { get; }
    public RegistroDuplicadoException(string entidade, string chave)
        : base("Inserir", $"Já existe um registro de {entidade} para {chave}.")
    { Entidade = entidade; }
}

/// <summary>
/// Tentativa de alterar o valor declarado, que é imutável.
/// </summary>
public sealed class DeclaradoImutavelException : DomainException
{
    public DeclaradoImutavelException()
        : base("Apuracao", "O valor DECLARADO é imutável (foi entregue à Receita). Recompute só altera o computado.") { }
}
