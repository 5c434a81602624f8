namespace WoodenDollScrap.Geometry
{
    /// <summary>The doll's five parts, each built as its own item.</summary>
    public enum DollPart
    {
        Head,
        Arm,
        Leg,
        Torso,
        Rod,
    }
}
