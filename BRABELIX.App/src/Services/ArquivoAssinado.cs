using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BRABELIX.App.Services;

/// <summary>
/// Confere uma atualização ANTES de trocar o app. O arquivo baixado precisa
/// cumprir duas condições ao mesmo tempo: ter a impressão digital (SHA-256)
/// que o aviso descreve e estar assinado pelo editor esperado. Se faltar
/// qualquer uma delas, o arquivo é descartado.
///
/// Lógica pura e com a verificação de assinatura injetável, para testar sem
/// ter o arquivo de verdade; só a ligação com a confiança do Windows encosta
/// na plataforma (<see cref="AssinaturaValidaNoWindows"/>).
/// </summary>
public static class ArquivoAssinado
{
    /// <summary>O que a conferência concluiu.</summary>
    public enum Veredito
    {
        /// <summary>Arquivo íntegro, assinado pelo editor esperado.</summary>
        Ok,
        /// <summary>O download não chegou ao disco onde deveria.</summary>
        ArquivoAusente,
        /// <summary>O arquivo está ali, mas não é o que o aviso descreve.</summary>
        ImpressaoDivergente,
        /// <summary>Impressão certa, mas sem assinatura nenhuma.</summary>
        SemAssinatura,
        /// <summary>Impressão certa, mas a assinatura não confere.</summary>
        AssinaturaInvalida,
        /// <summary>Assinado por alguém que não é o editor do programa.</summary>
        EditorInesperado,
        /// <summary>Ambiente sem assinatura de programa (fora do Windows).</summary>
        SoNoWindows,
    }

    /// <summary>
    /// Decisão da conferência, com um texto pronto para o usuário: <see cref="PodeTrocar"/>
    /// só é verdadeiro quando <see cref="Veredito.Ok"/>.
    /// </summary>
    public sealed record Resultado(
        Veredito Veredito,
        string Mensagem,
        string? ThumbprintLido = null,
        string? AssuntoLido = null)
    {
        /// <summary>Só com <see cref="Veredito.Ok"/> o instalador pode ser aberto.</summary>
        public bool PodeTrocar => Veredito == Veredito.Ok;
    }

    /// <summary>
    /// SHA-256 do arquivo, em hexadecimal MAIÚSCULO sem separadores — a mesma
    /// representação do campo «sha256_hex» do aviso de atualização.
    /// </summary>
    public static string Sha256De(string caminho)
    {
        // The stream is hashed as it is read, so a large installer is never loaded whole into
        // memory; the using closes the file before any signature check opens it again.
        using var arquivo = File.OpenRead(caminho);
        return Convert.ToHexString(SHA256.HashData(arquivo));
    }

    /// <summary>
    /// Confere o arquivo baixado. <paramref name="assinaturaValida"/> é a fonte
    /// da validade da assinatura (no ar, a confiança do Windows; nos testes, uma
    /// resposta fixa) — ela não propaga exceções: se não der para dizer, responde
    /// falso e nada é trocado.
    /// </summary>
    public static Resultado Conferir(
        string caminho,
        string sha256Esperado,
        string thumbprintEsperado,
        Func<string, bool>? assinaturaValida = null)
    {
        if (!File.Exists(caminho))
            return new Resultado(
                Veredito.ArquivoAusente,
                "O arquivo baixado não está onde deveria. Nada foi alterado.");

        // The hash is checked before any signature work: a file that is not the announced one is
        // rejected without touching the Windows trust APIs. The expected value is normalized so
        // spaces or colons in the notice do not cause a false mismatch.
        if (!string.Equals(Sha256De(caminho), Normaliza(sha256Esperado),
                StringComparison.OrdinalIgnoreCase))
            return new Resultado(
                Veredito.ImpressaoDivergente,
                "O arquivo baixado não é o que o aviso de atualização descreve "
                + "(impressão digital diferente). Ele foi descartado e nada foi "
                + "alterado.");

        // Sem quem julgue a assinatura, não dá para passar: a impressão bater
        // não é garantia de nada se ninguém olhar quem assinou.
        var validar = assinaturaValida ?? AssinaturaValidaNoWindows;
        // Off Windows with no injected validator there is nothing to judge the signature, so the
        // method refuses instead of treating a matching hash as enough.
        if (!OperatingSystem.IsWindows() && assinaturaValida is null)
            return new Resultado(
                Veredito.SoNoWindows,
                "A verificação de assinatura de programa só existe no Windows. "
                + "Nada foi alterado.",
                ThumbprintLido: null, AssuntoLido: null);

        // Trust is checked before the certificate is read, so an untrusted chain is reported as
        // invalid even when the thumbprint would match.
        if (!validar(caminho))
            return new Resultado(
                Veredito.AssinaturaInvalida,
                "A assinatura digital do arquivo baixado não é válida. Ele foi "
                + "descartado e nada foi alterado — se isto se repetir, baixe o "
                + "BRABELIX de programa-financeiro.example.");

        string thumbprint, assunto;
        try
        {
            // CreateFromSignedFile throws when the file carries no embedded signature; that
            // exception is what the catch below turns into SemAssinatura.
            using var certificado = new X509Certificate2(
                X509Certificate.CreateFromSignedFile(caminho));
            thumbprint = certificado.Thumbprint ?? "";
            assunto = certificado.Subject ?? "";
        }
        catch
        {
            // Any failure to read the signer lands here, so an unreadable certificate is never
            // compared against the expected thumbprint.
            return new Resultado(
                Veredito.SemAssinatura,
                "O arquivo baixado não está assinado. Ele foi descartado e nada "
                + "foi alterado.");
        }

        // A valid, trusted signature is still rejected unless it comes from this exact
        // certificate; both sides keep only hex digits, so "AB:CD" and "abcd" compare equal.
        if (!string.Equals(Normaliza(thumbprint), Normaliza(thumbprintEsperado),
                StringComparison.OrdinalIgnoreCase))
            return new Resultado(
                Veredito.EditorInesperado,
                "O arquivo baixado foi assinado por outro editor ("
                + Resumo(assunto) + "), e não pelo esperado. Ele foi descartado e "
                + "nada foi alterado.",
                thumbprint, assunto);

        return new Resultado(
            Veredito.Ok,
            $"Arquivo conferido: impressão, assinatura e editor batem.",
            thumbprint, assunto);
    }

    /// <summary>Mantém só os dígitos hexadecimais (ignora espaços e ':' de fabricantes).</summary>
    private static string Normaliza(string s) =>
        new(s.Where(Uri.IsHexDigit).ToArray());

    /// <summary>Devolve o «CN=...» do assunto (recorta O/L/C se vierem antes).</summary>
    private static string Resumo(string assunto)
    {
        // O assunto de um certificado costuma ser «CN=nome, O=empresa, L=cidade».
        var partes = assunto.Split(',');
        // Only the first CN= part is taken; with no CN the whole subject is shown, trimmed.
        var cn = partes.FirstOrDefault(p => p.TrimStart()
            .StartsWith("CN=", StringComparison.OrdinalIgnoreCase));
        // With "CN=Foo, O=Bar" this yields "Foo"; the slice skips the three characters of "CN="
        // only when a CN part was found.
        return (cn ?? assunto).Trim()[(cn is null ? 0 : 3)..].Trim();
    }

    // ---- Authenticode no Windows: a mesma confiança que abre o instalador -----

    /// <summary>Arquivo aberto para verificar (mesmo formato do SDK do Windows).</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct InfoDoArquivo
    {
        /// <summary>
        /// Field order and widths must match the native WINTRUST_FILE_INFO layout, since the struct
        /// is copied byte for byte into unmanaged memory.
        /// </summary>
        public uint cbStruct;
        public nint pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    /// <summary>Pedido de verificação (mesmo formato do SDK do Windows).</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DadosDaConfianca
    {
        /// <summary>
        /// Field order must match the native WINTRUST_DATA layout; moving or resizing a field
        /// shifts every later one and breaks the call.
        /// </summary>
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;          // 2 = sem janela alguma
        public uint fdwRevocationChecks; // 0 = sem ir à internet
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
    }

    /// <summary>Ação «WINTRUST_ACTION_GENERIC_VERIFY_V2» do verificador de assinatura.</summary>
    private static readonly Guid AcaoAuthenticode =
        new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// The GUID is passed by pointer through LPStruct, as the native signature expects.
    /// </summary>
    [DllImport("wintrust.dll", SetLastError = false, ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(
        nint hwnd, [In, MarshalAs(UnmanagedType.LPStruct)] Guid acao, nint dados);

    /// <summary>
    /// A mesma pergunta que o Windows faz antes de abrir um instalador: a
    /// assinatura confere e o certificado é confiável no computador? Sem
    /// verificação de revogação e sem pedir nada ao usuário.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static bool AssinaturaValidaNoWindows(string caminho)
    {
        // The path, the file info and the request each live in unmanaged memory until the finally
        // block, because the native call holds raw pointers to them.
        var caminhoNoMonte = Marshal.StringToHGlobalUni(caminho);
        var arquivo = new InfoDoArquivo
        {
            cbStruct = (uint)Marshal.SizeOf<InfoDoArquivo>(),
            pcwszFilePath = caminhoNoMonte,
        };
        var arquivoNoMonte = Marshal.AllocHGlobal(Marshal.SizeOf<InfoDoArquivo>());
        Marshal.StructureToPtr(arquivo, arquivoNoMonte, false);

        // With no state action nothing has to be closed afterwards, so freeing the three buffers
        // is all the cleanup needed.
        var dados = new DadosDaConfianca
        {
            cbStruct = (uint)Marshal.SizeOf<DadosDaConfianca>(),
            dwUIChoice = 2,         // WTD_UI_NONE
            fdwRevocationChecks = 0, // WTD_REVOKE_NONE
            dwUnionChoice = 1,      // WTD_CHOICE_FILE
            pFile = arquivoNoMonte,
            dwStateAction = 0,      // WTD_STATEACTION_IGNORE
        };
        var dadosNoMonte = Marshal.AllocHGlobal(Marshal.SizeOf<DadosDaConfianca>());
        Marshal.StructureToPtr(dados, dadosNoMonte, false);

        try
        {
            // Only a return of zero means trusted; every nonzero code, whatever the cause, becomes
            // false.
            return WinVerifyTrust(nint.Zero, AcaoAuthenticode, dadosNoMonte) == 0;
        }
        catch
        {
            return false; // não deu para julgar → não arrisca trocar nada
        }
        finally
        {
            // The buffers are freed in reverse order of allocation and on every path, including
            // the exception path.
            Marshal.FreeHGlobal(dadosNoMonte);
            Marshal.FreeHGlobal(arquivoNoMonte);
            Marshal.FreeHGlobal(caminhoNoMonte);
        }
    }
}
