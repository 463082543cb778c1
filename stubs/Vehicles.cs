/*
 * Stand-in for the vehicle framework: a vehicle is a thing with a map and a position.
 */
namespace Vehicles
{
    public class VehiclePawn : Verse.Thing
    {
    }
}
