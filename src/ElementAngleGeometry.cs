/*
 * Angle helpers for plotting orbital-element values, where 360-degree angles wrap and 180-degree
 * inclinations clamp. CircularOrigin picks where to cut the circle so a cluster stays contiguous,
 * and CircularValue unwraps values against that cut. BoundedAxis, FormatLabel and ErrorIntervals
 * keep axes, labels and sigma ranges between 0 and the maximum, and ClipBand trims a sigma band
 * polygon to a vertical range.
 */
namespace FindOrbGui;

internal static class ElementAngleGeometry {
	internal static string FormatLabel(double value,double maximum,double step){
		string label=new PreciseAxis(0,0,maximum,step).AbsoluteLabel(AxisLabel(value,maximum));
		double parsed=double.Parse(label,System.Globalization.CultureInfo.InvariantCulture);
		// On a 360 axis, a label of 360 or more reads as 0, since it is the same angle.
		if(parsed==0 || (maximum==360 && parsed>=360))return "0";
		return label;
	}
	internal static System.Collections.Generic.IReadOnlyList<(double X,double Y)> ClipBand(double x1,double x2,
		double first,double firstSigma,double last,double lastSigma,double low,double high){
		System.Collections.Generic.List<(double X,double Y)> points=new(){(x1,first+firstSigma),(x2,last+lastSigma),
			(x2,last-lastSigma),(x1,first-firstSigma)};
		// Clips the band quadrilateral first against y = low, keeping points above it, then
		// against y = high, keeping points below it. Each edge that crosses a limit adds a point
		// on that limit, and an empty polygon is returned as is.
		foreach((double limit,bool above) in new[]{(low,true),(high,false)}){
			System.Collections.Generic.List<(double X,double Y)> clipped=new();
			if(points.Count==0) break;
			(double X,double Y) previous=points[^1]; bool inside=above?previous.Y>=limit:previous.Y<=limit;
			foreach((double X,double Y) point in points){
				bool pointInside=above?point.Y>=limit:point.Y<=limit;
				if(pointInside!=inside){double scale=Math.Max(1,Math.Max(Math.Abs(previous.Y),Math.Abs(point.Y)));
					// Dividing by a scale of at least 1 keeps the magnitudes small. For example,
					// previous y −2, point y 2 and limit 0 give a fraction of 0.5, the edge
					// midpoint.
					double fraction=(limit/scale-previous.Y/scale)/(point.Y/scale-previous.Y/scale);
					clipped.Add((previous.X+(point.X-previous.X)*fraction,limit));}
				if(pointInside)clipped.Add(point); previous=point; inside=pointInside;
			}
			points=clipped;
		}
		return points;
	}
	internal static double Normalize(double value){ if(!double.IsFinite(value))return value; value%=360; return value<0?value+360:value; }
	internal static double Inclination(double value){ return double.IsFinite(value)?Math.Clamp(value,0,180):value; }
	internal static double CircularOrigin(System.Collections.Generic.IEnumerable<double> values){
		double[] angles=values.Where(double.IsFinite).Select(Normalize).OrderBy(value=>value).ToArray();
		if(angles.Length==0)return 0;
		double largestGap=-1,origin=angles[0];
		for(int index=0;index<angles.Length;index++){
			// The last gap wraps to the first angle plus 360, and the origin is the angle after
			// the largest gap. For 10, 20 and 350 the gaps are 10, 330 and 20, so the origin is
			// 350, and CircularValue then maps 10 to 370.
			double next=index+1<angles.Length?angles[index+1]:angles[0]+360;
			if(next-angles[index]>largestGap){ largestGap=next-angles[index]; origin=angles[(index+1)%angles.Length]; }
		}
		return origin;
	}
	internal static double CircularValue(double value,double origin){
		value=Normalize(value);
		origin=Normalize(origin);
		return value<origin?value+360:value;
	}
	internal static double AxisLabel(double value,double maximum)=>maximum==360?Normalize(value):Math.Clamp(value,0,180);
	internal static PreciseAxis BoundedAxis(double low,double high,double maximum){
		low=Math.Clamp(low,0,maximum); high=Math.Clamp(high,0,maximum);
		if(high<low){double original=high;high=low;low=original;}
		if(high-low<1e-12){
			// A zero-width range is padded, so maximum 360 at value 50 gives a pad of 0.00036.
			double pad=Math.Max(maximum*1e-6,Math.Max(Math.Abs(low),1)*1e-8);
			low=Math.Max(0,low-pad);
			high=Math.Min(maximum,high+pad);
		}
		PreciseAxis generated=PreciseAxis.Create(low,high);
		// Trims the generated range so that Offset plus Minimum stays at or above 0 and Offset
		// plus Maximum stays at or below the maximum.
		return generated with{Minimum=Math.Max(-generated.Offset,generated.Minimum),Maximum=Math.Min(maximum-generated.Offset,generated.Maximum)};
	}
	internal static System.Collections.Generic.IReadOnlyList<(double Low,double High)> ErrorIntervals(double value,double sigma,double maximum){
		if(!double.IsFinite(value)||!double.IsFinite(sigma)||sigma<0)return Array.Empty<(double,double)>();
		if(sigma*2>=maximum)return[(0,maximum)];
		double normalized=maximum==180?Inclination(value):Normalize(value);
		double low=normalized-sigma,high=normalized+sigma;
		if(maximum==180)return[(Math.Max(0,low),Math.Min(maximum,high))];
		// Value 5 with sigma 10 gives the intervals (0,15) and (355,360).
		if(low<0)return[(0,high),(maximum+low,maximum)];
		if(high>maximum)return[(0,high-maximum),(low,maximum)];
		return[(low,high)];
	}
}
