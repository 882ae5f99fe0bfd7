/*
 * Defines result shapes for high-score uploads and boards, XML mappings for leaderboard groups and
 * online race lists, and a fetch of the latest online races. OnlineRaces.GetLatest builds a URL
 * from Hub.urlBase, a fixed page name and a count query. It awaits Hub.GetAsync for the XML text
 * and deserializes it into an XmlOnlineRaceList.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Xml;
using System.Threading.Tasks;
using System.IO.Compression;

namespace LibCalvevik
{
public class HiScoreUploadResult
{
    public bool Success { get; set; }
    public string Message { get; set; }
    public int Added { get; set; }
    public int Packed { get; set; }
}

public class HiScoreBoard
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public string Track { get; set; }
    public string TrackName { get; set; }
    public List<HiScoreBoardEntry> Entries { get; } = new List<HiScoreBoardEntry>();
}

public class HiScoreBoardEntry
{
    public int Position { get; set; }
    public string Player { get; set; }
    public string Car { get; set; }
    public int TimeMilliseconds { get; set; }
    public string TimeText { get; set; }
    public string Source { get; set; }
    /// <summary>
    /// Converts milliseconds to seconds in decimal, so 83456 gives 83.456 with no float rounding.
    /// </summary>
    public decimal Time => (decimal)TimeMilliseconds / 1000m;
}

[XmlRoot("HiScores")]
public class XmlHiScores
{
    /// <summary>
    /// XmlElement on a list means each Group element sits directly under HiScores, with no wrapping
    /// element around them.
    /// </summary>
    [XmlElement("Group")]
    public List<LeaderboardGroup> Groups;
}

public class LeaderboardGroup
{
    [XmlElement("Track")]
    public string Track;

    [XmlElement("Laps")]
    public string Laps;

    [XmlElement("Ranking")]
    public List<Ranking> Rankings;
}

public class OnlineRaces
{
    public const string URL_GET_LATEST_ONLINE_RACES = "xml_latestonlineraces.php";

    public static async Task<XmlOnlineRaceList> GetLatest(int howMany)
    {
        var url = Hub.urlBase + "/" + URL_GET_LATEST_ONLINE_RACES;
        // For howMany 5 the query is "?h=5"; the count is passed through unchecked.
        var param = $"?h={howMany}";

        var xml = await Hub.GetAsync(url + param);

        // Deserialize throws InvalidOperationException when the text is not XML with an
        // OnlineRaceList root, and that exception leaves this async method.
        var serializer = new XmlSerializer(typeof(XmlOnlineRaceList));
        using (TextReader tr = new StringReader(xml))
        {
			return (XmlOnlineRaceList)serializer.Deserialize(tr);
        }
    }
}

[XmlRoot("OnlineRaceList")]
public class XmlOnlineRaceList
{
	/// <summary>
	/// Items starts as an empty list, so a response with no OnlineRace elements yields zero items
	/// rather than null.
	/// </summary>
	public XmlOnlineRaceList()
	{
		Items = new List<XmlOnlineRace>();
	}

	[XmlElement("OnlineRace")]
	public List<XmlOnlineRace> Items { get; set; }
}

public class XmlOnlineRace
{
	/// <summary>
	/// Fields without an attribute map to elements with the field's own name, such as serverAPIKey.
	/// </summary>
	public string serverAPIKey;
	public string serverName;

	[XmlElement("Hash")]
	public string logEntryHash;

	[XmlElement("Date")]
	public string dateRaced;

	[XmlElement("Track")]
	public string trackName;

	/// <summary>
	/// Laps is read as an int, so non-numeric text in the Laps element makes deserialization fail.
	/// </summary>
	[XmlElement("Laps")]
	public int laps;

	public string winner;
	public string bestLapTime;
	public string raceTime;
}

public class XmlOnlineRacePlayer
{
	public string playerName;
	public string teamName;
	public string carName;
	public String bestLapTime;
	public String raceTime;
}
}
