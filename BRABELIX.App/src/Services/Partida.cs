namespace BRABELIX.App.Services;

/// <summary>Que tela a partida abre: o Cockpit sobre a base, a escolha da base na primeira vez, ou a escolha da base quando a última não abriu.</summary>
public enum Partida { Cockpit, PrimeiraVez, SaudeDaBase }
