namespace BRABELIX.Data.Services;

/// <summary>
/// A fronteira ENTRE a FAMÍLIA e as EMPRESAS de um sócio.
///
/// Muitos lançamentos dessa fronteira são transferências entre o bolso de um sócio
/// e a empresa. O classificador automático de transferências olha pela ótica da
/// CONTA e nunca entende isso. Resultado: cai no grupo "Transferências entre contas"
/// e desaparece da Situação, de Despesa/Receita e de Obrigações.
///
/// A regra parte da PESSOA, não da conta. Para cada transferência cuja outra ponta
/// está do outro lado da fronteira:
///
///   do lado da EMPRESA:
///       despesa/receita → fica onde está
///       outra natureza  → não-consumo; valor &lt; 0 é operação para o sócio,
///                         valor &gt; 0 é aporte do sócio
///
///   do lado da FAMÍLIA:
///       valor &gt; 0, sem natureza ou receita      → RECEITA (das empresas)
///       valor &lt; 0, sem natureza ou não-consumo  → não-consumo (para as empresas)
///
///   valor zero, ou a outra ponta do mesmo lado → fica onde está
/// </summary>
public static class EntreFamiliaEEmpresa
{
    // Os grupos da superfície nova que este serviço introduz
    public const string GrupoDasEmpresas    = "Das suas empresas (pró-labore, dividendos)";
    /// <summary>
    /// These group labels are user-facing text; the SQL fragments below do not reference them, so
    /// renaming them changes only what the screens show.
    /// </summary>
    public const string GrupoParaAsEmpresas = "Para as suas empresas";
    public const string GrupoParaOsSocios   = "Para os sócios";
    public const string GrupoDosSocios      = "Dos sócios";

    // Rótulos das linhas de origem
    public const string LinhaContaSemTitular           = "Conta sem titular (escolha o titular em Contas)";
    /// <summary>
    /// Family transfers between different people fall under these labels, while the company groups
    /// cover transfers that cross into a legal entity.
    /// </summary>
    public const string LinhaTransferenciaDeEntrada    = "Transferência de entrada (de outra pessoa da família)";
    public const string LinhaTransferenciaDeSaida      = "Transferência de saída (para outra pessoa da família)";

    /// <summary>A outra ponta do par é de uma EMPRESA.</summary>
    public static string SqlOutraPontaNaEmpresa(string l) =>
        $"({l}.transferencia_id IS NOT NULL AND EXISTS (SELECT 1 FROM lancamento o_ "
        + $"JOIN conta co_ ON co_.id = o_.conta_id JOIN pessoa po_ ON po_.id = co_.pessoa_id "
        + $"WHERE o_.transferencia_id = {l}.transferencia_id AND o_.id <> {l}.id "
        + $"AND po_.natureza = 'juridica'))";

    /// <summary>A outra ponta é de OUTRA pessoa física da família.</summary>
    public static string SqlOutraPontaEmOutraPessoa(string l, string pessoa) =>
        $"({l}.transferencia_id IS NOT NULL AND EXISTS (SELECT 1 FROM lancamento o_ JOIN conta co_ ON co_.id = o_.conta_id "
        + $"LEFT JOIN pessoa po_ ON po_.id = co_.pessoa_id "
        + $"WHERE o_.transferencia_id = {l}.transferencia_id AND o_.id <> {l}.id "
        + $"AND COALESCE(po_.natureza,'fisica') <> 'juridica' "
        + $"AND co_.pessoa_id IS NOT NULL AND co_.pessoa_id <> {pessoa}))";

    /// <summary>A outra ponta está numa conta SEM titular.</summary>
    public static string SqlOutraPontaEmContaSemTitular(string l) =>
        $"({l}.transferencia_id IS NOT NULL AND EXISTS (SELECT 1 FROM lancamento o_ JOIN conta co_ ON co_.id = o_.conta_id "
        + $"WHERE o_.transferencia_id = {l}.transferencia_id AND o_.id <> {l}.id AND co_.pessoa_id IS NULL))";

    /// <summary>A outra ponta não é de empresa: pessoa física ou conta sem titular.</summary>
    public static string SqlOutraPontaNaFamilia(string l) =>
        $"({l}.transferencia_id IS NOT NULL AND EXISTS (SELECT 1 FROM lancamento o_ JOIN conta co_ ON co_.id = o_.conta_id "
        + $"LEFT JOIN pessoa po_ ON po_.id = co_.pessoa_id "
        + $"WHERE o_.transferencia_id = {l}.transferencia_id AND o_.id <> {l}.id "
        + $"AND COALESCE(po_.natureza,'fisica') <> 'juridica'))";

    /// <summary>
    /// O que o sócio RECEBE de uma empresa sua: entra como RECEITA quando o
    /// lançamento não tem categoria ou a categoria é de receita.
    /// </summary>
    public static string SqlEntradaDasEmpresas(string l, string c) =>
        $"({SqlOutraPontaNaEmpresa(l)} AND CAST({l}.valor AS REAL) > 0 "
        + $"AND ({c}.id IS NULL OR {c}.natureza = 'receita'))";

    /// <summary>
    /// O que NÃO é troca de bolso: lançamento que não é transferência, ou entrada
    /// vinda das empresas do sócio.
    /// </summary>
    public static string SqlNaoEhTrocaDeBolso(string l, string c) =>
        $"({l}.transferencia_id IS NULL OR {SqlEntradaDasEmpresas(l, c)})";

    /// <summary>Natureza pelo papel do sócio: entrada das empresas vale como receita.</summary>
    public static string SqlNaturezaEfetiva(string l, string c) =>
        $"(CASE WHEN {SqlEntradaDasEmpresas(l, c)} THEN 'receita' ELSE {c}.natureza END)";

    /// <summary>
    /// Decide, para UMA ponta do par, a natureza e o papel na fronteira entre
    /// família e empresa.
    /// </summary>
    public static (string natureza, PapelEntreFamiliaEEmpresa papel) Classificar(
        bool daEmpresa, bool outraPontaDoOutroLado, string? natureza, decimal valor)
    {
        // Esta regra olha um par que TEM a outra ponta do outro lado da fronteira,
        // e valor zero não tem o que indicar nos dois lados
        if (!outraPontaDoOutroLado || valor == 0m)
            return (natureza!, PapelEntreFamiliaEEmpresa.Nenhum);

        // On the company side the sign reads from the company's account: -300 leaves the company
        // towards the partner, +300 arrives from the partner as a contribution.
        if (daEmpresa)
        {
            // Natureza despesa/receita fica onde está; o resto vira operação de
            // caixa com o sócio, pelo sinal do valor
            if (natureza != "despesa" && natureza != "receita")
                return ("nao_consumo",
                    valor < 0
                        ? PapelEntreFamiliaEEmpresa.OperacaoParaASocio
                        : PapelEntreFamiliaEEmpresa.AporteDoSocio);
            // Here natureza is known to be "despesa" or "receita", so it is never null on this
            // return.
            return (natureza, PapelEntreFamiliaEEmpresa.Nenhum);
        }

        // On the family side a positive value counts as income from the companies only when it has
        // no category nature or is already income; an expense nature on an incoming transfer is
        // left untouched. Example: +500 with null nature becomes ("receita", DasEmpresas).
        if (valor > 0m && (natureza is null or "receita"))         // recebe da empresa
            return ("receita", PapelEntreFamiliaEEmpresa.DasEmpresas);

        // A negative value is treated as money put into the companies only when the nature is null
        // or already non-consumption, so a transfer tagged as expense keeps its nature and gets no
        // role.
        if (valor < 0m && (natureza is null or "nao_consumo"))     // põe na empresa
            return ("nao_consumo", PapelEntreFamiliaEEmpresa.ParaAsEmpresas);

        // Anything not matched above, such as a positive transfer tagged as non-consumption, keeps
        // its original nature, which may be null.
        return (natureza!, PapelEntreFamiliaEEmpresa.Nenhum);
    }
}
