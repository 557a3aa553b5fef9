/*
 * Formats a TimeSpan for display, adding an hours field only from one hour upward.
 */
using System;

namespace EvdetecVideoHost
{
	internal static class MyTools
	{
		public static string FormattingString(this TimeSpan ts)
		{
			if (ts >= TimeSpan.FromHours(1))
			{
				return ts.ToString(@"hh\:mm\:ss");
			}
			else
			{
				return ts.ToString(@"mm\:ss");

			}

		}
	}
}
