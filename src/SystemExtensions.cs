using System;

namespace SystemExtensions
{
	/// <summary>
	/// The game's display string for a number: whole numbers below a thousand, then shortened with
	/// a suffix (1.23K, 45.6M), keeping the sign.
	/// </summary>
	public static class NumberExtensions
	{
		private static readonly string[] suffixes = { "", "K", "M", "B", "T", "Qa", "Qi", "Sx", "Sp", "Oc", "No", "Dc" };

		public static string MakeString(this double value)
		{
			double size = Math.Abs(value);

			if (size < 1000 || double.IsInfinity(size))
			{
				return value.ToString("n0");
			}

			int group = (int)Math.Floor(Math.Log10(size) / 3);

			if (group >= suffixes.Length)
			{
				return value.ToString("0.##e0");
			}

			// Shortened values are cut, not rounded, so 999,999 shows as 999.99K rather than 1000K.
			double shortened = Math.Floor(size / Math.Pow(1000, group) * 100) / 100;
			return (value < 0 ? "-" : string.Empty) + shortened.ToString("0.##") + suffixes[group];
		}//END OF MakeString

		public static string MakeString(this long value)
		{
			return ((double)value).MakeString();
		}//END OF MakeString
	}
}
