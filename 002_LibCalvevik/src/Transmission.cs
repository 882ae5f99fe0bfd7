/*
 * Defines the manual and automatic transmissions as shared instances and maps the ids 0 and 1 back
 * to them, with null for any other id.
 */
namespace LibCalvevik
{
    public class Transmission
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Gives "M" for Manual and "A" for Auto; an empty or null Name throws.
        /// </summary>
        public string ShortName { get { return Name.Substring(0, 1); } }
    }

    public static class Transmissions
    {
        public static Transmission Manual = new Transmission { Id = 0, Name = "Manual" };
        public static Transmission Auto = new Transmission { Id = 1, Name = "Auto" };

        public static Transmission FromId(int id)
        {
            switch (id)
            {
                case 0: return Manual;
                case 1: return Auto;
                default: return null;
            }
        }
    }
}
