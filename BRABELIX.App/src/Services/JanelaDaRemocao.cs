using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace BRABELIX.App.Services;

/// <summary>A janela da remoção do BRABELIX.
///
/// Um PowerShell gravado na pasta temporária mostra uma barra movida pela contagem dos
/// arquivos que ainda restam na pasta da instalação. Mostra também uma frase de conforto e,
/// no fim, a frase de fim ou a de parada. Depois o script se apaga. A barra é medida contra
/// a contagem feita quando a janela se arma.</summary>
public static class JanelaDaRemocao
{
    public const string Titulo = "Removendo o BRABELIX…";
    public const string Frase =
        "As suas bases, os backups e o seu perfil ficam guardados neste computador: a " +
        "remoção apaga só os arquivos de instalação do BRABELIX. Instalando de novo, ele " +
        "os encontra.";
    public const string FraseDoFim =
        "O BRABELIX foi removido. As suas bases, os backups e o seu perfil continuam " +
        "guardados.";
    public const string FraseDaParada =
        "A remoção parou antes do fim. As suas bases, os backups e o seu perfil continuam " +
        "guardados.";

    /// A raiz da instalação é a pasta acima de <c>current</c>, onde o Velopack guarda o
    /// programa. Fora dela, <c>null</c>.
    public static string? RaizDaInstalacao(string pastaDoExecutavel)
    {
        // Trailing separators are trimmed first, otherwise DirectoryInfo.Name of "…\current\" is
        // empty and the check fails.
        var pasta = new DirectoryInfo(pastaDoExecutavel.TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // Outside a folder named current, or at a drive root with no parent, there is no install
        // root and the window is skipped.
        if (!string.Equals(pasta.Name, "current", StringComparison.OrdinalIgnoreCase)
            || pasta.Parent is null)
        {
            return null;
        }
        return pasta.Parent.FullName;
    }

    /// A contagem que move a barra. Uma pasta que não existe conta como vazia, e uma
    /// falha na contagem também.
    public static int ContarArquivos(string raiz)
    {
        try
        {
            // The count is taken once, when the window is armed; the script measures progress
            // against it, e.g. 400 files at start and 100 left gives 75%.
            return Directory.Exists(raiz)
                ? Directory.EnumerateFiles(raiz, "*", SearchOption.AllDirectories).Count()
                : 0;
        }
        catch (Exception)
        {
            // A failed count gives 0, which Script raises to 1, so the window still opens.
            return 0;
        }
    }

    /// Neutraliza as aspas simples para o texto caber numa literal de PowerShell entre
    /// aspas simples. Isso vale também para as tipográficas, que o PowerShell lê como aspas
    /// simples.
    private static string Literal(string s) => "'" + s.Replace("'", "''", StringComparison.Ordinal)
        .Replace("\u2018", "\u2018\u2018", StringComparison.Ordinal)
        .Replace("\u2019", "\u2019\u2019", StringComparison.Ordinal)
        .Replace("\u201A", "\u201A\u201A", StringComparison.Ordinal)
        .Replace("\u201B", "\u201B\u201B", StringComparison.Ordinal) + "'";

    /// O PowerShell da janela. O caminho da pasta, o total e as frases vão em variáveis no
    /// topo do script, cada valor numa literal de aspas simples.
    public static string Script(string raiz, int total)
    {
        var b = new StringBuilder();
        b.AppendLine("# Lote 376 (C-1333): a janela da remoção do BRABELIX. Roda fora da pasta da " +
                     "instalação e se apaga no fim.");
        // Every value goes through Literal, so a quote in the install path or in a phrase cannot
        // end the PowerShell string early.
        b.AppendLine("$raiz = " + Literal(raiz));
        // The script divides by $total, so a zero count becomes 1; with nothing left the bar then
        // reads 100 on the first tick.
        b.AppendLine("$total = " + Math.Max(1, total).ToString(CultureInfo.InvariantCulture));
        b.AppendLine("$titulo = " + Literal(Titulo));
        b.AppendLine("$frase = " + Literal(Frase));
        b.AppendLine("$fraseDoFim = " + Literal(FraseDoFim));
        b.AppendLine("$fraseDaParada = " + Literal(FraseDaParada));
        b.Append(Corpo);
        return b.ToString();
    }

    /// A janela mesmo: o rótulo, a barra, a frase e o estado, refrescados a cada 400 ms.
    /// A remoção para quando nenhum processo da pasta roda há 20 segundos, ou quando já
    /// passaram 20 minutos. A janela fecha seis segundos depois do fim ou da parada.
    private const string Corpo = """
Add-Type -AssemblyName System.Windows.Forms
Add-Type -AssemblyName System.Drawing
[System.Windows.Forms.Application]::EnableVisualStyles()
$form = New-Object System.Windows.Forms.Form
$form.Text = 'BRABELIX'
$form.Width = 520; $form.Height = 230
$form.FormBorderStyle = 'FixedDialog'; $form.MaximizeBox = $false; $form.MinimizeBox = $false
$form.StartPosition = 'CenterScreen'; $form.TopMost = $true
$rotulo = New-Object System.Windows.Forms.Label
$rotulo.Text = $titulo; $rotulo.Left = 20; $rotulo.Top = 18; $rotulo.Width = 470; $rotulo.Height = 28
$rotulo.Font = New-Object System.Drawing.Font('Segoe UI', 12, [System.Drawing.FontStyle]::Bold)
$barra = New-Object System.Windows.Forms.ProgressBar
$barra.Left = 20; $barra.Top = 54; $barra.Width = 465; $barra.Height = 22; $barra.Minimum = 0; $barra.Maximum = 100
$texto = New-Object System.Windows.Forms.Label
$texto.Text = $frase; $texto.Left = 20; $texto.Top = 86; $texto.Width = 470; $texto.Height = 54
$texto.Font = New-Object System.Drawing.Font('Segoe UI', 10)
$estado = New-Object System.Windows.Forms.Label
$estado.Left = 20; $estado.Top = 146; $estado.Width = 470; $estado.Height = 24
$estado.Font = New-Object System.Drawing.Font('Segoe UI', 9)
$form.Controls.AddRange(@($rotulo, $barra, $texto, $estado))
$prefixo = $raiz.TrimEnd([char]92) + [char]92
$inicio = Get-Date; $semProcesso = $null; $fim = $null
$relogio = New-Object System.Windows.Forms.Timer
$relogio.Interval = 400
$relogio.Add_Tick({
    if ($script:fim) { if (((Get-Date) - $script:fim).TotalSeconds -ge 6) { $relogio.Stop(); $form.Close() }; return }
    $faltam = 0
    if (Test-Path -LiteralPath $raiz) { $faltam = @(Get-ChildItem -LiteralPath $raiz -Recurse -File -Force -ErrorAction SilentlyContinue).Count }
    $feito = [Math]::Min(100, [Math]::Max(0, [int](100 * ($total - $faltam) / $total)))
    $barra.Value = $feito
    $estado.Text = "$feito% removido"
    if ($faltam -eq 0) { $barra.Value = 100; $rotulo.Text = $fraseDoFim; $estado.Text = ''; $script:fim = Get-Date; return }
    $rodando = @(Get-Process -ErrorAction SilentlyContinue | Where-Object { $_.Path -and $_.Path.StartsWith($prefixo, [StringComparison]::OrdinalIgnoreCase) }).Count
    if ($rodando -gt 0) { $script:semProcesso = $null }
    elseif (-not $script:semProcesso) { $script:semProcesso = Get-Date }
    elseif (((Get-Date) - $script:semProcesso).TotalSeconds -ge 20) { $rotulo.Text = $fraseDaParada; $estado.Text = ''; $script:fim = Get-Date; return }
    if (((Get-Date) - $inicio).TotalMinutes -ge 20) { $rotulo.Text = $fraseDaParada; $estado.Text = ''; $script:fim = Get-Date }
})
$relogio.Start()
[void]$form.ShowDialog()
try { Remove-Item -LiteralPath $PSCommandPath -Force -ErrorAction SilentlyContinue } catch { }
""";

    /// O lance do script usa o PowerShell do sistema. Ele roda sem perfil, com
    /// <c>Bypass</c>, em STA e sem janela de console. Roda fora da pasta da instalação,
    /// porque o script é quem a vê sumir.
    public static ProcessStartInfo Lancamento(string caminhoDoScript)
    {
        var psi = new ProcessStartInfo(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System),
            "WindowsPowerShell", "v1.0", "powershell.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetTempPath()
        };
        // -File must come last: everything after the script path would be passed to the script,
        // not to PowerShell.
        foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy",
            "Bypass", "-STA", "-WindowStyle", "Hidden", "-File" })
        {
            psi.ArgumentList.Add(a);
        }
        psi.ArgumentList.Add(caminhoDoScript);
        return psi;
    }

    public static void Abrir()
    {
        // Process.Start is passed as the launcher here; the other overload takes any action, so
        // the launch can be replaced.
        Abrir(AppContext.BaseDirectory, Path.GetTempPath(), psi => Process.Start(psi));
    }

    /// Grava o script na pasta temporária, o lança e devolve o caminho dele. Fora de uma
    /// instalação, ou em qualquer falha, devolve <c>null</c>: a janela é conforto, e a
    /// remoção segue sem ela.
    public static string? Abrir(string pastaDoExecutavel, string pastaTemporaria,
        Action<ProcessStartInfo> lancar)
    {
        try
        {
            var raiz = RaizDaInstalacao(pastaDoExecutavel);
            if (raiz is null) return null;
            // Eight hex digits of a new GUID keep two windows armed close together from writing
            // the same script file.
            var script = Path.Combine(pastaTemporaria,
                "BRABELIX-remocao-" + Guid.NewGuid().ToString("N")[..8] + ".ps1");
            // The UTF-8 BOM lets Windows PowerShell read the accented phrases as UTF-8 instead of
            // the system code page.
            File.WriteAllText(script, Script(raiz, ContarArquivos(raiz)), new UTF8Encoding(true));
            lancar(Lancamento(script));
            return script;
        }
        catch (Exception ex)
        {
            // Logging is wrapped on its own so a failure there still ends in null rather than an
            // exception.
            try { RegistroDeFalhas.Gravar(ex, origem: "remocao.janela"); } catch (Exception) { }
            return null;
        }
    }
}
