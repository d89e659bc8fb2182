using System.Text;

namespace FindOrbGui;

static class HoverText{
	internal const int MaximumColumns=80;
	internal static string Format(string? text){
		if(string.IsNullOrEmpty(text))return"";var lines=new List<string>();
		foreach(string paragraph in text.Replace("\r\n","\n").Replace('\r','\n').Split('\n')){var current=new StringBuilder() ;int currentColumns=0;
			// Width is counted in text elements, so combining marks do not take extra columns.
			foreach(string word in paragraph.Split((char[]?)null,StringSplitOptions.RemoveEmptyEntries)){var clusters=System.Globalization.StringInfo.ParseCombiningCharacters(word);int offset=0;
				// A word that would overflow the current line starts a new line.
				if(currentColumns>0&&currentColumns+1+clusters.Length>MaximumColumns){lines.Add(current.ToString());current.Clear();currentColumns=0;}
				while(offset<clusters.Length){
					if(currentColumns>0){current.Append(' ');currentColumns++;}
					// A word longer than 80 elements is cut. For example, 85 elements on an empty
					// line give 80, then 5 on the next line.
					int count=Math.Min(MaximumColumns-currentColumns,clusters.Length-offset);
					int segment=offset+count<clusters.Length?clusters[offset+count]:word.Length;
					current.Append(word.AsSpan(clusters[offset],segment-clusters[offset]));currentColumns+=count;offset+=count;
					if(offset<clusters.Length){lines.Add(current.ToString());current.Clear();currentColumns=0;}
				}
			}
			// Every input line break is kept, and blank input lines become empty output lines.
			lines.Add(current.ToString());
		}
		return string.Join(Environment.NewLine,lines);
	}
}
