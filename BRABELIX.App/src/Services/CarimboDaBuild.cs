/*
 * Builds the version text shown to users from the assembly version and the entry assembly's
 * informational version. Interpretar reduces the informational version to a version plus a
 * seven-character commit hash. RodapePara then chooses the footer wording, and the static
 * ModoDeCaptura flag, which callers set, hides the commit.
 */
using System.Reflection;
using System.Text.RegularExpressions;

namespace BRABELIX.App.Services;

public static class CarimboDaBuild
{
    public const string SemCarimbo = "desenvolvimento (sem identificação de versão)";

    /// <summary>
    /// Matches a trailing run of 7 to 40 lowercase hex digits after '+' or '.', such as
    /// 'abc1234def' in '1.2.3+abc1234def'.
    /// </summary>
    private static readonly Regex ShaDoSdk = new(@"[+.]([0-9a-f]{7,40})$", RegexOptions.Compiled);
    /// <summary>
    /// Text that already starts with a hash, optionally after a version and ' · ', is returned
    /// unchanged.
    /// </summary>
    private static readonly Regex ComecaPorCommit = new(@"^(v\d+\.\d+\.\d+ · )?[0-9a-f]{7,40}\b", RegexOptions.Compiled);

    public static string NumeroDaVersao
        => Numero(typeof(CarimboDaBuild).Assembly.GetName().Version);

    /// <summary>
    /// Build is -1 when undefined, so new Version(2, 5) gives "2.5.0".
    /// </summary>
    public static string Numero(Version? v)
        => v is null ? "" : $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";

    public static string Origem
        => Interpretar(Assembly.GetEntryAssembly()
            ?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);

    public static string Interpretar(string? informationalVersion)
    {
        if (string.IsNullOrWhiteSpace(informationalVersion))
            return SemCarimbo;

        var v = informationalVersion.Trim();

        var sha = ShaDoSdk.Match(v);
        string? commit = sha.Success ? sha.Groups[1].Value : null;
        // For "1.2.3+abc1234def", baseV is "1.2.3" and the result is "1.2.3 · commit abc1234".
        string baseV = (sha.Success ? v[..sha.Index] : v).Trim();

        if (ComecaPorCommit.IsMatch(baseV))
            return baseV;

        if (commit is not null)
            return string.IsNullOrWhiteSpace(baseV) ? "commit " + commit[..7] : baseV + " · commit " + commit[..7];

        return SemCarimbo;
    }

    public static string Rodape
        => RodapePara(Origem, NumeroDaVersao, ModoDeCaptura);

    public static string RodapePara(string origem, string numero, bool captura)
        => origem == SemCarimbo && !(captura && numero.Length > 0)
            ? "versão " + origem
            : numero.Length > 0 ? "BRABELIX " + numero : "versão " + (captura ? SemCommit(origem) : origem);

    public static string RodapeDica => "Esta cópia: " + Origem;

    public static bool ModoDeCaptura { get; set; }

    public static string SemCommit(string origem)
    {
        if (!origem.Contains("commit", StringComparison.Ordinal))
            return origem;
        int i = origem.IndexOf(" · commit", StringComparison.Ordinal);
        // A hash-only origem such as "commit abc1234" has no prefix to keep, so the assembly
        // number is used.
        return i > 0 ? origem[..i] : NumeroDaVersao;
    }
}
