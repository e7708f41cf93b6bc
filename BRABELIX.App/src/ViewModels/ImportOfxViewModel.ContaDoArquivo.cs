using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CommunityToolkit.Mvvm.Input;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Import.Btg;
using BRABELIX.Import.Nubank;
using BRABELIX.Import.Pdf;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// A importação por OFX, dentro do app, sem terminal nenhum: escolher o
/// arquivo, escolher ou criar a conta de destino, ver a prévia (o que entra,
/// o que pula) e confirmar.
/// </summary>
public sealed partial class ImportOfxViewModel : ViewModelBase
{
    /// <summary>
    /// Lê do arquivo o que a prévia precisa do cabeçalho: a agência, o tipo da
    /// conta e se é cartão (OFX), ou o titular e o CPF mascarado (extrato em PDF do Nubank).
    /// </summary>
    private void LerCabecalhoDoArquivo(byte[] bytes)
    {
        // Clear the header first so a failed or unrecognised read never leaves the previous file's
        // header behind.
        _cabecalhoLido = null;
        try
        {
            if (ExtratoDeArquivo.EhPdf(bytes))
            {
                var linhas = PdfTextoExtractor.Linhas(bytes);
                if (NubankExtratoPdf.EhExtrato(linhas)) _cabecalhoLido = TitularDoNubank(linhas);
                return;
            }
            // Latin1 maps every byte to a character, so decoding cannot fail. Only the first 64
            // KiB are read because the OFX header tags are looked for near the start.
            var texto = Encoding.Latin1.GetString(bytes, 0, Math.Min(bytes.Length, 65536));
            // A file with no <OFX> tag is neither a PDF nor OFX and leaves the header null.
            if (texto.IndexOf("<OFX>", StringComparison.OrdinalIgnoreCase) < 0) return;
            // Item3 is true when the file has a credit card section. The OFX header carries no
            // holder name or CPF, so the last two fields stay null.
            _cabecalhoLido = (
                ValorDaTag("BRANCHID", texto),
                ValorDaTag("ACCTTYPE", texto),
                texto.IndexOf("<CCACCTFROM>", StringComparison.OrdinalIgnoreCase) >= 0,
                null,
                null);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or FormatException or IndexOutOfRangeException)
        {
            // Any parse failure gives a preview without header data rather than an error.
            _cabecalhoLido = null;
        }
    }

    /// <summary>
    /// O titular do extrato em PDF do Nubank: o nome fica na linha acima da
    /// que traz "CPF"; o CPF mascarado e a agência, na própria linha.
    /// </summary>
    public static (string? Agencia, string Tipo, bool Cartao, string? Titular, string? CpfMeio)? TitularDoNubank(IReadOnlyList<LinhaDeTexto> linhas)
    {
        var linhaDoCpf = -1;
        // The CPF label is searched for only in the first 12 lines, where the statement header
        // sits.
        for (var i = 0; i < Math.Min(linhas.Count, 12); i++)
        {
            if (linhas[i].Colunas.Any(c => c.Item2.Trim() == "CPF"))
            {
                linhaDoCpf = i;
                break;
            }
        }
        // Covers both "not found" (-1) and "found on the first line", where there is no line above
        // to hold the name.
        if (linhaDoCpf < 1) return null;
        var nome = string.Join(" ", linhas[linhaDoCpf - 1].Colunas.Select(c => c.Item2.Trim())).Trim();
        var dados = string.Join(" ", linhas[linhaDoCpf].Colunas.Select(c => c.Item2.Trim()));
        var cpf = RxCpfMascarado.Match(dados);
        var agencia = RxAgenciaDoCabecalho.Match(dados);
        // A Nubank PDF statement is always treated as a checking account, never a card.
        return (
            agencia.Success ? agencia.Groups[1].Value : null,
            "CHECKING",
            false,
            nome.Length > 0 ? nome : null,
            cpf.Success ? cpf.Groups[1].Value + cpf.Groups[2].Value : null);
    }

    /// <summary>Só pergunta de quem é a conta nova quando a base tem mais de uma pessoa.</summary>
    public bool PerguntaAPessoa => PodeCriarContaDoArquivo && PessoasDaBase.Count > 1;
    public RelayCommand CriarContaDoArquivoCommand => _cmdCriarContaDoArquivo ??= new(CriarContaDoArquivo);

    /// <summary>Instituição da base pelo identificador do OFX (BANKID = código compe).</summary>
    private (long Id, string Codigo, string Nome)? InstituicaoDoArquivo()
    {
        var codigo = Previa?.BankId;
        // Rejects empty and non-numeric ids such as "CARTAO", so only a numeric bank code reaches
        // the query.
        if (string.IsNullOrEmpty(codigo) || !codigo.All(char.IsAsciiDigit)) return null;
        try
        {
            // Leading zeros are ignored on both sides, so "0260" matches "260". An all-zero code
            // is excluded, because it would trim to '' and match every code that trims the same
            // way.
            var r = _conn.QueryFirstOrDefault<(long Id, string Codigo, string Nome)>(
                "SELECT id, codigo, nome_curto FROM instituicao " +
                "WHERE ltrim(codigo,'0') = ltrim(@b,'0') AND ltrim(@b,'0') <> '' LIMIT 1",
                new { b = codigo });
            // Dapper returns a default tuple when there is no row. Id 0 therefore means "not
            // found".
            return r.Id == 0 ? null : r;
        }
        catch (SqliteException) { return null; }
    }

    private string TipoDoArquivo()
    {
        // O tipo vem do cabeçalho lido (ACCTTYPE e a seção do cartão),
        // não do nome da conta.
        if (_cabecalho is { Item3: true } || Previa?.BankId == "CARTAO") return "cartao";
        return (_cabecalho?.Item2 ?? "").ToUpperInvariant() switch
        {
            "SAVINGS" => "poupanca",
            "CREDITLINE" => "cartao",
            "MONEYMRKT" => "investimento",
            _ => "corrente",
        };
    }

    public static long? ContaPeloNumero(
        SqliteConnection conn, string numeroDoArquivo,
        string? agenciaDoArquivo, bool cartao, string? tipoDoArquivo = null)
    {
        // Fewer than 4 digits is too weak to identify an account. Card files are never matched by
        // number.
        if (Digitos(numeroDoArquivo).Length < 4 || cartao) return null;
        var todas = conn.Query<(long Id, string? Numero, string? Agencia, string Tipo)>(
            "SELECT id AS Id, numero AS Numero, agencia AS Agencia, tipo AS Tipo FROM conta WHERE ativa=1 AND arquivada_em IS NULL AND tipo <> 'cartao' AND numero IS NOT NULL")
            .Where(c => MesmoNumero(numeroDoArquivo, agenciaDoArquivo, c.Numero, c.Agencia)).ToList();
        // Mais de uma conta com o mesmo número: o tipo do arquivo desempata,
        // só quando sobra uma.
        if (todas.Count > 1 && tipoDoArquivo is not null)
        {
            // Ties are broken by file type only when exactly one account of that type remains.
            // Otherwise the switch below returns null for the ambiguity.
            var do_tipo = todas.Where(c => c.Tipo == tipoDoArquivo).ToList();
            if (do_tipo is [var unica]) return unica.Id;
        }
        return todas switch
        {
            [var unica] => unica.Id,
            _ => null
        };
    }

    /// <summary>
    /// Dois números são a mesma conta quando os dígitos significativos batem,
    /// ou um deles é o outro com o dígito verificador (depois do "-") a mais,
    /// ou um lado sem agência traz a agência colada na frente do número.
    /// As agências, quando as duas existem, têm de ser iguais.
    /// </summary>
    public static bool MesmoNumero(string? numeroA, string? agenciaA, string? numeroB, string? agenciaB)
    {
        // Only digits count, without leading zeros. "000.123-4" becomes "1234".
        var o_a = Digitos(numeroA).TrimStart('0');
        var o_b = Digitos(numeroB).TrimStart('0');
        // Fewer than 3 significant digits never matches anything.
        if (o_a.Length < 3 || o_b.Length < 3) return false;
        // With a "-", the last digit is taken as the check digit. "12345-6" can also match
        // "12345".
        var corte_a = numeroA is not null && numeroA.Contains('-') ? o_a[..^1] : (string?)null;
        var corte_b = numeroB is not null && numeroB.Contains('-') ? o_b[..^1] : (string?)null;
        var mesmoNumero = o_a == o_b
            || corte_a is not null && corte_a == o_b
            || corte_b is not null && corte_b == o_a;
        var o_ag_a = Digitos(agenciaA).TrimStart('0');
        var o_ag_b = Digitos(agenciaB).TrimStart('0');
        // Um lado sem agência cujo número é a agência e o número do outro lado juntos.
        if (!mesmoNumero && o_ag_a.Length == 0 && Digitos(agenciaB).Length > 0
            && (Digitos(agenciaB) + Digitos(numeroB)).TrimStart('0') == o_a)
            return true;
        if (!mesmoNumero && o_ag_b.Length == 0 && Digitos(agenciaA).Length > 0
            && (Digitos(agenciaA) + Digitos(numeroA)).TrimStart('0') == o_b)
            return true;
        // The agencies are compared only when both are present. A missing agency on either side
        // does not block the match.
        return mesmoNumero && (o_ag_a.Length == 0 || o_ag_b.Length == 0 || o_ag_a == o_ag_b);
    }

    /// <summary>A proposta da conta nova, vista do arquivo.</summary>
    private void ProporContaDoArquivo()
    {
        // A prévia vira agora: o cabeçalho lido passa a ser o do arquivo aberto.
        _cabecalho = _cabecalhoLido;
        _cabecalhoLido = null;
        _propostaNova = null;
        VozDaContaDoArquivo = null;
        // A new file can change the holder, so the cached holder key is dropped.
        _titularCache = null;
        CarregarPessoas();
        // A proposal is made only when nothing is mapped or chosen and no foreign currency was
        // detected.
        if (Previa is { } p && ContaMapeada is null && ContaEscolhida is null && MoedaDoArquivo is null)
        {
            var tipoArq = TipoDoArquivo();
            // Card files pass cartao=true, so ContaPeloNumero returns null for them.
            var id = ContaPeloNumero(_conn, p.AcctId, _cabecalho?.Item1, tipoArq == "cartao", tipoArq);
            // The id is used only if the account is also in the app's list.
            var porNumero = id is { } achada ? ContasDoApp.FirstOrDefault(c => c.Id == achada) : null;
            if (porNumero is not null)
            {
                ContaEscolhida = porNumero;
                VozDaContaDoArquivo = $"Conta escolhida pelo mesmo número do arquivo (conta {p.AcctId}): «{porNumero.Nome}». Confira antes de importar; a escolha fica lembrada.";
            }
            else if (RevisaoDaFila.FirstOrDefault(r => string.Equals(r.ChaveDoArquivo, ChaveOrigem, StringComparison.OrdinalIgnoreCase) && r.Encontrada is not null) is { Encontrada: { } daRevisao }
                && ContasDoApp.FirstOrDefault(c => c.Id == daRevisao.Id) is { } daLista)
            {
                // A conta que a revisão da fila já escolheu para este arquivo.
                ContaEscolhida = daLista;
                VozDaContaDoArquivo = $"Conta escolhida pela revisão das contas da fila: «{daLista.Nome}». Confira antes de importar; a escolha fica lembrada.";
            }
            else if (tipoArq != "cartao" && InstituicaoDoArquivo() is { } inst)
            {
                // The new account is always proposed in BRL, with the file's agency and account
                // number.
                _propostaNova = (inst.Id, inst.Nome,
                    $"{ArvoreDoPatrimonio.NomeDaInstituicao(inst.Nome)} · {TipoLegivel(tipoArq)}", tipoArq, _cabecalho?.Item1, p.AcctId, "BRL");
                NomeDaContaDoArquivo = _propostaNova.Value.Item3;
            }
        }
        // These computed properties depend on the state just set, so the screen must be told to
        // refresh them.
        foreach (var propriedade in (string[])["PodeCriarContaDoArquivo", "DadosDaContaDoArquivo", "PerguntaAPessoa",
                                     "PodeImportar", "MotivoDoImportarTravado", "TemMotivoDoImportarTravado"])
            OnPropertyChanged(propriedade);
    }

    /// <summary>
    /// As pessoas ativas da base e o dono pré-selecionado da conta nova: a única
    /// pessoa; o titular do arquivo; o único dono de contas da mesma instituição;
    /// a última escolhida na tela; o único titular; ou o dono da conta mais recente.
    /// </summary>
    private void CarregarPessoas()
    {
        PessoasDaBase.Clear();
        foreach (var (id, nome) in _conn.Query<(long, string)>("SELECT id, nome FROM pessoa WHERE estado_ciclo='ativa' ORDER BY nome"))
            PessoasDaBase.Add(new PessoaDaConta(id, nome));
        // Priority order: the only person, then the file's holder, then the single owner at the
        // same institution, then the screen's last choice, then the single natural-person holder,
        // then the owner of the newest account.
        long? escolhida = PessoasDaBase.Count == 1 ? PessoasDaBase[0].Id : null;
        if (escolhida is null && PessoasDaBase.Count > 1) escolhida = PessoaPeloTitularDoArquivo();
        if (escolhida is null && PessoasDaBase.Count > 1)
        {
            var donosDaInstituicao = InstituicaoDoArquivo() is { } inst
                ? _conn.Query<long>(
                    "SELECT DISTINCT pessoa_id FROM conta WHERE pessoa_id IS NOT NULL AND ativa=1 AND instituicao_id=@id",
                    new { id = inst.Id }).ToList()
                : new List<long>();
            // The institution's owner is used only when it is unique. With several owners, the
            // later rules decide.
            if (donosDaInstituicao.Count == 1) escolhida = donosDaInstituicao[0];
            else if (_ultimaPessoaDaTela is { } ultima && PessoasDaBase.Any(x => x.Id == ultima)) escolhida = ultima;
            else
            {
                var titulares = _conn.Query<long>(
                    "SELECT id FROM pessoa WHERE papel='titular' AND coalesce(natureza,'fisica')='fisica' AND estado_ciclo='ativa'").ToList();
                escolhida = titulares.Count == 1
                    ? titulares[0]
                    : _conn.ExecuteScalar<long?>("SELECT pessoa_id FROM conta WHERE pessoa_id IS NOT NULL ORDER BY id DESC LIMIT 1");
            }
        }
        _pessoaDaNovaConta = escolhida is { } pid ? PessoasDaBase.FirstOrDefault(x => x.Id == pid) : null;
        OnPropertyChanged(nameof(PessoaDaNovaConta));
        OnPropertyChanged(nameof(PerguntaAPessoa));
    }

    /// <summary>A pessoa do titular do arquivo: pelo meio do CPF, senão pelo nome — só quando há uma só.</summary>
    private long? PessoaPeloTitularDoArquivo()
    {
        if (_cabecalho is not { } cabecalho) return null;
        var pessoas = _conn.Query<(long Id, string Nome, string? Cpf)>(
            "SELECT id, nome, cpf FROM pessoa WHERE estado_ciclo='ativa'").ToList();
        var meio = cabecalho.Item5;
        if (meio is { Length: 6 })
        {
            // Only stored CPFs with exactly 11 digits are compared. Digits 4 to 9 are the part a
            // masked CPF shows.
            var peloCpf = pessoas.Where(p => Digitos(p.Cpf) is { Length: 11 } dig && dig.Substring(3, 6) == meio).ToList();
            // The CPF decides only when exactly one person matches. Otherwise the name is tried.
            if (peloCpf.Count == 1) return peloCpf[0].Id;
        }
        var chave = BRABELIX.Data.Repositories.RegraDeCategoriaRepository.Normalizar(cabecalho.Item4);
        if (chave.Length == 0) return null;
        var peloNome = pessoas.Where(p => BRABELIX.Data.Repositories.RegraDeCategoriaRepository.Normalizar(p.Nome) == chave).ToList();
        // Duplicate normalised names give no choice.
        return peloNome.Count == 1 ? peloNome[0].Id : null;
    }

    /// <summary>
    /// Sem nenhuma pessoa na base, a conta nova não tem dono: avisa e leva à
    /// tela de Pessoas, guardando o arquivo para voltar a ele.
    /// </summary>
    private bool LevarAPrimeiraPessoa(Action<string> dizer)
    {
        // Returns false when the import can go on. True means the user was told and redirected.
        if (BRABELIX.Data.Services.TitularDaContaNova.HaPessoas(_conn)) return false;
        const string aviso = "Esta conta precisa de um dono: cadastre a pessoa primeiro, em Cadastros › Pessoas e dependentes. Sem dono, a conta não entra em nenhuma declaração. Nada foi gravado.";
        dizer(aviso);
        if (Navegar is null) return true;
        // The file is handed over before navigating, so the import screen can reopen it on return.
        if (!string.IsNullOrWhiteSpace(CaminhoArquivo))
            ArquivoParaImportar.Entregar("tela.import-ofx", CaminhoArquivo);
        var falha = Navegar("tela.pessoas");
        if (falha is not null)
            dizer(aviso + " A tela de Pessoas não abriu: " + falha);
        return true;
    }

    public string VozDaContaDoArquivo
    {
        get => _vozDaContaDoArquivo;
        private set => SetProperty(ref _vozDaContaDoArquivo, value);
    }
    // Só quando o arquivo propõe uma conta que o app ainda não conhece.
    public bool PodeCriarContaDoArquivo => Previa is not null && _propostaNova is not null && ContaEscolhida is null && ContaMapeada is null;
    public string NomeDaContaDoArquivo { get => _novaContaDoArquivoNome; set => SetProperty(ref _novaContaDoArquivoNome, value ?? ""); }
    public string DadosDaContaDoArquivo
    {
        get => _propostaNova is { } p
            ? string.Join(" · ", new[]
            {
                TipoLegivel(p.Item4), p.Item2,
                p.Item5 is { Length: > 0 } ag ? $"agência {ag}" : null,
                p.Item6 is { Length: > 0 } num ? $"conta {num}" : null,
                p.Item7 == "BRL" ? "em reais" : $"em {p.Item7}",
            }.Where(x => x is not null))
            : "";
    }

    /// <summary>
    /// A throwaway ContaDoApp is built only to reuse its label for the type.
    /// </summary>
    private static string TipoLegivel(string tipo) => new ContaDoApp(0, "", tipo, null).TipoLegivel;

    private static string DadosDe(
        (long? Id, string Banco, string Rotulo, string Tipo, string? Agencia, string? Numero, string Moeda) p,
        string? pessoa)
        => string.Join(" · ", new[]
        {
            TipoLegivel(p.Tipo),
            p.Agencia is { Length: > 0 } ag ? $"agência {ag}" : null,
            p.Numero is { Length: > 0 } num ? $"conta {num}" : null,
            pessoa is { Length: > 0 } ? $"de {pessoa}" : null,
        }.Where(x => x is not null));

    /// <summary>De quem é a conta nova deste arquivo; escolher refaz as marcações da prévia.</summary>
    public PessoaDaConta? PessoaDaNovaConta
    {
        get => _pessoaDaNovaConta;
        set
        {
            // Null is ignored, so the screen cannot clear the owner once set.
            if (value is null) return;
            // An unchanged value returns early, so the preview is not marked again.
            if (!SetProperty(ref _pessoaDaNovaConta, value)) return;
            // The cache must be cleared before marking, so the new owner's name and CPF are used.
            _titularCache = null;
            MarcarPeloTitularSemConta();
            PrepararAplicacoes();
            MarcarPagamentosDeFatura();
        }
    }

    private void AoTrocarContaDoArquivo()
    {
        // Without preview items there is nothing to mark again.
        if (Previa is null || Itens.Count == 0) return;
        _titularCache = null;
        // With a mapped account, the owner comes from that account, so marking by holder without
        // an account is skipped.
        if (ContaMapeada is null) MarcarPeloTitularSemConta();
        PrepararAplicacoes();
        MarcarPagamentosDeFatura();
    }

    /// <summary>
    /// A pessoa dona do destino: a da conta mapeada ou escolhida; sem conta,
    /// a escolhida para a conta nova, ou a única pessoa da base.
    /// </summary>
    private long? PessoaDoDestino()
    {
        var conta = ContaMapeada;
        if (conta is null && ContaEscolhida is { Id: > 0 } escolhida) conta = escolhida.Id;
        if (conta is { } c) return _conn.ExecuteScalar<long?>("SELECT pessoa_id FROM conta WHERE id=@conta", new { conta = c });
        if (PessoaDaNovaConta is { } pessoa) return pessoa.Id;
        return PessoasDaBase.Count == 1 ? PessoasDaBase[0].Id : null;
    }

    /// <summary>
    /// O nome normalizado do titular do destino, e o meio do CPF guardado junto;
    /// o cálculo fica em cache enquanto a conta e a pessoa não mudam.
    /// </summary>
    private string ChaveDoTitular()
    {
        var entra = ContaMapeada ?? ContaEscolhida?.Id;
        var pid = PessoaDoDestino();
        // The cache is reused only while both the destination account and the person are
        // unchanged.
        if (_titularCache is { } c && c.Item1 == entra && c.Item2 == pid) return c.Item3;
        var (nome, cpf) = pid is { } p
            ? _conn.QueryFirstOrDefault<(string Nome, string? Cpf)>(
                "SELECT nome AS Nome, cpf AS Cpf FROM pessoa WHERE id=@pid", new { pid = p })
            : default;
        var chave = BRABELIX.Data.Repositories.RegraDeCategoriaRepository.Normalizar(nome);
        // Um nome sozinho, sem sobrenome, não identifica o titular.
        if (chave.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length < 2) chave = "";
        // Only an 11-digit CPF yields the middle six digits. Any other length yields null.
        var dig = new string((cpf ?? "").Where(char.IsAsciiDigit).ToArray());
        _titularCache = (
            entra,
            pid,
            chave,
            dig.Length == 11 ? dig.Substring(3, 6) : null);
        return chave;
    }

    private string? CpfMeioDoTitular()
    {
        // Called for its side effect of filling _titularCache.
        ChaveDoTitular();
        return _titularCache?.Item4;
    }

    /// <summary>
    /// Uma transferência que leva o nome do titular (ou o meio do seu CPF
    /// mascarado no memo) é entre contas da mesma pessoa.
    /// </summary>
    private bool TemONomeDoTitular(ItemOfxVM vm)
    {
        var chave = ChaveDoTitular();
        // Padding with spaces makes the Contains checks whole-word matches. "ana" will not match
        // inside "banana".
        var texto = " " + vm.Chave + " ";
        // Without a transfer word, the item is never treated as a transfer to the holder, even if
        // the name appears.
        if (!PalavrasDeTransferencia.Any(p => texto.Contains(" " + p + " ", StringComparison.Ordinal))) return false;
        if (chave.Length > 0 && texto.Contains(" " + chave + " ", StringComparison.Ordinal)) return true;
        // The CPF is checked only when the name did not match or is empty.
        var cpf = RxCpfMascarado.Match(vm.Item.Transacao.Memo ?? "");
        if (cpf.Success && CpfMeioDoTitular() is { } meio)
            return cpf.Groups[1].Value + cpf.Groups[2].Value == meio;
        return false;
    }
}
