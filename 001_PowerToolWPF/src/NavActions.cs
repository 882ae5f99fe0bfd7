/*
 * Defines fixed phrases that name navigation actions: closing, or moving on to a different AI
 * opponent, track, car, server bookmark, controller setup, profile, horn, league or material.
 */
namespace PowerTool_WPF
{
	public static class NavActions
	{
		public const string CLOSING = "closing";
		/// <summary>
		/// Each value is a lowercase English phrase rather than a short code.
		/// </summary>
		public const string DIFFERENT_AI_OPPONENT = "moving on to a different AI opponent";
		public const string DIFFERENT_TRACK = "moving on to a different track";
		public const string DIFFERENT_CAR = "moving on to a different car";
		public const string DIFFERENT_SERVER_BOOKMARK = "moving on to a different server bookmark";
		public const string DIFFERENT_CONTROLLER_SETUP = "moving on to a different controller setup";
		public const string DIFFERENT_PROFILE = "moving on to a different profile";
		public const string DIFFERENT_HORN = "moving on to a different horn";
		public const string DIFFERENT_LEAGUE = "moving on to a different league";
		public const string DIFFERENT_MATERIAL = "moving on to a different material";
	}
}
