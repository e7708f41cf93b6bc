using Microsoft.Data.Sqlite;
using BRABELIX.Data.Repositories;

namespace BRABELIX.App.Services;

/// <summary>
/// A forma de entrada de uma conta — Open Finance, um arquivo OFX/PDF ou à mão — guardada por conta
/// em preferência, junto com a data desde que o Open Finance vale.
/// </summary>
public static class EntradaDaConta
{
    /// <summary>Open Finance.</summary>
    public const string OpenFinance = "of";
    /// <summary>Importar um OFX/PDF guardado no aparelho.</summary>
    public const string Arquivo = "arquivo";
    /// <summary>Digitar à mão.</summary>
    public const string AMao = "mao";

    /// <summary>Rótulos da caixa de escolha, na ordem que os índices <see cref="IndiceDe"/> e <see cref="FormaDoIndice"/> usam.</summary>
    public static readonly (string Forma, string Rotulo)[] Formas =
    [
        (OpenFinance, "Open Finance"),
        (Arquivo, "Arquivo (OFX ou PDF)"),
        (AMao, "À mão"),
    ];

    /// <summary>Os rótulos da caixa de escolha a partir das formas — uma só de onde vêm os dois.</summary>
    public static IReadOnlyList<string> Rotulos => Formas.Select(f => f.Rotulo).ToList();

    /// <summary>O índice da forma na caixa de escolha; menos um quando desconhecida.</summary>
    public static int IndiceDe(string forma)
    {
        var i = Array.FindIndex(Formas, f => f.Forma == forma);
        return i >= 0 ? i : -1;
    }

    /// <summary>A forma do índice da caixa de escolha.</summary>
    public static string? FormaDoIndice(int i) => i >= 0 && i < Formas.Length ? Formas[i].Forma : null;

    /// <summary>O rótulo legível de uma forma gravada.</summary>
    public static string RotuloDe(string forma) => Formas.FirstOrDefault(f => f.Forma == forma).Rotulo ?? "";

    /// <summary>A chave da preferência da entrada de uma conta.</summary>
    public static string Chave(long contaId) => "conta.entrada." + contaId;

    /// <summary>A chave da preferência da data desde que a conta passou a valer.</summary>
    public static string ChaveDoDesde(long contaId) => "of.inicio." + contaId;

    /// <summary>A preferência da entrada (por conta); <c>null</c> quando ainda não escolheu, é desconhecida ou o banco do aparelho não a guarda.</summary>
    public static string? Ler(SqliteConnection conn, long contaId)
    {
        try
        {
            var v = new PreferenciaRepository(conn).Obter(Chave(contaId));
            // A stored value outside Formas is treated as never chosen, so a stale or mistyped
            // preference never reaches the selection box as an unknown form.
            return v is not null && IndiceDe(v) >= 0 ? v : null;
        }
        catch (SqliteException) { return null; }
    }

    /// <summary>Grava a forma de entrada — e, quando for o Open Finance, a data desde que vale —, validando a forma.</summary>
    public static void Gravar(SqliteConnection conn, long contaId, string forma, string? desdeIso = null)
    {
        // Validation comes before any write, so an unknown form leaves both preferences untouched.
        if (IndiceDe(forma) < 0) throw new ArgumentException("forma de entrada desconhecida: " + forma, nameof(forma));
        var repo = new PreferenciaRepository(conn);
        repo.Definir(Chave(contaId), forma);
        // The date is only written for Open Finance and only when it is exactly ten characters, as
        // "2024-01-31"; other forms keep any earlier date key as it was.
        if (forma == OpenFinance && desdeIso is { Length: 10 })
            repo.Definir(ChaveDoDesde(contaId), desdeIso);
    }

    /// <summary>A data desde que o Open Finance vale, na máscara da tela (<c>dd/mm/aaaa</c>); vazio quando nunca foi gravada.</summary>
    public static string DesdeParaTela(SqliteConnection conn, long contaId)
    {
        try
        {
            var v = new PreferenciaRepository(conn).Obter(ChaveDoDesde(contaId));
            // Only a strict "yyyy-MM-dd" value is shown; "2024-01-31" becomes "31/01/2024", and
            // anything else gives an empty field.
            return v is not null && DateTime.TryParseExact(v, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
                ? d.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) : "";
        }
        catch (SqliteException) { return ""; }
    }

    /// <summary>
    /// O valor de «Trazer desde» quando ninguém escolheu: 1º de janeiro do exercício do último DIRPF
    /// guardado, sem passar do ano de hoje. Sem DIRPF (ou com um de exercício no futuro), 1º de janeiro
    /// do ano de hoje. <paramref name="hojeIso"/> vem de quem chama.
    /// </summary>
    public static string DesdePadrao(SqliteConnection conn, string hojeIso)
    {
        // hojeIso must start with a four-digit year; otherwise int.Parse throws, outside the try
        // below.
        var paraHoje = int.Parse(hojeIso[..4], System.Globalization.CultureInfo.InvariantCulture);
        try
        {
            // O DIRPF é gravado com layout marcado «dirpf:<exercício>» — o ano vem do marcador.
            var layout = Dapper.SqlMapper.ExecuteScalar<string?>(conn,
                "SELECT max(layout) FROM origem_import WHERE tipo='dirpf' AND layout LIKE 'dirpf:%'");
            // Length above six means something follows "dirpf:"; layout[6..] of "dirpf:2023" is
            // "2023".
            if (layout is { Length: > 6 })
            {
                var fim = layout[6..];
                // max(layout) compares text, so "dirpf:2023" beats "dirpf:2022"; a non-numeric
                // tail or a future year is ignored and today's year stays.
                if (int.TryParse(fim, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var anoDirpf) && anoDirpf <= paraHoje)
                    paraHoje = anoDirpf;
            }
        }
        catch (SqliteException) { /* sem DIRPF: segue o ano de hoje */ }
        return $"01/01/{paraHoje}";
    }

    /// <summary>
    /// Reconhece o campo «Trazer desde» em <c>dd/mm/aaaa</c> e normaliza para <c>aaaa-mm-dd</c>, o que o
    /// Open Finance recebe. Recusa data depois de hoje.
    /// </summary>
    public static (string? DataIso, string? Mensagem) LerDesde(string? texto, string hojeIso)
    {
        if (!DateTime.TryParseExact((texto ?? "").Trim(), "dd/MM/yyyy",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d))
            return (null, $"«{texto}» não é uma data válida para «Trazer desde» (dd/mm/aaaa).");
        var iso = d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // Ordinal comparison works because both sides are zero-padded "yyyy-MM-dd": "2024-02-01" >
        // "2024-01-31". Today itself is accepted.
        if (string.CompareOrdinal(iso, hojeIso) > 0)
            return (null, "«Trazer desde» não pode ser depois de hoje.");
        return (iso, null);
    }

    /// <summary>
    /// O nome da pessoa da conta, para os textos que dizem de quem é cada conta; <c>null</c> se a conta
    /// ou a pessoa não existir.
    /// </summary>
    public static string? DeQuem(SqliteConnection conn, long contaId)
    {
        try
        {
            return Dapper.SqlMapper.ExecuteScalar<string?>(conn,
                "SELECT p.nome FROM conta c JOIN pessoa p ON p.id = c.pessoa_id WHERE c.id=@contaId", new { contaId });
        }
        catch (SqliteException) { return null; }
    }

    /// <summary>« de &lt;nome&gt;» para a frase; vazio quando não há nome.</summary>
    public static string DeQuemTexto(SqliteConnection conn, long contaId)
    {
        var nome = DeQuem(conn, contaId);
        // Blank or missing names give an empty string, so the sentence reads naturally without "
        // de ".
        return nome is { Length: > 0 } ? " de " + nome.Trim() : "";
    }

    /// <summary>
    /// Contas ativas que escolheram o Open Finance e nunca trouxeram um extrato por ele — nenhum
    /// mapeamento <c>of:</c> nelas.
    /// </summary>
    public static IReadOnlyList<(long Id, string Nome, string Tipo, string Instituicao, long? PessoaId)>
        QueEsperamOpenFinance(SqliteConnection conn)
    {
        try
        {
            // The join repeats Chave's "conta.entrada." prefix and the OpenFinance value "of"
            // inside the SQL; changing either constant requires changing this query too.
            return Dapper.SqlMapper.Query<(long, string, string, string, long?)>(conn,
                "SELECT c.id, c.nome, c.tipo, c.instituicao, c.pessoa_id FROM conta c " +
                "JOIN preferencia p ON p.chave = 'conta.entrada.' || c.id AND p.valor = 'of' " +
                "WHERE c.ativa=1 AND c.arquivada_em IS NULL " +
                "AND c.id NOT IN (SELECT conta_id FROM mapeamento_import WHERE chave_origem LIKE 'of:%') ORDER BY c.id").ToList();
        }
        catch (SqliteException) { return Array.Empty<(long, string, string, string, long?)>(); }
    }
}
