using BRABELIX.Motores;

namespace BRABELIX.App.Services;

/// <summary>
/// Verificar o manifesto e, mesmo assim, conferir o que baixou antes de trocar: dois portões, na ordem, e qualquer falha para em cima. Extraído para o teste
/// alcançar sem abrir a janela nem baixar nada. <paramref name="baixar"/> recebe (url, arquivo-temporário) e devolve o caminho baixado ou null (falha de rede
/// e adiamento saem daqui como dúvida — o aplicativo pede de volta depois). <paramref name="conferirArquivo"/> é <see cref="ArquivoAssinado.Conferir"/> ligada à
/// raiz d0 cadeia, ao SHA-256 do manifesto e ao thumbprint do assinador amarrado na assinatura do manifesto; injetada só para o teste do portão. Em disco, só
/// pensa em sobrescrever depois do OK dos dois.
/// </summary>
public sealed class AtualizadorVerificado
{
    private readonly Func<string, DateTimeOffset, string?> _chavePublica;
    private readonly Func<string, string, string?> _baixar;
    private readonly Func<string, string, string, ArquivoAssinado.Resultado> _conferirArquivo;

    public AtualizadorVerificado(
        Func<string, string, string?> baixar,
        Func<string, string, string, ArquivoAssinado.Resultado>? conferirArquivo = null,
        Func<string, DateTimeOffset, string?>? chavePublica = null)
    {
        _baixar = baixar;
        _conferirArquivo = conferirArquivo ?? ((caminho, sha, thumb) => ArquivoAssinado.Conferir(caminho, sha, thumb, null));
        _chavePublica = chavePublica ?? ((_, _) => "");
    }

    /// <summary>
    /// Dois portões: o manifesto (assinatura da chave publica do produto + versão + hash amarrados juntos) e o que baixou, conferido contra o hash do manifesto
    /// E contra a assinatura Authenticode (raiz da cadeia + thumbprint do assinador do manifesto) antes de virar o arquivo do instalador. Qualquer falha para em
    /// cima, conta na mão e fala de um jeito.
    /// </summary>
    public Decisao Decidir(string corpoDoManifesto, string versaoInstalada, DateTimeOffset agora, string pastaTemporaria)
    {
        // The key comes from the injected provider, keyed by installed version and now; the
        // default returns an empty string, so verification then rests entirely on how Verificar
        // treats that value.
        ManifestoDaAtualizacao.Resultado atualizacao = ManifestoDaAtualizacao.Verificar(corpoDoManifesto, versaoInstalada, agora, _chavePublica(versaoInstalada, agora));
        if (!atualizacao.PodeSeguir)
        {
            return new Decisao(false, atualizacao.Mensagem);
        }

        // PodeSeguir was true above, so Conteudo is expected non-null here; the null-forgiving
        // operator only silences the compiler.
        ManifestoDaAtualizacao.Conteudo novaVersao = atualizacao.Conteudo!;
        // The temp file name carries the manifest version, so two different versions never share
        // one download path inside the same folder.
        string baixado = Path.Combine(pastaTemporaria, $"BRABELIX-Setup-{novaVersao.Versao}.exe");
        string? caminho;
        try
        {
            // Any exception from the downloader is folded into the same null path as a refused or
            // postponed download, so the caller always gets a Decisao and never an exception from
            // this step.
            caminho = _baixar(novaVersao.Pacote.Url, baixado);
        }
        catch
        {
            caminho = null;
        }
        if (caminho is null)
        {
            return new Decisao(false, "Não consegui baixar a atualização agora. Você segue trabalhando normalmente — o BRABELIX tenta de novo depois.");
        }

        // The hash and thumbprint come from the already verified manifest, not from the downloaded
        // file, so the file is judged against what the signed manifest promised.
        ArquivoAssinado.Resultado conferencia = _conferirArquivo(caminho, novaVersao.Pacote.Sha256, novaVersao.Editor.Thumbprint);
        if (!conferencia.PodeTrocar)
        {
            // A rejected file is deleted so it cannot later be run as if it had passed; a delete
            // failure is swallowed because the refusal message matters more than the cleanup.
            try
            {
                File.Delete(caminho);
            }
            catch
            {
            }
            return new Decisao(false, conferencia.Mensagem);
        }

        // Only this path fills InstaladorConferido; every refusal leaves it null, so a non-null
        // path means both gates passed.
        return new Decisao(true, $"Versão {novaVersao.Versao} conferida e pronta para instalar.", caminho, novaVersao.Versao, novaVersao.Obrigatoria);
    }

    /// <summary>
    /// Se pode mesmo instalar, o resto (o instalador já baixado, a versão e se é obrigatória) vai junto — quem chama não refaz a conferência.
    /// </summary>
    public sealed record Decisao(bool PodeInstalar, string Mensagem, string? InstaladorConferido = null, string? Versao = null, bool Obrigatoria = false);
}
