using System.Text.RegularExpressions;

namespace BRABELIX.App.Services;

/// <summary>
/// Nome curto de bem pra LATERAL de controle: a lateral é faixa estreita, não ficha — tem que caber numa
/// linha SEM partir palavra. O nome longo fica na ficha e no relatório, que tem a página inteira.
/// </summary>
public static class NomeCurtoDoBem
{
    /// <summary>Quantos caracteres cabem numa linha da lateral.</summary>
    public const int LarguraDeUmaLinha = 32;

    /// <summary>
    /// O que aparece na lateral: o curto, se tiver; na falta, SUGERE um a partir do longo.
    /// </summary>
    public static string ParaALateral(string? discriminacao, string? nomeCurto, string? grupoDirpf)
    {
        // A short name made only of spaces counts as missing and a suggestion is made.
        if (!string.IsNullOrWhiteSpace(nomeCurto))
        {
            return nomeCurto.Trim();
        }
        return Sugerir(discriminacao, grupoDirpf);
    }

    /// <summary>
    /// Sugestão de lateral a partir do nome longo:
    ///  a) Participação — "QUOTAS DA EMPRESA X EMPREENDIMENTOS..., SEDIADA EM..., CNPJ ..." → "Participação X",
    ///     X = palavras do nome da empresa até o sufixo ("LTDA"/"S.A."/"S/A"/"EIRELI") ou o separador
    ///     (" - ", ",", ";", "(", "CNPJ"), sem as palavras de ramo do fim.
    ///  b) Veículo — "VEICULO AUTOMOVEL MARCA TOYOTA MODELO RANGER ..." → "Veículo Ranger".
    ///  c) Imóvel — "CASA ..., NO LOTEAMENTO X, CIDADE DE ..." → "Casa X" (o lugar depois de
    ///     LOTEAMENTO/CONDOMÍNIO/EDIFÍCIO/RESIDENCIAL, ou a cidade).
    /// Não reconhece: o texto sai cortado pra caber numa linha.
    /// <paramref name="grupoDirpf"/>: "participacao", "movel" ou "imovel"; outro valor tenta os três, exigindo
    /// prefixo de quotas e tipo de imóvel.
    /// </summary>
    public static string Sugerir(string? discriminacao, string? grupoDirpf = null)
    {
        // Whitespace is collapsed to single spaces first, so positions in the original text and in
        // the uppercase copy line up word for word.
        var txt = Regex.Replace((discriminacao ?? "").Trim(), @"\s+", " ");
        if (txt.Length == 0) return "";
        // The uppercase copy keeps one character per input character, so indexes found in it can
        // slice the original text.
        var u = SemAcentoMaiusculo(txt);

        string? sugestao = grupoDirpf switch
        {
            "participacao" => Participacao(txt, u, exigeQuotas: false),
            "movel" => Veiculo(txt, u),
            "imovel" => Imovel(txt, u, exigeTipo: false),
            _ => Participacao(txt, u, exigeQuotas: true) ?? Veiculo(txt, u) ?? Imovel(txt, u, exigeTipo: true),
        };
        // An unrecognized text still gets cut to one line rather than returned whole.
        return CortarEmUmaLinha(sugestao ?? txt);
    }

    /// <summary>Corta em palavra inteira dentro da linha; sem espaço que sirva, corta no limite.</summary>
    public static string CortarEmUmaLinha(string? texto, int largura = LarguraDeUmaLinha)
    {
        var t = (texto ?? "").Trim();
        if (t.Length <= largura)
        {
            return t;
        }
        // The space is searched at or before index largura-1, leaving room for the ellipsis.
        // Example: with width 32 and the last fitting space at 20, the result is 20 characters
        // plus "…".
        var corte = t.LastIndexOf(' ', Math.Max(0, largura - 1));
        // A space before half the width would waste too much of the line, so the text is cut hard
        // at largura-1 characters instead.
        var cortado = corte >= largura / 2 ? t[..corte] : t[..(largura - 1)];
        return cortado.TrimEnd(' ', '-', ',', '/', '.', ';', ':') + "…";
    }

    // Prefixo de quotas/ações no começo do nome, com "do capital social", "da empresa" e afins.
    private static readonly Regex PrefixoDeQuotas = new(
        @"^(?:[\d\.,]+\s+)?(?:QUOTAS?|COTAS?|ACOES|ACAO|PARTICIPACAO(?:\s+SOCIETARIA)?)\b(?:\s+(?:DO|DE)\s+CAPITAL(?:\s+SOCIAL)?)?(?:\s+(?:DA|DE|DO|NA|NO))?(?:\s+(?:EMPRESA|SOCIEDADE))?\s+",
        RegexOptions.CultureInvariant);
    // Sufixo de empresa só como palavra inteira, seguido do fim ou de separador.
    private static readonly Regex SufixoDeEmpresa = new(
        @"\s+(?:LTDA\.?|S\.\s?A\.?|S/A|EIRELI)(?=$|[\s\-,;\.\(])",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// CNPJ counts as a separator only as a whole word after a space.
    /// </summary>
    private static readonly Regex Separador = new(@"\s+-\s+|,|;|\(|\s+CNPJ\b", RegexOptions.CultureInvariant);
    private static readonly HashSet<string> PalavrasDoRamo = new(StringComparer.Ordinal)
    {
        "CONSULTORIA", "ASSESSORIA", "COMERCIO", "SERVICOS", "PARTICIPACOES", "EMPREENDIMENTOS",
        "IMOBILIARIOS", "IMOBILIARIA", "INDUSTRIA", "TRANSPORTES", "ADMINISTRACAO", "ENGENHARIA",
        "TECNOLOGIA", "DISTRIBUIDORA", "IMOVEIS", "REPRESENTACOES", "ADVOCACIA", "ADVOGADOS",
        "ASSOCIADOS", "INVESTIMENTOS", "HOLDING", "CONTABIL", "CONTABILIDADE", "MEDICA", "MEDICOS",
        "ODONTOLOGIA", "AGROPECUARIA", "CONSTRUTORA", "INCORPORADORA", "EDUCACIONAL", "LOGISTICA",
        "SISTEMAS", "INFORMATICA", "PRODUCOES", "EVENTOS", "SOCIEDADE", "EMPRESARIAL", "GESTAO",
        "NEGOCIOS", "SOLUCOES", "MARKETING", "COMUNICACAO", "PUBLICIDADE", "SAUDE", "ALIMENTOS", "SOFTWARE",
    };
    private static readonly HashSet<string> Conectivos = new(StringComparer.Ordinal)
        { "E", "DE", "DA", "DO", "DAS", "DOS", "NA", "NO", "&" };
    // Marcas de automóvel e de motocicleta, também as de duas palavras.
    private static readonly HashSet<string> Marcas = new(StringComparer.Ordinal)
    {
        "TOYOTA", "HONDA", "VOLKSWAGEN", "VW", "FIAT", "CHEVROLET", "GM", "FORD", "HYUNDAI", "RENAULT",
        "NISSAN", "JEEP", "BMW", "MERCEDES", "MERCEDES-BENZ", "MERCEDES BENZ", "AUDI", "PEUGEOT", "CITROEN",
        "KIA", "MITSUBISHI", "VOLVO", "LAND ROVER", "PORSCHE", "YAMAHA", "SUZUKI", "CHERY", "CAOA CHERY",
        "BYD", "RAM", "DODGE", "SUBARU", "LEXUS", "JAC", "GWM", "HAVAL", "KAWASAKI", "DUCATI", "TRIUMPH",
        "HARLEY-DAVIDSON", "HARLEY DAVIDSON", "JAGUAR", "TESLA", "TROLLER", "IVECO", "SCANIA", "MINI", "BENZ",
    };
    private static readonly HashSet<string> AntesDaMarca = new(StringComparer.Ordinal)
    {
        "VEICULO", "AUTOMOVEL", "CARRO", "MOTO", "MOTOCICLETA", "CAMINHONETE", "CAMINHONETA", "CAMIONETE",
        "UTILITARIO", "CAMINHAO", "MARCA", "MODELO", "UM", "UMA", "01", "1", "-", ":", "TIPO",
    };
    // Tipo de imóvel reconhecido na abertura do nome, em ordem de prioridade: sai o primeiro casado.
    private static readonly (string Marca, string Titulo)[] TiposDeImovel =
    [
        ("CASA", "Casa"), ("SOBRADO", "Sobrado"), ("APARTAMENTO", "Apartamento"), ("APTO", "Apartamento"), ("APTO.", "Apartamento"),
        ("AP", "Apartamento"), ("COBERTURA", "Cobertura"), ("TERRENO", "Terreno"), ("LOTE", "Lote"), ("SALA", "Sala"),
        ("CONJUNTO", "Conjunto"), ("LOJA", "Loja"), ("GALPAO", "Galpão"), ("CHACARA", "Chácara"), ("SITIO", "Sítio"),
        ("FAZENDA", "Fazenda"), ("PREDIO", "Prédio"), ("VAGA", "Vaga"), ("BOX", "Box"), ("KITNET", "Kitnet"),
        ("FLAT", "Flat"), ("RANCHO", "Rancho"), ("IMOVEL", "Imóvel"),
    ];
    private static readonly Regex Lugar = new(
        @"\b(?:LOTEAMENTO|LOTEAMENTE|CONDOMINIO|COND\.|EDIFICIO|ED\.|RESIDENCIAL)\s+", RegexOptions.CultureInvariant);
    private static readonly Regex Cidade = new(
        @"\b(?:NA CIDADE DE|NO MUNICIPIO DE|MUNICIPIO DE|CIDADE DE)\s+", RegexOptions.CultureInvariant);

    private static string? Participacao(string t, string u, bool exigeQuotas)
    {
        var prefixo = PrefixoDeQuotas.Match(u);
        if (!prefixo.Success && exigeQuotas)
        {
            return null;
        }

        var comeco = prefixo.Success ? prefixo.Length : 0;
        var nome = u[comeco..];
        var acabaNoSufixo = SufixoDeEmpresa.Match(nome);
        int fim;
        if (acabaNoSufixo.Success)
        {
            // Empresa assinada: LTDA/SA é o FIM do nome.
            fim = acabaNoSufixo.Index;
        }
        else
        {
            if (exigeQuotas)
            {
                return null;
            }
            // Sem sufixo de empresa: o nome acaba no primeiro separador.
            var separador = Separador.Match(nome);
            fim = separador.Success ? separador.Index : nome.Length;
        }

        // The original-case slice reuses the offsets found in the uppercase copy, relying on equal
        // lengths.
        var palavras = t.Substring(comeco, fim).Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        var palavrasU = nome[..fim].Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        // Different word counts would misalign the Zip in EmTitulo, so the suggestion is dropped.
        if (palavras.Count == 0 || palavras.Count != palavrasU.Count)
        {
            return null;
        }

        // Tira as palavras de ramo e os conectivos do fim («ALFA BETA CONSULTORIA» vira «ALFA BETA»).
        var quantas = palavras.Count;
        while (quantas > 1 && (PalavrasDoRamo.Contains(palavrasU[quantas - 1]) || Conectivos.Contains(palavrasU[quantas - 1])))
        {
            quantas--;
        }
        // Example: "CONSULTORIA E ASSESSORIA" trims down to the single word "CONSULTORIA", which
        // is still a trade word, so all three words are kept.
        if (PalavrasDoRamo.Contains(palavrasU[quantas - 1]) || Conectivos.Contains(palavrasU[quantas - 1]))
        {
            // Só sobraria palavra de ramo: fica o nome inteiro.
            quantas = palavras.Count;
        }

        return "Participação " + EmTitulo(palavras.Take(quantas), palavrasU.Take(quantas));
    }

    private static string? Veiculo(string t, string u)
    {
        var palavras = t.Split(' ');
        var palavrasU = u.Split(' ');
        // A brand is sought only among the first six words.
        var limite = Math.Min(palavrasU.Length, 6);
        for (var i = 0; i < limite; i++)
        {
            var bruta = Limpa(palavrasU[i]);
            // marca de duas palavras primeiro, depois de uma.
            int passo;
            // Two-word brands are tested first, so "LAND ROVER" wins over a shorter reading; a
            // brand at the last word finds no model and yields null.
            if (i + 1 < palavrasU.Length && Marcas.Contains(bruta + " " + Limpa(palavrasU[i + 1]))) passo = 2;
            else if (Marcas.Contains(bruta)) passo = 1;
            else passo = 0;

            if (passo == 0)
            {
                if (!AntesDaMarca.Contains(bruta) && bruta.Length > 0)
                {
                    // Any unknown word before a brand means the text is not taken as a vehicle.
                    return null; // palavra desconhecida antes de marca conhecida
                }
                continue;
            }

            // o modelo é a primeira palavra depois da marca, pulando "MODELO", "-" e "/".
            for (var j = i + passo;j < palavrasU.Length && j < i + passo + 3;j++)
            {
                var w = Limpa(palavrasU[j]);
                if (w.Length == 0 || w == "MODELO" || w == "-" || w == "/") continue;
                if (Marcas.Contains(w)) continue; // outra marca não é o modelo: segue achando o de verdade
                if (w.All(char.IsDigit)) return null; // só dígitos não serve de modelo
                return "Veículo " + ModeloNaTela(Limpa(palavras[j]));
            }
            return null;
        }
        return null;
    }

    private static string Limpa(string w) => w.Trim(',', ';', ':', '.', '(', ')');

    /// <summary>Modelo de automóvel na tela: palavra longa sem dígito vira Capitalizada, sigla e código ficam em maiúsculas.</summary>
    private static string ModeloNaTela(string modelo)
        => string.Join('-', modelo.Split('-').Select(p =>
            !p.Any(char.IsDigit) && p.Length > 3 ? Capitalizada(p) : p.ToUpperInvariant()));

    private static string? Imovel(string t, string u, bool exigeTipo)
    {
        var palavrasU = u.Split(' ');
        string? Titulo = null;
        // Only the first eight words are scanned; the table order decides ties within the same
        // word, and the earliest word wins.
        for (var i = 0; i < palavrasU.Length && i < 8 && Titulo is null; i++)
        {
            foreach (var (marca, titulo) in TiposDeImovel)
            {
                // Both sides have the trailing period removed, so "APTO." and "APTO" match the
                // same word.
                if (Limpa(palavrasU[i]) == marca.TrimEnd('.')) { Titulo = titulo; break; }
            }
        }
        if (Titulo is null)
        {
            return exigeTipo ? null : EmTitulo(t.Split(' ').Take(4), u.Split(' ').Take(4));
        }

        var nomeDoLugar = NomeDepois(t, u, Lugar) ?? NomeDepois(t, u, Cidade);
        return nomeDoLugar is not null ? $"{Titulo} {nomeDoLugar}" : EmTitulo(t.Split(' ').Take(4), u.Split(' ').Take(4));
    }

    private static string? NomeDepois(string t, string u, Regex marca)
    {
        var m = marca.Match(u);
        if (!m.Success)
        {
            return null;
        }
        var o = m.Index + m.Length;
        var resto = u[o..];
        // The place name ends at a dash between spaces, punctuation, a slash, a parenthesis, an
        // ellipsis or a trailing dash.
        var fim = Regex.Match(resto, @"\s+-\s+|[,;/\(\.…]|\s+-$");
        var fimDoLugar = fim.Success ? resto[..fim.Index] : resto;
        // At most two words of the place are kept, to fit the one-line label.
        var semUltimo = fimDoLugar.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).ToList();
        var comUltimo = t.Substring(o, fimDoLugar.Length).Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).ToList();
        // conectivo no fim do lugar sai.
        while (semUltimo.Count > 0 && Conectivos.Contains(semUltimo[^1]))
        {
            semUltimo.RemoveAt(semUltimo.Count - 1);
            comUltimo.RemoveAt(comUltimo.Count - 1);
        }
        return semUltimo.Count > 0 ? EmTitulo(comUltimo, semUltimo) : null;
    }

    /// <summary>Palavras em título: com dígito ficam como estão, conectivos em minúsculas, o resto Capitalizada.</summary>
    private static string EmTitulo(IEnumerable<string> palavras, IEnumerable<string> palavrasU)
        => string.Join(' ', palavras.Zip(palavrasU, (p, pu) =>
        {
            // Words with digits, such as lot numbers or model codes, keep their original form.
            if (p.Any(char.IsDigit)) return p;
            return Conectivos.Contains(pu) && pu != "&" ? p.ToLowerInvariant() : Capitalizada(p);
        }));

    private static string Capitalizada(string p)
        => p.Length == 0 ? p : char.ToUpperInvariant(p[0]) + p[1..].ToLowerInvariant();

    /// <summary>Só pra ACHAR marca/palavra: sem acento e em maiúsculas, com o mesmo tamanho do texto.</summary>
    private static string SemAcentoMaiusculo(string t)
    {
        var resultado = new System.Text.StringBuilder(t.Length);
        foreach (var ch in t)
        {
            // Surrogate halves cannot be normalized alone and are copied unchanged, so the length
            // still matches the input.
            if (char.IsSurrogate(ch))
            {
                resultado.Append(ch);
                continue;
            }
            var normalizado = ch.ToString().Normalize(System.Text.NormalizationForm.FormD);
            // Only the first character of the decomposition is kept, dropping the combining
            // accent. Example: "ç" becomes "C".
            resultado.Append(char.ToUpperInvariant(normalizado.Length > 0 ? normalizado[0] : ch));
        }
        return resultado.ToString();
    }
}
