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
  /// Hub calls for ghosts: fetching the recent-upload feed and uploading single ghost files.
  /// </summary>
  public class OnlineGhosts
  {
    public const string URL_GET_LATEST_GHOSTS = "xml_latestghosts.php";
    public const string URL_GET_GHOST_CHALLENGES = "xml_ghostchallenges.php";
    public const string URL_GET_GHOSTS = "xml_ghosts.php";

    /// <summary>
    /// Returns the latest online ghost uploads, handy to display an online
    /// ghost upload feed
    /// </summary>
    /// <param name="howMany">max of entries to return, set it between 1 and 10000</param>
    /// <returns>an XmlGhostList</returns>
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
    public static async Task<XmlGhostList> GetOnlineGhostsLatest(int howMany)
    {
      string url = Hub.urlBase + "/" + URL_GET_LATEST_GHOSTS;
      // howMany is sent as given. The documented 1 to 10000 range is not checked here and is left
      // for the server to enforce.
      string parms = "?h=" + howMany;
      var xmlString = await Hub.GetAsync(url + parms);
      // Any element the server adds that is not mapped on XmlGhost is ignored. Malformed XML makes
      // Deserialize throw an InvalidOperationException to the caller.
      var xmlSerializer = new XmlSerializer(typeof(XmlGhostList));
      using (TextReader reader = new StringReader(xmlString))
      {
        return (XmlGhostList)xmlSerializer.Deserialize(reader);
      }
    }

    /// <summary>
    /// Packs one .mde ghost into a zip and uploads it to the hub's ghost upload script.
    /// </summary>
    /// <param name="ghostFilePath">Full path to the .mde ghost</param>
    /// <returns>The server's answer; Success is false when the upload could not be made</returns>
    public static async Task<GhostUploadResult> UploadGhost(string ghostFilePath)
    {
      var result = new GhostUploadResult();

      // Each precondition is checked in turn, and the first failure returns with Success still
      // false and a readable message. This method reports failure through the result and does not
      // throw.
      if (Hub.urlBase == null)
      {
        result.Message = "No Multiplayer Hub has been configured.";
        return result;
      }

      if (string.IsNullOrEmpty(ghostFilePath) || !File.Exists(ghostFilePath))
      {
        result.Message = "That ghost file could not be found.";
        return result;
      }

      // The extension check is case-insensitive, so ".MDE" is accepted too.
      if (!ghostFilePath.EndsWithCaseIns(".mde"))
      {
        result.Message = Path.GetFileName(ghostFilePath) + " is not a ghost file.";
        return result;
      }

      byte[] zipBytes;
      try
      {
        // Packing happens before any network work, so an unreadable file never opens a connection.
        zipBytes = BuildGhostZip(ghostFilePath);
      }
      catch (Exception ex)
      {
        Log.Message(MethodBase.GetCurrentMethod(), ex.Message);
        result.Message = Path.GetFileName(ghostFilePath) + " could not be packed (" + ex.Message + ").";
        return result;
      }

      // The zip takes the ghost's base name, so "race1.mde" is sent as "race1.zip" containing
      // "race1.mde".
      var zipName = Path.GetFileNameWithoutExtension(ghostFilePath) + ".zip";
      var uploadUrl = Hub.urlBase + "/" + Hub.URL_UPLOAD_GHOST;

      try
      {
        using (var handler = new HttpClientHandler { Credentials = CredentialCache.DefaultCredentials })
        using (var client = new HttpClient(handler))
        using (var formData = new MultipartFormDataContent())
        using (var zipContent = new ByteArrayContent(zipBytes))
        {
          zipContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
          // The form field name "ghostzip" is the name the upload script reads the file from.
          formData.Add(zipContent, "ghostzip", zipName);
          var response = await client.PostAsync(uploadUrl, formData);
          // The body is read even on an error status, because the server may explain the failure
          // in JSON.
          var responseText = await response.Content.ReadAsStringAsync();
          // A JSON answer takes priority over the HTTP status. A readable body is returned as-is,
          // even when the status was an error.
          var parsed = ParseUploadResponse(responseText);
          if (parsed != null)
          {
            return parsed;
          }
          // Reached only when the body was not recognizable JSON. The message then depends on
          // whether the HTTP status was a success.
          result.Message = response.IsSuccessStatusCode
            ? "The server sent back a response we could not read."
            : string.Format("The server refused the upload (HTTP {0}).", (int)response.StatusCode);
          return result;
        }
      }
      catch (Exception ex)
      {
        // Network, DNS and timeout failures end up here and are turned into a message instead of
        // being thrown.
        Log.Message(MethodBase.GetCurrentMethod(), ex.Message);
        result.Message = "The upload failed (" + ex.Message + ").";
        return result;
      }
    }

    /// <summary>
    /// Packs one raw ghost (.mde) into an in-memory zip, flat (no folder structure).
    /// </summary>
    private static byte[] BuildGhostZip(string ghostFilePath)
    {
      using (var zipStream = new MemoryStream())
      {
        // leaveOpen is true so the MemoryStream survives disposal of the archive. The archive must
        // be disposed before ToArray, because disposing is what writes the zip's central
        // directory.
        using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create, true))
        {
          var entryName = Path.GetFileName(ghostFilePath);
          using (var entryStream = zip.CreateEntry(entryName, CompressionLevel.Optimal).Open())
          using (var file = File.Open(ghostFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
          {
            file.CopyTo(entryStream);
          }
        }
        // Called after the archive is disposed, so the bytes form a complete zip file.
        return zipStream.ToArray();
      }
    }

    /// <summary>
    /// Turns the server's JSON answer into a GhostUploadResult, or null when it could not be read.
    /// </summary>
    private static GhostUploadResult ParseUploadResponse(string json)
    {
      // An empty or blank body means "unreadable", which makes the caller fall back to the HTTP
      // status message.
      if (string.IsNullOrEmpty(json) || json.Trim().Length == 0)
      {
        return null;
      }

      // This reuses the leaderboard's minimal JSON reader, so it has the same limits, such as
      // top-level fields only.
      var fields = Leaderboard.ReadJsonObject(json);
      // At least one known field must be present. Otherwise an HTML error page or other text is
      // logged and treated as unreadable.
      if (!fields.ContainsKey("success") && !fields.ContainsKey("message") && !fields.ContainsKey("added"))
      {
        Log.Message(MethodBase.GetCurrentMethod(), "Unexpected response: " + json);
        return null;
      }

      var result = new GhostUploadResult();
      if (fields.ContainsKey("success"))
      {
        // Only "true" in any letter case, or "1", counts as success. Any other value, or a missing
        // field, leaves Success false.
        result.Success = fields["success"].EqualsNoCase("true") || fields["success"] == "1";
      }
      if (fields.ContainsKey("message"))
      {
        result.Message = fields["message"];
      }
      int added;
      // A non-numeric or out-of-range "added" value is ignored, and Added stays 0.
      if (fields.ContainsKey("added") && int.TryParse(fields["added"], NumberStyles.Integer, CultureInfo.InvariantCulture, out added))
      {
        result.Added = added;
      }
      return result;
    }
  }

  /// <summary>
  /// What the server made of a ghost upload.
  /// </summary>
  public class GhostUploadResult
  {
    /// <summary>
    /// True when the server reported success.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// The number the server reported as added.
    /// </summary>
    public int Added { get; set; }

    /// <summary>
    /// The server's human readable answer, may be empty.
    /// </summary>
    public string Message { get; set; } = "";
  }

  /// <summary>
  /// Root element "GhostList" of the ghost list document.
  /// </summary>
  [XmlRoot("GhostList")]
  public class XmlGhostList
  {
    /// <summary>
    /// Creates a new instance of XmlGhostList.
    /// </summary>
    public XmlGhostList()
    {
      // The list is created up front, so a document with no Ghost elements gives an empty list
      // rather than null.
      Items = new List<XmlGhost>();
    }

    /// <summary>
    /// Collection of element "Ghost" items
    /// </summary>
    [XmlElement("Ghost")]
    public List<XmlGhost> Items { get; set; }
  }

  /// <summary>
  /// Element "Ghost" is individual item item.
  /// </summary>
  public class XmlGhost
  {
    /// <summary>
    /// Url link of this ghost.
    /// </summary>
    [XmlElement("Link")]
    public string link { get; set; }

    /// <summary>
    /// Gets or sets the upload date.
    /// </summary>
    [XmlElement("Date")]
    public string dateUploaded { get; set; }

    /// <summary>
    /// Gets or sets the track name.
    /// </summary>
    [XmlElement("Track")]
    public string trackName { get; set; }

    /// <summary>
    /// Gets or sets race laps distance.
    /// </summary>
    [XmlElement("Laps")]
    public int laps { get; set; }

    /// <summary>
    /// Gets or sets the name of the person who recorded this ghost session.
    /// </summary>
    [XmlElement("RecordingPlayerName")]
    public string recordingPlayer { get; set; }

    /// <summary>
    /// Gets or sets team recording player (this user) raced on.
    /// </summary>
    [XmlElement("RecordingPlayerTeam")]
    public string recordingPlayerTeam { get; set; }

    /// <summary>
    /// Gets or sets car recording player (this user) raced in.
    /// </summary>
    [XmlElement("RecordingPlayerCar")]
    public string recordingPlayerCar { get; set; }

    /// <summary>
    /// Gets or sets color 1 of car recording player (this user) raced in.
    /// </summary>
    [XmlElement("RecordingPlayerCarColor1")]
    public string recordingPlayerCarColor1 { get; set; }

    /// <summary>
    /// Gets or sets color 2 of car recording player (this user) raced in.
    /// </summary>
    [XmlElement("RecordingPlayerCarColor2")]
    public string recordingPlayerCarColor2 { get; set; }

    /// <summary>
    /// Gets or sets color 3 of car recording player (this user) raced in.
    /// </summary>
    [XmlElement("RecordingPlayerCarColor3")]
    public string recordingPlayerCarColor3 { get; set; }

    /// <summary>
    /// Gets or sets recording player (this user) race total time.
    /// </summary>
    [XmlElement("RecordingPlayerRaceTime")]
    public string recordingPlayerRaceTime { get; set; }

    /// <summary>
    /// Gets or sets recording players (this user) best lap time.
    /// </summary>
    [XmlElement("RecordingPlayerBestLapTime")]
    public string recordingPlayerBestLapTime { get; set; }

    /// <summary>
    /// Gets or sets xml_ghost race result element - winning player.
    /// </summary>
    [XmlElement("WinningPlayer")]
    public string result { get; set; }

    /// <summary>
    /// Gets or sets xml_ghost race result element - winning team.
    /// </summary>
    [XmlElement("WinningTeam")]
    public string winningTeam { get; set; }

    /// <summary>
    /// Gets or sets version of ghost.
    /// </summary>
    [XmlElement("Version")]
    public int version { get; set; } = 2;
  }
}
