using System.Globalization;
using System.Text;

namespace BRABELIX.Import.Dec;

/// <summary>Leitor do arquivo de declaração do IRPF (.DEC). Arquivo de texto em que toda linha traz o código do registro nas duas primeiras posições; valores em centavos, datas DDMMAAAA.</summary>
public static class LeitorDec
{
    /// <summary>Prejuízo a compensar da Renda Variável. Confere se os meses encadearam (o saldo de um mês igual ao inicial do seguinte) e devolve o saldo do último mês lido; se não encadearam, grava um aviso.</summary>
    private static DecPrejuizoRv? PrejuizoDaFicha(
        SortedDictionary<int, (decimal PrejuizoCaixa, decimal SaldoCaixa, decimal PrejuizoBolsa, decimal SaldoBolsa)> comum,
        SortedDictionary<int, (decimal Inicial, decimal Final)> fii, List<string> avisos)
    {
        if (comum.Count == 0 && fii.Count == 0)
        return null;

        // One flag covers both series, so a break in either one marks the whole result as not
        // chained. For example, month 3 SaldoCaixa 150.00 against month 4 PrejuizoCaixa 120.00
        // sets it false.
        bool encadeado = true;
        var meses = comum.Keys.ToList();
        // Keys are sorted, so neighbouring keys are compared even when a month in between is
        // absent.
        for (int i = 0; i + 1 < meses.Count; i++)
        if (comum[meses[i]].SaldoCaixa != comum[meses[i+1]].PrejuizoCaixa
            || comum[meses[i]].SaldoBolsa != comum[meses[i+1]].PrejuizoBolsa)
        encadeado = false;
        var meses2 = fii.Keys.ToList();
        for (int i = 0; i + 1 < meses2.Count; i++)
        if (fii[meses2[i]].Final != fii[meses2[i+1]].Inicial)
        encadeado = false;

        if (!encadeado)
        avisos.Add("O prejuízo a compensar da ficha de Renda Variável não fechou mês a mês: ele "
             + "ficou de fora. Informe-o na Apuração de Renda Variável de janeiro.");

        // When only FII months were read, default gives zero for both common-operation balances;
        // the FII balance and month still come through.
        var ultimo = meses.Count > 0 ? comum[meses[^1]] : default;
        return new DecPrejuizoRv(
            ultimo.SaldoCaixa,
            ultimo.SaldoBolsa,
            meses2.Count > 0 ? fii[meses2[^1]].Final : 0m,
            meses.Count > 0 ? meses[^1] : 0,
            meses2.Count > 0 ? meses2[^1] : 0,
            encadeado);
    }

    /// <summary>Posições (1-base) → fatia de uma linha; linha curta demais devolve branco.</summary>
    private static string Campo(string l, int inicio, int fim)
        => l.Length < inicio ? "" : l.Substring(inicio - 1, Math.Min(fim, l.Length) - inicio + 1);

    private static string Texto(string l, int inicio, int fim) => Campo(l, inicio, fim).Trim();

    /// <summary>Texto que pode vir em branco ou todo zerado: nesses casos, null.</summary>
    private static string? TextoOuNulo(string l, int inicio, int fim)
    {
        var t = Texto(l, inicio, fim);
        // An all-zero field such as "00000000000" counts as absent, the same as a blank one.
        return t.Length == 0 || t.All(c => c == '0') ? null : t;
    }

    /// <summary>Valor monetário: dígitos em centavos, divididos por 100; em branco ou não numérico → 0.</summary>
    private static decimal Valor(string l, int inicio, int fim)
    {
        var t = Texto(l, inicio, fim);
        // A minus sign or a decimal point makes the field non-numeric, so it is read as 0.
        return t.Length > 0 && t.All(char.IsDigit) ? decimal.Parse(t, CultureInfo.InvariantCulture) / 100m : 0m;
    }

    /// <summary>Valor que precisa ocupar o campo inteiro com dígitos: linha curta ou campo fora desse formato → null.</summary>
    private static decimal? ValorOuNulo(string l, int inicio, int fim)
    {
        // Unlike Valor, a line that ends before fim gives null here, not 0.
        if (l.Length < fim)
        return null;
        var t = Campo(l, inicio, fim);
        // All the characters must be digits. For example, "0000000012345" gives 123.45, and one
        // space gives null.
        return t.Length == fim - inicio + 1 && t.All(char.IsDigit) ? decimal.Parse(t, CultureInfo.InvariantCulture) / 100m : null;
    }

    /// <summary>Valor precedido de um sinal («+», «-», «0» ou espaço), em centavos; linha curta ou formato inválido → null.</summary>
    private static decimal? ValorComSinal(string l, int inicioDoSinal, int fim)
    {
        if (l.Length < fim) return null;
        var sinal = Campo(l, inicioDoSinal, inicioDoSinal);
        // A "0" or a space in the sign position counts as positive.
        if (sinal != "-" && sinal != "+" && sinal != "0" && sinal != " ") return null;
        if (ValorOuNulo(l, inicioDoSinal + 1, fim) is not { } v) return null;
        return sinal == "-" ? -v : v;
    }

    /// <summary>Valor do 13º salário: só dígitos, ou «+»/«-» seguido de dígitos, em centavos; linha curta ou outro formato → null.</summary>
    private static decimal? ValorDe13ComSinal(string l, int inicio, int fim)
    {
        if (l.Length < fim) return null;
        var t = Campo(l, inicio, fim);
        // Because the full width is required, t[1..] below has at least one character whenever the
        // field is wider than one position.
        if (t.Length != fim - inicio + 1) return null;
        if (t.All(char.IsDigit))
        return decimal.Parse(t, CultureInfo.InvariantCulture) / 100m;
        var digitos = t[1..];
        // A width-one field holding only "+" or "-" gives null, because it has no digits after the
        // sign.
        return (t[0] == '+' || t[0] == '-') && digitos.Length > 0 && digitos.All(char.IsDigit)
        ? t[0] == '-' ? -(decimal.Parse(digitos, CultureInfo.InvariantCulture) / 100m) : decimal.Parse(digitos, CultureInfo.InvariantCulture) / 100m
        : null;
    }

    /// <summary>Data DDMMAAAA → ISO; ausente, em branco (zeros) ou inválida → null.</summary>
    private static string? DataIso(string ddmmaaaa)
    {
        var t = ddmmaaaa.Trim();
        // TryParseExact rejects "00000000" and impossible dates such as "31022025", so both give
        // null.
        return t.Length == 8 && t.All(char.IsDigit)
        && DateTime.TryParseExact(t, "ddMMyyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
        ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
    }

    /// <param name="conteudo">Os bytes do arquivo, decodificados em Latin-1.</param>
    public static DeclaracaoDec Ler(byte[] conteudo) => Ler(Encoding.Latin1.GetString(conteudo));

    /// <summary>Lê a declaração a partir do texto do arquivo.</summary>
    public static DeclaracaoDec Ler(string texto)
    {
        var avisos = new List<string>();
        // linhas com menos de duas posições não trazem o código do registro e ficam de fora
        var linhas = texto.Replace("\r\n", "\n").Split('\n').Where(l => l.Length >= 2).ToList();

        // The header is the first line that starts with "IR", wherever it is. Only after that is
        // the full "IRPF" prefix required.
        var h = linhas.FirstOrDefault(l => l.StartsWith("IR", StringComparison.Ordinal))
        ?? throw new FormatException("Este arquivo não é uma declaração do IRPF (.DEC): falta o cabeçalho «IRPF» na primeira linha.");
        if (!h.StartsWith("IRPF", StringComparison.Ordinal))
        throw new FormatException("Este arquivo não é uma declaração do IRPF (.DEC): falta o cabeçalho «IRPF» na primeira linha.");
        // The header is one of the kept lines, so a count of one means there is no record besides
        // it.
        if (linhas.Count == 1)
        throw new FormatException("Este arquivo não é uma declaração do IRPF inteira: está cortado, só com o cabeçalho "
             + "e sem nenhuma ficha. Grave a declaração de novo no programa da Receita e leia outra vez.");

        if (!linhas.Any(l => l.StartsWith("T9", StringComparison.Ordinal)))
        avisos.Add("O arquivo não tem o registro final (T9): ele pode estar cortado. Confira a prévia com a declaração antes de importar.");

        // If parsing fails the value stays 0, and the check below then turns that into a warning
        // instead of an error.
        int.TryParse(Campo(h, 9, 12), NumberStyles.None, CultureInfo.InvariantCulture, out var exercicio);
        int.TryParse(Campo(h, 13, 16), NumberStyles.None, CultureInfo.InvariantCulture, out var ano);
        // The calendar year must be exactly one less than the filing year, for example 2026 and
        // 2025.
        if (exercicio < 2016 || ano != exercicio - 1)
        avisos.Add($"O cabeçalho diz exercício {exercicio} e ano-calendário {ano}; o BRABELIX conferiu o leiaute com as declarações de 2026.");

        var tipoTI = Texto(h, 22, 32);
        var cabecalho = new DecCabecalho(
        Exercicio: exercicio, AnoCalendario: ano,
        Cpf: tipoTI.All(char.IsDigit) && tipoTI.Length == 11 ? tipoTI : "");

        DecDeclarante? declarante = null;
        var dependentes = new List<DecDependente>();
        var bens = new List<DecBem>();
        var dividas = new List<DecDivida>();
        var rvComum = new SortedDictionary<int, (decimal PrejuizoCaixa, decimal SaldoCaixa, decimal PrejuizoBolsa, decimal SaldoBolsa)>();
        var rvFii = new SortedDictionary<int, (decimal Inicial, decimal Final)>();
        // total de bens e direitos informado no registro 20 (posições 418-430); null quando o campo não traz treze dígitos
        decimal? rvOperacoesTotal = null;

        foreach (var l in linhas)
        {
            // Every line has at least two characters after the filter above, so this slice cannot
            // throw.
            switch (l[..2])
            {
                // Texto trims, so requiring 13 characters rules out a field padded with spaces.
                case "20" when l.Length >= 430 && Texto(l, 418, 430) is { Length: 13 } op && op.All(char.IsDigit):
                rvOperacoesTotal = Valor(l, 418, 430);
                break;

                // Renda Variável, operações comuns, um bloco por mês
                case "40" when l.Length >= 509 && int.TryParse(Campo(l, 14, 15), NumberStyles.None, CultureInfo.InvariantCulture, out var mesRv):
                // Another record 40 for the same month overwrites the earlier one, so the last one
                // read wins. The tuple order is PrejuizoCaixa, SaldoCaixa, PrejuizoBolsa,
                // SaldoBolsa, which is not the order of the positions.
                rvComum[mesRv] = (Valor(l, 393, 405), Valor(l, 484, 496), Valor(l, 406, 418), Valor(l, 497, 509));
                break;

                // Renda Variável, fundos imobiliários, um bloco por mês
                case "42" when l.Length >= 67 && int.TryParse(Campo(l, 14, 15), NumberStyles.None, CultureInfo.InvariantCulture, out var mesFii):
                rvFii[mesFii] = (Valor(l, 29, 41), Valor(l, 55, 67));
                break;

                case "16": // identificação do declarante
                declarante = new DecDeclarante(
                    Cpf: Texto(l, 3, 13),
                    Nome: Texto(l, 14, 73),
                    NascimentoIso: DataIso(Campo(l, 361, 368)),
                    CpfConjuge: TextoOuNulo(l, 337, 347),
                    Completa: Campo(l, 388, 388) == "S");
                break;

                case "25":
                int.TryParse(Campo(l, 14, 18), NumberStyles.None, CultureInfo.InvariantCulture, out var codDep);
                dependentes.Add(new DecDependente(
                    Chave: codDep,
                    Relacao: Texto(l, 19, 20),
                    Nome: Texto(l, 21, 80),
                    NascimentoIso: DataIso(Campo(l, 81, 88)),
                    Cpf: TextoOuNulo(l, 89, 99)));
                break;

                case "27":
                // Inside the switch, continue moves on to the next line of the foreach and skips
                // the add.
                if (l.Length < 1164) // mais curto que o leiaute pede: fica de fora, com aviso
                {
                    avisos.Add($"Um bem veio com {l.Length} posições (o leiaute pede 1.164 ou mais): ficou de fora.");
                    continue;
                }
                var tipoBem = Texto(l, 1101, 1102);
                var esPais = TextoOuNulo(l, 1104, 1123);
                bens.Add(new DecBem(
                    tipoBem.Length == 2 ? tipoBem : "",
                    Texto(l, 14, 15),
                    Campo(l, 16, 16) == "1",
                    Texto(l, 17, 19),
                    Texto(l, 20, 531),
                    Valor(l, 532, 544),
                    Valor(l, 545, 557),
                    TextoOuNulo(l, 1042, 1055),
                    TextoOuNulo(l, 1086, 1088),
                    TextoOuNulo(l, 1023, 1026),
                    esPais,
                    esPais != null ? (Texto(l, 1040, 1041) is { Length: > 0 } te ? te : null) : null,
                    Campo(l, 1144, 1144) == "1",
                    TextoOuNulo(l, 1145, 1164),
                    Campo(l, 1089, 1089) == "D",
                    Campo(l, 1089, 1089) == "D" ? TextoOuNulo(l, 1090, 1100) : null,
                    TextoOuNulo(l, 933, 962),
                    TextoOuNulo(l, 1056, 1085),
                    DataIso(Campo(l, 897, 904)),
                    Campo(l, 16, 16) == "1" ? ValorDe13ComSinal(l, 1186, 1198) : null,
                    Campo(l, 16, 16) == "1" ? ValorOuNulo(l, 1199, 1211) : null));
                break;

                case "28": // dívidas e ônus reais
                dividas.Add(new DecDivida(
                    CodigoTipoDivida: Texto(l, 14, 15),
                    Discriminacao: Texto(l, 16, 527),
                    ValorAnoAnterior: Valor(l, 528, 540),
                    ValorAtual: Valor(l, 541, 553),
                    PagamentosNoAno: Valor(l, 554, 566)));
                break;
            }
        }

        if (declarante is null) avisos.Add("A declaração não trouxe a identificação do declarante (registro 16).");
        var total = bens.Sum(b => b.ValorAtual);
        // The check runs only for a declarant marked complete and a total that was read. The
        // decimal comparison is exact, so a difference of 0.01 already warns.
        if (declarante is { Completa: true } e && rvOperacoesTotal is { } t && t != total)
        avisos.Add($"A soma dos bens lidos ({total.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))}) não bate com o total de bens e direitos da declaração ({t.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))}): "
        + "algum bem pode ter ficado de fora. Confira a prévia item a item antes de importar.");

        // PrejuizoDaFicha runs last and appends to the same avisos list the record receives, so
        // its warning comes after all the others.
        return new DeclaracaoDec(
        Cabecalho: cabecalho,
        Declarante: declarante,
        Dependentes: dependentes,
        Bens: bens,
        Dividas: dividas,
        Avisos: avisos,
        PrejuizoRv: PrejuizoDaFicha(rvComum, rvFii, avisos));
    }
}
