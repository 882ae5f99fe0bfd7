/*
 * Holds one leaderboard row of player, car, lap time and race time, serialised to XML elements of
 * the same names. It has a parameterless constructor, which XmlSerializer needs, and one that sets
 * every field.
 */
using System.Xml.Serialization;

namespace LibCalvevik
{
    public class Ranking
    {
        [XmlElement("PlayerName")]
        public string PlayerName { get; set; }
        [XmlElement("CarName")]
        public string CarName { get; set; }
        [XmlElement("LapTime")]
        public decimal LapTime { get; set; }
        [XmlElement("RaceTime")]
        public decimal RaceTime { get; set; }

        public Ranking() { }
        public Ranking(string playerName, string carName, decimal lapTime, decimal raceTime)
        {
            PlayerName = playerName;
            CarName = carName;
            LapTime = lapTime;
            RaceTime = raceTime;
        }
    }
}
