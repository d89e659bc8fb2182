/*
 * Reads per-run CSV outputs into lookup tables keyed by Julian epoch. Load clears every table and
 * refills it through Rows. Body and Encounter then cut fixed-width blocks out of a dynamics row,
 * and PositionCovariance takes the position corner of a 6×6 matrix.
 */
namespace FindOrbGui {
internal sealed class DiagnosticSeries {
	internal readonly System.Collections.Generic.Dictionary<double, double[]> Dynamics = new();
	internal readonly System.Collections.Generic.Dictionary<double, double[,]> Covariances = new();
	internal readonly System.Collections.Generic.Dictionary<double, double[]> States = new();
	internal readonly System.Collections.Generic.Dictionary<double, double[,]> ElementCovariances = new();
	internal static readonly string[] Bodies = ["Sun", "Mercury", "Venus", "Earth", "Mars", "Jupiter", "Saturn", "Uranus", "Neptune", "Pluto", "Moon"];
	internal void Clear(){ Dynamics.Clear(); Covariances.Clear(); States.Clear(); ElementCovariances.Clear(); }
	/// <summary>
	/// A missing file gives no rows, the header and empty lines are skipped, and any cell that does
	/// not parse under the invariant culture becomes NaN.
	/// </summary>
	private static System.Collections.Generic.IEnumerable<double[]> Rows(string path) => !System.IO.File.Exists(path) ? System.Array.Empty<double[]>() : System.IO.File.ReadLines(path).Skip(1).Where(line=>line.Length>0).Select(line=>line.Split(',').Select(value=>double.TryParse(value,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out double parsed)?parsed:double.NaN).ToArray());
	/// <summary>
	/// Refills the tables from a run folder, keyed by the element-series epoch; orbit-states.csv is
	/// keyed by its TT column when the series is in TT. Covariance rows hold the epoch and 36
	/// row-major values.
	/// </summary>
	internal void Load(string dir,bool epochsAreTt){
		Clear();
		foreach(double[] row in Rows(System.IO.Path.Combine(dir,"element-dynamics.csv")))Dynamics[row[0]]=row;
		// The key column is 1 for TT epochs and 0 otherwise. A repeated epoch overwrites the
		// earlier row.
		foreach(double[] row in Rows(System.IO.Path.Combine(dir,"orbit-states.csv")))States[row[epochsAreTt?1:0]]=row.Skip(2).Take(6).ToArray();
		foreach(double[] row in Rows(System.IO.Path.Combine(dir,"element-state-covariance.csv")).Where(row=>row.Length>=37))Covariances[row[0]]=Matrix(row);
		foreach(double[] row in Rows(System.IO.Path.Combine(dir,"element-covariance.csv")).Where(row=>row.Length>=37))ElementCovariances[row[0]]=Matrix(row);
	}
	/// <summary>
	/// Cell 0 is the epoch, so value index 7 (row[8]) lands at [1,1].
	/// </summary>
	private static double[,] Matrix(double[] row){double[,] result=new double[6,6]; for(int index=0;index<36;index++)result[index/6,index%6]=row[1+index]; return result;}
	/// <summary>
	/// Bodies 1 to 10 each own 13 cells after the epoch, so body 3 starts at cell 27. A row too
	/// short for the block throws.
	/// </summary>
	internal double[]? Body(double jd, int body){ return body is < 1 or > 10 || !Dynamics.TryGetValue(jd,out double[]? row)? null : row.AsSpan(1+(body-1)*13,13).ToArray(); }
	/// <summary>
	/// Mass is the block's first cell and State is its cells 7 to 12. Covariance is null when no
	/// matrix has exactly the same epoch.
	/// </summary>
	internal (double[] State, double Mass, double[,]? Covariance)? Encounter(double jd,int body){ double[]? row=Body(jd,body); if(row is null)return null; Covariances.TryGetValue(jd,out double[,]? matrix); return (row.AsSpan(7,6).ToArray(),row[0],matrix); }
	internal static double[,] PositionCovariance(double[,] matrix){double[,] result=new double[3,3]; for(int row=0;row<3;row++)for(int column=0;column<3;column++)result[row,column]=matrix[row,column]; return result;}
}
}
