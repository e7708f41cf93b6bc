namespace BRABELIX.App.Services;

/// <summary>
/// Só UMA janela do BRABELIX por perfil.
///
/// <para>
/// Mutex nomeado: o nome é derivado da pasta do perfil (SHA-256 do caminho em minúsculas), então
/// perfis diferentes convivem. Se o Mutex não puder ser criado, o app abre mesmo assim e a
/// <see cref="TravaDaBase"/> continua protegendo o banco.
/// </para>
/// </summary>
public static class TravaDeInstancia
{
    private static Mutex? _mutex;

    public const string Voz =
        "O BRABELIX já está aberto neste computador. Use a janela que já está na tela — " +
        "abrir uma segunda cópia sobre a mesma base pode corrompê-la.";

    public static string NomeDe(string pastaDoPerfil)
    {
        // Trim and lowercase come before hashing, so "C:\P" and "c:\p " give the same name. Only
        // the first 16 hex characters (64 bits) of the digest are used.
        var digest = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(pastaDoPerfil.Trim().ToLowerInvariant())))
            .ToLowerInvariant();
        return @"Local\BRABELIX.App." + digest[..16];
    }

    /// <returns>
    /// <c>(true, null)</c> — esta janela pode abrir; <c>(false, voz)</c> — o mesmo perfil já
    /// roda; <c>(true, "trava-indisponivel:&lt;tipo&gt;")</c> — o Mutex não pôde ser criado e o
    /// app abre mesmo assim, com o tipo da exceção para registro.
    /// </returns>
    public static (bool Tomou, string? Detalhe) Adquirir(string pastaDoPerfil)
    {
        // A second Adquirir in the same process succeeds without checking the folder, even when it
        // is a different profile.
        if (_mutex != null) return (true, null);
        Mutex criada;
        bool eraPrimeira;
        try
        {
            criada = new Mutex(true, NomeDe(pastaDoPerfil), out eraPrimeira);
        }
        catch (Exception e)
        {
            // Com o Mutex nomeado indisponível, abre sem ele — a TravaDaBase segue de pé no banco.
            return (true, "trava-indisponivel:" + e.GetType().Name);
        }
        // The mutex already existed: this handle is released at once, and only the text for the
        // user goes back.
        if (!eraPrimeira)
        {
            criada.Dispose();
            return (false, Voz);
        }
        _mutex = criada;
        return (true, null);
    }

    /// <summary>Outra janela do MESMO perfil está com o Mutex agora?</summary>
    public static bool EstaTomada(string pastaDoPerfil)
    {
        try
        {
            // This checks only that the named mutex exists; it is never waited on, and this
            // process's own mutex also counts as taken.
            using var semear = Mutex.OpenExisting(NomeDe(pastaDoPerfil));
            return true;
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Solta o Mutex desta janela, se houver.</summary>
    public static void Liberar()
    {
        if (_mutex == null) return;
        try
        {
            // ReleaseMutex throws when called from a thread other than the owner; that is
            // swallowed, and the handle is disposed anyway.
            _mutex.ReleaseMutex();
        }
        catch
        {
        }
        _mutex.Dispose();
        _mutex = null;
    }
}
