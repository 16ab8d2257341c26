namespace MimeLin.Client.Presentation;

public sealed partial class GarageScreen
{
    // Os nomes das cinco barras da escala de leitura:
    // aceleração, velocidade, curva, tinta e solta.
    static readonly string[] StatNames = { "ACEL", "VELOC", "CURVA", "TINTA", "SOLTA" };
}
