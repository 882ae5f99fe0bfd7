/*
 * Holds per-race scoring for a team (name, player count, points) and for a player (position,
 * points, best lap and race time).
 */
using System;
using System.Xml.Serialization;

namespace LibCalvevik
{
    public class TeamRaceResult
    {
        public string Name { get; set; }
        public int PlayerCount { get; set; }
        public int Points { get; set; }

        /// <summary>
        /// Only the name is set here; the count and points start at zero.
        /// </summary>
        public TeamRaceResult(String name)
        {
            this.Name = name;
        }
    }

    public class PlayerRaceResult
    {
        public int Position { get; set; }
        public int Points { get; set; }
        public decimal BestLapTime { get; set; }
        public decimal RaceTime { get; set; }
    }
}
