/*
 * Supplies the tooltip texts for the closest-approach table and its inputs, some fixed and some
 * taken from ControlHelp. Format wraps any tooltip text for display. It splits the text into lines
 * and then words, fills each output line up to MaximumColumns text elements, and breaks a word
 * that is too long for one line.
 */
using System.Text;

namespace FindOrbGui;

static class HoverText{
	internal const int MaximumColumns=80;
	internal const string Selection="Body of each closest approach. Click a row to select it; Ctrl and Shift select several rows for copying or export. Click a header to sort.";
	internal const string EncountersStart="UTC time of the minimum distance to the body within the search interval.";
	/// <summary>
	/// A header not listed here comes back unchanged as its own tooltip.
	/// </summary>
	internal static string EncounterColumn(string name)=>name switch{
		"Distance"=>"Minimum distance between the object and the body. The unit button switches between AU, km, miles and light-seconds.",
		"Relative speed (km/s)"=>"Speed of the object relative to the body at the minimum, in km/s.",
		"Interval boundary"=>"Yes when the minimum lies at the start or end of the search interval; extend the interval to find the true minimum.",
		"1σ time (hh:mm:ss)"=>"Formal linear 1σ uncertainty of the minimum time. No time uncertainty is assigned to an interval boundary.",
		"1σ distance"=>"Formal linear 1σ uncertainty of the minimum distance. Large formal errors may be nonlinear and are not guaranteed confidence bounds.",
		"1σ speed (km/s)"=>"Formal linear 1σ uncertainty of the relative speed, in km/s.",
		"Influence (%)"=>"Differential gravitational acceleration of the body as a percentage of the Sun's acceleration at the minimum. Not shown for the Sun.",
		_=>name};
	/// <summary>
	/// Capitalizes the first character, so a field such as "start" is looked up as "Start". An
	/// empty field name throws.
	/// </summary>
	internal static string EncounterInput(string field)=>ControlHelp.Describe(char.ToUpperInvariant(field[0])+field[1..]);
	internal static string EncReset=>ControlHelp.Describe("Optimal width / Reset");
	internal static string EncColumns=>ControlHelp.Describe("Columns…");
	internal static string EncRange=>ControlHelp.Describe("Ephemeris interval");
	internal const string EncForce="List every minimum of a body whose gravitational influence reaches the threshold, instead of one closest approach per body. Changing it recalculates the encounters.";
	internal const string EncInfluence="Gravitational influence threshold in percent of the Sun's acceleration (default 1). While all influences are forced, a new value recalculates the encounters.";
	internal const string EncCalculate="Calculate the closest approaches to the Sun, planets, Pluto and Moon between the start and end UTC.";
	internal static string Format(string? text){
		if(string.IsNullOrEmpty(text))return"";var lines=new List<string>();
		// CR, LF and CRLF are treated alike, and each input line gives at least one output line,
		// so blank lines stay as empty lines.
		foreach(string paragraph in text.Replace("\r\n","\n").Replace('\r','\n').Split('\n')){var current=new StringBuilder() ;int currentColumns=0;
			// Width is counted in text elements, not UTF-16 chars, so a letter with combining
			// marks counts as one column. clusters holds the char index where each element starts.
			foreach(string word in paragraph.Split((char[]?)null,StringSplitOptions.RemoveEmptyEntries)){var clusters=System.Globalization.StringInfo.ParseCombiningCharacters(word);int offset=0;
				// At 75 columns, a 10-element word needs 75+1+10 = 86 > 80 columns, so the line is
				// flushed before the word is placed.
				if(currentColumns>0&&currentColumns+1+clusters.Length>MaximumColumns){lines.Add(current.ToString());current.Clear();currentColumns=0;}
				while(offset<clusters.Length){
					if(currentColumns>0){current.Append(' ');currentColumns++;}
					// A 100-element word on an empty line gives 80 elements here and, after a
					// flush, the remaining 20 on the next line.
					int count=Math.Min(MaximumColumns-currentColumns,clusters.Length-offset);
					// Turns the element count back into a char index, so a cut never splits a
					// combining sequence.
					int segment=offset+count<clusters.Length?clusters[offset+count]:word.Length;
					current.Append(word.AsSpan(clusters[offset],segment-clusters[offset]));currentColumns+=count;offset+=count;
					if(offset<clusters.Length){lines.Add(current.ToString());current.Clear();currentColumns=0;}
				}
			}
			lines.Add(current.ToString());
		}
		return string.Join(Environment.NewLine,lines);
	}
}
