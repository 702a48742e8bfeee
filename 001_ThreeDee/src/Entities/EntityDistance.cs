namespace ThreeDee.Entities {
    /// <summary>
    /// An entity a ray hit, and how far along the ray (in the entity's model space) it hit it.
    /// </summary>
    public class EntityDistance {
        public Entity Entity { get; set; }
        public float Distance { get; set; }
    }
}
