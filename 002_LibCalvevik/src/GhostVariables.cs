/*
 * Fills the brace-delimited placeholders in a template string with details of a Ghost recording,
 * such as the player name, track, lap count, race type and recording date.
 */
namespace LibCalvevik
{
    public static class GhostVariables
    {
        public const string RECORDING_PLAYER_NAME = "{RecordingPlayerName}";
        public const string OTHER_ACTIVE_PLAYERS_NUM = "{OtherActivePlayersNum}";
        public const string DATE_RECORDED_FULL = "{DateRecordedFull}";
        public const string DATE_RECORDED = "{DateRecorded}";
        public const string TRACK_NAME = "{TrackName}";
        public const string TRACK_NAME_LOWER = "{TrackNameLower}";
        public const string LAPS = "{Laps}";
        public const string RACE_TYPE = "{RaceType}";

        public static string ReplaceGhostVariables(this string str, Ghost ghost)
        {
            // A missing recording player or track name becomes "Unknown" instead of an empty
            // string.
            string recordName = ghost.RecordingPlayer?.PlayerName ?? "Unknown";
            string track = (ghost.TrackName != null) ? ghost.TrackName : "Unknown";
            // The order of the replacements does not matter, because the closing brace keeps
            // "{TrackName}" from matching inside "{TrackNameLower}" and "{DateRecorded}" from
            // matching inside "{DateRecordedFull}". The other-players count is ActivePlayers minus
            // one, so 4 gives "3".
            return str.Replace(RECORDING_PLAYER_NAME, recordName)
                 .Replace(OTHER_ACTIVE_PLAYERS_NUM, (ghost.ActivePlayers - 1).ToString())
                 .Replace(TRACK_NAME, track)
                 .Replace(TRACK_NAME_LOWER, track.ToLower())
                 .Replace(LAPS, ghost.Laps.ToString())
                 .Replace(RACE_TYPE, ghost.RaceType)
                 .Replace(DATE_RECORDED, ghost.DateRecorded.ToString("d-MMM-yyyy"))
                 .Replace(DATE_RECORDED_FULL, ghost.DateRecorded.ToString("yyyyMMddHHmmss"));
        }
    }
}
