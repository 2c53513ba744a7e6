namespace Velnefen.Search
{
    /// <summary>
    /// Use for catching html by sockets.
    /// </summary>
    public enum Speed
    {
        /// <summary>
        /// The values are implicit, from 0 (Tortoise) to 8 (Light), so reordering members changes
        /// their numbers.
        /// </summary>
        Tortoise,
        Rabbit,
        Horse,
        Panther,
        Car,
        Plan,
        Rocket,
        SpaceShip,
        Light
    }
}
