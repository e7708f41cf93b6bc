namespace BRABELIX.App.ViewModels;

/// <summary>Uma vista que «O mês» hospeda: sabe que vive nele e segue o mês que ele mostra.</summary>
public interface IHospedadaNoMes
{
    /// <summary>A vista está dentro de «O mês» (o seletor de mês e as dicas são as dele).</summary>
    bool EmOMes { get; set; }

    /// <summary>Passa a mostrar o mês dado.</summary>
    void IrParaMes(int ano, int mes);
}
