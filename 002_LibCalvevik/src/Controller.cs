/*
 * Defines the four input controllers as shared instances and maps the ids 0 to 3 back to them; any
 * other id gives null.
 */
namespace LibCalvevik
{
    public class Controller
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The first letter of Name, such as "K" for Keyboard or "J" for Joystick/Wheel; an empty
        /// or null Name throws.
        /// </summary>
        public string ShortName { get { return Name.Substring(0, 1); } }
    }

    public static class Controllers
    {
        public static Controller CPU = new Controller { Id = 0, Name = "CPU" };
        public static Controller Keyboard = new Controller { Id = 1, Name = "Keyboard" };
        public static Controller Mouse = new Controller { Id = 2, Name = "Mouse" };
        public static Controller Joystick = new Controller { Id = 3, Name = "Joystick/Wheel" };

        /// <summary>
        /// Returns the shared static instances, so results can be compared by reference.
        /// </summary>
        public static Controller FromId(int id)
        {
            switch (id)
            {
                case 0: return CPU;
                case 1: return Keyboard;
                case 2: return Mouse;
                case 3: return Joystick;
                default: return null;
            }
        }
    }
}
