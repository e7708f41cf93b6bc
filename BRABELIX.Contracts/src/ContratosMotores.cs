/*
 * Declares the shared contract of the tax-calculation engines: enums that describe the dimensions
 * of each engine's scenarios, and one interface per engine. Every interface has a single Apurar
 * method that takes that engine's own scenario type and returns its own result type, so callers
 * depend only on these interfaces and any implementation, real or stub, can stand behind each one.
 * No enum gives explicit values, so each member's integer is its position counting from zero, and
 * inserting a member shifts every later one.
 */
namespace BRABELIX.Contracts
{
    // M01Setor stands in DadosPJ.cs (the members RedutorMotor uses).
    /// <summary>
    /// The first member of most enums is the neutral choice (nenhum, nao, nenhuma), so a
    /// default-initialised field reads as no exclusion or no event.
    /// </summary>
    public enum M01RendimentoExcluido { nenhum, LCI_LCA, RRA_exclusivo, GCAP_nao_bolsa, FII_incentivado }
    public enum M01Exterior { nao, aplicacao_direta, controlada }
    public enum M01Pgbl { nao, dentro_12pct, acima_12pct }
    public enum M01Dividendo { nao, ate_50k_por_PJ, acima_50k_por_PJ }
    /// <summary>
    /// Here the first member is a real case, not a neutral one: a default-initialised field of this
    /// type reads as swing, and M02AtivoTipo likewise defaults to acao.
    /// </summary>
    public enum M02Modalidade { swing, day_trade, FII }
    public enum M02AtivoTipo { acao, BDR, ETF_acoes }
    public enum M02PrejuizoAcumulado { nao, mesma_modalidade, outra_modalidade }
    /// <summary>
    /// M03TipoBem defaults to imovel, M03Pagamento to a_vista and M03Origem to compra, so an unset
    /// field selects these concrete cases rather than an empty one.
    /// </summary>
    public enum M03TipoBem { imovel, movel, acao_nao_listada }
    public enum M03Pagamento { a_vista, parcelado }
    public enum M03Origem { compra, doacao, heranca }
    public enum M03Isencao { nenhuma, imovel_unico_440k, reinvest_180d, pequeno_35k }
    /// <summary>
    /// Only this enum and M10Edicao open with nenhuma; M11TipoEdicao starts at editar_valor, so its
    /// default value is an edit, not the absence of one.
    /// </summary>
    public enum M04EdicaoAporte { nenhuma, editar_valor, deletar }
    public enum M04TipoFundo { aberto, fechado, exclusivo, entidade_investimento }
    public enum M04Evento { come_cotas_mai_nov, resgate_total, resgate_parcial }
    public enum M04ClassePrazo { LP, CP }
    public enum M05Estrutura { aplicacao_direta, controlada, trust }
    public enum M05PaisTratado { com_tratado, sem_tratado }
    public enum M05ImpostoEstrangeiro { zero, ate_15pct, acima_15pct }
    public enum M05CustodiaConta { remunerada, nao_remunerada }
    public enum M05Evento { realizacao, accrual_anual, distribuicao, repatriacao, morte_instituidor }
    public enum M06TipoPlano { PGBL, VGBL }
    public enum M06Regime { progressivo, regressivo }
    public enum M06TempoAcumulacao { menos_2a, entre_2_10a, mais_10a }
    public enum M06PgblDeducao { nao_aplicavel, dentro_12pct, acima_12pct }
    public enum M06Evento { aporte, resgate, morte, portabilidade, mudanca_regime }
    public enum M07TipoAtivo { bitcoin, altcoin, stablecoin, NFT }
    public enum M07Operacao { venda, permuta, staking, mineracao, airdrop, transferencia }
    public enum M07Custodia { nacional, exterior }
    public enum M08Fonte { aluguel, trabalho_exterior, servico_PF }
    public enum M08NumImoveis { um, multiplos, nao_aplicavel }
    public enum M08PaisTratado { com_tratado, sem_tratado, nao_aplicavel }
    public enum M09Origem { dividendo_listada, dividendo_propria, MEI, PJ_presumido }
    public enum M09NumPj { uma, multiplas }
    public enum M09DistribuicaoVsPresumido { nao_aplicavel, ate_presumido, acima_presumido }
    public enum M10Tipo { mesma_moeda, cross_currency }
    public enum M10Contas { mesma_titularidade, conjunta_para_individual, entre_bancos }
    public enum M10Edicao { nenhuma, editar_valor, deletar_uma_perna }
    public enum M12EventoAno { aquisicao, manutencao, venda, dependente_migra }
    public enum M12Declarante { titular, dependente }
    public enum M12TipoAtivo { imovel_financiado, imovel_quitado, veiculo, investimento }
    public enum M12AnosHistorico { um, cinco, quinze }
    public enum M13Codigo { rv_6015, cripto_4600, carne_0190, gcap_4600 }
    public enum M13Competencia { corrente, atrasada }
    /// <summary>
    /// M13CalculadoVsPago and M13Classificacao have four members in matching positions (igual and
    /// quitado at 0, pago_menor and a_complementar at 1, pago_maior and a_restituir at 2, nao_pago
    /// at 3), so an integer cast between them pairs them this way; reordering either enum changes
    /// that pairing.
    /// </summary>
    public enum M13CalculadoVsPago { igual, pago_menor, pago_maior, nao_pago }
    public enum M13Classificacao { quitado, a_complementar, a_restituir, nao_pago }
    public enum M14VersaoSchema { atual, antiga_1, antiga_pular_versoes, futura_downgrade }
    public enum M14EstadoSenha { sem_senha, com_senha }
    public enum M14Operacao { criar_banco, definir_senha, rekey, backup, restore, migracao, abrir }
    public enum M14Interrupcao { nenhuma, crash_no_meio, sem_backup, disco_cheio }
    public enum M11FonteEditada { lote, lancamento, parcela, vigencia }
    public enum M11TipoEdicao { editar_valor, editar_data, deletar }
    public enum M11AnoAfetado { corrente, fechado_1_ano, fechado_5_anos, fechado_12_anos }
    public enum M11FlipStatus { nenhum, isento_para_devido, devido_para_isento }
    /// <summary>
    /// nao_aplicavel sits last here, so the default is sim; M08NumImoveis and M08PaisTratado also
    /// put nao_aplicavel last and default to um and com_tratado, while M06PgblDeducao and
    /// M09DistribuicaoVsPresumido put it first.
    /// </summary>
    public enum M11LoteConsumido { sim, nao, nao_aplicavel }

    // === M01 ===
    public interface IMotorIrpfm
    {
        /// <summary>
        /// Apurar is each engine's sole entry point; the interfaces below repeat this one-method
        /// shape with their own scenario and result pair.
        /// </summary>
        ResultadoIrpfm Apurar(CenarioIrpfm c);
    }

    // === M02 ===
    public interface IMotorRV
    {
        ResultadoRV Apurar(CenarioRV c);
    }

    // === GCAP ===
    public interface IMotorGcap
    {
        ResultadoGcap Apurar(CenarioGcap c);
    }

    // === M03 ===
    public interface IMotorDaa
    {
        ResultadoDaa Apurar(CenarioDaa c);
    }

    // === M04 ===
    public interface IMotorComeCotas
    {
        ResultadoComeCotas Apurar(CenarioComeCotas c);
    }

    // === M05 ===
    public interface IMotorExterior
    {
        ResultadoExterior Apurar(CenarioExterior c);
    }

    // === M06 ===
    public interface IMotorPrevidencia
    {
        ResultadoPrevidencia Apurar(CenarioPrevidencia c);
    }

    // === M07 === (motor inédito)
    public interface IMotorCripto
    {
        ResultadoCripto Apurar(CenarioCripto c);
    }

    // === M08 === (motor inédito)
    public interface IMotorCarne
    {
        ResultadoCarne Apurar(CenarioCarne c);
    }

    // === M09 === (motor inédito)
    public interface IMotorDividendoPJ
    {
        ResultadoDividendoPJ Apurar(CenarioDividendoPJ c);
    }

    // === M10 === (motor inédito)
    public interface IMotorTransferencia
    {
        ResultadoTransferencia Apurar(CenarioTransferencia c);
    }

    // === M11 === (motor inédito)
    public interface IMotorReprocessamento
    {
        ResultadoReprocessamento Apurar(CenarioReprocessamento c);
    }

    // === M12 === (motor inédito)
    public interface IMotorCadeiaPatrimonial
    {
        ResultadoCadeiaPatrimonial Apurar(CenarioCadeiaPatrimonial c);
    }

    // === M13 === (motor inédito)
    public interface IMotorDarf
    {
        ResultadoDarf Apurar(CenarioDarf c);
    }

    // === M14 === (motor inédito)
    public interface IMotorInfra
    {
        ResultadoInfra Apurar(CenarioInfra c);
    }
}
