/*
 * Exercises password protection of the database file: opening with the right, wrong or no
 * password, changing the password, and adding and then removing protection. Each test seeds one
 * account row and closes that connection, so the later opens read from the file itself.
 */
using BRABELIX.Data.Migration;
using BRABELIX.Data.Provider;
using BRABELIX.Data.Security;
using Dapper;
using Xunit;

namespace BRABELIX.Tests.Data;

public class SenhaTests
{
    private static readonly SqlCipherProvider P = BaseTemporaria.Provedor;

    /// <summary>
    /// Opens, counts the accounts and closes in finally, so a failing query still releases the
    /// file.
    /// </summary>
    private static long Contas(string caminho, string? senha)
    {
        var c = P.Open(caminho, senha);
        try { return c.ExecuteScalar<long>("SELECT COUNT(*) FROM conta"); }
        finally { SqlCipherProvider.CloseUntimed(c); }
    }

    private static BaseTemporaria BaseComUmaConta(string? senha)
    {
        var b = new BaseTemporaria(senha);
        b.Conn.Execute("INSERT INTO conta(nome,tipo,criado_em) VALUES('Corrente','corrente','2025-01-01')");
        // The seeding connection is closed before the test reopens the file with other passwords.
        SqlCipherProvider.CloseUntimed(b.Conn);
        return b;
    }

    [Fact]
    public void Base_com_senha_abre_com_a_certa_e_recusa_a_errada_ou_nenhuma()
    {
        using var b = BaseComUmaConta("segredo");
        Assert.True(SqlCipherProvider.EstaProtegido(b.Caminho));
        Assert.Equal(1, Contas(b.Caminho, "segredo"));
        Assert.Throws<InvalidPasswordException>(() => P.Open(b.Caminho, "errada"));
        Assert.Throws<InvalidPasswordException>(() => P.Open(b.Caminho, null));
        Assert.Throws<InvalidPasswordException>(() => P.AbrirSomenteLeitura(b.Caminho, "errada"));
    }

    [Fact]
    public void Trocar_a_senha_recusa_a_antiga_e_guarda_os_dados()
    {
        using var b = BaseComUmaConta("antiga");
        var rekey = new RekeyService(P);
        // A wrong old password and an empty new password are both refused. The later steps still
        // open with antiga, so neither call changed the key.
        Assert.Throws<InvalidPasswordException>(() => rekey.Rekey(b.Caminho, "errada", "nova"));
        Assert.Throws<ArgumentException>(() => rekey.Rekey(b.Caminho, "antiga", ""));

        rekey.Rekey(b.Caminho, "antiga", "nova");

        Assert.Throws<InvalidPasswordException>(() => P.Open(b.Caminho, "antiga"));
        Assert.Equal(1, Contas(b.Caminho, "nova"));
        // A successful rekey leaves no .rekey-bak copy beside the file.
        Assert.False(File.Exists(b.Caminho + ".rekey-bak"));
    }

    [Fact]
    public void Proteger_uma_base_sem_senha_e_depois_tirar_a_senha()
    {
        using var b = BaseComUmaConta(null);
        var servico = new ProtegerBancoService(P);
        Assert.False(SqlCipherProvider.EstaProtegido(b.Caminho));

        var posta = servico.Definir(b.Caminho, "nova");

        // Setting a password on an unprotected file reports no prior backup, while removing it
        // later reports a backup that exists on disk.
        Assert.Null(posta.BackupAntes);
        Assert.True(SqlCipherProvider.EstaProtegido(b.Caminho));
        Assert.Throws<InvalidPasswordException>(() => P.Open(b.Caminho, null));
        Assert.Equal(1, Contas(b.Caminho, "nova"));
        var c = P.Open(b.Caminho, "nova");
        // The encrypted file keeps the schema: its version is the latest applicable one, and
        // Migrate finds nothing to run.
        Assert.Equal(EsquemaBrabelix.VersaoAplicavel, new MigrationRunner().CurrentVersion(c));
        Assert.Equal(0, new MigrationRunner().Migrate(c, EsquemaBrabelix.Aplicaveis));
        SqlCipherProvider.CloseUntimed(c);

        var tirada = servico.Remover(b.Caminho, "nova");

        Assert.False(SqlCipherProvider.EstaProtegido(b.Caminho));
        Assert.Equal(1, Contas(b.Caminho, null));
        Assert.True(File.Exists(tirada.BackupAntes));
    }
}
