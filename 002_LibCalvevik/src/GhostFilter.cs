/*
 * Holds ghost filter settings for laps, car, player, date, type and track, each defaulting to the
 * string All.
 */
using System;

namespace LibCalvevik
{
    public class GhostFilter
    {
        public string Laps { get; set; } = "All";
        public string Car { get; set; } = "All";
        public string Player { get; set; } = "All";
        public string Date { get; set; } = "All";
        public string Type { get; set; } = "All";
        public string Track { get; set; } = "All";
    }
}
