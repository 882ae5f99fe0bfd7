/*
 * Holds high score filter settings; laps defaults to BLMM00, car to All.
 */
namespace LibCalvevik
{
    public class HiScoreFilter
    {
        public string Laps { get; set; } = "BLMM00";
        public string Car { get; set; } = "All";
    }
}
