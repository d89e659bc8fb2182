/*
 * Stores a date as a Julian Day number and converts it to and from proleptic Gregorian year,
 * month, day and seconds with integer day counts anchored at 1970-01-01 (JD 2 440 587.5).
 * FromCivil and Parts are inverses on whole days, and month and year steps, formatting and
 * DateTime conversion all go through them, so month steps clamp the day and keep the time of day.
 * TryParse checks each field and the supported Julian range; ToString substitutes its own tokens
 * and rounds to the millisecond when hours are shown.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace FindOrbGui;

/// <summary>Proleptic astronomical dates for OrbitWorkbench's explicitly selected UTC/TT element epochs and target times.</summary>
/// <remarks>
/// These values are <b>calendar dates</b>, not absolute instants.  <c>0000-01-01 12:00 UTC</c> is valid here and means the same civil noon even on
/// machines whose local time-zone rules have never covered the year 0.  Julian Day Number dates do not adopt .NET's time-zone rules.
/// </remarks>
internal readonly record struct AstronomicalDate(double Julian) : IFormattable {
	/// <summary>The supported Julian Day range.</summary>
	internal const double MinimumJulian = -3_100_015.5, MaximumJulian = 8_000_016.5;
	internal int Year => Parts().Year;
	internal int Month => Parts().Month;
	internal int Day => Parts().Day;
	internal double SecondsOfDay {
		get {
			// Julian days begin at noon, so the offset is taken from a midnight; e.g. JD 2 440
			// 588.0 gives a fraction of 0.5, i.e. 43 200 s.
			double fraction = (Julian - 2_440_587.5) - Math.Floor(Julian - 2_440_587.5);
			return fraction * 86400;
		}
	}

	/// <summary>Creates a proleptic Gregorian date; negative years are astronomical year numbering.</summary>
	internal static AstronomicalDate FromCivil(int year, int month, int day, double seconds = 0) {
		// Seconds must lie in [0, 86400); a bad month, day or time throws instead of rolling over.
		if (month is < 1 or > 12 || day < 1 || day > DaysInMonth(year, month) || !double.IsFinite(seconds) || seconds is < 0 or >= 86400)
			throw new ArgumentOutOfRangeException(nameof(day), "Invalid astronomical calendar date or clock time.");
		// Howard Hinnant's constant-time civil-date algorithm, with integer arithmetic and no TimeSpan/DateTime overflow.
		int year400 = year - (month <= 2 ? 1 : 0);
		long era = FloorDiv(year400, 400);
		long yearOfEra = year400 - era * 400;
		int monthIndex = month + (month > 2 ? -3 : 9);
		// Days since March 1; e.g. May has index 2, giving (306 + 2) / 5 = 61, the 31 days of
		// March plus 30 of April.
		int dayOfYear = (153 * monthIndex + 2) / 5 + day - 1;
		long dayOfEra = yearOfEra * 365 + yearOfEra / 4 - yearOfEra / 100 + dayOfYear;
		const long DaysFromShiftedEpochToUnixEpoch = 719_468L; // 1970-01-01 has Julian day 2 440 587.5.
		// For 1970-01-01: era 4, day of era 135 080, 4·146 097 + 135 080 − 719 468 = 0, so the
		// result is exactly JD 2 440 587.5.
		return new(2_440_587.5 + era * 146_097L + dayOfEra - DaysFromShiftedEpochToUnixEpoch + seconds / 86400d);
	}

	private (int Year, int Month, int Day) Parts() {
		// The 366-day margin lets dates shifted just past the supported range by rounding or month
		// steps still be split.
		if (!double.IsFinite(Julian) || Julian is < MinimumJulian - 366 or > MaximumJulian + 366)
			throw new ArgumentOutOfRangeException(nameof(Julian), "The date is outside the supported planetary calendar range.");
		// Inverse of Hinnant's constant-time algorithm, kept in shifted March-based arithmetic.
		const long DaysFromShiftedEpochToUnixEpoch = 719_468; // 0000-03-01 is shifted day zero.
		// Floor drops the time of day for negative day counts too, keeping each date on its own
		// calendar day.
		long day = (long)Math.Floor(Julian - 2_440_587.5) + DaysFromShiftedEpochToUnixEpoch;
		long era = FloorDiv(day, 146_097);
		long dayOfEra = day - era * 146_097;
		long yearOfEra = (dayOfEra - dayOfEra / 1460 + dayOfEra / 36524 - dayOfEra / 146096) / 365;
		long year = yearOfEra + era * 400;
		long dayOfYear = dayOfEra - (365 * yearOfEra + yearOfEra / 4 - yearOfEra / 100);
		long monthIndex = (5 * dayOfYear + 2) / 153;
		long dayOfMonth = dayOfYear - (153 * monthIndex + 2) / 5 + 1;
		long month = monthIndex + (monthIndex < 10 ? 3 : -9);
		return ((int)(year + (month <= 2 ? 1 : 0)), (int)month, (int)dayOfMonth);
	}
	/// <summary>
	/// Rounds toward negative infinity for positive divisors, e.g. −1 / 400 gives −1 rather than 0.
	/// </summary>
	private static long FloorDiv(long value, long divisor) => value >= 0 ? value / divisor : (value - divisor + 1) / divisor;
	internal static bool IsLeapYear(int year) => year % 4 == 0 && (year % 100 != 0 || year % 400 == 0);
	internal static int DaysInMonth(int year, int month) => month switch {
		2 => IsLeapYear(year) ? 29 : 28,
		4 or 6 or 9 or 11 => 30,
		_ => 31
	};
	internal AstronomicalDate AddDays(double days) => new(Julian + days);
	internal AstronomicalDate AddMonths(int months) {
		var parts = Parts();
		long monthsFromYearZero = (long)parts.Year * 12 + parts.Month - 1 + months;
		long year = FloorDiv(monthsFromYearZero, 12);
		int month = (int)(monthsFromYearZero - year * 12) + 1;
		// The day is clamped to the target month, e.g. 2023-01-31 plus one month gives 2023-02-28.
		return FromCivil((int)year, month, Math.Min(parts.Day, DaysInMonth((int)year, month)), SecondsOfDay);
	}
	/// <summary>
	/// Checked multiplication throws OverflowException rather than wrapping for huge year counts.
	/// </summary>
	internal AstronomicalDate AddYears(int years) => AddMonths(checked(years * 12));
	internal DateTime ToDateTime() {
		var parts = Parts();
		// DateTime only covers years 1 to 9999.
		if (parts.Year is < 1 or > 9999)
			throw new InvalidDataException("This astronomical year is outside Windows local-time rules. Use UTC and the astronomical date selector.");
		return new DateTime(parts.Year, parts.Month, parts.Day, 0, 0, 0, DateTimeKind.Unspecified).AddSeconds(SecondsOfDay);
	}
	internal static AstronomicalDate FromDateTime(DateTime date) => new(ElementEpochPlan.Julian(date));

	internal static bool TryParse(string text, out AstronomicalDate value) {
		value = default;
		// A trailing UTC, TT or Z is accepted but changes nothing; no time-zone rule is applied.
		var match = Regex.Match(text.Trim(), @"^([+-]?\d{1,5})-(\d{1,2})-(\d{1,2})(?:[ T](\d{1,2}):(\d{2})(?::(\d{2}(?:\.\d+)?))?)?(?:\s*(?:UTC|TT|Z))?$",
			RegexOptions.CultureInvariant);
		if (!match.Success)
			return false;
		try {
			int year = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), month = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture), day = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
			int hour = match.Groups[4].Success ? int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture) : 0, minute = match.Groups[5].Success ? int.Parse(match.Groups[5].Value, CultureInfo.InvariantCulture) : 0;
			double second = match.Groups[6].Success ? double.Parse(match.Groups[6].Value, CultureInfo.InvariantCulture) : 0;
			// Second 60 is rejected, so leap seconds cannot be entered.
			if (hour >= 24 || minute >= 60 || second >= 60)
				return false;
			value = FromCivil(year, month, day, hour * 3600 + minute * 60 + second);
			return value.Julian is >= MinimumJulian and <= MaximumJulian;
		} catch (ArgumentException) {
			return false;
		}
	}

	/// <summary>Format tokens are yyyy MM dd HH mm ss fff; quoted text is copied literally.</summary>
	public string ToString(string? format, IFormatProvider? provider) {
		format = string.IsNullOrEmpty(format) || format == "O" ? "yyyy-MM-dd HH:mm:ss" : format;
		// When hours are shown, half a millisecond is added before truncating, so 23:59:59.9996
		// prints as 00:00:00.000 of the next day with the date parts moving along.
		var parts = new AstronomicalDate(Julian + (format.Contains("HH", StringComparison.Ordinal) ? 0.5 / 86400000 : 0)).Parts();
		// The tiny extra keeps floating-point error from truncating an exact millisecond down by
		// one.
		long totalMilliseconds = (long)Math.Floor(new AstronomicalDate(Julian + (format.Contains("HH", StringComparison.Ordinal) ? 0.5 / 86400000 : 0)).SecondsOfDay * 1000 + .00001);
		long hour = totalMilliseconds / 3600000, minute = totalMilliseconds / 60000 % 60, second = totalMilliseconds / 1000 % 60, fraction = totalMilliseconds % 1000;
		// Quoted text is emitted without its quotes; negative years keep four digits after the
		// sign, e.g. −44 becomes "-0044".
		return Regex.Replace(format, @"'[^']*'|yyyy|MM|dd|HH|mm|ss|fff", match => match.Value switch {
			"yyyy" => (parts.Year < 0 ? "-" : "") + Math.Abs(parts.Year).ToString("D4", CultureInfo.InvariantCulture),
			"MM" => parts.Month.ToString("D2"), "dd" => parts.Day.ToString("D2"), "HH" => hour.ToString("D2"), "mm" => minute.ToString("D2"), "ss" => second.ToString("D2"), "fff" => fraction.ToString("D3"),
			_ => match.Value.Trim('\'')
		});
	}
	public string ToString(string? format) => ToString(format, CultureInfo.InvariantCulture);
	public override string ToString() => ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
}
