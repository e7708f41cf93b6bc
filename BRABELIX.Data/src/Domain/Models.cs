namespace BRABELIX.Data.Domain;

/// <summary>Conta bancária.</summary>
public sealed record Conta(
    long Id, string Nome, string Tipo, string Moeda, string? Instituicao, bool Ativa, string CriadoEm,
    long? MoedaId = null, int? DiaFechamento = null, int? DiaVencimento = null, decimal? Limite = null,
    string? ArquivadaEm = null, string? EncerradaEm = null, bool Oculta = false,
    string? Agencia = null, string? Numero = null, long? InstituicaoId = null)
{
    /// <summary>Intervalos de arquivamento já encerrados, no formato "inicio>fim" separados por ';'.</summary>
    public string? IntervalosArquivada { get; init; }

    public static Conta Nova(string nome, string tipo, string moeda = "BRL", string? instituicao = null) =>
        new(0, nome, tipo, moeda, instituicao, true, "");

    /// <summary>Cria um cartão de crédito.</summary>
    public static Conta NovoCartao(string nome, int diaFechamento, int diaVencimento, decimal? limite = null,
        string moeda = "BRL", string? instituicao = null) =>
        new(0, nome, "cartao", moeda, instituicao, true, "",
            DiaFechamento: diaFechamento, DiaVencimento: diaVencimento, Limite: limite);

    /// <summary>A conta está encerrada quando está inativa ou tem data de encerramento.</summary>
    public bool Encerrada => !Ativa || EncerradaEm is not null;

    /// <summary>Dia ISO do fim do ciclo de vida (o que aconteceu primeiro, arquivada ou encerrada), ou null
    /// se ela segue viva.</summary>
    public string? FimDoCicloDeVida
    {
        get
        {
            string? a = ArquivadaEm is not null && ArquivadaEm.Length >= 10 ? ArquivadaEm[..10] : null;
            string? e = EncerradaEm is not null && EncerradaEm.Length >= 10 ? EncerradaEm[..10] : null;
            if (a is null) return e;
            if (e is null) return a;
            // When the two days are equal, the archive day is returned.
            return string.CompareOrdinal(a, e) <= 0 ? a : e;
        }
    }

    /// <summary>Se a conta existia no corte informado (comparação ordinal sobre o texto ISO).</summary>
    public bool ExistiaEm(string corteIso) =>
        ExistiaEm(Ativa, ArquivadaEm, EncerradaEm, corteIso, IntervalosArquivada);

    /// <summary>Intervalos de arquivamento fechados, ordenados pelo início.</summary>
    public IReadOnlyList<(string Inicio, string Fim)> VidasAnteriores => Intervalos(IntervalosArquivada);

    private static IReadOnlyList<(string Inicio, string Fim)> Intervalos(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return Array.Empty<(string, string)>();
        var r = new List<(string, string)>();
        foreach (var p in texto.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            int i = p.IndexOf('>');
            // Entries without '>' or with fewer than 10 characters on either side are skipped.
            // Only the first 10 characters of each side are kept.
            if (i >= 10 && p.Length - i - 1 >= 10) r.Add((p[..10], p.Substring(i + 1, 10)));
        }
        // Ordinal order on ISO day text is chronological order.
        r.Sort((x, y) => string.CompareOrdinal(x.Item1, y.Item1));
        return r;
    }

    private static bool EstavaArquivadaEm(string? intervalos, string corteIso)
    {
        // The time part is dropped so that only the day is compared.
        string dia = corteIso.Length >= 10 ? corteIso[..10] : corteIso;
        foreach (var (i, f) in Intervalos(intervalos))
            if (string.CompareOrdinal(i, dia) <= 0 && string.CompareOrdinal(dia, f) < 0) return true;
        return false;
    }

    /// <summary>A regra, estática sobre os campos.</summary>
    public static bool ExistiaEm(bool ativa, string? arquivadaEm, string? encerradaEm, string corteIso, string? intervalosArquivada = null)
    {
        // Past archive intervals are checked first, so they exclude even an account that is active
        // now.
        if (EstavaArquivadaEm(intervalosArquivada, corteIso)) return false;
        // An active account with no closing date counts as existing, whatever ArquivadaEm holds.
        if (ativa && encerradaEm is null) return true;
        string? a = arquivadaEm is not null && arquivadaEm.Length >= 10 ? arquivadaEm[..10] : null;
        string? e = encerradaEm is not null && encerradaEm.Length >= 10 ? encerradaEm[..10] : null;
        string? marco = a is null ? e : e is null ? a : string.CompareOrdinal(a, e) <= 0 ? a : e;
        // Compares against the untruncated cut. With marco "2024-03-10", the cut "2024-03-09"
        // gives true, but "2024-03-10" and "2024-03-10T08:00" give false, because a prefix sorts
        // first.
        return marco is not null && string.CompareOrdinal(marco, corteIso) > 0;
    }
}

/// <summary>
/// Categoria de lançamento, com hierarquia opcional (pai) e uma natureza ("receita", "despesa" ou
/// "transferencia"). <c>Nova</c> cria uma categoria ativa, com os campos opcionais vazios.
/// </summary>
public sealed record Categoria(
    long Id, string Nome, long? PaiId, string Natureza, bool Ativa, string CriadoEm,
    string? Tratamento = null, string? Codigo = null, string? FichaPagamento = null)
{
    public static Categoria Nova(string nome, string natureza, long? paiId = null)
        => new(0, nome, paiId, natureza, true, "");
}
