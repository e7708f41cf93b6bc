namespace BRABELIX.App.Services;

/// <summary>Quando o dinheiro de uma aplicação pode ser resgatado.</summary>
public enum Liquidez { NaoInformada, Diaria, NoVencimento, Carencia, ConformeOPlano }
