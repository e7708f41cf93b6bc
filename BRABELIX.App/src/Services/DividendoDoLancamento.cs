using System.Globalization;
using Dapper;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;
using static BRABELIX.App.ViewModels.DividendoPjViewModel;
using static BRABELIX.Data.Repositories.DistribuicaoPjRepository;

namespace BRABELIX.App.Services;

/// <summary>
/// A ligação entre um lançamento e a distribuição de lucros (ou o JCP) de uma empresa
/// registrada em IRPF › Dividendo de PJ (<c>distribuicao_pj</c>): liga a uma distribuição
/// já registrada, cria a que falta com o valor do lançamento, ou desliga — e devolve a
/// «voz» do que aconteceu.
/// </summary>
public sealed class DividendoDoLancamento(SqliteConnection conn)
{
    // O tratamento da categoria de dividendos de empresa.
    public const string Tratamento = "dividendo_pj";

    // O código da categoria de JCP de empresa.
    public const string CodigoJcp = "V2-15-02-02";

    // O tipo da distribuição que a categoria da linha vira: «dividendo» pelo tratamento,
    // «jcp» pelo código; nenhum dos dois: null, e a linha não cria nada.
    public static string? TipoDaCategoria(string tratamento, string? codigo) => tratamento switch
    {
        Tratamento => "dividendo",
        _ when codigo == CodigoJcp => "jcp",
        _ => null
    };

    // A base guarda o tipo da distribuição (JCP) além da ligação ao lançamento.
    public bool JcpDisponivel
    {
        get
        {
            // Any SQLite error, such as a missing column on an older base, turns the feature off
            // instead of failing the screen.
            try { return Disponivel && _repo.TemTipo(); }
            catch (SqliteException) { return false; }
        }
    }

    // O id da categoria JCP de empresa na base aberta, ou null onde ela não existe.
    public long? IdDaCategoriaJcp()
    {
        try
        {
            return _conn.ExecuteScalar<long?>("SELECT id FROM categoria WHERE codigo=@c",
                new { c = CodigoJcp });
        }
        catch (SqliteException) { return null; }
    }

    private static bool EhJcp(string tipo) => tipo == "jcp";

    private static string NomeDoTipo(string tipo) => EhJcp(tipo) ? "O JCP" : "A distribuição";

    private static string NomeDoTipoMinusculo(string tipo) => EhJcp(tipo) ? "o JCP" : "a distribuição";

    private static string OA(string tipo) => EhJcp(tipo) ? "o" : "a";

    // O on-off da funcionalidade: a base conhece o vínculo da distribuição ao lançamento.
    public bool Disponivel
    {
        get
        {
            try { return _repo.TemLigacaoAoLancamento(); }
            catch (SqliteException) { return false; }
        }
    }

    public sealed record EmpresaOpcao(long Id, string Nome)
    {
        // A linha «Cadastrar a empresa…» da lista tem id negativo.
        public bool EhCadastrar => Id < 0;
        public override string ToString() => Nome;
    }

    // Id negativo: não existe empresa com ele; é a escolha que dispara o cadastro.
    public const string TextoCadastrarAEmpresa = "Cadastrar a empresa…";
    /// <summary>
    /// The -1 id is what EhCadastrar checks; no stored company has a negative id.
    /// </summary>
    public static readonly EmpresaOpcao CadastrarAEmpresa = new(-1, TextoCadastrarAEmpresa);

    /// <summary>Empresas cadastradas, mais a linha «Cadastrar a empresa…» sempre presente
    /// no fim — também quando não há empresa nenhuma na base.</summary>
    public IReadOnlyList<EmpresaOpcao> Opcoes()
    {
        var lista = new List<EmpresaOpcao>();
        try
        {
            lista.AddRange(new PessoaJuridicaRepository(_conn).Listar().Select(p => new EmpresaOpcao(p.Id, p.Nome)));
        }
        catch (SqliteException) { }
        // Added outside the try, so the register option is there even when the company list fails
        // to load.
        lista.Add(CadastrarAEmpresa);
        return lista;
    }

    /// <summary>Os setores do catálogo, na mesma lista que a janela de dividendos usa
    /// (<see cref="SetoresDaCasa"/>).</summary>
    public static IReadOnlyList<SetorOpcao> Setores => SetoresDaCasa;

    /// <summary>Cadastra a empresa de uma linha. Mesmo nome já cadastrado: escolhe a que
    /// existe (sem segunda empresa). Devolve a opção e a voz de «o que fez».</summary>
    public (EmpresaOpcao? Escolhida, string Voz) Cadastrar(string? nome, string? setor)
    {
        // Nome vazio: dizer isso — nada foi gravado.
        var n = (nome ?? "").Trim();
        if (n.Length == 0)
            return (null, "Digite o nome da empresa para cadastrá-la. Nada foi gravado.");

        var repo = new PessoaJuridicaRepository(_conn);
        // The name match ignores case, so "acme" picks an existing "ACME" instead of creating a
        // second company.
        var ja = repo.Listar().FirstOrDefault(p => string.Equals(p.Nome, n, StringComparison.OrdinalIgnoreCase));
        if (ja is not null)
            return (new EmpresaOpcao(ja.Id, ja.Nome),
                $"«{ja.Nome}» já está cadastrada: ela ficou escolhida nesta linha.");

        // O setor: o que veio, se bater com o catálogo; senão o primeiro da lista.
        var cod = Setores.Any(s => s.Codigo == setor) ? setor! : Setores[0].Codigo;
        var pj = repo.Inserir(PessoaJuridica.Nova(n, cod));
        var rotulo = Setores.First(s => s.Codigo == cod).Rotulo;
        return (new EmpresaOpcao(pj.Id, pj.Nome),
            $"«{pj.Nome}» cadastrada ({rotulo}) e escolhida nesta linha. O setor se troca em IRPF › Dividendo de PJ.");
    }

    /// <summary>O campo de texto da competência: «mm/aaaa» → (ano, mês); vazio herda o
    /// mês da data do lançamento. Devolve a mensagem de erro, ou null.</summary>
    public static string? LerCompetencia(string? texto, string? dataIso, out int ano, out int mes)
    {
        ano = 0; mes = 0;
        var tt = (texto ?? "").Trim();
        if (tt.Length == 0)
        {
            // An empty field takes year and month from the ISO date, "2026-10-05" giving 2026 and
            // 10; without a usable date it returns an error.
            if (dataIso is not null && dataIso.Length >= 7
                && int.TryParse(dataIso[..4], out ano) && int.TryParse(dataIso[5..7], out mes))
                return null;
            return "Informe a competência da distribuição (mês/ano, ex.: 10/2026).";
        }
        var p = tt.Split('/', '-', '.');
        // Accepts a slash, hyphen or dot as separator: "3-2026" gives March 2026. Anything out of
        // range resets both out values to zero before the error is returned.
        if (p.Length == 2 && int.TryParse(p[0], out mes) && int.TryParse(p[1], out ano)
            && mes is >= 1 and <= 12 && ano is >= 1900 and <= 2100) return null;
        ano = 0; mes = 0;
        return $"Competência inválida («{tt}»): use mês/ano, ex.: 10/2026 (mês de 1 a 12, ano de 1900 a 2100).";
    }

    public static string CompetenciaFmt(int ano, int mes) => $"{mes:D2}/{ano:D4}";

    /// <summary>
    /// Empty string for a null or short date, so the field simply shows blank.
    /// </summary>
    public static string CompetenciaDaData(string? dataIso)
        => dataIso is not null && dataIso.Length >= 7 ? $"{dataIso[5..7]}/{dataIso[..4]}" : "";

    /// <summary>Voz de quando a linha da categoria de dividendos (ou de JCP) não trouxe a
    /// empresa.</summary>
    public static string RecusaSemEmpresa(string descricao, string data, string tipo = "dividendo")
        => $"A linha «{descricao}» ({data}) está na categoria {(EhJcp(tipo) ? "de JCP" : "de dividendos de empresa")}: diga «De qual empresa» veio (ou escolha «{TextoCadastrarAEmpresa}» na lista). Nada foi gravado.";

    // O formato brasileiro, fixo: os valores saem com vírgula para quem lê, qualquer que
    // seja a cultura corrente.
    private static readonly CultureInfo Br = new CultureInfo("pt-BR");

    /// <summary>A ligação da linha, ou null quando a base não guarda a ligação.</summary>
    public LigacaoAoLancamento? DaLinha(long lancamentoId)
        => Disponivel ? _repo.DoLancamento(lancamentoId) : null;

    private readonly SqliteConnection _conn = conn;
    private readonly DistribuicaoPjRepository _repo = new(conn);

    // A pessoa da distribuição: o dono da conta do lançamento; senão a pessoa física ativa
    // (não dependente) do cadastro, se for uma só; senão null.
    private long? PessoaDaLinha(long contaId)
    {
        // The account's owner comes first. Failing that, a single active, non-dependent natural
        // person is used; with none or several the result is null rather than a guess.
        var pessoa = _conn.ExecuteScalar<long?>("SELECT pessoa_id FROM conta WHERE id=@contaId", new { contaId });
        if (pessoa is not null) return pessoa.Value;

        var fisicas = _conn.Query<long>(
            "SELECT id FROM pessoa WHERE natureza='fisica' AND estado_ciclo='ativa' AND dependente_irpf=0").ToList();
        return fisicas.Count == 1 ? fisicas[0] : null;
    }

    // O resultado da ligação: a voz do que aconteceu na linha, e se a linha se ligou a uma
    // distribuição que já estava registrada.
    public sealed record ResultadoDaLigacao(string Voz, bool Achada);

    /// <summary>Liga o lançamento (um recebimento) à distribuição da empresa na competência:
    /// a que já está ligada segue (o valor acompanha o do lançamento quando ela nasceu dele);
    /// a registrada com o mesmo valor fica ligada; senão nasce uma nova com o valor do
    /// lançamento. Lançamento dividido: uma ligação por parte (<see cref="LigarAsPartes"/>).</summary>
    public ResultadoDaLigacao Ligar(long lancamentoId, long pjId, int ano, int mes, string tipo = "dividendo")
    {
        // Uma linha com divisão liga por parte, conforme a categoria de cada parte.
        if (new LancamentoParteRepository(_conn).EstaDividido(lancamentoId))
            return LigarAsPartes(lancamentoId, pjId, ano, mes);

        var l = new LancamentoRepository(_conn).Obter(lancamentoId)
            ?? throw new InvalidOperationException($"O lançamento {lancamentoId} não está mais na base.");
        // Zero and outflows are refused before any lookup or write, so nothing is changed for
        // them.
        if (l.Valor <= 0)
            throw new InvalidOperationException(EhJcp(tipo)
                ? "O JCP é um recebimento: o lançamento tem de ser uma entrada (valor maior que zero)."
                : "A distribuição de lucros é um recebimento: o lançamento tem de ser uma entrada (valor maior que zero).");

        var empresa = _conn.ExecuteScalar<string>("SELECT nome FROM pessoa_juridica WHERE id=@pjId", new { pjId })
            ?? throw new InvalidOperationException("A empresa escolhida não está mais na base: escolha outra na lista.");

        // JCP numa base que ainda não guarda o tipo da distribuição.
        if (EhJcp(tipo) && !JcpDisponivel)
            throw new InvalidOperationException("A base ainda não guarda o JCP de empresa: feche e abra o BRABELIX para a atualização da base.");

        // Mais de uma distribuição ligada a este lançamento: desliga as de outro tipo.
        var todas = _repo.TodasDoLancamento(lancamentoId);
        if (todas.Count > 1)
            foreach (var outra in todas.Where(x => x.Tipo != tipo).ToList())
                _repo.DesligarDistribuicao(outra.Id);

        // When more than one distribution was linked, the ones of another type were just unlinked,
        // so the list is read again to pick the one that remains; with one or none, the first read
        // already holds it.
        return LigarUm(l, lancamentoId, pjId, empresa, ano, mes, tipo, l.Valor,
            l.IrRetido ?? 0m, todas.Count > 1 ? _repo.TodasDoLancamento(lancamentoId).FirstOrDefault() : todas.FirstOrDefault(),
            () => _repo.DesligarDoLancamento(lancamentoId));
    }

    // Uma distribuição ligada ao lançamento (a da linha única ou a de uma parte): a mesma
    // regra, um valor por perna.
    private ResultadoDaLigacao LigarUm(Lancamento l, long lancamentoId, long pjId, string empresa,
        int ano, int mes, string tipo, decimal valor, decimal ir,
        LigacaoAoLancamento? atual, Action desligarAtual)
    {
        var comp = CompetenciaFmt(ano, mes);

        // Ajustada no informe: fica como está; a voz diz se a gravação pedia outra coisa.
        if (atual is not null && atual.AjustadaNoInforme)
        {
            var empresaAtual = _conn.ExecuteScalar<string>("SELECT nome FROM pessoa_juridica WHERE id=@id", new { id = atual.PjId }) ?? "a empresa";
            var compAtual = CompetenciaFmt(atual.CompetenciaAno, atual.CompetenciaMes);
            var igual = atual.PjId == pjId && atual.CompetenciaAno == ano
                && atual.CompetenciaMes == mes && atual.Tipo == tipo && atual.Valor == valor
                && atual.IrrfInformado == ir;
            return new ResultadoDaLigacao(igual
                ? $" {NomeDoTipo(atual.Tipo)} de «{empresaAtual}» em {compAtual}, ajustad{OA(atual.Tipo)} em IRPF › Dividendo de PJ, segue ligad{OA(atual.Tipo)} a este lançamento."
                : $" Atenção: {NomeDoTipoMinusculo(atual.Tipo)} de «{empresaAtual}» em {compAtual} foi ajustad{OA(atual.Tipo)} em IRPF › Dividendo de PJ " +
                  $"({atual.Valor.ToString("N2", Br)}, IR retido {atual.IrrfInformado.ToString("N2", Br)}) e ficou como está: a gravação do lançamento ({valor.ToString("N2", Br)}, " +
                  $"IR retido {ir.ToString("N2", Br)}) não muda o ajuste do informe. Se o informe mudou, ajuste lá.",
                Achada: !atual.NasceuDoLancamento);
        }

        // Same company, period and type: the link is kept. A distribution born of the entry
        // follows the entry's value and tax withheld. One registered by hand keeps its own value,
        // and only a warning is given.
        if (atual is not null && atual.PjId == pjId
            && atual.CompetenciaAno == ano && atual.CompetenciaMes == mes && atual.Tipo == tipo)
        {
            // A que nasceu deste lançamento acompanha o valor e o IR retido dele.
            if (atual.NasceuDoLancamento)
            {
                // Só reescreve o que mudou.
                if (atual.Valor != valor || atual.IrrfInformado != ir)
                    _repo.Atualizar(_repo.Obter(atual.Id)! with { Valor = valor, IrrfInformado = ir });
                return new ResultadoDaLigacao($" {NomeDoTipo(tipo)} de «{empresa}» em {comp} segue ligad{OA(tipo)} a este lançamento ({valor.ToString("N2", Br)}).", Achada: false);
            }
            var voz = atual.Valor == valor
                ? $" {NomeDoTipo(tipo)} de «{empresa}» em {comp} segue ligad{OA(tipo)} a este lançamento ({valor.ToString("N2", Br)})."
                : $" Atenção: {NomeDoTipoMinusculo(tipo)} de «{empresa}» em {comp} registrad{OA(tipo)} em IRPF › Dividendo de PJ tem {atual.Valor.ToString("N2", Br)} " +
                  $"e o lançamento tem {valor.ToString("N2", Br)}: ficou o que está lá (o informe anual manda). Se o informe mudou, ajuste lá.";
            return new ResultadoDaLigacao(voz, Achada: true);
        }

        // O vínculo com outra empresa, competência ou tipo não sobrevive.
        if (atual is not null)
            desligarAtual();

        // Senão, a linha casa com uma já registrada: empresa × competência × valor exato.
        var pessoa = PessoaDaLinha(l.ContaId);
        // The match needs the exact value, so an entry of 1.000,00 will not link to a registered
        // 999,99; in that case a new distribution is created.
        var achada = _repo.AchadaNaTela(pjId, ano, mes, valor, pessoa, tipo);
        if (achada is long distId)
        {
            _repo.LigarAoLancamento(distId, lancamentoId, false);
            return new ResultadoDaLigacao($" {NomeDoTipo(tipo)} de «{empresa}» em {comp} ({valor.ToString("N2", Br)}) já estava registrad{OA(tipo)} em IRPF › Dividendo de PJ: ficou ligad{OA(tipo)} a este lançamento, sem criar outr{OA(tipo)}.", Achada: true);
        }

        // Não achou: cria a distribuição com o valor do lançamento e o IR retido, e liga.
        var d = _repo.Inserir(DistribuicaoPj.Nova(pjId, ano, mes, valor, false, ir));
        if (EhJcp(tipo)) _repo.DefinirTipo(d.Id, tipo);
        if (pessoa is long pessoaId) _repo.DefinirPessoa(d.Id, pessoaId);
        _repo.LigarAoLancamento(d.Id, lancamentoId, true);
        return new ResultadoDaLigacao(EhJcp(tipo)
            ? $" JCP de «{empresa}» em {comp} ({valor.ToString("N2", Br)}, IR retido {ir.ToString("N2", Br)}) registrado em IRPF › Dividendo de PJ, ligado a este lançamento."
            : $" Distribuição de «{empresa}» em {comp} ({valor.ToString("N2", Br)}) registrada em IRPF › Dividendo de PJ, ligada a este lançamento.", Achada: false);
    }

    /// <summary>As partes de distribuição de uma linha dividida: para cada perna com valor
    /// positivo, o tipo que a categoria dela diz — <c>dividendo</c> ou <c>jcp</c> — somado por
    /// tipo, dividendo primeiro; pernas de outra coisa não entram. Vazia quando a linha não
    /// está dividida.</summary>
    public IReadOnlyList<(string Tipo, decimal Valor)> PartesDeDistribuicao(long lancamentoId)
    {
        var partes = new LancamentoParteRepository(_conn).Do(lancamentoId);
        if (partes.Count == 0) return [];
        var categorias = _conn.Query<(long Id, string Tratamento, string Codigo)>("SELECT id, tratamento, codigo FROM categoria")
            .ToDictionary(x => x.Id);
        var jcp = JcpDisponivel;
        // Only legs with a positive value count. Legs whose category is missing or gives no type
        // are dropped. Same-type legs are summed, so legs of 30 and 70 under dividends become one
        // part of 100.
        return partes.Where(p => p.Valor > 0)
            .Select(p => (Tipo: categorias.TryGetValue(p.CategoriaId, out var c)
                ? TipoDaCategoria(c.Tratamento, jcp ? c.Codigo : null)
                : null, Valor: p.Valor))
            .Where(x => x.Tipo is not null)
            .GroupBy(x => x.Tipo!).OrderBy(g => g.Key == "dividendo" ? 0 : 1)
            .Select(g => (g.Key, Valor: g.Sum(x => x.Valor))).ToList();
    }

    /// <summary>A ligação de uma linha dividida: uma distribuição por tipo de parte, cada uma
    /// pela mesma regra da linha única; os vínculos de tipos que não estão mais nas partes
    /// são desligados. Sem parte de distribuição, desliga tudo.</summary>
    public ResultadoDaLigacao LigarAsPartes(long lancamentoId, long pjId, int ano, int mes)
    {
        var l = new LancamentoRepository(_conn).Obter(lancamentoId)
            ?? throw new InvalidOperationException($"O lançamento {lancamentoId} não está mais na base.");
        var alvosAbertos = PartesDeDistribuicao(lancamentoId);
        // With no distribution leg, every link is removed; this happens before the value check, so
        // a split line with no distribution leg never throws.
        if (alvosAbertos.Count == 0)
            return new ResultadoDaLigacao(Desligar(lancamentoId), Achada: false); // sem perna de receber: tira os vínculos

        if (l.Valor <= 0)
            throw new InvalidOperationException("A distribuição de lucros é um recebimento: o lançamento tem de ser uma entrada (valor maior que zero).");

        var empresaRaw = _conn.ExecuteScalar<string>("SELECT nome FROM pessoa_juridica WHERE id=@pjId", new { pjId })
            ?? throw new InvalidOperationException("A empresa escolhida não está mais na base: escolha outra na lista.");

        var csaAbertos = new List<string>();
        var achouAlgumAbertos = false;

        // Desligar as distribuições que não pertencem a nenhuma parte atual.
        foreach (var outro in _repo.TodasDoLancamento(lancamentoId).Where(x => alvosAbertos.All(a => a.Tipo != x.Tipo)).ToList())
            csaAbertos.Add(DesligarUma(outro));

        foreach (var (tipo, valor) in alvosAbertos)
        {
            // A perna deste tipo: a distribuição do mesmo tipo ligada ao lançamento.
            var atual = _repo.TodasDoLancamento(lancamentoId).FirstOrDefault(x => x.Tipo == tipo);
            // Split lines pass no withheld tax: each leg carries only its own summed value, so the
            // income tax withheld on the whole entry is not split between the legs.
            var r = LigarUm(l, lancamentoId, pjId, empresaRaw, ano, mes, tipo, valor,
                ir: 0m, atual, () => { if (atual is not null) _repo.DesligarDistribuicao(atual.Id); });
            csaAbertos.Add(r.Voz.TrimEnd() + " (a parte do lançamento dividido)");
            achouAlgumAbertos |= r.Achada;
        }
        // Each voice is made to start with one space so the joined text reads as separate
        // sentences; Achada is true if any leg matched a distribution that was already registered.
        return new ResultadoDaLigacao(string.Concat(csaAbertos.Select(v => v.StartsWith(' ') ? v : " " + v)), achouAlgumAbertos);
    }

    private string DesligarUma(LigacaoAoLancamento atual)
    {
        _repo.DesligarDistribuicao(atual.Id);
        var empresa = _conn.ExecuteScalar<string>(
            "SELECT nome FROM pessoa_juridica WHERE id=@id",
            new { id = atual.PjId }) ?? "a empresa";
        var compDesligada = CompetenciaFmt(atual.CompetenciaAno, atual.CompetenciaMes);
        // O que nasceu deste lançamento (e não foi ajustado no informe) sai da IRPF; o resto
        // fica lá, sem ligação.
        return atual.NasceuDoLancamento && !atual.AjustadaNoInforme
            ? $" {NomeDoTipo(atual.Tipo)} de «{empresa}» em {compDesligada} que nasceu deste lançamento saiu de IRPF › Dividendo de PJ."
            : $" {NomeDoTipo(atual.Tipo)} de «{empresa}» em {compDesligada} {(atual.AjustadaNoInforme ? "ajustad" : "registrad")}{OA(atual.Tipo)} em IRPF › Dividendo de PJ ficou lá, sem ligação com este lançamento.";
    }

    /// <summary>Desliga os vínculos de distribuição do lançamento (um por parte, quando há
    /// mais de um) e devolve a voz do que ficou: o que nasceu deste lançamento sai da IRPF;
    /// o ajustado no informe ou registrado lá fica.</summary>
    public string Desligar(long lancamentoId)
    {
        if (!Disponivel) return "";
        var todos = _repo.TodasDoLancamento(lancamentoId);
        // Several links are unlinked one by one by id; a single one goes through the entry-wide
        // unlink.
        if (todos is { Count: > 1 })
            return string.Concat(todos.Select(DesligarUma));

        var atual = _repo.DoLancamento(lancamentoId);
        if (atual is null) return "";
        _repo.DesligarDoLancamento(lancamentoId); // só tira o vínculo com o lançamento
        var empresa = _conn.ExecuteScalar<string>(
            "SELECT nome FROM pessoa_juridica WHERE id=@id",
            new { id = atual.PjId }) ?? "a empresa";
        var compDesligada = CompetenciaFmt(atual.CompetenciaAno, atual.CompetenciaMes);
        return atual.NasceuDoLancamento && !atual.AjustadaNoInforme
            ? $" {NomeDoTipo(atual.Tipo)} de «{empresa}» em {compDesligada} que nasceu deste lançamento saiu de IRPF › Dividendo de PJ."
            : $" {NomeDoTipo(atual.Tipo)} de «{empresa}» em {compDesligada} {(atual.AjustadaNoInforme ? "ajustad" : "registrad")}{OA(atual.Tipo)} em IRPF › Dividendo de PJ ficou lá, sem ligação com este lançamento.";
    }
}
