namespace FE3HAccess.Game;

/// <summary>
/// One side of the combat forecast.
/// </summary>
internal sealed record ForecastSide(int X, int Y, int Hp, int Mt, int Hit, int Crit, int Count);
