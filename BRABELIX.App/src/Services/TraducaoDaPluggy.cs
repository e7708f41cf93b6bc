namespace BRABELIX.App.Services;

/// <summary>
/// A Pluggy classifica pelo padrão dela; o BRABELIX guarda pelos códigos do plano. Esta classe é a
/// única que sabe traduzir de um pro outro.
///
/// <para>Duas regras, não uma porta:
/// <para>
/// • <i>valor &lt; 0</i>: categoria → código da saída.
/// </para>
/// <para>
/// • <i>valor &gt; 0</i>: categoria → código da entrada (nulo quando a categoria não tem entrada).
/// </para>
/// </para>
/// </summary>
public static class TraducaoDaPluggy
{
    /// <summary>
    /// Constant true; it is not read anywhere in this class.
    /// </summary>
    public const bool Aprovada = true;

    /// <summary>
    /// Transferências entre contas e pagamento de fatura do cartão nunca viram código do plano.
    /// </summary>
    public static bool EhTransferencia(string? categoriaDaPluggy) =>
        !string.IsNullOrWhiteSpace(categoriaDaPluggy) &&
        (categoriaDaPluggy.Trim().StartsWith("Transfer", StringComparison.OrdinalIgnoreCase) ||
         categoriaDaPluggy.Trim().StartsWith("Same person transfer", StringComparison.OrdinalIgnoreCase) ||
         categoriaDaPluggy.Trim().StartsWith("Third-party transfer", StringComparison.OrdinalIgnoreCase) ||
         categoriaDaPluggy.Trim().Equals("Credit card payment", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// O texto da categoria, reconhecido pelo número (<paramref name="categoriaId"/>): se o texto
    /// recebido já é conhecido, vale ele; senão, o catálogo local (<c>of_categoria</c>) responde
    /// com o primeiro texto conhecido visto para aquele número.
    /// </summary>
    /// <param name="gravar">
    /// Quando verdadeiro, o texto recebido é guardado no catálogo para o número, se ainda não
    /// estiver lá.
    /// </param>
    public static string? TextoConhecido(
        Microsoft.Data.Sqlite.SqliteConnection conn, string? texto, string? categoriaId, bool gravar)
    {
        // With no number there is nothing to look up, so the text returns exactly as received,
        // null or blank included.
        if (string.IsNullOrWhiteSpace(categoriaId)) return texto;
        var id = categoriaId.Trim();
        try
        {
            // INSERT OR IGNORE keeps the first text stored for an id; later texts for the same id
            // are dropped. visto_em is ISO "O" text, so ordering the rows by it follows the order
            // they were seen.
            if (gravar && !string.IsNullOrWhiteSpace(texto))
                Dapper.SqlMapper.Execute(conn,
                    "INSERT OR IGNORE INTO of_categoria(id, texto, visto_em) VALUES(@id, @texto, @agora)",
                    new { id, texto = texto.Trim(), agora = DateTimeOffset.UtcNow.ToString("O") });
            // The insert happens before this check, so with gravar set even a text the table
            // already knows is saved to the catalog.
            if (EhConhecido(texto)) return texto;
            // Com o texto desconhecido, o catálogo fala pelo número.
            return Dapper.SqlMapper.Query<string>(conn,
                    "SELECT texto FROM of_categoria WHERE id=@id ORDER BY visto_em", new { id })
                .FirstOrDefault(EhConhecido) ?? texto;
        }
        catch (Microsoft.Data.Sqlite.SqliteException) { return texto; }
    }

    public static string? CodigoPara(string? categoriaDaPluggy, decimal valor)
    {
        // A value of zero has no direction, so it gets no code, just like transfers and blank
        // categories.
        if (string.IsNullOrWhiteSpace(categoriaDaPluggy) || EhTransferencia(categoriaDaPluggy) || valor == 0)
            return null;

        var linha = Tabela.FirstOrDefault(x =>
            string.Equals(x.Pluggy, categoriaDaPluggy.Trim(), StringComparison.OrdinalIgnoreCase));
        if (linha == null) return null;
        // Only the sign chooses the column: for example "Rent" with -500 gives V2-01-01-01 and
        // with +500 gives V2-15-01-01; "Salary" with a negative value gives null.
        return valor < 0 ? linha.Saida : linha.Entrada;
    }

    /// <summary>Uma transferência ou uma categoria que a tabela traduz.</summary>
    internal static bool EhConhecido(string? t) =>
        !string.IsNullOrWhiteSpace(t) &&
        (EhTransferencia(t) ||
         Tabela.Any(x => string.Equals(x.Pluggy, t.Trim(), StringComparison.OrdinalIgnoreCase)));

    public sealed record Linha(string Pluggy, string? Saida, string? Entrada);

    /// <summary>
    /// Categoria da Pluggy → código da saída e código da entrada.
    /// </summary>
    public static readonly IReadOnlyList<Linha> Tabela = new[]
    {
        // — Entradas:
        new Linha("Salary",     null, "V2-13-01-01"),
        new Linha("Retirement", null, "V2-14-01-01"),
        // — Saídas:
        new Linha("Late payment and overdraft costs", "V2-11-02-01", "V2-11-02-01"),
        new Linha("Interests charged",                "V2-11-02-01", "V2-11-02-01"),
        new Linha("Alimony", "V2-09-01-01", "V2-14-03-03"),
        new Linha("Internet", "V2-01-03-01", "V2-01-03-01"),
        new Linha("Mobile",               "V2-01-03-02", "V2-01-03-02"),
        new Linha("TV",                   "V2-01-03-03", "V2-01-03-03"),
        new Linha("Online Courses", "V2-05-02-01", "V2-05-02-01"),
        new Linha("University",     "V2-05-01-01", "V2-05-01-01"),
        new Linha("School",         "V2-05-01-01", "V2-05-01-01"),
        new Linha("Kindergarten",   "V2-05-01-01", "V2-05-01-01"),
        new Linha("Gyms and fitness centers", "V2-04-03-04", "V2-04-03-04"),
        new Linha("Sports practice",          "V2-04-03-04", "V2-04-03-04"),
        new Linha("Tickets",                        "V2-06-02-01", "V2-06-02-01"),
        new Linha("Stadiums and arenas",            "V2-06-02-01", "V2-06-02-01"),
        new Linha("Landmarks and museums",          "V2-06-02-01", "V2-06-02-01"),
        new Linha("Cinema, theater and concerts",   "V2-06-02-01", "V2-06-02-01"),
        new Linha("Electronics", "V2-01-05-01", "V2-01-05-01"),
        new Linha("Pet supplies and vet", "V2-08-01-01", "V2-08-01-01"),
        new Linha("Clothing", "V2-07-01-01", "V2-07-01-01"),
        new Linha("Bookstore", "V2-06-02-02", "V2-06-02-02"),
        new Linha("Sports goods", "V2-06-03-01", "V2-06-03-01"),
        new Linha("Cashback", null, "V2-16-01-02"),
        new Linha("Gaming", "V2-06-02-02", "V2-06-02-02"),
        new Linha("Video streaming", "V2-01-03-03", "V2-01-03-03"),
        new Linha("Music streaming", "V2-01-03-03", "V2-01-03-03"),
        new Linha("Groceries", "V2-02-01-01", "V2-02-01-01"),
        new Linha("Food and drinks", "V2-02-02-01", "V2-02-02-01"),
        new Linha("Eating out",      "V2-02-02-01", "V2-02-02-01"),
        new Linha("Food delivery", "V2-02-02-02", "V2-02-02-02"),
        // — Viagens:
        new Linha("Travel",              "V2-06-01-01", "V2-06-01-01"),
        new Linha("Airport and airlines","V2-06-01-01", "V2-06-01-01"),
        new Linha("Accommodation",       "V2-06-01-01", "V2-06-01-01"),
        new Linha("Mileage programs",    "V2-06-01-01", "V2-06-01-01"),
        new Linha("Bus tickets",         "V2-06-01-01", "V2-06-01-01"),
        new Linha("Donations", "V2-09-02-02", null),
        new Linha("Income taxes",             "V2-10-01-01", null),
        new Linha("Tax on financial operations", "V2-10-01-04", "V2-10-01-04"),
        new Linha("Bank fees",           "V2-11-01-01", "V2-11-01-01"),
        new Linha("Account fees",        "V2-11-01-01", "V2-11-01-01"),
        new Linha("Wire transfer fees and ATM fees", "V2-11-01-01", "V2-11-01-01"),
        new Linha("Credit card fees",    "V2-11-01-02", "V2-11-01-02"),
        new Linha("Rent", "V2-01-01-01", "V2-15-01-01"),
        new Linha("Houseware", "V2-01-05-01", "V2-01-05-01"),
        new Linha("Water", "V2-01-02-02", "V2-01-02-02"),
        new Linha("Electricity", "V2-01-02-01", "V2-01-02-01"),
        new Linha("Gas", "V2-01-02-03", "V2-01-02-03"),
        new Linha("Dentist", "V2-04-01-02", "V2-04-01-02"),
        new Linha("Pharmacy", "V2-04-02-01", "V2-04-02-01"),
        new Linha("Optometry", "V2-04-02-02", "V2-04-02-02"),
        new Linha("Hospital clinics and labs", "V2-04-01-04", "V2-04-01-04"),
        new Linha("Taxi and ride-hailing", "V2-03-04-01", "V2-03-04-01"),
        new Linha("Public transportation", "V2-03-03-01", "V2-03-03-01"),
        new Linha("Gas stations", "V2-03-01-01", "V2-03-01-01"),
        new Linha("Parking", "V2-03-01-04", "V2-03-01-04"),
        new Linha("Tolls and in-vehicle payment", "V2-03-01-05", "V2-03-01-05"),
        new Linha("Vehicle ownership taxes and fees", "V2-03-02-01", "V2-03-02-01"),
        new Linha("Vehicle maintenance",  "V2-03-01-02", "V2-03-01-02"),
        new Linha("Traffic tickets",            "V2-11-02-02", "V2-11-02-02"),
        new Linha("Life insurance",             "V2-11-03-01", "V2-11-03-01"),
        new Linha("Home Insurance", "V2-01-05-02", "V2-01-05-02"),
        new Linha("Health insurance",           "V2-04-01-01", "V2-04-01-01"),
        new Linha("Vehicle insurance",          "V2-03-02-02", "V2-03-02-02"),
        new Linha("Leisure", "V2-06-03-01", "V2-06-03-01"),
    };
}

/// <summary>
/// A trava de Tomar/Soltar da base: um arquivo ao lado dela (<c>base + ".em-uso"</c>) aberto com
/// <c>FileShare.None</c>, que o sistema operacional enxerga. Abrir a mesma base de novo neste
/// processo só conta mais uma vez; o arquivo some sozinho no fechamento (DeleteOnClose).
/// </summary>
public static class TravaDaBase
{
    public const string Sufixo = ".em-uso";

    public static string ArquivoDe(string caminhoDaBase) => caminhoDaBase + Sufixo;

    private static readonly object Tranca = new();
    private static readonly Dictionary<string, (System.IO.FileStream Arquivo, int Contagem)> Nossas
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Verdadeiro quando o arquivo de trava existe, não é deste processo e não pode ser aberto
    /// com exclusividade — ou seja, outra janela está com a base.
    /// </summary>
    public static bool EmOutraJanela(string caminhoDaBase)
    {
        lock (Tranca)
        {
            // A base this process already holds is never reported as busy, even though the probe
            // below would fail against our own exclusive handle.
            if (Nossas.ContainsKey(Chave(caminhoDaBase))) return false;
            var trava = ArquivoDe(caminhoDaBase);
            if (!System.IO.File.Exists(trava)) return false;
            try
            {
                using var sonda = new System.IO.FileStream(
                    trava, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None);
                return false;
            }
            catch (System.IO.IOException)
            {
                // Only a sharing conflict (IOException) counts as another window; any other error,
                // such as a permission error, reports the base as free.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public static void Tomar(string caminhoDaBase)
    {
        lock (Tranca)
        {
            var chave = Chave(caminhoDaBase);
            // A repeat Tomar in this process only raises the count, and each one needs its own
            // Soltar. The file is released only when the count returns to 1 and that last Soltar
            // runs.
            if (Nossas.TryGetValue(chave, out var guardado))
            {
                Nossas[chave] = (guardado.Arquivo, guardado.Contagem + 1);
                return;
            }
            try
            {
                Nossas[chave] = (new System.IO.FileStream(
                    ArquivoDe(caminhoDaBase), System.IO.FileMode.OpenOrCreate,
                    System.IO.FileAccess.ReadWrite, System.IO.FileShare.None, 1,
                    System.IO.FileOptions.DeleteOnClose), 1);
            }
            catch (Exception)
            {
                // Sem o arquivo de trava, a base segue aberta sem ela.
            }
        }
    }

    public static void Soltar(string caminhoDaBase)
    {
        lock (Tranca)
        {
            var chave = Chave(caminhoDaBase);
            if (!Nossas.TryGetValue(chave, out var guardado)) return;
            if (guardado.Contagem > 1)
            {
                Nossas[chave] = (guardado.Arquivo, guardado.Contagem - 1);
                return;
            }
            Nossas.Remove(chave);
            try
            {
                guardado.Arquivo.Dispose();          // o DeleteOnClose leva o arquivo junto
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Full paths are the key, compared without regard to case, so relative and absolute forms of
    /// the same base share one entry.
    /// </summary>
    private static string Chave(string caminho)
    {
        try
        {
            return System.IO.Path.GetFullPath(caminho);
        }
        catch (Exception)
        {
            return caminho;
        }
    }
}
