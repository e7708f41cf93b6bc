using Velopack;

namespace BRABELIX.App.Services;

/// <summary>Quando lê <c>--canal=</c> no atalho ou no arquivo, O CANAL que veio: o que foi pedido, de
/// onde veio (para o aviso de tela) e, se o texto não era um canal, por quê — segue no canal estável
/// e explica.</summary>
public sealed record LeituraDoCanal(CanalDeAtualizacao Canal, string Origem, string? Recusa);

/// <summary>
/// O canal de atualização da instalação: <c>estavel</c> (padrão, o do uso de todo dia) ou
/// <c>teste</c> — uma instalação separada para experimentar atualizações.
/// </summary>
/// <remarks>
/// <para>O canal sai do <b>atalho</b>, do <b>arquivo marcador</b> e, na falta de um, do
/// <b>padrão</b> — a MESMA exe serve aos dois canais:</para>
/// <list type="number">
/// <item><b><c>--canal=teste</c> nos argumentos</b>: o jeito direto, no corpo do atalho.</item>
/// <item><b><c>canal.txt</c> ao lado da exe</b> (ou na pasta acima dela), com <c>teste</c> na
/// primeira linha útil: a exe ignora linhas em branco e as que começam com <c>#</c>.</item>
/// <item><b>Padrão</b>: estável.</item>
/// </list>
/// <para>Canal de teste usa pasta, pacote Velopack e fonte de atualização próprios, e mostra um aviso
/// na tela. Valor INVÁLIDO não derruba o app: segue no canal estável e a recusa volta de
/// <see cref="Resolver"/>.</para>
/// </remarks>
public static class AmbienteDaInstalacao
{
    /// <summary>O sinalizador do canal nos argumentos do atalho.</summary>
    public const string Sinalizador = "--canal=";

    /// <summary>Arquivo marcador ao LADO da exe da instalação: uma linha em branco ou com <c>#</c>
    /// é ignorada, a primeira linha útil vale o mesmo que no atalho.</summary>
    public const string Arquivo = "canal.txt";

    /// <summary>O texto que pede o canal estável.</summary>
    public const string NomeEstavel = "estavel";

    /// <summary>O texto que pede o canal de teste.</summary>
    public const string NomeTeste = "teste";

    /// <summary>A pasta da instalação comum.</summary>
    public const string PastaDoUso = "BRABELIX";

    /// <summary>A pasta da instalação de teste.</summary>
    public const string PastaDoTeste = "BRABELIX-Teste";

    /// <summary>O canal do Velopack da instalação de teste.</summary>
    public const string CanalDoVelopackTeste = NomeTeste;

    /// <summary>A fonte das atualizações do canal de TESTES.</summary>
    public const string FonteDoTeste = "https://updates.example/atualizacoes/teste";

    /// <summary>O nome do pacote Velopack da instalação de uso.</summary>
    public const string PacoteDoUso = "BRABELIX.App";

    /// <summary>O nome do pacote Velopack da instalação de TESTE — diferente do de uso de propósito,
    /// para que uma atualização de um canal não se aplique sobre a instalação do outro.</summary>
    public const string PacoteDoTeste = "BRABELIX.App.Teste";

    /// <summary>Lê o canal: o sinalizador nos argumentos vence; sem ele, vale o arquivo marcador na
    /// pasta do programa ou na pasta acima dela; sem nenhum, o canal estável.</summary>
    /// <remarks>Marcador ausente ou ILEGÍVEL significa canal estável — a ausência é o caso normal.</remarks>
    public static LeituraDoCanal Avaliar(string[]? args, string pastaDoPrograma, Func<string, string?> lerArquivo)
    {
        // The flag name matches in any case and only the first matching argument counts;
        // "--canal=" with nothing after it still wins over the marker file and gets refused as an
        // empty channel.
        var bruto = args?.FirstOrDefault(a => a.StartsWith(Sinalizador, StringComparison.OrdinalIgnoreCase)) is { } num
            ? num[Sinalizador.Length..]
            : null;
        if (bruto is not null)
        {
            return Interpretar(bruto, "o atalho (--canal=)");
        }

        // An empty base folder skips the marker search entirely and falls through to the stable
        // default.
        if (!string.IsNullOrWhiteSpace(pastaDoPrograma))
        {
            // Dois candidatos: a pasta da exe e a pasta acima dela.
            var candidatos = new[] { pastaDoPrograma.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), Path.GetDirectoryName(pastaDoPrograma.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) }
                .Where(p => !string.IsNullOrEmpty(p))
                .Select(p => Path.Combine(p!, Arquivo))
                .ToArray();
            // The exe folder is tried before its parent, and the first file that reads decides,
            // even if its content is refused; the parent is only consulted when the nearer file is
            // absent or unreadable.
            foreach (var caminho in candidatos)
            {
                string? conteudo;
                // Any read exception is treated as an absent marker, so a locked or denied file
                // never stops startup.
                try
                {
                    conteudo = lerArquivo(caminho);
                }
                catch
                {
                    conteudo = null;
                }

                if (conteudo is not null)
                {
                    // Splitting on '\n' and trimming also removes a trailing '\r' from Windows
                    // line endings. A file holding only blank or '#' lines becomes "" and is
                    // refused rather than read as stable.
                    var primeiraLinha = conteudo.Split('\n')
                        .Select(l => l.Trim())
                        .FirstOrDefault(l => l.Length > 0 && l[0] != '#') ?? "";
                    return Interpretar(primeiraLinha, $"o arquivo {caminho}");
                }
            }
        }

        // Sem marcador legível: canal estável.
        return Padrao;
    }

    /// <summary>Uma linha do atalho ou do marcador vira o CANAL que ela pediu — ou, se não for um
    /// canal, a RECUSA (com a origem, para o aviso de tela dizer onde olhar) e o estável no lugar.</summary>
    private static LeituraDoCanal Interpretar(string bruto, string origem)
    {
        // Normalization accepts quoted values, any case and "estável" with the accent; the refusal
        // message still quotes the text as written, trimmed only of spaces.
        var canalLido = bruto.Trim()
            .Trim('"')
            .ToLowerInvariant()
            .Replace("á", "a");
        return canalLido switch
        {
            NomeTeste => new LeituraDoCanal(CanalDeAtualizacao.Teste, origem, null),
            NomeEstavel => new LeituraDoCanal(CanalDeAtualizacao.Estavel, origem, null),
            _ => new LeituraDoCanal(CanalDeAtualizacao.Estavel, origem, $"o canal «{bruto.Trim()}» lido em {origem} não existe (vale «{NomeEstavel}» ou «{NomeTeste}»): o BRABELIX segue no canal estável."),
        };
    }

    /// <summary>Resolve o canal da partida UMA vez — e o recado que sobrar é o aviso de tela.</summary>
    public static string? Resolver(string[]? args)
    {
        // This replaces any earlier reading, including one set by Fixar, so calling it more than
        // once resets the channel.
        _atual = Avaliar(args, AppContext.BaseDirectory, c => File.Exists(c) ? File.ReadAllText(c) : null);
        return _atual.Recusa;
    }

    /// <summary>Fixa o canal da bancada, com a origem «bancada».</summary>
    public static void Fixar(CanalDeAtualizacao canal) => _atual = new LeituraDoCanal(canal, "bancada", null);

    /// <summary>Esquece o canal lido e volta ao padrão (estável).</summary>
    public static void Esquecer() => _atual = Padrao;

    /// <summary>O resultado da leitura do canal (origem, recusa e canal). Nunca é nulo.</summary>
    public static LeituraDoCanal Leitura => _atual;

    /// <summary>O canal das atualizações nesta instalação.</summary>
    public static CanalDeAtualizacao Canal => _atual.Canal;

    /// <summary>Quando a instalação é a de TESTE — a pasta, o pacote do Velopack, a fonte e o aviso.</summary>
    public static bool EhTeste => _atual.Canal == CanalDeAtualizacao.Teste;

    /// <summary>A pasta da instalação: <c>BRABELIX</c> na de uso, <c>BRABELIX-Teste</c> na de teste.</summary>
    public static string NomeDaPasta => EhTeste ? PastaDoTeste : PastaDoUso;

    /// <summary>O PACOTE Velopack que serve um canal.</summary>
    public static string PacoteDoCanal(CanalDeAtualizacao canal) => canal == CanalDeAtualizacao.Teste ? PacoteDoTeste : PacoteDoUso;

    /// <summary>Se uma atualização do <paramref name="canal"/> pode aplicar sobre o
    /// <paramref name="pacoteInstalado"/>: o canal de teste só sobre o pacote de teste, o estável só
    /// sobre outro pacote. Sem pacote instalado conhecido (<c>null</c>), não aplica.</summary>
    public static bool PodeAtualizar(CanalDeAtualizacao canal, string? pacoteInstalado)
    {
        // An unknown installed package blocks updates on both channels.
        if (pacoteInstalado is null)
        {
            return false;
        }

        // The stable channel accepts any package name other than the test one, not only
        // PacoteDoUso, so the comparison is against the test name alone, ignoring case.
        var pacoteDeTeste = string.Equals(pacoteInstalado, PacoteDoTeste, StringComparison.OrdinalIgnoreCase);
        return canal == CanalDeAtualizacao.Teste ? pacoteDeTeste : !pacoteDeTeste;
    }

    /// <summary>A fonte das atualizações de cada canal.</summary>
    public static string FonteDasAtualizacoes(CanalDeAtualizacao canal)
        => canal == CanalDeAtualizacao.Teste ? FonteDoTeste : "https://updates.example/atualizacoes";

    /// <summary>As opções que o <c>UpdateManager</c> recebe: nenhuma no canal estável; no de teste,
    /// <see cref="UpdateOptions.ExplicitChannel"/> amarrado em <c>teste</c>.</summary>
    public static UpdateOptions? OpcoesDoVelopack(CanalDeAtualizacao canal)
        => canal == CanalDeAtualizacao.Teste ? new UpdateOptions { ExplicitChannel = CanalDoVelopackTeste } : null;

    /// <summary>A pasta das falhas do suporte: cada instalação guarda as SUAS, na pasta com o nome
    /// dela.</summary>
    public static string PastaDasFalhas()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), NomeDaPasta);

    /// <summary>O aviso que a tela mostra numa TARJA FIXA — <c>null</c> na instalação de uso.</summary>
    public static string? AvisoDeTela => EhTeste
        ? "AMBIENTE DE TESTES: este BRABELIX guarda a base, as preferências e a licença à parte, na pasta «BRABELIX-Teste», e conversa com o servidor de teste (licença de teste, instituições de demonstração do Open Finance, pagamentos de teste). Nada daqui se mistura com o BRABELIX de uso; as atualizações vêm do canal de testes."
        : null;

    // A partida lê o canal UMA vez; as perguntas seguintes reusam a leitura guardada.
    private static readonly LeituraDoCanal Padrao = new(CanalDeAtualizacao.Estavel, "padrão", null);

    /// <summary>
    /// This starts at Padrao, so Leitura, Canal and the derived names answer stable before Resolver
    /// runs.
    /// </summary>
    private static LeituraDoCanal _atual = Padrao;
}
