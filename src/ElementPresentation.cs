/*
 * Plans the epochs sampled for the Elements view and styles its text. ElementEpochPlan sorts the
 * epochs and widens spans under a year to a daily-sampled year around their midpoint.
 * ElementPresentation reads the run's elements.json and bolds significant parameters in a
 * RichTextBox.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FindOrbGui;

internal sealed record ElementEpochPlan(double[] Epochs,double Start,double End,bool Expanded,string Scale)
{
	/// <summary>
	/// 2440587.5 is the Julian date of the Unix epoch, so Date and Julian(DateTime) invert each
	/// other.
	/// </summary>
	internal static DateTime Date(double jd)=>DateTime.UnixEpoch.AddDays(jd-2440587.5);
	internal static AstronomicalDate Civil(double jd)=>new(jd);
	internal static double Julian(DateTime date)=>2440587.5+(date-DateTime.UnixEpoch).TotalDays;
	internal static double Julian(AstronomicalDate date)=>date.Julian;
	internal static ElementEpochPlan Create(IEnumerable<double> original,string scale)
	{
		SortedSet<double> all=new(original);
		// The set sorts the epochs and drops duplicates. An empty set or any NaN or infinity
		// throws.
		if(all.Count==0||all.Any(x=>!double.IsFinite(x))) throw new InvalidDataException("No valid ephemeris epochs are available for Elements.");
		double start=all.Min,end=all.Max;
		bool expand=end<Civil(start).AddYears(1).Julian;
		if(expand)
		{
			AstronomicalDate middle=Civil(start+(end-start)/2);
			start=Julian(middle.AddMonths(-6)); end=Julian(middle.AddMonths(6));
			start=Math.Min(start,all.Min); end=Math.Max(end,all.Max); all.Add(start); all.Add(end);
			// Adds every midnight (a .5 Julian date) after start and before end, so a start of
			// 2460000.7 gives a first sample at 2460001.5.
			for(double date=Math.Floor(start-0.5)+1.5;date<end;date++)all.Add(date);
		}
		return new(all.ToArray(),start,end,expand,scale);
	}
	internal string ExtensionDescription {get;init;}="";
	public string Description=>
		$"{Civil(Start):yyyy-MM-dd HH:mm:ss} .. {Civil(End):yyyy-MM-dd HH:mm:ss} {Scale}{(ExtensionDescription.Length>0?" · "+ExtensionDescription:Expanded?" · midpoint ±6 calendar months · daily extra samples":" · full ephemeris interval")}";
}
internal static class ElementPresentation
{
	/// <summary>
	/// Matches the name as a word, then a colon, an equals sign or whitespace, then a number with
	/// an optional ASCII or Unicode minus and an optional exponent. T0 also matches DT.
	/// </summary>
	static string ParameterPattern(string name)=>
		"\\b"+(name=="T0"?"(?:T0|DT)":Regex.Escape(name))+"(?:\\s*[:=]\\s*|\\s+)[+−-]?(?:\\d+\\.?\\d*|\\.\\d+)(?:[eE][+-]?\\d+)?";
	internal static string Center(string run)
	{
		// Any failure, such as a missing file, no objects or no central body, yields Unknown.
		try{using JsonDocument document=JsonDocument.Parse(File.ReadAllText(Path.Combine(run,"elements.json")));
			return document.RootElement.GetProperty("objects").EnumerateObject().First().Value.GetProperty("elements")
				.GetProperty("central body").GetString()??"Unknown";}
		catch(Exception){return "Unknown";}
	}

	internal static void EmphasizeSignificant(RichTextBox text,string run,double threshold)
	{
		// Resets all text to the base font first, so bold left from an earlier threshold or run
		// does not linger.
		text.SelectAll(); text.SelectionFont=text.Font; text.SelectionLength=0;
		try
		{
			// Prefer the engine's own significance assessment when it is available.
			string significance=Path.Combine(run,"force-significance.json");
			if(File.Exists(significance))
			{
				using JsonDocument document=JsonDocument.Parse(File.ReadAllText(significance));
				foreach(System.Text.Json.JsonProperty parameter in document.RootElement.GetProperty("parameters").EnumerateObject())
				{
					if(parameter.Value.GetProperty("ratio").ValueKind!=JsonValueKind.Number || parameter.Value.GetProperty("ratio").GetDouble()<threshold)continue;
					foreach(Match match in Regex.Matches(text.Text,ParameterPattern(parameter.Name))){
						text.Select(match.Index,match.Length);text.SelectionFont=new(text.Font,FontStyle.Bold);}
				}
				// Once the significance file exists, the sigma fallback is not used, even if
				// nothing was bolded.
				text.Select(0,0); return;
			}
			using JsonDocument json=JsonDocument.Parse(File.ReadAllText(Path.Combine(run,"elements.json")));
			System.Text.Json.JsonElement elements=json.RootElement.GetProperty("objects").EnumerateObject().First().Value.GetProperty("elements");
			foreach(System.Text.Json.JsonProperty element in elements.EnumerateObject())
			{
				if(!elements.TryGetProperty("sigma_"+element.Name,out System.Text.Json.JsonElement sigma))continue;
				// Bolds every occurrence of an element that has a sigma_ sibling with a positive
				// sigma and an absolute value of at least threshold × sigma.
				if(element.Value.TryGetDouble(out double value) && sigma.TryGetDouble(out double sd) && sd>0 && Math.Abs(value)>=threshold*sd)
					foreach(Match match in Regex.Matches(text.Text,ParameterPattern(element.Name))){
						text.Select(match.Index,match.Length);text.SelectionFont=new(text.Font,FontStyle.Bold);}
			}
			text.Select(0,0);
		}
		catch(Exception exception){AppLog.Error("ELEMENT-SIGNIFICANCE",exception);}
	}
}
