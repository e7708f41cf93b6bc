using System.IO.Compression;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Backup;

/// <summary>
/// A cópia de segurança de uma base aberta: o arquivo inteiro, com a mesma senha, num arquivo
/// novo. Copiar não muda a base, então vale também com a licença em somente leitura.
/// </summary>
public sealed class BackupService
{
    /// <summary>
    /// Copia a base da conexão para <paramref name="destino"/> (que não pode existir), pela API de
    /// backup do SQLite: a cópia abre com a mesma senha da base.
    /// </summary>
    public void BackupNow(SqliteConnection conexao, string destino)
    {
        if (File.Exists(destino))
            throw new IOException("Já existe um arquivo com o nome da cópia: " + destino);
        var pasta = Path.GetDirectoryName(destino);
        if (!string.IsNullOrEmpty(pasta)) Directory.CreateDirectory(pasta);
        // The copy takes the source's connection string, password included, so it opens the same way.
        var cs = new SqliteConnectionStringBuilder(conexao.ConnectionString)
        {
            DataSource = destino,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
        };
        try
        {
            using (var copia = new SqliteConnection(cs.ConnectionString))
            {
                copia.Open();
                conexao.BackupDatabase(copia);
                using var cmd = copia.CreateCommand();
                cmd.CommandText = "PRAGMA journal_mode=DELETE;";
                cmd.ExecuteNonQuery();
            }
        }
        catch
        {
            // A half-written copy is never left behind looking like a backup.
            try { if (File.Exists(destino)) File.Delete(destino); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Confere a base pela conexão (<c>PRAGMA quick_check</c>); quando acha dano,
    /// <paramref name="detalhe"/> traz a primeira linha do laudo.
    /// </summary>
    public static bool BaseIntegra(SqliteConnection conexao, out string? detalhe)
    {
        using var cmd = conexao.CreateCommand();
        cmd.CommandText = "PRAGMA quick_check;";
        var laudo = Convert.ToString(cmd.ExecuteScalar()) ?? "";
        detalhe = laudo == "ok" ? null : laudo;
        return detalhe is null;
    }

    /// <summary>
    /// A pasta aceita gravar (é criada se faltar, e uma sonda é escrita e apagada); quando não,
    /// <paramref name="recusa"/> diz por quê, para a pessoa.
    /// </summary>
    public static bool PastaGravavel(string pasta, out string recusa)
    {
        try
        {
            Directory.CreateDirectory(pasta);
            var sonda = Path.Combine(pasta, ".brabelix-sonda-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(sonda, "");
            File.Delete(sonda);
            recusa = "";
            return true;
        }
        catch (Exception ex)
        {
            recusa = $"O backup NÃO foi feito: a pasta «{pasta}» não aceita gravar ({ex.GetType().Name}). "
                     + "Se ela fica num pen-drive ou numa pasta de rede, conecte-o; ou escolha outra pasta de backup.";
            return false;
        }
    }
}

/// <summary>
/// A configuração que acompanha cada cópia: as preferências e o <c>nuvem.json</c>, num pacote
/// ao lado do <c>.db3</c> (<c>nome.config.zip</c>).
/// </summary>
public sealed class BackupBundleService
{
    /// <summary>O pacote de configuração de uma cópia.</summary>
    public static string PacoteDe(string copia) => Path.ChangeExtension(copia, ".config.zip");

    /// <summary>Grava o pacote da cópia com os arquivos que existirem.</summary>
    public string EmpacotarConfig(string copia, string arquivoDePreferencias, string arquivoDaNuvem)
    {
        var pacote = PacoteDe(copia);
        if (File.Exists(pacote)) File.Delete(pacote);
        using var zip = ZipFile.Open(pacote, ZipArchiveMode.Create);
        foreach (var arquivo in new[] { arquivoDePreferencias, arquivoDaNuvem })
            if (File.Exists(arquivo))
                zip.CreateEntryFromFile(arquivo, Path.GetFileName(arquivo));
        return pacote;
    }
}
