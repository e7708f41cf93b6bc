namespace BRABELIX.Import.Avenue;

/// <summary>
/// Os tipos de lançamento que o extrato da Avenue traz.
/// </summary>
public enum TipoAvenue
{
    /// <summary>Compra.</summary>
    Compra,
    /// <summary>Venda.</summary>
    Venda,
    /// <summary>Dividendo.</summary>
    Dividendo,
    /// <summary>Imposto retido.</summary>
    Imposto,
    /// <summary>Estorno de imposto retido.</summary>
    EstornoImposto,
    /// <summary>Corretagem e taxas sobre a operação.</summary>
    Corretagem,
    /// <summary>Entrada por câmbio.</summary>
    CambioEntrada,
    /// <summary>Saída por câmbio.</summary>
    CambioSaida,
    /// <summary>Promoção (bônus).</summary>
    Promocao,
    /// <summary>Demais tipos.</summary>
    Outro,
}
