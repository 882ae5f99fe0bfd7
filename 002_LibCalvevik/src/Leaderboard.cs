using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Extensions;

namespace LibCalvevik
{
    /// <summary>
    /// Calvevik online leaderboard.
    /// </summary>
    public class Leaderboard
    {

        /// <summary>
        /// Returns leaderboard, handy to display mhi stats
        /// </summary>
        /// <param name="mhiPrefix">Mhi file prefix</param>
        /// <param name="carFilter">filter by car, or pass 'All'</param>
        /// <param name="track">Track to fetch the scores for</param>
        /// <param name="howMany">max of entries to return, set it between 1 and 10000</param>
        /// <returns>an XmlHiScores</returns>
        /// <exception cref="System.NotSupportedException">
        /// Request method is overridden by an incompatible method.
        /// -or-
        /// The sendChunked property is true and the protocol version is 1.0.
        /// -or-
        /// The AllowWriteStreamBuffering property is false and either
        /// the ContentLength property is -1 or the SendChunked
        /// property is false for a POST or PUT request.
        /// </exception>
        /// <exception cref="System.ObjectDisposedException">
        /// In a .NET for Windows Store apps or a Portable Class Library, catch the base class exception,
        /// System.Net.WebException, instead.The Internet request was cancelled.
        /// The Abort() method was previously called.
        /// -or-The caller closes the stream being read from or to which data is being written.
        /// -or-The time-out period for the request expired.
        /// -or-An error occurs while processing the request.
        /// -or-The remote server returns an error. NOTE: If the status is SecureFailure,
        /// one of the ServerCertificateValidationCallback validations failed.
        /// </exception>
        public static async Task<XmlHiScores> GetOnlineLeaderboard(
            string mhiPrefix, string carFilter, string track, int howMany)
        {
            var baseUrl = Hub.urlBase + "/" + Hub.URL_GET_HIGHSCORES;
            // mhiPrefix must have at least 6 characters, with digits at positions 4 and 5. For
            // example, "xxxx07" gives league 7. A shorter or non-numeric prefix throws.
            int leagueID = int.Parse(mhiPrefix.Substring(4, 2));
            string parms = "?t=" + Uri.EscapeDataString(track) + "&l=" + leagueID + "&b=" + howMany;
            // "All" and an empty string both mean no car filter. A null carFilter throws here.
            if (carFilter.Length > 0 && carFilter != "All")
            {
                parms += "&c=" + Uri.EscapeDataString(carFilter);
            }
            var okResponseString = await Hub.GetAsync(baseUrl + parms);
            var serializer = new XmlSerializer(typeof(XmlHiScores));
            using (TextReader reader = new StringReader(okResponseString))
            {
                return (XmlHiScores)serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// Brings a track's scores in from the hub's gethiscores.php as JSON.
        /// </summary>
        /// <param name="track">The track name</param>
        /// <param name="laps">Number of laps</param>
        /// <param name="car">A car model name, or empty for all cars</param>
        /// <param name="source">A .mhi label, or empty for all of them</param>
        /// <returns>The board; Success is false when the site could not be reached or answered badly</returns>
        public static async Task<HiScoreBoard> GetTrackHiScores(string track, int laps, string car, string source)
        {
            // TrackName starts out as the requested track, so a failed call still has something to
            // display.
            var board = new HiScoreBoard { Track = track, TrackName = track };

            if (Hub.urlBase == null)
            {
                board.Message = "No Multiplayer Hub has been configured.";
                return board;
            }
            if (string.IsNullOrEmpty(track))
            {
                board.Message = "No track was given.";
                return board;
            }

            // Unlike GetOnlineLeaderboard, this path escapes every value and formats laps with the
            // invariant culture, so the URL does not depend on the local culture.
            var url = Hub.urlBase + "/" + Hub.URL_GET_HIGHSCORES
                    + "?track=" + Uri.EscapeDataString(track)
                    + "&laps=" + laps.ToString(CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(car)) url += "&car=" + Uri.EscapeDataString(car);
            if (!string.IsNullOrEmpty(source)) url += "&source=" + Uri.EscapeDataString(source);

            string json;
            try
            {
                json = await Hub.GetAsync(url);
            }
            catch (WebException ex)
            {
                // The API sends its real error messages with non 200 codes, read them out
                json = ReadErrorBody(ex);
                // No response body means a transport failure such as DNS or a timeout, and there
                // is nothing to parse.
                if (json == null)
                {
                    Log.Message(MethodBase.GetCurrentMethod(), ex.Message);
                    board.Message = "The leaderboard could not be fetched (" + ex.Message + ").";
                    return board;
                }
            }
            catch (Exception ex)
            {
                Log.Message(MethodBase.GetCurrentMethod(), ex.Message);
                board.Message = "The leaderboard could not be fetched (" + ex.Message + ").";
                return board;
            }

            // A body taken from an error response also goes through here, so the server's own
            // failure message reaches the board.
            return ParseHiScoreBoard(json, board);
        }

        /// <summary>
        /// Reads the body of a web exception that carries an HTTP error, null when there is none.
        /// </summary>
        private static string ReadErrorBody(WebException ex)
        {
            // The exception's Response is null when no HTTP answer arrived at all.
            if (ex.Response == null) return null;
            try
            {
                using (var stream = ex.Response.GetResponseStream())
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
            catch
            {
                // Any failure while reading the error body counts as "no body", so the caller
                // falls back to the exception's own message.
                return null;
            }
        }

        /// <summary>
        /// Turns the API's JSON answer into a board; keeps whatever it has on error answers.
        /// </summary>
        private static HiScoreBoard ParseHiScoreBoard(string json, HiScoreBoard board)
        {
            var fields = ReadJsonObject(json);
            // Needs "success" or "results". Anything else, such as an HTML error page, leaves
            // Success false with a generic message.
            if (!fields.ContainsKey("success") && !fields.ContainsKey("results"))
            {
                Log.Message(MethodBase.GetCurrentMethod(), "Unexpected response: " + json);
                board.Message = "The server sent back a response we could not read.";
                return board;
            }

            if (fields.ContainsKey("success"))
            {
                board.Success = fields["success"].EqualsNoCase("true") || fields["success"] == "1";
            }
            if (fields.ContainsKey("message"))
            {
                board.Message = fields["message"];
            }
            // An empty server value does not overwrite the requested track name.
            if (fields.ContainsKey("track") && fields["track"].Length > 0)
            {
                board.Track = fields["track"];
            }
            if (fields.ContainsKey("trackName") && fields["trackName"].Length > 0)
            {
                board.TrackName = fields["trackName"];
            }

            // Results are read only when the server reported success. An error answer keeps its
            // message, and Entries stays empty.
            if (!board.Success || !fields.ContainsKey("results"))
            {
                return board;
            }

            // Each result is read field by field. A missing or unparsable number leaves that
            // entry's default of 0, and the entry is still added.
            foreach (var result in ReadJsonObjectArray(fields["results"]))
            {
                var entry = new HiScoreBoardEntry();
                int i;

                if (result.ContainsKey("position") &&
                    int.TryParse(result["position"], NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                {
                    entry.Position = i;
                }
                if (result.ContainsKey("player"))
                {
                    entry.Player = result["player"];
                }
                if (result.ContainsKey("car"))
                {
                    entry.Car = result["car"];
                }
                if (result.ContainsKey("time") &&
                    int.TryParse(result["time"], NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                {
                    entry.TimeMilliseconds = i;
                }
                if (result.ContainsKey("timeText"))
                {
                    entry.TimeText = result["timeText"];
                }
                if (result.ContainsKey("source"))
                {
                    entry.Source = result["source"];
                }

                board.Entries.Add(entry);
            }

            return board;
        }


        /// <summary>
        /// Uploads a single mhi highscore file to the php script
        /// </summary>
        /// <param name="path">Full path to the mhi file</param>
        /// <returns>The server's answer; Success is false when nothing was accepted</returns>
        public static async Task<HiScoreUploadResult> UploadHiScore(string path)
        {
            // Delegates to the batch upload, so a missing file gives Packed 0 and the "no
            // highscore files" message.
            return await UploadHiScores(new string[] { path });
        }

        /// <summary>
        /// Packs any number of mhi highscore files into an in-memory zip and uploads it to uploadhiscore.php.
        /// Files that do not exist are skipped.
        /// </summary>
        /// <param name="mhiFilePaths">Full paths to the mhi files</param>
        /// <returns>The server's answer; Success is false when nothing was accepted</returns>
        public static async Task<HiScoreUploadResult> UploadHiScores(IEnumerable<string> mhiFilePaths)
        {
            var result = new HiScoreUploadResult();

            // Only a null urlBase is rejected. An empty string still goes ahead and builds a
            // relative URL.
            if (Hub.urlBase == null)
            {
                result.Message = "No Multiplayer Hub has been configured.";
                return result;
            }

            int packed;
            byte[] zipBytes;
            try
            {
                zipBytes = BuildHiScoreZip(mhiFilePaths, out packed);
            }
            catch (Exception ex)
            {
                Log.Message(MethodBase.GetCurrentMethod(), ex.Message);
                result.Message = "The highscores could not be packed (" + ex.Message + ").";
                return result;
            }

            result.Packed = packed;
            // Nothing is sent when every path was skipped. Packed is set first, so the caller can
            // see that the count was 0.
            if (packed == 0)
            {
                result.Message = "There were no highscore files to upload.";
                return result;
            }

            // The local timestamp keeps the zip name different from one upload to the next, for
            // example "highscores_20240101_120000.zip".
            var zipName = "highscores_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip";
            var uploadUrl = Hub.urlBase + "/" + Hub.URL_UPLOAD_HIGHSCORE;

            try
            {
                using (var handler = new HttpClientHandler { Credentials = CredentialCache.DefaultCredentials })
                using (var client = new HttpClient(handler))
                using (var formData = new MultipartFormDataContent())
                using (var zipContent = new ByteArrayContent(zipBytes))
                {
                    zipContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                    // The form field is named "ghostzip" here as well; the highscore script reads
                    // the upload under that field name.
                    formData.Add(zipContent, "ghostzip", zipName);
                    var response = await client.PostAsync(uploadUrl, formData);
                    var responseText = await response.Content.ReadAsStringAsync();
                    var parsed = ParseUploadResponse(responseText);
                    if (parsed != null)
                    {
                        // The server does not report Packed, so the local count is copied onto the
                        // parsed answer.
                        parsed.Packed = packed;
                        return parsed;
                    }
                    result.Message = response.IsSuccessStatusCode
                        ? "The server sent back a response we could not read."
                        : string.Format("The server refused the upload (HTTP {0}).", (int)response.StatusCode);
                    return result;
                }
            }
            catch (Exception ex)
            {
                Log.Message(MethodBase.GetCurrentMethod(), ex.Message);
                result.Message = "The upload failed (" + ex.Message + ").";
                return result;
            }
        }

        /// <summary>
        /// Builds the zip of mhi files that gets uploaded, flat (no folder structure),
        /// files with the same name are only added once.
        /// </summary>
        /// <param name="mhiFilePaths">Full paths to the mhi files</param>
        /// <param name="packed">Gets the number of files that went in the zip</param>
        /// <returns>The zip as a byte array</returns>
        public static byte[] BuildHiScoreZip(IEnumerable<string> mhiFilePaths, out int packed)
        {
            var packedCount = 0;
            // Names are compared case-sensitively. Files with the same name from different folders
            // keep only the first, because the zip is flat and the names would collide.
            var addedNames = new List<string>();
            using (var zipStream = new MemoryStream())
            {
                using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create, true))
                {
                    foreach (var mhiFilePath in mhiFilePaths)
                    {
                        // Null, empty and missing paths are skipped silently rather than failing
                        // the whole batch.
                        if (string.IsNullOrEmpty(mhiFilePath) || !File.Exists(mhiFilePath)) continue;
                        var entryName = Path.GetFileName(mhiFilePath);
                        if (addedNames.Contains(entryName)) continue;
                        addedNames.Add(entryName);
                        // The entry is created before the file is opened. If File.Open throws, the
                        // exception leaves a partly written zip and the caller discards it.
                        using (var entryStream = zip.CreateEntry(entryName, CompressionLevel.Optimal).Open())
                        using (var file = File.Open(mhiFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            file.CopyTo(entryStream);
                        }
                        packedCount++;
                    }
                }
                // The out count is set only on success. On an exception the caller never reads it.
                packed = packedCount;
                return zipStream.ToArray();
            }
        }

        /// <summary>
        /// Turns the server's JSON answer into a HiScoreUploadResult, or null when it could not be read.
        /// </summary>
        private static HiScoreUploadResult ParseUploadResponse(string json)
        {
            // Mirrors the ghost upload parser. Blank or unrecognized bodies give null, so the
            // caller can report the HTTP status instead.
            if (string.IsNullOrEmpty(json) || json.Trim().Length == 0)
            {
                return null;
            }

            var fields = ReadJsonObject(json);
            if (!fields.ContainsKey("success") && !fields.ContainsKey("message") && !fields.ContainsKey("added"))
            {
                Log.Message(MethodBase.GetCurrentMethod(), "Unexpected response: " + json);
                return null;
            }

            var result = new HiScoreUploadResult();
            if (fields.ContainsKey("success"))
            {
                // Only "true" in any letter case, or "1", counts as success.
                result.Success = fields["success"].EqualsNoCase("true") || fields["success"] == "1";
            }
            if (fields.ContainsKey("message"))
            {
                result.Message = fields["message"];
            }
            int added;
            if (fields.ContainsKey("added") && int.TryParse(fields["added"], NumberStyles.Integer, CultureInfo.InvariantCulture, out added))
            {
                result.Added = added;
            }
            return result;
        }

        /// <summary>
        /// Reads the top level fields of a flat (or nested-as-raw-text) JSON object into a dictionary of raw values.
        /// Nested objects and arrays are kept as raw text so ReadJsonObjectArray can pick them apart again.
        /// Only parses enough of JSON for this API: unquoted numbers/booleans, quoted strings and simple containers.
        /// </summary>
        internal static Dictionary<string, string> ReadJsonObject(string json)
        {
            var result = new Dictionary<string, string>();
            // Never returns null. Empty text, non-object text or text cut short all give whatever
            // fields were read up to that point.
            if (string.IsNullOrEmpty(json)) return result;

            var i = 0;
            SkipJsonWhitespace(json, ref i);
            if (i >= json.Length || json[i] != '{') return result;
            i++;

            while (true)
            {
                SkipJsonWhitespace(json, ref i);
                if (i >= json.Length || json[i] == '}') break;
                // Stray commas are skipped, so a trailing comma or repeated commas do not stop
                // parsing.
                if (json[i] == ',') { i++; continue; }
                // Any other unexpected character stops parsing and keeps the fields read so far.
                if (json[i] != '"') break;

                var key = ReadJsonString(json, ref i);
                SkipJsonWhitespace(json, ref i);
                if (i >= json.Length || json[i] != ':') break;
                i++;
                SkipJsonWhitespace(json, ref i);
                if (i >= json.Length) break;

                string value;
                if (json[i] == '"')
                {
                    value = ReadJsonString(json, ref i);
                }
                else if (json[i] == '{' || json[i] == '[')
                {
                    value = ReadJsonContainer(json, ref i);
                }
                else
                {
                    // Numbers, true, false and null are kept as their raw text, so a JSON null is
                    // stored as the string "null".
                    value = ReadJsonLiteral(json, ref i);
                }
                // When a key repeats, the last value wins.
                result[key] = value;
            }
            return result;
        }

        /// <summary>
        /// Splits a JSON array of objects (raw text as returned by ReadJsonObject) into one dictionary per object.
        /// </summary>
        private static List<Dictionary<string, string>> ReadJsonObjectArray(string json)
        {
            var result = new List<Dictionary<string, string>>();
            if (string.IsNullOrEmpty(json)) return result;

            var i = 0;
            SkipJsonWhitespace(json, ref i);
            if (i >= json.Length || json[i] != '[') return result;
            i++;

            while (true)
            {
                SkipJsonWhitespace(json, ref i);
                if (i >= json.Length || json[i] == ']') break;
                if (json[i] == ',') { i++; continue; }
                // Only objects are split out. Any other element type ends the list at that point.
                if (json[i] != '{') break;
                // The object's raw text is cut out first and then parsed on its own, so nested
                // values stay as raw text.
                result.Add(ReadJsonObject(ReadJsonContainer(json, ref i)));
            }
            return result;
        }

        private static void SkipJsonWhitespace(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        private static string ReadJsonString(string s, ref int i)
        {
            var sb = new System.Text.StringBuilder();
            // Assumes i is on the opening quote. It returns with i just past the closing quote, or
            // at the end of text if the string is unterminated.
            i++; // opening quote
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') break;
                if (c == '\\')
                {
                    if (i >= s.Length) break;
                    char e = s[i++];
                    switch (e)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            int code;
                            if (i + 4 <= s.Length && int.TryParse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                            {
                                sb.Append((char)code);
                                i += 4;
                            }
                            break;
                        default: sb.Append(e); break;
                    }
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        private static string ReadJsonLiteral(string s, ref int i)
        {
            var start = i;
            while (i < s.Length && s[i] != ',' && s[i] != '}' && s[i] != ']' && !char.IsWhiteSpace(s[i])) i++;
            return s.Substring(start, i - start);
        }

        private static string ReadJsonContainer(string s, ref int i)
        {
            var start = i;
            SkipJsonContainer(s, ref i);
            return s.Substring(start, i - start);
        }

        private static void SkipJsonContainer(string s, ref int i)
        {
            var depth = 0;
            while (i < s.Length)
            {
                char c = s[i];
                // Strings are skipped whole, so brackets inside quoted text do not change the
                // depth.
                if (c == '"')
                {
                    ReadJsonString(s, ref i);
                    continue;
                }
                i++;
                if (c == '{' || c == '[') depth++;
                if (c == '}' || c == ']')
                {
                    depth--;
                    // Returns with i just past the matching close bracket. For example, "[{}]" at
                    // position 0 ends with i at 4. Unbalanced text runs to the end of the string.
                    if (depth <= 0) return;
                }
            }
        }
    }
}
