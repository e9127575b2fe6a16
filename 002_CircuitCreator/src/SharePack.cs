namespace CircuitCreator
{
    /// <summary>Le paquet partageable : circuit + plan eau (+ fantôme optionnel).</summary>
    public class SharePack
    {
        public CircuitData circuit;
        public WorldPlace place;
        /// <summary>
        /// This may be null, since the lap is optional.
        /// </summary>
        public GhostData ghost;
    }
}
