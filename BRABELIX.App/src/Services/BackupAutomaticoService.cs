using System;
using System.IO;
using BRABELIX.Data;
using BRABELIX.Motores;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// O estado do backup de uma janela (item 45) — em voz do que o SERVIÇO real diz.
/// O texto ("último backup: há N dias", "NENHUM ainda") é o que o usuário lê.
/// </summary>
public sealed record EstadoDoBackup(
    bool BancoAberto,
    string? UltimoBackupIso,
    int FechamentosDesde,
    string Pasta,
    bool MesmoDisco,
    int CadenciaFechamentos = 5,
    bool PastaAlcancavel = true,
    string? PorqueInalcancavel = null)
{
    /// <summary>O caso que o item 45 quer que o usuário VEJA: ele nunca teve cópia nenhuma.</summary>
    public bool NuncaHouve => BancoAberto && UltimoBackupIso is null;

    /// <summary>
    /// Reads the process clock on every get; for a fixed instant, call DiasDesdeEm directly.
    /// </summary>
    public int? DiasDesde => DiasDesdeEm(PerfilDoProcesso.Relogio().Agora);

    /// <summary>
    /// Quantos dias desde o último backup, contados no instante que o chamador MEDIU.
    /// O "quando" passado de fora é o que deixa uma biblioteca testável com o relógio parado.
    /// </summary>
    public int? DiasDesdeEm(DateTimeOffset agora) =>
        UltimoBackupIso is { } iso ? (int)(agora - DateTimeOffset.Parse(iso)).TotalDays : null;

    /// <summary>
    /// Same clock rule as DiasDesde: the sentence changes as time passes, without the record
    /// changing.
    /// </summary>
    public string Frase => FraseEm(PerfilDoProcesso.Relogio().Agora);

    public string FraseEm(DateTimeOffset agora)
    {
        if (!BancoAberto)
            return "Abra uma base para ver o estado do backup.";

        // Checked before the no-backup message; with a closed base the text never says "NENHUM"
        // even if there is no stored instant.
        if (UltimoBackupIso is { } iso)
        {
            int? dias = DiasDesdeEm(agora);
            // The relative "há N dias" part is dropped when the stored instant lies in the future
            // (negative days), so a clock set back shows only the date.
            return $"Último backup: {DateTimeOffset.Parse(iso).LocalDateTime:dd/MM/yyyy HH:mm} " +
                   $"{(dias is { } d && d >= 0 ? $"(há {Plural.De(d, "dia", "dias")}) " : "")}· " +
                   $"{Plural.De(FechamentosDesde, "fechamento", "fechamentos")} desde então.";
        }
        // Clamped at zero so that closings beyond the cadence never read as a negative count; e.g.
        // cadence 5 with 7 closings gives 0, with 2 gives 3.
        int falta = Math.Max(0, CadenciaFechamentos - FechamentosDesde);
        return $"NENHUM backup automático ainda — faltam {Plural.De(falta, "fechamento", "fechamentos")} para o primeiro. " +
               "Você também pode fazer um agora: «Fazer backup agora» (ou Arquivo › Backup agora).";
    }

    /// <summary>
    /// Para onde o backup está indo — e se isso protege contra o disco da base falhar.
    /// </summary>
    public string AvisoDoDestino => !PastaAlcancavel
            ? $"O backup NÃO está sendo gravado: «{Pasta}» não pôde ser usada" +
              (PorqueInalcancavel is null ? "" : $" ({PorqueInalcancavel})") +
              ". Se ela fica num pen-drive ou numa pasta de rede, conecte-o; ou escolha outra pasta. " +
              "Enquanto isto não for resolvido, «Backup agora» não vai gerar cópia nenhuma."
        : !MesmoDisco
            ? $"O backup está indo para «{Pasta}», que é OUTRO disco. É o que protege contra o disco da base falhar."
            : $"O backup está indo para «{Pasta}», no MESMO disco da base. Isso protege contra apagar sem querer e " +
              "contra o arquivo corromper — NÃO protege contra o disco falhar. Escolha uma pasta em " +
              "outro disco (pen-drive, HD externo, pasta sincronizada) para o backup valer nesse caso.";
}

/// <summary>Uma cópia que o usuário pode escolher para restaurar (item 41).</summary>
public sealed record CopiaGuardada(string Caminho, DateTime? Quando, long Bytes)
{
    public string Nome => Path.GetFileName(Caminho);

    /// <summary>Cultura fixa, para a data não depender da cultura configurada no sistema do usuário.</summary>
    private static readonly System.Globalization.CultureInfo Br = new("pt-BR");

    /// <summary>
    /// Without a date, the fixed text keeps NomeAcessivel readable.
    /// </summary>
    public string QuandoFmt => Quando is { } q ? q.ToString("dd/MM/yyyy HH:mm", Br) : "data desconhecida";

    public string TamanhoFmt => BackupAutomaticoService.Tamanho(Bytes);

    /// <summary>O nome que menciona tamanho e data, para o leitor de tela (item 3, cabeçote).</summary>
    public string NomeAcessivel => $"Backup de {QuandoFmt}, {TamanhoFmt}, {Nome}";
}
