/*
 * Provides terrain horizon data and places track labels for sky plots. TerrainHorizon gets the
 * observer's latitude and longitude from an environment setting or an observatory-code table row.
 * It then fetches the PVGIS horizon profile or elevation for that point. Parse turns the JSON into
 * azimuth-sorted points, and At interpolates between them around the full circle. TrackLabels
 * picks a thinned set of track samples and formats their times to suit the sampling interval. It
 * then searches outward for label rectangles that avoid earlier labels, markers and the track's
 * own segments.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace FindOrbGui;
internal static class TerrainHorizon
{
	internal static TerrainPoint[] Parse(JsonElement root)
	{
		// Adding 540 turns the azimuth by 180 degrees and keeps inputs down to -540 non-negative
		// before the modulo. For example, -90 gives 90, 0 gives 180, and both 180 and -180 give 0.
		var points = root.GetProperty("outputs").GetProperty("horizon_profile").EnumerateArray()
			.Select(p => new TerrainPoint((p.GetProperty("A").GetDouble() + 540) % 360,p.GetProperty("H_hor").GetDouble()))
			.OrderBy(p => p.Azimuth).ToArray();
		if(points.Length < 3 || points.Any(p => !double.IsFinite(p.Azimuth) || !double.IsFinite(p.Altitude) || p.Altitude is < -90 or > 90)) throw new InvalidDataException("PVGIS returned an invalid horizon profile.");
		// Wrapping can send two inputs to the same azimuth. Duplicates are accepted only when
		// their altitudes agree within 1e-9, and the first one is kept. This leaves At with
		// strictly increasing azimuths, so it never divides by a zero-width segment.
		var grouped = points.GroupBy(p => p.Azimuth).ToArray();
		if(grouped.Length < 3 || grouped.Any(g => g.Any(p => Math.Abs(p.Altitude - g.First().Altitude) > 1e-9))) throw new InvalidDataException("PVGIS returned an invalid horizon profile.");
		return grouped.Select(g => g.First()).ToArray();
	}
	/// <summary>
	/// Needs points sorted by azimuth, as Parse returns them. It linearly interpolates altitude,
	/// returning NaN for fewer than two points or a query no segment covers, such as NaN.
	/// </summary>
	internal static double At(IReadOnlyList<TerrainPoint> points,double azimuth)
	{
		if(points.Count < 2) return double.NaN;
		azimuth=(azimuth%360+360)%360;
		for(int i=0;i<points.Count;i++)
		{
			// The last segment runs from the final point to the first point plus 360. With points
			// at 350 (altitude 2) and 10 (altitude 4), a query of 5 becomes 365 and yields
			// 2+2*15/20=3.5.
			var a=points[i];var b=points[(i+1)%points.Count];bool wrap=i==points.Count-1;
			double end=b.Azimuth+(wrap?360:0),x=azimuth;if(wrap&&x<a.Azimuth) x+=360;
			if(x>=a.Azimuth&&x<=end) return a.Altitude+(b.Altitude-a.Altitude)*(x-a.Azimuth)/(end-a.Azimuth);
		}
		return double.NaN;
	}
	internal static bool TryLocation(CalculationOptions options,string code,out double latitude,out double longitude)
	{
		longitude=latitude=0;
		// GUI_EPHEM_LOCATION takes precedence. Each of its first two tokens is a hemisphere letter
		// followed by a number. S or W negates the value, and any other letter leaves it positive.
		if(options?.Environment.TryGetValue("GUI_EPHEM_LOCATION",out var location)==true&&!string.IsNullOrWhiteSpace(location))
		{
			var parts=location.Split(' ',StringSplitOptions.RemoveEmptyEntries);
			if(parts.Length<2||!double.TryParse(parts[0][1..],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out latitude)||!double.TryParse(parts[1][1..],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out longitude))return false;
			if(parts[0][0]=='S')latitude=-latitude;if(parts[1][0]=='W')longitude=-longitude;
			return latitude is >= -90 and <= 90&&longitude is >= -180 and <= 180;
		}
		// Latitude comes from HorizonView, and longitude comes from columns 4 to 12 of the first
		// bundled table row that starts with the code and a space.
		if(!HorizonView.TryLatitude(options,code,out latitude))return false;
		var row=File.ReadLines(StationDataManager.Resource("ObsCodes.htm")).FirstOrDefault(x=>x.StartsWith(code+" ")&&x.Length>=30);
		if(row==null||!double.TryParse(row[4..13],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out longitude))return false;
		// Table longitudes run eastward past 180, so 359.5 becomes -0.5.
		if(longitude>180)longitude-=360;
		return double.IsFinite(latitude)&&double.IsFinite(longitude);
	}
	internal static async Task<TerrainPoint[]> GetAsync(double latitude,double longitude,CancellationToken token)
	{
		// Values use round-trip formatting under the invariant culture, so the decimal separator
		// does not depend on the machine locale.
		var url = "https://re.jrc.ec.europa.eu/api/v5_3/printhorizon?outputformat=json&lat="+latitude.ToString("R",System.Globalization.CultureInfo.InvariantCulture)+"&lon="+longitude.ToString("R",System.Globalization.CultureInfo.InvariantCulture);
		try { using var document = JsonDocument.Parse(await OnlineMapCache.GetAsync(url, ".json", 2097152, token)); return Parse(document.RootElement); }
		catch(Exception x){ throw UserFailures.Context(x, "PVGIS terrain horizon", url); }
	}
	internal static async Task<double> GetElevationAsync(double latitude,double longitude,CancellationToken token)
	{
		var url = "https://re.jrc.ec.europa.eu/api/v5_3/printhorizon?outputformat=json&lat="+latitude.ToString("R",System.Globalization.CultureInfo.InvariantCulture)+"&lon="+longitude.ToString("R",System.Globalization.CultureInfo.InvariantCulture);
		try { using var document = JsonDocument.Parse(await OnlineMapCache.GetAsync(url, ".json", 2097152, token));
			var value=document.RootElement.GetProperty("inputs").GetProperty("location").GetProperty("elevation");
			// Elevation may arrive as a JSON number or a string. A null string becomes empty, so
			// double.Parse throws, and the catch wraps that error with the URL.
			double result=value.ValueKind==JsonValueKind.Number?value.GetDouble():double.Parse(value.GetString()??"",System.Globalization.CultureInfo.InvariantCulture);
			if(!double.IsFinite(result))throw new InvalidDataException("PVGIS returned a non-finite elevation.");return result; }
		catch(Exception x){ throw UserFailures.Context(x, "PVGIS observer elevation", url); }
	}
	internal static bool TryArchivedLocation(CalculationOptions options,string code,string run,out double latitude,out double longitude)
	{
		// An environment location overrides the archived table, just as in TryLocation.
		if(options?.Environment.TryGetValue("GUI_EPHEM_LOCATION",out var location)==true&&!string.IsNullOrWhiteSpace(location))return TryLocation(options,code,out latitude,out longitude);
		longitude=latitude=0;
		// Code 500 and codes not exactly three characters long are rejected before any file is
		// read.
		if(code=="500"||code.Length!=3)return false;
		var file=Path.Combine(run,"ObsCodes.htm");
		if(!File.Exists(file))return false;
		var row=File.ReadLines(file).FirstOrDefault(x=>x.StartsWith(code+" ")&&x.Length>=30);
		// The row supplies longitude and the cosine and sine parallax columns. When both of those
		// are zero, the direction is undefined and the row is refused.
		if(row==null||!double.TryParse(row[4..13],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out longitude)||!double.TryParse(row[13..21],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var cos)
			||!double.TryParse(row[21..30],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var sin)||(cos==0&&sin==0))return false;
		// Dividing by (1-f)^2 with the WGS84 flattening turns the geocentric angle into geodetic
		// latitude, ignoring height.
		latitude=Math.Atan2(sin,cos*Math.Pow(1-1/298.257223563,2))*180/Math.PI;
		if(longitude>180)longitude-=360;
		return double.IsFinite(latitude)&&double.IsFinite(longitude);
	}
}
/// <summary>
/// Index refers to a position in the track array passed to Layout.
/// </summary>
internal sealed record TrackLabel(int Index,string Text,RectangleF Bounds);
internal static class TrackLabels
{
	public static IReadOnlyList<TrackLabel> Layout(Graphics graphics,Font font,SkyPoint[] track,PointF[] projected,RectangleF plot)
	{
		var labels=new List<TrackLabel>();if(track.Length==0)return labels;
		var intervals=track.Zip(track.Skip(1),(a,b)=>(Parse(b.Time)-Parse(a.Time)).Duration()).Where(x=>x>TimeSpan.Zero).ToArray();
		var sampleSpacing=intervals.Length==0?TimeSpan.FromDays(1):intervals.Min();
		// Aims for about a dozen labels. For 30 samples the stride is 3, giving the two ends plus
		// 3, 6 and so on up to 27. Distinct removes the repeat when there is a single sample.
		int stride=Math.Max(1,(int)Math.Ceiling(track.Length/12.0));
		foreach(int index in new[]{0,track.Length-1}.Concat(Enumerable.Range(1,Math.Max(0,track.Length-2)).Where(i=>i%stride==0)).Distinct())
		{
			var marker=projected[index];if(!plot.Contains(marker))continue;
			var timestamp=Parse(track[index].Time);string role=index==0?"Start ":index==track.Length-1?"End ":"";
			bool boundary=index==0||index==track.Length-1;
			// Timestamps that fail to parse come back as default, and then the raw text is shown.
			// Interior labels use the coarsest format that still separates the smallest positive
			// gap between samples.
			string text=role+(timestamp==default
				?track[index].Time:timestamp.ToString(boundary?"yyyy-MM-dd HH:mm:ss":
					sampleSpacing.TotalDays>=1?"MM-dd":sampleSpacing.TotalHours>=1?"HH'h'":
					sampleSpacing.TotalMinutes>=1?"HH:mm":"HH:mm:ss",System.Globalization.CultureInfo.InvariantCulture));
			var size=graphics.MeasureString(text,font);size.Width+=4;size.Height+=2;RectangleF? rectangle=null;
			foreach(float distance in new[]{12f,22f,36f,60f,100f,150f})
			{
				// At each distance, six spots are tried in order: upper-right, lower-right,
				// upper-left, lower-left, centred above and centred below.
				foreach(var point in new[]{new PointF(marker.X+distance,marker.Y-size.Height-distance),new PointF(marker.X+distance,marker.Y+distance),new PointF(marker.X-size.Width-distance,marker.Y-size.Height-distance),new PointF(marker.X-size.Width-distance,marker.Y+distance),new PointF(marker.X-size.Width/2,marker.Y-size.Height-distance),new PointF(marker.X-size.Width/2,marker.Y+distance)})
				{
					var candidate=new RectangleF(point,size);
					// A candidate must sit inside the plot and clear every earlier label, every
					// marker's 14-pixel box and every track segment.
					if(plot.Contains(candidate)&&!labels.Any(label=>label.Bounds.IntersectsWith(candidate))&&!projected.Any(p=>candidate.IntersectsWith(new RectangleF(p.X-7,p.Y-7,14,14)))&&!Enumerable.Range(1,projected.Length-1).Any(i=>Intersects(projected[i-1],projected[i],candidate)))
					{rectangle=candidate;break;}
				}
				if(rectangle!=null) break;
			}
			// Start and end labels are always drawn, clamped into the plot even if they overlap
			// something. Interior labels with no free spot are dropped.
			if(rectangle==null&&boundary)
				rectangle=new RectangleF(Math.Clamp(marker.X+12,plot.Left,Math.Max(plot.Left,plot.Right-size.Width)),Math.Clamp(marker.Y-size.Height-12,plot.Top,Math.Max(plot.Top,plot.Bottom-size.Height)),size.Width,size.Height);
			if(rectangle is { } r) labels.Add(new TrackLabel(index,text,r));
		}
		return labels;
	}
	private static DateTimeOffset Parse(string value)=>DateTimeOffset.TryParse(value,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AssumeUniversal,out var result)?result:default;
	/// <summary>
	/// Uses Liang–Barsky clipping. The segment parameter range [first,last] starts at [0,1] and is
	/// narrowed by each rectangle edge. The segment intersects the rectangle while that range stays
	/// non-empty.
	/// </summary>
	public static bool Intersects(PointF a,PointF b,RectangleF rectangle)
	{
		if(!float.IsFinite(a.X) || !float.IsFinite(b.X)) return false;
		float dx=b.X-a.X,dy=b.Y-a.Y;double first=0,last=1;
		// A zero direction means the segment is parallel to that edge, so it passes only if it
		// already lies on the inner side. A negative direction tightens the entry bound, and a
		// positive one tightens the exit bound.
		bool Clip(double direction,double distance){if(direction==0)return distance>=0;double value=distance/direction;
			if(direction<0)first=Math.Max(first,value);else last=Math.Min(last,value);return first<=last;}
		return Clip(-dx,a.X-rectangle.Left)&&Clip(dx,rectangle.Right-a.X)&&Clip(-dy,a.Y-rectangle.Top)&&Clip(dy,rectangle.Bottom-a.Y);
	}
}
