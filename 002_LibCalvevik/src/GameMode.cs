/*
 * Defines the Normal and Elimination modes as shared instances and maps the ids 0 and 1 back to
 * them; any other id gives null.
 */
namespace LibCalvevik
{
    public class GameMode
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public static class GameModes
    {
        public static GameMode Normal = new GameMode { Id = 0, Name = "Normal" };
        public static GameMode Elimination = new GameMode { Id = 1, Name = "Elimination" };

        public static GameMode FromId(int id)
        {
            switch (id)
            {
                case 0: return Normal;
                case 1: return Elimination;
                default: return null;
            }
        }
    }
}
