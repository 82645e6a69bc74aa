namespace RedFrontier.Logistics
{
    /// <summary>
    /// What kind of vessel a tracked vessel is; it picks the icon and the resources shown.
    /// </summary>
    public enum VesselClassification
    {
        Unknown,
        Satellite,
        OrbitalStation,
        Lander,
        SurfaceBase,
        Rover,
        ISRURover,
        CrewVehicle,
        DockingTarget
    }
}
