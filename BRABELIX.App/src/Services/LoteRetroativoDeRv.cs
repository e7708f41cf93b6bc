using System.Globalization;
using Dapper;
using BRABELIX.Contracts;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// A apuração retroativa de renda variável: os meses com venda e sem apuração gravada, de todos os
/// anos, apurados em cadeia; o plano de regularização até o dia do pagamento (multa e juros pela
/// SELIC); e a execução, que grava as apurações, prepara os DARFs e registra o que foi pago fora do
/// BRABELIX.
/// </summary>
public sealed class LoteRetroativoDeRv
{
    private const string Versao = "2025.1-builtin";
    private readonly SqliteConnection _conn;
    private readonly string? _hojeIso;
    private readonly ApuracaoRvService _rv;
    private readonly TaxasDiariasService _taxas;
    private readonly DarfRepository _darfs;

    public LoteRetroativoDeRv(SqliteConnection conn, string? hojeIso = null)
    {
        _conn = conn;
        _hojeIso = hojeIso;
        _rv = new ApuracaoRvService(conn);
        _taxas = new TaxasDiariasService(conn);
        _darfs = new DarfRepository(conn);
        Hoje = DateOnly.FromDateTime(HojeDaTela.De(hojeIso));
    }

    /// <summary>O dia de hoje da tela.</summary>
    public DateOnly Hoje { get; }

    /// <summary>As contas de onde um DARF pago fora pode ter saído, e a opção de criar a conta do pagamento.</summary>
    public IReadOnlyList<OrigemDoDinheiro> OrigensDoDinheiro()
    {
        var contas = _conn.Query<(long Id, string Nome)>(
                "SELECT id, nome FROM conta WHERE ativa=1 AND tipo IN ('corrente','poupanca','dinheiro','outra') ORDER BY nome")
            .Select(c => new OrigemDoDinheiro(c.Id, c.Nome)).ToList();
        contas.Add(new OrigemDoDinheiro(null, "uma conta que ainda não está no BRABELIX (criar)", CriaCarteira: true));
        return contas;
    }

    /// <summary>Os meses com venda e sem apuração gravada do recorte, de todos os anos com venda até o mês passado.</summary>
    public IReadOnlyList<MesDeRvPendente> Pendentes(long? pessoaId)
    {
        var anos = _conn.Query<string>("SELECT DISTINCT substr(data,1,4) FROM operacao WHERE tipo='venda' ORDER BY 1")
            .Select(a => int.TryParse(a, NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : 0).Where(a => a > 0);
        var hoje = Hoje.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return anos.SelectMany(a => MesesDeRvPendentes.DoRecorte(_conn, a, pessoaId, hoje))
            .OrderBy(p => p.PessoaId ?? 0).ThenBy(p => p.Ano).ThenBy(p => p.Mes).ToList();
    }

    /// <summary>Apura os meses pendentes em cadeia, por contribuinte: cada mês com o que o anterior deixou.</summary>
    public IReadOnlyList<MesApuradoNoLote> Apurar(IReadOnlyList<MesDeRvPendente> pendentes)
    {
        var saida = new List<MesApuradoNoLote>();
        foreach (var doDono in pendentes.GroupBy(p => p.PessoaId))
        {
            var competencias = doDono.Select(p => (p.Ano, p.Mes)).ToList();
            var meses = _rv.ApurarGravadasPelaCadeia(competencias, doDono.Key);
            foreach (var m in meses)
                saida.Add(new MesApuradoNoLote(doDono.First(p => p.Ano == m.Ano && p.Mes == m.Mes), m));
        }
        return saida;
    }

    /// <summary>Os DARFs de renda variável ainda em aberto do recorte, que entram no plano pelo valor deles.</summary>
    private IEnumerable<MesParaOPlano> DarfsEmAberto(long? pessoaId, IReadOnlySet<string> jaNoPlano) =>
        _darfs.Listar()
            .Where(d => d.Codigo == PlanoDeRegularizacao.Codigo6015 && d.PessoaId == pessoaId
                        && d.Status is "a_recolher" or "abaixo_minimo" && !jaNoPlano.Contains(d.Competencia))
            .Select(d => new MesParaOPlano(int.Parse(d.Competencia[..4], CultureInfo.InvariantCulture),
                int.Parse(d.Competencia[5..7], CultureInfo.InvariantCulture), d.ValorEfetivo,
                DarfId: d.Id, StatusDoDarf: d.Status, ValorDoDarf: d.ValorEfetivo, SomadoEmGravado: d.SomadoEm,
                DoDarfGerado: true, Codigo: d.Codigo));

    /// <summary>
    /// O plano de regularização até <paramref name="dia"/>: os meses apurados (com o que foi pago fora,
    /// pela chave da linha) e os DARFs de renda variável ainda em aberto.
    /// </summary>
    public PlanoDeRegularizacao Planejar(IReadOnlyList<MesApuradoNoLote> apurados, long? pessoaId, DateOnly dia,
        IReadOnlyDictionary<string, PagoForaDoBrabelix> pagos)
    {
        var meses = apurados.Where(a => a.Mes.PessoaId == pessoaId || pessoaId is null)
            .OrderBy(a => a.Apuracao.Ano).ThenBy(a => a.Apuracao.Mes)
            .Select(a => new MesParaOPlano(a.Apuracao.Ano, a.Apuracao.Mes, a.Apuracao.DarfDevido, a.Apuracao.Imposto, a.Apuracao.IrrfRetido,
                PagoFora: pagos.TryGetValue($"{a.Apuracao.Mes:D2}/{a.Apuracao.Ano}", out var p) ? p : null))
            .ToList();
        var competencias = meses.Select(m => m.CompetenciaIso).ToHashSet(StringComparer.Ordinal);
        meses.AddRange(DarfsEmAberto(pessoaId, competencias).Select(m =>
            pagos.TryGetValue(PlanoDeRegularizacao.ChaveDoDarf(m.DarfId!.Value), out var p) ? m with { PagoFora = p } : m));
        var entregues = _conn.Query<long>("SELECT DISTINCT ano FROM declaracao WHERE entregue_em IS NOT NULL")
            .Select(a => (int)a).ToList();
        var contexto = new ContextoDoPlano(dia, Hoje, HojeDaTela.AnoDaProximaDeclaracao(Hoje.ToDateTime(TimeOnly.MinValue)), entregues,
            PlanoDeRegularizacao.PortaDasTaxasPadrao);
        return PlanoDeRegularizacao.Montar(meses.OrderBy(m => m.Ano).ThenBy(m => m.Mes).ToList(),
            Array.Empty<AcumuloDoPisoDoDarf.Linha>(), contexto, _taxas.SelicDoMes);
    }

    /// <summary>Recusa o pago fora que não pode ser: depois de hoje, ou antes de o mês da apuração acabar.</summary>
    public string? RecusaDoPagoFora(int ano, int mes, PagoForaDoBrabelix informado)
    {
        if (informado.Dia > Hoje)
            return $"{mes:D2}/{ano}: o dia do pagamento ({informado.Dia:dd/MM/yyyy}) é depois de hoje.";
        var fimDoMes = new DateOnly(ano, mes, 1).AddMonths(1).AddDays(-1);
        if (informado.Dia <= fimDoMes)
            return $"{mes:D2}/{ano}: o DARF do mês só pode ser pago depois do fim do mês ({fimDoMes:dd/MM/yyyy}); confira o dia.";
        return null;
    }

    /// <summary>Recusa o pago fora sem a conta de onde o dinheiro saiu.</summary>
    public string? RecusaDaOrigem(int ano, int mes, PagoForaDoBrabelix informado) =>
        informado.ContaId is null && !informado.CriarCarteira
            ? $"{mes:D2}/{ano}: escolha de que conta saiu o pagamento (ou «criar» a conta que ainda não está no BRABELIX)."
            : null;

    /// <summary>
    /// Grava as apurações dos meses pendentes, prepara o DARF de cada mês com imposto a pagar e registra
    /// o que foi pago fora do BRABELIX (com a saída na conta). Para no primeiro mês que o banco recusa.
    /// </summary>
    public ResultadoDoRetroativo Executar(IReadOnlyList<MesDeRvPendente> pendentes, long? pessoaId, DateOnly dia,
        IReadOnlyDictionary<string, PagoForaDoBrabelix> pagos)
    {
        var feitos = new List<string>();
        var chaves = new List<string>();
        string? parada = null;
        var gerador = new GeradorDeDarf(_darfs);
        var pagamentos = new PagamentoDeDarfService(_conn);
        var br = CultureInfo.GetCultureInfo("pt-BR");
        foreach (var a in Apurar(pendentes.Where(p => pessoaId is null || p.PessoaId == pessoaId).ToList()))
        {
            var m = a.Apuracao;
            var chave = $"{m.Mes:D2}/{m.Ano}";
            try
            {
                _rv.Gravar(m, Versao, null);
                var texto = $"{chave} gravada";
                if (m.DarfDevido > 0m)
                {
                    var darf = gerador.Gerar(M13Codigo.rv_6015, m.Ano, m.Mes, m.DarfDevido, m.PessoaId, m.Imposto, m.IrrfRetido);
                    texto += $", DARF de {darf.Valor.ToString("N2", br)}";
                    if (pagos.TryGetValue(chave, out var pago))
                    {
                        var conta = pago.ContaId ?? new ContaRepository(_conn).Inserir(
                            BRABELIX.Data.Domain.Conta.Nova("Conta do pagamento dos DARFs", "corrente"), m.PessoaId).Id;
                        pagamentos.Registrar(darf.Id, pago.Valor, pago.Multa, pago.Juros, pago.Dia.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), conta);
                        texto += $" pago fora em {pago.Dia:dd/MM/yyyy}";
                        chaves.Add(chave);
                    }
                }
                feitos.Add(texto);
            }
            catch (Exception e) when (e is SqliteException or InvalidOperationException or ArgumentException)
            {
                parada = $"{chave}: {MensagemDeErroDaBase.Para(e, "apuração retroativa")}";
                break;
            }
        }
        var plano = Planejar(Apurar(Pendentes(pessoaId)), pessoaId, dia, new Dictionary<string, PagoForaDoBrabelix>());
        var textoFinal = feitos.Count == 0
            ? (parada is null ? "Nada foi gravado." : "Nada foi gravado: " + parada)
            : "Gravado: " + string.Join("; ", feitos) + "." + (parada is null ? "" : " Parou em " + parada);
        return new ResultadoDoRetroativo(feitos, parada, textoFinal, plano) { Chaves = chaves };
    }
}
