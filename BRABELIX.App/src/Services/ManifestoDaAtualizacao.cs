using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace BRABELIX.App.Services;

/// <summary>
/// O manifesto é o AVISO de atualização do BRABELIX. Ele diz qual é a versão nova, onde está
/// o pacote e qual é a <b>impressão digital desse pacote</b>. O aviso só é aceito depois
/// de a assinatura conferir com a chave que vai dentro do programa.
///
/// <para>O formato segue o de <see cref="ParametrosFiscaisService"/>: a assinatura cobre o
/// texto dos <b>bytes</b> do <c>payload</c>, e esses bytes trafegam dentro de uma string.
/// Reformatar o conteúdo depois de assinado quebra a conferência, como deve ser.</para>
/// </summary>
public static class ManifestoDaAtualizacao
{
    /// <summary>O único formato de conteúdo que este arquivo sabe ler. Quando o formato mudar,
    /// o número muda — e um manifesto de esquema desconhecido é recusado, nunca adivinhado.</summary>
    public const string EsquemaAtual = "brabelix.atualizacao/1";

    /// <summary>A chave pública que vai dentro do programa para conferir o manifesto e o pacote.</summary>
    /// <remarks>
    /// Vazia enquanto a chave não for gerada. Com a chave vazia a verificação NÃO passa: o
    /// programa avisa que a busca não está configurada e nada é baixado.
    /// </remarks>
    public const string ChavePublicaPem = "";

    /// <summary>O resultado da conferência — dado puro, para a decisão ser testada sem abrir a rede.</summary>
    public record Resultado(
        Veredito Veredito,
        string Mensagem,
        Conteudo? Conteudo = null)
    {
        /// <summary>True quando a atualização pode seguir para o download e a conferência do pacote.</summary>
        public bool PodeSeguir => Veredito == Veredito.Ok;
    }

    public enum Veredito
    {
        /// <summary>Aviso genuíno: assinado, legível, esquema conhecido, dentro da validade, mais novo que o instalado.</summary>
        Ok,
        /// <summary>O programa foi compilado sem a chave pública — a verificação ainda não está ligada.</summary>
        SemChaveConfigurada,
        /// <summary>Faltou o <c>payload</c> ou a <c>assinatura</c> no envelope, ou o envelope veio ilegível.</summary>
        EnvelopeIncompleto,
        /// <summary>A assinatura não confere com a chave que está dentro do programa — adulterado, ou arquivo de outro emissor.</summary>
        AssinaturaInvalida,
        /// <summary>A assinatura confere, mas o conteúdo não se deixou ler (JSON quebrado ou campo com tipo errado).</summary>
        PayloadIlegivel,
        /// <summary>Um esquema que não é o <see cref="EsquemaAtual"/>.</summary>
        EsquemaDesconhecido,
        /// <summary>Passou da data de validade do aviso.</summary>
        Expirado,
        /// <summary>A versão do aviso não é maior que a instalada — nunca se oferece o que já se tem (nem o rebaixamento).</summary>
        NaoEhMaisNova,
        /// <summary>Há uma versão mínima para aplicar e esta instalação ainda não a alcançou.</summary>
        ExigeVersaoMaior,
        /// <summary>O aviso não diz onde está o pacote, ou o endereço não é seguro (não é <c>https://</c>).</summary>
        PacoteSemEndereco,
        /// <summary>O aviso não traz a impressão digital do pacote — sem ela, nada é baixado.</summary>
        PacoteSemImpressao,
    }

    /// <summary>Onde está o pacote e como reconhecê-lo depois de baixado.</summary>
    public sealed record Pacote(string Url, long Bytes, string Sha256);

    /// <summary>Quem assinou o aviso.</summary>
    public sealed record Editor(string Thumbprint, string Assunto);

    /// <summary>O conteúdo ASSINADO do aviso, já lido.</summary>
    public sealed record Conteudo(
        string Esquema,
        string Versao,
        bool Obrigatoria,
        DateTimeOffset? PublicadoEm,
        DateTimeOffset? ValidoAte,
        string? MinimaParaAplicar,
        Pacote Pacote,
        Editor Editor,
        string? Notas);

    /// <summary>
    /// Confere um envelope <c>{ "payload": "&lt;texto do payload&gt;", "assinatura": "Base64" }</c>
    /// e devolve, quando passa, o conteúdo do aviso.
    ///
    /// <para><paramref name="corpoJson"/> é o arquivo inteiro como veio da rede; por dentro
    /// dele faz-se o "duplo parse": primeiro lê-se o envelope para recuperar o TEXTO EXATO do
    /// payload, conferem-se esses bytes, e só depois lê-se o conteúdo que eles trazem — a
    /// assinatura é do texto, não do JSON dentro dele.</para>
    /// </summary>
    public static Resultado Verificar(
        string corpoJson,
        string versaoInstalada,
        DateTimeOffset agora,
        string? chavePublicaPem = null)
    {
        // A key passed by the caller takes precedence over the built-in one, so tests can verify
        // with their own key; the null fallback keeps production on the built-in constant.
        var chave = chavePublicaPem ?? ChavePublicaPem;
        // Blank or whitespace-only counts as missing: nothing further is read, and the result
        // comes back before the body is even parsed.
        if (string.IsNullOrWhiteSpace(chave))
        {
            return new Resultado(Veredito.SemChaveConfigurada,
                "A verificação de atualização ainda não está configurada no BRABELIX: falta a chave pública que valida o manifesto. Nada foi baixado nem alterado.");
        }

        string payload;
        string assinatura;
        try
        {
            // The envelope is disposed at the end of this block, so the two strings are copied out
            // first; JsonElement values are not usable after the document is gone.
            using var envelope = JsonDocument.Parse(corpoJson);
            var raiz = envelope.RootElement;
            // Both fields must be JSON strings: a payload sent as an object would lose its exact
            // signed bytes, so a number, object or null is treated like a missing field.
            if (!raiz.TryGetProperty("payload", out var p) || p.ValueKind != JsonValueKind.String
                || !raiz.TryGetProperty("assinatura", out var a) || a.ValueKind != JsonValueKind.String)
            {
                return new Resultado(Veredito.EnvelopeIncompleto,
                    "O manifesto de atualização veio incompleto (falta o conteúdo ou a assinatura). Nada foi alterado.");
            }
            payload = p.GetString()!;
            assinatura = a.GetString()!;
        }
        catch
        {
            return new Resultado(Veredito.EnvelopeIncompleto,
                "O manifesto de atualização veio ilegível. Nada foi alterado.");
        }

        // The signature is checked over the raw payload text before that text is parsed, so no
        // field of unverified content ever influences a decision.
        if (!ParametrosFiscaisService.VerificarAssinatura(payload, assinatura, chave))
        {
            return new Resultado(Veredito.AssinaturaInvalida,
                "A assinatura do manifesto de atualização não confere. O arquivo foi recusado e nada foi alterado — se isto se repetir, baixe o BRABELIX de atualizacoes.example.");
        }

        Conteudo conteudo;
        try
        {
            // This is the second parse, of the verified text itself; from this point every field
            // read is covered by the signature.
            using var doc = JsonDocument.Parse(payload);
            var r = doc.RootElement;

            // Os campos opcionais são lidos sem lançar no que faltar — um aviso incompleto cai
            // num veredito claro ("não é mais novo", "sem endereço", "esquema desconhecido").
            string Texto(string nome) =>
                r.TryGetProperty(nome, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString()! : "";
            // Dates without an offset are read as UTC, and an unparsable date becomes null, which
            // means no expiry at all rather than an error.
            DateTimeOffset? Data(string nome)
            {
                if (r.TryGetProperty(nome, out var e) && e.ValueKind == JsonValueKind.String
                    && DateTimeOffset.TryParse(e.GetString(), CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal, out var d))
                {
                    return d;
                }
                return null;
            }

            // pacote and editor, along with pacote.url, pacote.sha256 and editor.thumbprint, are
            // required: GetProperty throws when one is missing, and the catch below turns that
            // into PayloadIlegivel.
            var pacote = r.GetProperty("pacote");
            var editor = r.GetProperty("editor");
            var esquema = Texto("esquema");
            var versao = Texto("versao");
            // Only the literal true makes the update mandatory; "true" as a string, or 1, counts
            // as optional.
            var obrigatoria = r.TryGetProperty("obrigatoria", out var ob) && ob.ValueKind == JsonValueKind.True;
            var publicadoEm = Data("publicado_em");
            var validade = Data("valido_ate");
            var minima = r.TryGetProperty("minima_para_aplicar", out var mp) && mp.ValueKind == JsonValueKind.String
                ? mp.GetString() : null;
            var pac = new Pacote(
                pacote.GetProperty("url").GetString() ?? "",
                pacote.TryGetProperty("bytes", out var by) ? by.GetInt64() : 0,
                pacote.GetProperty("sha256").GetString() ?? "");
            var edit = new Editor(
                editor.GetProperty("thumbprint").GetString() ?? "",
                editor.TryGetProperty("assunto", out var ass) ? ass.GetString() ?? "" : "");
            var notas = r.TryGetProperty("notas", out var no) && no.ValueKind == JsonValueKind.String ? no.GetString() : null;

            conteudo = new Conteudo(esquema, versao, obrigatoria, publicadoEm, validade, minima, pac, edit, notas);
        }
        catch
        {
            return new Resultado(Veredito.PayloadIlegivel,
                "O conteúdo do manifesto veio em formato inesperado. Nada foi alterado.");
        }

        // Checked first among the content rules, so a future format is rejected before its other
        // fields are interpreted under the rules of the current one.
        if (conteudo.Esquema != EsquemaAtual)
        {
            return new Resultado(Veredito.EsquemaDesconhecido,
                $"Este manifesto usa um formato que esta versão não conhece ({conteudo.Esquema}). Atualize pelo site, em atualizacoes.example.");
        }

        // The comparison is strict: an aviso whose valido_ate equals agora exactly still passes.
        if (conteudo.ValidoAte is { } validoAte && agora > validoAte)
        {
            return new Resultado(Veredito.Expirado,
                $"Este aviso de atualização venceu em {validoAte:dd/MM/yyyy}. Nada foi alterado — procure a versão nova em atualizacoes.example.");
        }

        // Só eleva: nunca se oferece a mesma versão nem um rebaixamento.
        if (!ViewModels.UpdateViewModel.EhMaisNova(conteudo.Versao, versaoInstalada))
        {
            return new Resultado(Veredito.NaoEhMaisNova,
                $"A versão oferecida ({conteudo.Versao}) não é mais nova que a instalada ({versaoInstalada}). Nada foi alterado.");
        }

        // A minimum above the installed version blocks the update; a minimum equal to it is
        // allowed through, given how EhMaisNova is used here.
        if (!string.IsNullOrWhiteSpace(conteudo.MinimaParaAplicar)
            && ViewModels.UpdateViewModel.EhMaisNova(conteudo.MinimaParaAplicar!, versaoInstalada))
        {
            return new Resultado(Veredito.ExigeVersaoMaior,
                $"Esta atualização exige a versão {conteudo.MinimaParaAplicar} ou posterior, e a instalada é {versaoInstalada}. " +
                "Atualize pelo site, em atualizacoes.example.");
        }

        // Só se abre o caminho para baixar depois de tudo acima — assinatura, esquema,
        // validade e versão.
        if (string.IsNullOrWhiteSpace(conteudo.Pacote.Url)
            || !conteudo.Pacote.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return new Resultado(Veredito.PacoteSemEndereco,
                "O manifesto não traz um endereço seguro para o pacote. Nada foi baixado.");
        }
        // A SHA-256 digest in hex is 32 bytes times 2 = 64 characters; either letter case is
        // accepted, and an empty string fails on length.
        if (conteudo.Pacote.Sha256.Length != 64 || !conteudo.Pacote.Sha256.All(Uri.IsHexDigit))
        {
            return new Resultado(Veredito.PacoteSemImpressao,
                "O manifesto não traz a impressão digital do pacote. Nada foi baixado.");
        }

        // Conteudo is attached only on Ok; every rejection leaves it null.
        return new Resultado(Veredito.Ok, "Versão " + conteudo.Versao + " disponível.", conteudo);
    }
}
