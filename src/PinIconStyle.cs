namespace CompassWaypointsClock;

/// <summary>
/// The artwork of the seven extra pin types: Crisp (128 px) or Integrated (64 px).
/// </summary>
internal enum PinIconStyle
{
    Crisp,
    Integrated
}
