/*
 * Lists thirteen marker categories, each pinned to an explicit integer from zero to twelve.
 */
namespace CompassWaypointsClock;

internal enum MarkerKind
{
    Ships = 0,
    Carts = 1,
    Portals = 2,
    Waypoints = 3,
    SavedPins = 4,
    Beds = 5,
    Bosses = 6,
    Deaths = 7,
    Players = 8,
    Events = 9,
    Pings = 10,
    Locations = 11,
    OtherPins = 12
}
