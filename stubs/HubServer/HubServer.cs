// A stand-in for the hub's web service (gethiscores.php, uploadhiscore.php, uploadghost.php,
// xml_latestghosts.php, xml_latestonlineraces.php) on http://127.0.0.1:PORT/. It keeps what is
// uploaded (hiscore tables read through HiScore, ghosts read through Ghost) in a temp folder and
// answers from that. Start it with the port as the only argument, or in-process with Start(port).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;
using Extensions;
using LibCalvevik;

namespace Stubs
{
    public class HubServer
    {
        private HttpListener listener;
        private string folder;
        private int uploads;
        // Keyed by lower-case hiscore id, e.g. "brmm05goldbridge".
        private readonly Dictionary<string, HiScore> tables = new Dictionary<string, HiScore>();
        // Ghosts in upload order, each with the SHA-1 of its file.
        private readonly List<KeyValuePair<string, Ghost>> ghosts = new List<KeyValuePair<string, Ghost>>();

        public static void Main(string[] args)
        {
            new HubServer().Start(int.Parse(args[0]));
            Console.WriteLine("Hub stand-in listening on http://127.0.0.1:" + args[0] + "/ (Ctrl+C stops it)");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(int port)
        {
            folder = Path.Combine(Path.GetTempPath(), "hubserver-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                try { Answer(context); }
                catch (Exception ex)
                {
                    // A bad request gets 400 and anything else 500, both with a JSON reason.
                    int status = ex is ArgumentException || ex is InvalidDataException || ex is FormatException ? 400 : 500;
                    try { ReplyJson(context, status, Result(false, ex.Message, 0)); } catch (Exception) { }
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            NameValueCollection query = context.Request.QueryString;
            string page = context.Request.Url.AbsolutePath.TrimStart('/').ToLowerInvariant();
            if (page == Hub.URL_GET_HIGHSCORES && (query["track"] != null || query["laps"] != null)) ReplyJson(context, 200, HiScoresJson(query));
            else if (page == Hub.URL_GET_HIGHSCORES) ReplyXml(context, HiScoresXml(query));
            else if (page == Hub.URL_UPLOAD_HIGHSCORE) ReplyJson(context, 200, UploadHiScores(ReadPart(context.Request, "ghostzip")));
            else if (page == Hub.URL_UPLOAD_GHOST) ReplyJson(context, 200, UploadGhost(ReadPart(context.Request, "ghostzip")));
            else if (page == OnlineGhosts.URL_GET_LATEST_GHOSTS) ReplyXml(context, LatestGhosts(HowMany(query["h"], 10)));
            else if (page == OnlineRaces.URL_GET_LATEST_ONLINE_RACES) ReplyXml(context, LatestRaces(HowMany(query["h"], 10)));
            else ReplyJson(context, 404, Result(false, "The hub has no page " + page + ".", 0));
        }

        /// <summary>
        /// The JSON form (track=, laps=, car=, source=) that Leaderboard.GetTrackHiScores reads.
        /// </summary>
        private string HiScoresJson(NameValueCollection query)
        {
            string track = query["track"];
            if (string.IsNullOrEmpty(track)) throw new ArgumentException("No track was given.");
            int laps = (query["laps"] ?? "").ToInt();
            var json = new StringBuilder("{\"success\":true,\"track\":" + Json(Code(track)) + ",\"trackName\":" + Json(Tracks.normalizedTrackName(Code(track))) + ",\"results\":[");
            int position = 0;
            foreach (var row in Rows(track, laps, query["car"], null, query["source"]))
            {
                decimal time = laps == 0 ? row.Value.LapTime : row.Value.RaceTime;
                if (position++ > 0) json.Append(",");
                json.Append("{\"position\":" + position + ",\"player\":" + Json(row.Value.PlayerName) + ",\"car\":" + Json(row.Value.CarName)
                    + ",\"time\":" + time.SecondsToMilliseconds() + ",\"timeText\":" + Json(time.SecondsToMinutes())
                    + ",\"source\":" + Json(row.Key.HiscoreID.Substring(0, 4).ToUpperInvariant()) + "}");
            }
            return json.Append("]}").ToString();
        }

        /// <summary>
        /// The XML form (t=, l=, b=, c=, p=) that Leaderboard.GetOnlineLeaderboard and
        /// HiScores.ImportFromHub read: one group per track, t=all for every track.
        /// </summary>
        private XmlHiScores HiScoresXml(NameValueCollection query)
        {
            int laps = (query["l"] ?? "").ToInt(), howMany = HowMany(query["b"], int.MaxValue);
            var board = new XmlHiScores { Groups = new List<LeaderboardGroup>() };
            foreach (var rows in Rows(query["t"] ?? "all", laps, query["c"], query["p"], null).GroupBy(r => Code(r.Key.Track)))
            {
                board.Groups.Add(new LeaderboardGroup { Track = rows.Key, Laps = laps.ToString(), Rankings = rows.Take(howMany).Select(r => r.Value).ToList() });
            }
            return board;
        }

        /// <summary>
        /// The rows held for a track (or "all") and laps, best first (lap time for laps 0, race
        /// time otherwise), each distinct row once.
        /// </summary>
        private IEnumerable<KeyValuePair<HiScore, Ranking>> Rows(string track, int laps, string car, string player, string source)
        {
            return tables.Values
                .Where(t => t.Laps.ToInt() == laps && (IsAll(track) || t.Track.EqualsNoCase(track)) && (IsAll(source) || t.HiscoreID.StartsWithCaseIns(source)))
                .SelectMany(t => t.Rankings.Select(r => new KeyValuePair<HiScore, Ranking>(t, r)))
                .Where(r => (IsAll(car) || r.Value.CarName.EqualsNoCase(car)) && (IsAll(player) || r.Value.PlayerName.EqualsNoCase(player)))
                .OrderBy(r => laps == 0 ? r.Value.LapTime : r.Value.RaceTime)
                .GroupBy(r => r.Value.PlayerName + "|" + r.Value.CarName + "|" + r.Value.LapTime + "|" + r.Value.RaceTime)
                .Select(g => g.First());
        }

        private string UploadHiScores(byte[] zip)
        {
            if (zip == null) throw new ArgumentException("No ghostzip part was sent.");
            int added = 0, read = 0;
            string dir = Directory.CreateDirectory(Path.Combine(folder, "upload" + ++uploads)).FullName;
            using (var archive = new ZipArchive(new MemoryStream(zip)))
            {
                foreach (var entry in archive.Entries.Where(e => e.Name.EndsWithCaseIns(".mhi")))
                {
                    string path = Path.Combine(dir, entry.Name);
                    entry.ExtractToFile(path);
                    var upload = new HiScore(path);
                    read++;
                    string id = upload.HiscoreID.ToLowerInvariant();
                    if (!tables.ContainsKey(id)) tables[id] = new HiScore { FilePath = path };
                    foreach (var r in upload.Rankings.Where(r => r.PlayerName.Length > 0))
                    {
                        if (tables[id].Rankings.Any(h => h.PlayerName == r.PlayerName && h.CarName == r.CarName && h.LapTime == r.LapTime && h.RaceTime == r.RaceTime)) continue;
                        tables[id].Rankings.Add(r);
                        added++;
                    }
                }
            }
            if (read == 0) throw new ArgumentException("The upload held no highscore tables.");
            return Result(true, added + " new times from " + read + " tables.", added);
        }

        private string UploadGhost(byte[] zip)
        {
            if (zip == null) throw new ArgumentException("No ghostzip part was sent.");
            using (var archive = new ZipArchive(new MemoryStream(zip)))
            {
                var entry = archive.Entries.FirstOrDefault(e => e.Name.EndsWithCaseIns(".mde"));
                if (entry == null) throw new ArgumentException("The upload held no ghost.");
                string path = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "upload" + ++uploads)).FullName, entry.Name);
                entry.ExtractToFile(path);
                string hash;
                using (var sha = SHA1.Create()) hash = string.Concat(sha.ComputeHash(File.ReadAllBytes(path)).Select(b => b.ToString("x2")));
                if (ghosts.Any(g => g.Key == hash)) return Result(true, entry.Name + " is on the hub already.", 0);
                ghosts.Add(new KeyValuePair<string, Ghost>(hash, new Ghost(path, true)));
                return Result(true, entry.Name + " was added.", 1);
            }
        }

        private XmlGhostList LatestGhosts(int howMany)
        {
            var list = new XmlGhostList();
            foreach (Ghost g in Enumerable.Reverse(ghosts).Take(howMany).Select(h => h.Value))
            {
                GhostPlayer rec = g.RecordingPlayer;
                list.Items.Add(new XmlGhost
                {
                    dateUploaded = g.DateRecorded.ToString("yyyy-MM-dd HH:mm:ss"), trackName = g.TrackName, laps = g.Laps, version = g.Version,
                    recordingPlayer = rec?.PlayerName, recordingPlayerTeam = rec?.TeamName, recordingPlayerCar = rec?.car.CarName,
                    recordingPlayerCarColor1 = rec?.car.ColorScheme.Color1.ToSetting(), recordingPlayerCarColor2 = rec?.car.ColorScheme.Color2.ToSetting(),
                    recordingPlayerCarColor3 = rec?.car.ColorScheme.Color3.ToSetting(), recordingPlayerRaceTime = rec?.RaceResult.RaceTime.SecondsToMinutes(),
                    recordingPlayerBestLapTime = rec?.RaceResult.BestLapTime.SecondsToMinutes(), result = g.Winner?.PlayerName, winningTeam = g.WinningTeamName
                });
            }
            return list;
        }

        /// <summary>
        /// Online races are the uploaded ghosts of multiplayer races.
        /// </summary>
        private XmlOnlineRaceList LatestRaces(int howMany)
        {
            var list = new XmlOnlineRaceList();
            foreach (var held in Enumerable.Reverse(ghosts).Where(h => h.Value.RaceType == "Multiplayer Race").Take(howMany))
            {
                Ghost g = held.Value;
                list.Items.Add(new XmlOnlineRace
                {
                    logEntryHash = held.Key, dateRaced = g.DateRecorded.ToString("yyyy-MM-dd HH:mm:ss"), trackName = g.TrackName, laps = g.Laps,
                    winner = g.Winner?.PlayerName, bestLapTime = g.BestLapTime.SecondsToMinutes(), raceTime = g.Winner?.RaceResult.RaceTime.SecondsToMinutes()
                });
            }
            return list;
        }

        /// <summary>
        /// The bytes of one part of a multipart/form-data request body, or null when it has none.
        /// </summary>
        private static byte[] ReadPart(HttpListenerRequest request, string name)
        {
            var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            Match boundary = Regex.Match(request.ContentType ?? "", "boundary=\"?([^\";]+)");
            if (!boundary.Success) return null;
            // Latin-1 maps each byte to one char, so the part's bytes come back unchanged.
            Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");
            foreach (string part in latin1.GetString(body.ToArray()).Split(new[] { "--" + boundary.Groups[1].Value }, StringSplitOptions.None))
            {
                int headersEnd = part.IndexOf("\r\n\r\n");
                if (headersEnd < 0 || !Regex.IsMatch(part.Substring(0, headersEnd), "\\bname=\"?" + name + "\"?(;|\r|$)")) continue;
                // The part's content ends with the CRLF before the next boundary.
                return latin1.GetBytes(part.Substring(headersEnd + 4, part.Length - headersEnd - 6));
            }
            return null;
        }

        private static string Code(string track)
        {
            return Tracks.diceTracks.FirstOrDefault(t => t.EqualsNoCase(track)) ?? track;
        }

        private static bool IsAll(string value)
        {
            return string.IsNullOrEmpty(value) || value.EqualsNoCase("all");
        }

        private static int HowMany(string value, int otherwise)
        {
            int howMany;
            return int.TryParse(value, out howMany) ? howMany : otherwise;
        }

        private static string Result(bool success, string message, int added)
        {
            return "{\"success\":" + (success ? "true" : "false") + ",\"message\":" + Json(message) + ",\"added\":" + added + "}";
        }

        private static string Json(string text)
        {
            return text == null ? "null" : "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private static void ReplyJson(HttpListenerContext context, int status, string json)
        {
            Reply(context, status, "application/json", Encoding.UTF8.GetBytes(json));
        }

        private static void ReplyXml(HttpListenerContext context, object value)
        {
            var body = new MemoryStream();
            using (var writer = new StreamWriter(body, new UTF8Encoding(false))) new XmlSerializer(value.GetType()).Serialize(writer, value);
            Reply(context, 200, "text/xml; charset=utf-8", body.ToArray());
        }

        private static void Reply(HttpListenerContext context, int status, string contentType, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
